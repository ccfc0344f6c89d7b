/*
 * Copies one remote file to another path on the server over the shared connection. Source,
 * Destination and AllowOverwrite are read lazily from properties and cached in fields whose null
 * value means "not yet read". OnBeforeExecute clears these fields so that each run reads current
 * values. A blank source or destination fails the action before any remote call is made.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using SBSftpCommon;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Wrapper for the <see cref="FBSFTPObject.RemoteCopyFile"/> method
	/// </summary>
	public partial class SFTPCopyRemoteFile : FBSFTPBase
	{
		private string Source
		{
			get
			{
				// Null, not empty, marks the value as unread; an empty expansion is cached and
				// then reported as blank in OnExecute.
				if (null == this._source)
				{
					this._source = this.ExpandProperty("Source");
				}

				return this._source;
			}
		}

		private string Destination
		{
			get
			{
				if (null == this._destination)
				{
					this._destination = this.ExpandProperty("Destination");
				}

				return this._destination;
			}
		}

		private bool AllowOverwrite
		{
			get
			{
				// The field is a nullable bool, so null means the property has not been read yet
				// in this run.
				if (null == _overwrite)
				{
					this._overwrite = (bool)GetProperty("AllowOverwrite");
				}

				return (bool)this._overwrite;
			}
		}

		/// <summary>
		/// Clear cached values before executing
		/// </summary>
		protected override void OnBeforeExecute()
		{
			// Without this reset, a second run would reuse the values expanded in the first, even
			// if the variables behind them had changed.
			this._destination = null;
			this._source = null;
			this._overwrite = null;
		}

		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			if (String.IsNullOrEmpty(Source))
			{
				SendMessage("Source is blank", MessageType.Error);
				return false;
			}

			if (String.IsNullOrEmpty(Destination))
			{
				SendMessage("Destination is blank", MessageType.Error);
				return false;
			}

			SendMessage(string.Format("Copying remote file '{0}' to '{1}'.",Source, Destination), MessageType.Notification);

			try
			{
				// The overwrite flag is passed straight to the connection object.
				connectionObject.RemoteCopyFile(Source, Destination, AllowOverwrite);
			}
			catch (FBSFTPOperationException soe)
			{
				this.SendMessage(soe.Message, MessageType.Error);
				return false;
			}

			// Skipped if a stop was requested, since SendCompleteMessage checks
			// ActionStoppedByUser.
			this.SendCompleteMessage("File successfully copied.");
			return true;
		}

		public override void Validate()
		{
			// Validation checks the raw property text, while OnExecute checks the expanded value.
			if (String.IsNullOrEmpty(this.GetString("Source")))
			{
				this.SendValidationError("Source", "No source filename has been provided.");
			}

			if (String.IsNullOrEmpty(this.GetString("Destination")))
			{
				this.SendValidationError("Destination", "No destination filename has been provided.");
			}
		}
	}
}
