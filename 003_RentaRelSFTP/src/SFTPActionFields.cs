using SBTypes;

namespace RentaRel.SFTP
{
	// The other parts of the SFTP actions' partial classes: what their files use and declare nowhere
	// else. A null cache field means "not read yet in this run".

	public abstract partial class FBSFTPBase
	{
		/// <summary>
		/// Set by the terminate event; Execute resets it at the start of each run.
		/// </summary>
		private bool _setTerminate;

		/// <summary>
		/// The acquired connection, held only for the length of one Execute.
		/// </summary>
		protected FBSFTPObject ConnectionObject { get; private set; }

		protected abstract bool OnExecute(FBSFTPObject connectionObject);
	}

	public partial class SFTPConnect
	{
		/// <summary>
		/// Lives as long as the action; it is the object registered with the project by name.
		/// </summary>
		private FBSFTPObject ConnectObject { get; set; }
	}

	public partial class SFTPCopyRemoteFile
	{
		private string _source;
		private string _destination;
		private bool? _overwrite;
	}

	public partial class SFTPCreateDirectory
	{
		private string _directoryName;
		private bool? _failIfDirectoryExists;
	}

	public partial class SFTPDownloadFile
	{
		private string _remoteFile;
		private string _localFile;
		private TSBFileTransferMode? _mode;
	}

	public partial class SFTPDownloadFiles
	{
		private string _currentFile;
		private string _localPath;
		private string _remotePath;
		private string _remoteMask;
		private bool? _caseSensitive;
		private bool? _recursive;
		private TSBFileTransferMode? _downloadMode;
		private TSBCaseConversion? _caseConversion;
	}
}
