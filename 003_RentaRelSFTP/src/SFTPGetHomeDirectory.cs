/*
 * Asks the server for a user's home directory, reports it, and stores the path in the variable
 * named by HomeDirPath when that property is not empty.
 */
using System;
using System.Text;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using SBSftpCommon;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Wrapper for <see cref="FBSFTPObject.QueryHomeDir"/>
	/// </summary>
	public class SFTPGetHomeDirectory : FBSFTPBase
	{
		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			string username = this.ExpandProperty("Username");
			// Checked after expansion, so a macro that resolves to empty is caught here even
			// though Validate passed.
			if (String.IsNullOrEmpty(username))
			{
				SendMessage("Username is blank", MessageType.Error);
				return false;
			}

            bool useLongPath = (bool)GetProperty("UseLongPath");
			SendMessage("Querying home directory for " + username, MessageType.Notification);
			try
			{
				var path = connectionObject.QueryHomeDir(username, useLongPath);
				SendMessage("Home directory: " + path, MessageType.Complete);
				// The variable name is taken from the raw property text, not expanded.
				string variableName = GetString("HomeDirPath");
				if (!String.IsNullOrEmpty(variableName))
				{
					Context.SetVariable(variableName, path);
				}
			}
			catch (FBSFTPOperationException soe)
			{
				this.SendMessage(soe.Message, MessageType.Error);
				return false;
			}
			return true;
		}

		public override void Validate()
		{
			if (String.IsNullOrEmpty(this.GetString("Username")))
			{
				this.SendValidationError("Username", "No username has been provided.");
			}
		}
	}
}
