using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Checks to see if the SFTP connection is alive or not
	/// </summary>
	public class SFTPCheckIfConnected : FBSFTPBase
	{
		/// <summary>
		/// Returns true only if the connection is alive at the end, either already or after a
		/// successful reconnect.
		/// </summary>
		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
            if (connectionObject.IsConnected())
            {
                Context.SendLogMessage("Connected", StatusType.stSuccess);
                return true;
            }
            else
            {
				if ((bool)GetProperty("ReconnectIfNotConnected"))
				{
					Context.SendLogMessage("Not connected.", StatusType.stInformation);
					try
					{
						connectionObject.Reconnect();
					}
					catch (FBSFTPOperationException fbe)
					{
						Context.SendLogMessage("Reconnection failed: " + fbe.Message, StatusType.stError);
						return false;
					}
					Context.SendLogMessage("Successfully reconnected", StatusType.stSuccess);
					return true;
				}
				else
				{
					Context.SendLogMessage("Not connected.", StatusType.stError);
					return false;
				}
            }
		}

		/// <summary>
		/// The base check would reconnect or fail before this action could report the state itself.
		/// </summary>
		protected override bool CheckConnection(FBSFTPObject connectionObject)
		{
			// we don't need to check the connection because we *are* checking the connection
			return true;
		}
	}
}
