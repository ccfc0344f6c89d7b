using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Action that closes a connection that was opened earlier. The base class supplies the
    /// connection object.
    /// </summary>
    sealed class FTPSDisconnectAction : FTPSBaseAction
    {
        #region FTPSBase Members

        public override string ActionName
        {
            get { return "FTPS Disconnect"; }
        }

        /// <summary>
        /// Called when execution thread is already for the action
        /// </summary>
        /// <param name="ConnectionObject">Object representing the FTPS connection</param>
        /// <returns>True on sucess False on failure</returns>
        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            // The message is sent and true is returned only if Disconnect does not throw.
            ConnectionObject.Disconnect();
            SendMessage("Disconnected", MessageType.Status);
            return true;
        }

        /// <summary>
        /// Method that is called when the host needs to valid the action
        /// </summary>
        /// <param name="ValidationContext">Validation context</param>
        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {
            //nothing to validate so do nothing
        }

        #endregion
    }
}
