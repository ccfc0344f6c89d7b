/*
 * Reports whether the named FTPS connection is live and, when the Reconnect property is set, tries
 * to connect it again. The action succeeds only if the connection ends up connected. It overrides
 * the base connection check to pass unconditionally, so the base Execute neither fails nor
 * reconnects before this action's own check runs, and the base TryReconnect flag has no effect
 * here.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Utilities;
using SBSimpleFTPS;

namespace RentaRel.FTPS.Actions
{
    sealed class FTPSCheckIfConnectedAction : FTPSBaseAction
    {
        protected const string Property_Reconnect = "Reconnect";

        #region Action Properties

        /// <summary>
        /// Separate from the base TryReconnect flag; only this property decides whether OnExecute
        /// calls Connect.
        /// </summary>
        bool Reconnect { get { return (Boolean)GetProperty(Property_Reconnect); } }

        #endregion

        #region StandardAction Overrides

        public override string ActionName
        {
            get { return "FTPS Check If Connected"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            SendMessage("Checking if connected...");

            // Check if we are connected
            var IsConnected = ConnectionObject.CheckIfConnected();

            if (IsConnected)
            {
                SendMessage(String.Format("{0} connection is connected", ConnectionName), MessageType.mtInformation);
                return true;
            }
            else
            {
                // Reconnect if set
                if (Reconnect)
                {
                    try
                    {
                        // Uses the format-argument overload of SendMessage, so ConnectionName
                        // fills the {0} placeholder.
                        SendMessage("{0} connection is not connected, attempting to re-connect...", ConnectionName);
                        ConnectionObject.Connect();
                        SendMessage("Successfully reconnected", MessageType.mtInformation);
                        return true;
                    }
                    catch (EElFTPSUnacceptedReplyError)
                    {
                        // An unaccepted server reply is reported with the server's last reply text
                        // rather than the exception message; any other exception is reported with
                        // its own message.
                        SendMessage("Unable to reconnect. " + ConnectionObject.GetLastReply(), MessageType.mtError);
                        return false;
                    }
                    catch (Exception e)
                    {
                        SendMessage("Unable to reconnect. " + e.Message, MessageType.mtError);
                        return false;
                    }
                }
                else
                {
                    SendMessage(String.Format("{0} connection is not connected", ConnectionName), MessageType.mtError);
                    return false;
                }
            }
        }

        /// <summary>
        /// Nothing beyond the connection name needs checking, and the base Validate already checks
        /// that.
        /// </summary>
        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {

        }

        #endregion

        // We don't try and reconnect on this one because we do a reconnect in the action
        protected override bool CheckIfConnected(FTPSObject ConnectionObject)
        {
            return true;
        }
    }
}
