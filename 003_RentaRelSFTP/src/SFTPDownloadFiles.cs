/*
 * Downloads every remote file that matches a mask under a remote path into a local directory,
 * optionally recursing, inside one message group. All settings are read lazily and cached, and
 * OnBeforeExecute clears them together with _currentFile. OnFileOperation records each file's
 * remote path as its transfer starts, and OnProgressChanged uses that name in its percentage
 * messages.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using SBTypes;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Wrapper for the <see cref="FBSFTPObject.DownloadFiles"/> method
	/// </summary>
	public partial class SFTPDownloadFiles : FBSFTPBase
	{
		private string LocalPath
		{
			get
			{
				if (null == this._localPath)
				{
					this._localPath = this.ExpandProperty("LocalPath");
				}

				return this._localPath;
			}
		}

		private string RemotePath
		{
			get
			{
				if (null == this._remotePath)
				{
					this._remotePath = this.ExpandProperty("RemotePath");
				}

				return this._remotePath;
			}
		}

		private string RemoteMask
		{
			get
			{
				if (null == this._remoteMask)
				{
					this._remoteMask = this.ExpandProperty("RemoteMask");
				}

				return this._remoteMask;
			}
		}

		private bool CaseSensitive
		{
			get
			{
				if (null == this._caseSensitive)
				{
					this._caseSensitive = (bool)GetProperty("CaseSensitive");
				}

				return (bool)this._caseSensitive;
			}
		}

		private bool Recursive
		{
			get
			{
				if (null == this._recursive)
				{
					this._recursive = (bool)GetProperty("Recursive");
				}

				return (bool)this._recursive;
			}
		}

		private TSBFileTransferMode DownloadMode
		{
			get
			{
				if (null == this._downloadMode)
				{
					this._downloadMode = (TSBFileTransferMode)(int)GetProperty("DownloadMode");
				}

				return (TSBFileTransferMode)this._downloadMode;
			}
		}

		private TSBCaseConversion CaseConversion
		{
			get
			{
				if (null == this._caseConversion)
				{
					this._caseConversion = (TSBCaseConversion)(int)GetProperty("CaseConversion");
				}

				return (TSBCaseConversion)this._caseConversion;
			}
		}

		/// <summary>
		/// Clear all properties befoer executing.
		/// </summary>
		protected override void OnBeforeExecute()
		{
			// Cleared so that progress from a new run is not labelled with the last file of the
			// previous run.
			_currentFile = null;

			_localPath = null;
			_remotePath = null;
			_remoteMask = null;
			_caseSensitive = null;
			_downloadMode = null;
			_caseConversion = null;
			_recursive = null;
		}

		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			// Path and mask are joined with no separator, for example "/data/" + "*.csv", so the
			// group title depends on RemotePath ending in a slash.
			this.StartMessageGroup("Downloading files from: " + this.RemotePath + this.RemoteMask);
			
			connectionObject.AsciiMode = this.AsciiMode;

			try
			{
				// The argument order is local path, mask, then remote path.
				connectionObject.DownloadFiles(this.LocalPath, RemoteMask, RemotePath, CaseSensitive, Recursive, DownloadMode, CaseConversion);
			}
			catch (FBSFTPOperationException soe)
			{
				SendMessage(soe.Message, MessageType.Error);
				return false;
			}
			finally
			{
				// The group is closed whether the download succeeds or throws.
				this.EndMessageGroup();
			}

			this.SendCompleteMessage("Files downloaded from: " + this.RemotePath + this.RemoteMask + " to: " + this.LocalPath);
			return true;
		}

		public override void Validate()
		{
			if (String.IsNullOrEmpty(GetString("RemoteMask")))
			{
				SendValidationError("RemoteMask", "The remote mask has not been provided.");
			}

			if (String.IsNullOrEmpty(GetString("RemotePath")))
			{
				SendValidationError("RemotePath", "The remote path to download the files from has not been provided.");
			}
		}

		protected override void OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			base.OnProgressChanged(sender, e);
			// Progress is not reported until the first file operation has set _currentFile.
			if (!e.Cancel && !String.IsNullOrEmpty(this._currentFile) && e.Total > 0)
			{
				int percent = e.Current == 0 ? 0 : (int)((e.Current * 100) / e.Total);
				Context.SendProgressMessage("Downloading " + this._currentFile, percent);
			}
		}

		protected override void OnFileOperation(object sender, FileOperationEventArgs e)
		{
			base.OnFileOperation(sender, e);
			// When the base handler cancelled because of a stop, no notification is sent and the
			// current file is left unchanged.
			if (!e.Cancel)
			{
				Context.SendProgressMessage("Downloading " + e.RemotePath, 0);
				SendMessage("Downloading file: " + e.RemotePath, MessageType.Notification);
				// Remembered for the progress events that follow, until the next file starts.
				this._currentFile = e.RemotePath;
			}
		}
	}
}
