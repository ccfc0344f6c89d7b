// Stand-in for the SecureBlackbox library, which is not to be had here: only the SFTP types and
// members that RentaRel's SFTP actions name. FBSFTPObject (003) does the work on SSH.NET and fills
// these in.
namespace SBSftpCommon
{
    /// <summary>
    /// One directory entry: its name and the "ls -l" style line the server would list it with.
    /// </summary>
    public class TElSftpFileInfo
    {
        public string Name { get; set; }
        public string LongName { get; set; }
    }

    /// <summary>
    /// Permissions for a new file or directory; IncludedAttributes says which attributes to apply
    /// (any flag: the permissions).
    /// </summary>
    public class TElSftpFileAttributes
    {
        public bool UserRead { get; set; }
        public bool UserWrite { get; set; }
        public bool UserExecute { get; set; }
        public bool GroupRead { get; set; }
        public bool GroupWrite { get; set; }
        public bool GroupExecute { get; set; }
        public bool OtherRead { get; set; }
        public bool OtherWrite { get; set; }
        public bool OtherExecute { get; set; }
        public int IncludedAttributes { get; set; }
    }

    /// <summary>
    /// The space on the device that holds a path, in bytes.
    /// </summary>
    public class TElSftpSpaceAvailableReply
    {
        public long BytesOnDevice { get; set; }
        public long UnusedBytesOnDevice { get; set; }
        public long BytesAvailableToUser { get; set; }
        public long UnusedBytesAvailableToUser { get; set; }
        public long BytesPerAllocationUnit { get; set; }
    }
}

namespace SBTypes
{
    /// <summary>
    /// What a download does with a local file that exists: the actions' DownloadMode property holds
    /// these numbers.
    /// </summary>
    public enum TSBFileTransferMode
    {
        ftmOverwrite = 0,
        ftmSkip = 1,
        ftmAppend = 2,
        ftmResume = 3,
    }

    /// <summary>
    /// How downloaded files' local names are cased: the actions' CaseConversion property holds these
    /// numbers.
    /// </summary>
    public enum TSBCaseConversion
    {
        ccNone = 0,
        ccLowerCase = 1,
        ccUpperCase = 2,
    }
}
