using System;
using System.Text.RegularExpressions;

namespace RentaRel.FTPS.Utilities
{
    /// <summary>
    /// Remote path handling. Remote paths use "/"; a backslash is taken for one.
    /// </summary>
    internal static class FTPSCommon
    {
        /// <summary>
        /// A directory gets a trailing slash ("/a" gives "/a/"), a file loses it; an empty path,
        /// meaning the current directory, stays empty.
        /// </summary>
        public static string FormatRemotePath(string Path, bool IsDirectory)
        {
            Path = Path.Replace('\\', '/');
            if (Path.Length == 0)
                return Path;
            if (IsDirectory)
                return Path.EndsWith("/") ? Path : Path + "/";
            return Path.Length > 1 ? Path.TrimEnd('/') : Path;
        }

        /// <summary>
        /// "/a/b.txt" gives "b.txt".
        /// </summary>
        public static string ExtractRemoteFileName(string Path)
        {
            Path = Path.Replace('\\', '/');
            return Path.Substring(Path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// "/a/b.txt" gives "/a/", or "/a" without the separator; a bare name gives "".
        /// </summary>
        public static string ExtractRemoteFilePath(string Path, bool IncludeSeparator)
        {
            Path = Path.Replace('\\', '/');
            int separator = Path.LastIndexOf('/');
            if (separator < 0)
                return String.Empty;
            return Path.Substring(0, IncludeSeparator ? separator + 1 : separator);
        }

        /// <summary>
        /// Wildcards * and ?, ignoring case: "*.TXT" matches "a.txt".
        /// </summary>
        public static bool MatchesFileMask(string FileName, string Mask)
        {
            string pattern = "^" + Regex.Escape(Mask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(FileName, pattern, RegexOptions.IgnoreCase);
        }
    }
}
