/*
 * Downloads one remote file to a local path. The remote name, local name and transfer mode are
 * read lazily from properties and cached, and OnBeforeExecute resets them. LocalFile also has a
 * setter, so OnExecute can replace a directory with a full file path. Progress events become
 * percentage messages unless the base handler has cancelled them.
 */
using System;
using System.IO;
using SBTypes;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Wrapper for the <see cref="FBSFTPObject.DownloadFile"/> method
	/// </summary>
	public partial class SFTPDownloadFile : FBSFTPBase
	{
		private string RemoteFile
		{
			get
			{
				if (null == _remoteFile)
				{
                    _remoteFile = ExpandProperty("RemoteFile");
				}

				return this._remoteFile;
			}
		}

		private string LocalFile
		{
			get
			{
				if (null == this._localFile)
				{
					this._localFile = ExpandProperty("LocalFile");
				}

				return this._localFile;
			}
			set
			{
				this._localFile = value;
			}
		}

		private TSBFileTransferMode Mode
		{
			get
			{
				if (null == this._mode)
				{
					// The property holds an int, which is unboxed and then converted to the enum.
					this._mode = (TSBFileTransferMode)(int)GetProperty("DownloadMode");
				}

				return (TSBFileTransferMode)this._mode;
			}
		}

		protected override void OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			base.OnProgressChanged(sender, e);
			// The Total > 0 guard avoids a division by zero when the size is unknown or zero.
			if (!e.Cancel && e.Total > 0)
			{
				// Multiplies before dividing to keep precision; for example, Current 512 and Total
				// 2048 give 51200 / 2048 = 25 percent.
				int percent = e.Current == 0 ? 0 : (int)((e.Current * 100) / e.Total);
				this.Context.SendProgressMessage("Downloading " + this.RemoteFile, percent);
			}
		}

		/// <summary>
		/// Clear all properties before action executes
		/// </summary>
		protected override void OnBeforeExecute()
		{
			this._mode = null;
			this._remoteFile = null;
			this._localFile = null;
		}

		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			if (String.IsNullOrEmpty(LocalFile))
			{
				SendMessage("Local filename is blank", MessageType.Error);
				return false;
			}

			if (String.IsNullOrEmpty(RemoteFile))
			{
				SendMessage("Remote filename is blank", MessageType.Error);
				return false;
			}

			// A local path without an extension is taken as a directory, and the remote file name
			// is appended: "C:\in" with "/out/a.csv" gives "C:\in\a.csv". A target file name that
			// has no extension is also treated this way.
			if (String.IsNullOrEmpty(Path.GetExtension(LocalFile)))
			{
				LocalFile = Path.Combine(LocalFile, Path.GetFileName(RemoteFile));
			}

			// The action's setting is copied onto the connection object before each transfer.
			connectionObject.AsciiMode = this.AsciiMode;

			SendMessage("Downloading Remote File : " + RemoteFile, MessageType.Notification);
			SendMessage("To Local File : " + LocalFile, MessageType.Notification);

			try
			{
				// The local path comes first and the remote path second.
				connectionObject.DownloadFile(LocalFile, RemoteFile, Mode);
			}
			catch (FBSFTPOperationException soe)
			{
				SendMessage(String.Format("Failed to download file '{0}'. {1}",RemoteFile, soe.Message), MessageType.Error);
				return false;
			}

			SendCompleteMessage("File downloaded: " + RemoteFile);
			return true;
		}

		public override void Validate()
		{
			if (String.IsNullOrEmpty(this.GetString("RemoteFile")))
			{
				this.SendValidationError("RemoteFile", "The remote file to download has not been provided.");
			}

			if (String.IsNullOrEmpty(this.GetString("LocalFile")))
			{
				this.SendValidationError("LocalFile", "The local path to save the file to has not been provided.");
			}
		}
	}
}
