/*
 * Queries the free space for a remote path into a reply object and reports the bytes available to
 * the user. It then copies five reply values into variables whose names come from properties,
 * skipping any property left empty.
 */
using System;
using SBSftpCommon;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Wrapper for <see cref="FBSFTPObject.QueryAvailableSpace"/> 
	/// </summary>
	public class SFTPGetSpaceFree : FBSFTPBase
	{
		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			string path = this.ExpandProperty("Path");
			// The reply is created empty here and filled in by QueryAvailableSpace.
			TElSftpSpaceAvailableReply reply = new TElSftpSpaceAvailableReply();

			SendMessage("Querying available space in " + path, MessageType.Notification);
			try
			{
				connectionObject.QueryAvailableSpace(path, reply);
			}
			catch (FBSFTPOperationException soe)
			{
				this.SendMessage(soe.Message, MessageType.Error);
				return false;
			}
			
			SendMessage("Bytes Available To User:" + reply.BytesAvailableToUser.ToString(), MessageType.Complete);

			SetVariableWithNameFromProperty("UnusedBytesAvailableToUserVariable", reply.UnusedBytesAvailableToUser);
			SetVariableWithNameFromProperty("BytesAvailableToUserVariable", reply.BytesAvailableToUser);
			SetVariableWithNameFromProperty("BytesOnDeviceVariable", reply.BytesOnDevice);
			SetVariableWithNameFromProperty("UnusedBytesOnDeviceVariable", reply.UnusedBytesOnDevice);
			SetVariableWithNameFromProperty("BytesPerAllocationUnitVariable", reply.BytesPerAllocationUnit);

			return true;
		}

		private void SetVariableWithNameFromProperty(string property, object value)
		{
			// The name is used as typed, without expansion; for example, if only
			// BytesOnDeviceVariable is set, just one variable is written.
			var name = GetString(property);
			if (!String.IsNullOrEmpty(name))
			{
				Context.SetVariable(name, value);
			}
		}

		public override void Validate()
		{
			if (String.IsNullOrEmpty(this.GetString("Path")))
			{
				this.SendValidationError("Path", "No path has been provided.");
			}
		}
	}
}
