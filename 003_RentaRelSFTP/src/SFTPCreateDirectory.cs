using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using SBSftpCommon;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Wrapper for the <see cref="FBSFTPObject.CreateDirectory"/> method. Takes directory
	/// permissions into account.
	/// </summary>
	public partial class SFTPCreateDirectory : FBSFTPBase
	{
		private string DirectoryName
		{
			get
			{
				if (null == this._directoryName)
				{
					// Uses the two-argument ExpandProperty overload, unlike the other path
					// properties.
					this._directoryName = this.ExpandProperty("NewDirectoryName", true);
				}

				return this._directoryName;
			}
		}

		private bool FailIfDirectoryExists
		{
			get
			{
				if (null == this._failIfDirectoryExists)
				{
					this._failIfDirectoryExists = (bool)GetProperty("FailIfDirectoryExists");
				}

				return (bool)this._failIfDirectoryExists;
			}
		}

		/// <summary>
		/// Clear all properties before action executes
		/// </summary>
		protected override void OnBeforeExecute()
		{
			this._directoryName = null;
			this._failIfDirectoryExists = null;
		}

		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			// Attributes are built before the existence check, so every permission property is
			// read even when no directory is created.
			TElSftpFileAttributes attributes = this.CreateAttributes();

			// An existing directory is success unless FailIfDirectoryExists is set. Its
			// permissions are left unchanged either way.
			if (connectionObject.DirectoryExists(DirectoryName))
			{
				// choose MessageType to match outcome - if FailIfDirectoryExists is enabled it is failure
				MessageType result = FailIfDirectoryExists ? MessageType.Error : MessageType.Notification;
				SendMessage("Directory already exists: " + DirectoryName, result);
				return !FailIfDirectoryExists;
			}

			try
			{
				connectionObject.CreateDirectory(DirectoryName, attributes);
			}
			catch (FBSFTPOperationException soe)
			{
				this.SendMessage(soe.Message, MessageType.Error);
				return false;
			}

			this.SendCompleteMessage("Directory created: " + DirectoryName);
			return true;
		}

		/// <summary>
		/// Maps the nine read, write and execute flags for user, group and other onto the attribute
		/// object. Unticked boxes send no access for that bit.
		/// </summary>
		private TElSftpFileAttributes CreateAttributes()
		{
			TElSftpFileAttributes attributes = new TElSftpFileAttributes();

			attributes.UserRead = (bool)GetProperty("UserReadPermission");
			attributes.UserWrite = (bool)GetProperty("UserWritePermission");
			attributes.UserExecute = (bool)GetProperty("UserExecutePermission");

			attributes.GroupRead = (bool)GetProperty("GroupReadPermission");
			attributes.GroupWrite = (bool)GetProperty("GroupWritePermission");
			attributes.GroupExecute = (bool)GetProperty("GroupExecutePermission");

			attributes.OtherRead = (bool)GetProperty("OtherReadPermission");
			attributes.OtherWrite = (bool)GetProperty("OtherWritePermission");
			attributes.OtherExecute = (bool)GetProperty("OtherExecutePermission");

			// we cannot allow TElSftpFileAttributes to determine which attributes to
			// set since they are always set (read bit zero means no read access), we
			// just always include all attributes as settable.
			attributes.IncludedAttributes = 32;

			return attributes;
		}

		public override void Validate()
		{
			if (String.IsNullOrEmpty(this.GetString("NewDirectoryName")))
			{
				this.SendValidationError("NewDirectoryName", "No new directory name has been provided.");
			}
		}
	}
}
