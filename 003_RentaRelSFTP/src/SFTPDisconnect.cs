/*
 * Closes the named connection; because FBSFTPBase checks the connection first, an already lost
 * connection either fails the action or, with TryReconnect, is reopened and then closed.
 */
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Disconnects an open SFTP connection.
	/// </summary>
	public class SFTPDisconnect : FBSFTPBase
	{
		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			connectionObject.Disconnect();
			Context.SendLogMessage("Disconnected", StatusType.stSuccess);
			return true;
		}
	}
}
