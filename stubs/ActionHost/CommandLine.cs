// Part of the stand-in host (see Host.cs), not of RentaRel.
using System.Collections.Generic;
using System.Linq;

namespace RentaRel.ActionHost
{
    /// <summary>
    /// The host's command line builder: arguments joined by the argument separator, a named one as
    /// name, separator, value, each value quoted as its ArgQuoteType asks.
    /// </summary>
    public sealed class CommandLine
    {
        private readonly List<string> _arguments = new List<string>();
        private string _argSeparator = " ";
        private string _nameValueSeparator = "=";

        public Members Members()
        {
            return new Members
            {
                ["get_DefArgSeparator"] = a => _argSeparator,
                ["set_DefArgSeparator"] = a => _argSeparator = (string)a[0],
                ["get_DefNameValueSeparator"] = a => _nameValueSeparator,
                ["set_DefNameValueSeparator"] = a => _nameValueSeparator = (string)a[0],
                ["AsString"] = a => ToString(),
                ["Clear"] = a => { _arguments.Clear(); return null; },
                ["AddArgument"] = a =>
                {
                    string name = (string)a[0], value = Quote((string)a[1] ?? "", a[2].ToString());
                    _arguments.Add(string.IsNullOrEmpty(name) ? value : string.IsNullOrEmpty((string)a[1]) ? name : name + _nameValueSeparator + value);
                    return new Members();
                },
            };
        }

        /// <summary>
        /// The Auto kinds quote only a value that is empty or holds white space.
        /// </summary>
        public static string Quote(string value, string quoteType)
        {
            bool needed = value.Length == 0 || value.Any(char.IsWhiteSpace);
            switch (quoteType)
            {
                case "qtSingle":
                    return "'" + value + "'";
                case "qtDouble":
                    return "\"" + value + "\"";
                case "qtAutoSingle":
                    return needed ? "'" + value + "'" : value;
                case "qtAutoDouble":
                    return needed ? "\"" + value + "\"" : value;
                default:
                    return value;
            }
        }

        public override string ToString()
        {
            return string.Join(_argSeparator, _arguments);
        }
    }
}
