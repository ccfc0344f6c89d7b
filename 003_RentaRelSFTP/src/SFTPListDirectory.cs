/*
 * Lists the remote entries that match a mask, sends each name as a notification inside a message
 * group, and can also store all names, one per line, in a variable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using SBSftpCommon;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Wrapper for <see cref="FBSFTPObject.ListDirectory"/> method
	/// </summary>
	public class SFTPListDirectory : FBSFTPBase
	{
		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			// The trailing slash makes path and mask join correctly, for example "/data/" +
			// "*.txt", both in the group title and in the listing call.
			string remotePath = FBSFTPUtils.IncludeTrailingSlash(this.ExpandProperty("RemotePath"));
			string remoteMask = this.ExpandProperty("RemoteMask");
			bool caseSensitive = (bool)GetProperty("CaseSensitive");
			bool includeFiles = (bool)GetProperty("IncludeFiles");
			bool includeDirectories = (bool)GetProperty("IncludeDirectories");
			bool suppressParentDirectories = (bool)GetProperty("SuppressParentDirectories");
			bool longFilenames = (bool)GetProperty("LongFilenames");
			// Unlike the variable names in the other actions, which are read raw, this name is
			// expanded.
			string localVariable = this.ExpandProperty("LogListingToVariable");

			this.StartMessageGroup("Listing files in: " + remotePath + remoteMask);

			try
			{
				IEnumerable<TElSftpFileInfo> listing;
				try
				{
					listing = connectionObject.ListDirectory(remotePath, remoteMask, caseSensitive, includeFiles, includeDirectories);
				}
				catch (FBSFTPOperationException soe)
				{
					SendMessage(soe.Message, MessageType.Error);
					return false;
				}

				StringBuilder filenames = new StringBuilder();
				foreach (TElSftpFileInfo info in listing)
				{
					// The comparison uses the short Name even when long names are being output.
					if (suppressParentDirectories && (info.Name == "." || info.Name == ".."))
					{
						// skip it
						continue;
					}

					string name = longFilenames ? info.LongName : info.Name;

					// AppendLine adds a line break after every name, so a non-empty value ends
					// with one.
					filenames.AppendLine(name);
					SendMessage(name, MessageType.Notification);
				}

				if (!String.IsNullOrEmpty(localVariable))
				{
					// An empty listing stores an empty string, as long as a variable is named.
					this.Context.SetVariable(localVariable, filenames.ToString());
				}
			}
			finally
			{
				// Runs on every exit, including the early return after a failed listing, so the
				// group is always closed.
				this.EndMessageGroup();
			}

			return true;
		}

		public override void Validate()
		{
			if (String.IsNullOrEmpty(this.GetString("RemoteMask")))
			{
				this.SendValidationError("RemoteMask", "The remote mask has not been provided.");
			}
		}
	}
}
