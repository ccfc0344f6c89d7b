/*
 * Wraps the host's COM command-line builder. Arguments added here are forwarded with their quoting
 * mode translated to the host enum, and ToString returns the string the host has assembled.
 * Overloads without a quoting mode use DefaultQuoting, which is AutoDouble unless changed, and
 * overloads without a name send an empty name.
 */
using System;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    public class CommandLineBuilder
    {
        #region Members

        /// <summary>
        /// The separators and the argument list live in this host object, not in the wrapper.
        /// </summary>
        private ICommandLineBuilder _inner;
        private Quoting _defaultQuoting = Quoting.AutoDouble;

        public Quoting DefaultQuoting
        {
            get { return _defaultQuoting; }
            set { _defaultQuoting = value; }
        }

        public string ArgumentSeparator
        {
            get { return _inner.DefArgSeparator; }
            set { _inner.DefArgSeparator = value; }
        }

        public string NameValueSeparator
        {
            get { return _inner.DefNameValueSeparator; }
            set { _inner.DefNameValueSeparator = value; }
        }

        #endregion

        #region Construction

        internal CommandLineBuilder(ICommandLineBuilder builder)
        {
            _inner = builder;
        }

        #endregion

        public override string ToString()
        {
            return _inner.AsString();
        }

        public void Clear()
        {
            _inner.Clear();
        }

        public void AddArgument(string value)
        {
            AddArgument("", value, _defaultQuoting);
        }

        public void AddArgument(string value, Quoting quoting)
        {
            AddArgument("", value, quoting);
        }

        public void AddArgument(string name, string value)
        {
            AddArgument(name, value, _defaultQuoting);
        }

        public void AddArgument(string name, string value, Quoting quoting)
        {
            _inner.AddArgument(name, value, ToArgQuoteType(quoting));
        }

        /// <summary>
        /// Maps by member name because the numbers differ: Quoting.AutoDouble is 1 while
        /// ArgQuoteType.qtAutoDouble is 4, so a plain cast would pick the wrong mode.
        /// </summary>
        private static ArgQuoteType ToArgQuoteType(Quoting arg)
        {
            switch (arg)
            {
                case Quoting.None:
                    return ArgQuoteType.qtNone;
                case Quoting.Single:
                    return ArgQuoteType.qtSingle;
                case Quoting.Double:
                    return ArgQuoteType.qtDouble;
                case Quoting.AutoDouble:
                    return ArgQuoteType.qtAutoDouble;
                case Quoting.AutoSingle:
                    return ArgQuoteType.qtAutoSingle;
                default:
                    // Reached only for a value outside the enum, e.g. (Quoting)9. Enum.GetName
                    // returns null for it, so the message ends after the colon.
                    throw new ActionException("Invalid quote type : " + Enum.GetName(typeof(Quoting), arg));
            }
        }
    }
}
