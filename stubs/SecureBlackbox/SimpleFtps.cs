// Stand-in for the SecureBlackbox library, which is not to be had here: only the FTPS types and
// members that RentaRel's FTPS actions name. FTPSObject (002) does the work on FluentFTP; a listing
// line is parsed by FluentFTP's listing parser.
using System;
using System.Collections.Generic;
using FluentFTP;
using FluentFTP.Helpers;

namespace SBSimpleFTPS
{
    /// <summary>
    /// The server refused a command: ErrorCode is its reply code.
    /// </summary>
    public class EElFTPSUnacceptedReplyError : Exception
    {
        public EElFTPSUnacceptedReplyError(int errorCode)
            : base(String.Format("Unaccepted server reply (error code is {0})", errorCode))
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    /// <summary>
    /// The kinds of listing entry. TFileType.ftFile and TSBFTPEntryType.File are the same value.
    /// </summary>
    public static class TSBFTPEntryType
    {
        public const int Directory = 1;
        public const int File = 2;
        public const int SymbollicLink = 3;
        public const int SpecialFile = 4;
    }

    public static class TFileType
    {
        public const int ftFile = TSBFTPEntryType.File;
    }

    /// <summary>
    /// One entry of a directory listing.
    /// </summary>
    public class TSBFTPFileInfo
    {
        public int FileType { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public DateTime FileDate { get; set; }
    }

    public static class TElSimpleFTPSClient
    {
        private static readonly FtpListParser Parser = NewParser();

        /// <summary>
        /// Parses one line of a LIST reply; a line that is no entry, such as "total 8", throws.
        /// </summary>
        public static void ParseFileListEntry(string entry, ref TSBFTPFileInfo info)
        {
            FtpListItem item;
            lock (Parser)
                item = Parser.ParseSingleLine("/", entry, new List<FtpCapability>(), false);
            if (item == null || String.IsNullOrEmpty(item.Name))
                throw new FormatException("Not a listing entry: " + entry);
            info = new TSBFTPFileInfo
            {
                FileType = item.Type == FtpObjectType.Directory ? TSBFTPEntryType.Directory
                    : item.Type == FtpObjectType.File ? TSBFTPEntryType.File
                    : item.Type == FtpObjectType.Link ? TSBFTPEntryType.SymbollicLink : TSBFTPEntryType.SpecialFile,
                FileName = item.Name,
                FileSize = item.Size,
                FileDate = item.Modified,
            };
        }

        private static FtpListParser NewParser()
        {
            FtpListParser parser = new FtpListParser(new FtpClient());
            parser.Init(FtpOperatingSystem.Unknown, FtpParser.Auto);
            return parser;
        }
    }
}
