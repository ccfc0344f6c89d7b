/*
 * Checks whether an FTPS connection object is connected and reports the result through messages.
 * When the Reconnect property is set, a disconnected object gets a single Connect attempt.
 * OnExecute returns true when the connection is up or the reconnect succeeds, and false otherwise.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using SBSimpleFTPS;
using System.Security.Cryptography;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FtpsCheckIfConnectedAction : FtpsBaseAction
    {
		private bool Reconnect
		{
			get { return (bool) GetProperty(PropertyReconnect); }
		}
		public override string ActionName { get { return "FTPS Check If Connected"; } }

		public override bool OnExecute(RentaRel.FTPS.FtpsObject connectionObject)
		{
			SendMessage("Checking if connected...");
			if (connectionObject.CheckIfConnected())
			{
				SendMessage(string.Format("{0} connection is connected", ConnectionName), MessageType.Information);
				return true;
			}

			// If Reconnect is not set, a lost connection falls through to the final error message
			// and the method returns false.
			if (Reconnect)
			{
				try
				{
					SendMessage("{0} connection is not connected, attempting to re-connect...", ConnectionName);
					connectionObject.Connect();
					SendMessage("Successfully reconnected", MessageType.Information);
					return true;
				}
				catch (EElFTPSUnacceptedReplyError)
				{
					// An unaccepted server reply is reported with the server's last reply text
					// rather than the exception message.
					SendMessage("Unable to reconnect. " + connectionObject.GetLastReply(), MessageType.Error);
					return false;
				}
				catch (Exception e)
				{
					SendMessage("Unable to reconnect. " + e.Message, MessageType.Error);
					return false;
				}
			}
			
			SendMessage(string.Format("{0} connection is not connected", ConnectionName), MessageType.Error);
			return false;
		}

		public override void OnValidate(ICustomActionValidateContext validationContext)
		{
		}

		/// <summary>
		/// Returns true whatever the connection state; this action does its own connection check in
		/// OnExecute.
		/// </summary>
		protected override bool CheckIfConnected(RentaRel.FTPS.FtpsObject connectionObject)
		{
			return true;
		}
	}
}
