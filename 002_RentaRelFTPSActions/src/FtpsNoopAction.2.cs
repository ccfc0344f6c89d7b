/*
 * Sends an FTP NOOP command over the supplied FTPS connection and returns true only if the call
 * completes without an exception; the action has no properties, so validation does nothing.
 */
using System;
using System.ComponentModel.Composition;
using SBSimpleFTPS;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS;

namespace RentaRel.FTPS.Actions
{
    [Export(typeof(ICustomAction))]
    [AppliesTo("RentaRelFTPS")]
    [CustomActionIcon("RentaRel.FTPSActions.Icons.rentarel_ftps_small.png")]
    sealed class FtpsNoopAction : FtpsBaseAction
    {
        public override string ActionName
        {
            get { return "FTPS No-op"; }
        }

        public override bool OnExecute(FtpsObject connectionObject)
        {
            try
            {
                //Send no-op requests
                connectionObject.SendCommand("NOOP", 200);

                SendMessage("Send No-op successfull", RentaRel.CustomActionApi.MessageType.Info);

                return true;
            }
            catch(EElFTPSUnacceptedReplyError)
            {
                // For a rejected reply, the server's last reply text is reported because it says
                // more than the exception message; any other exception reports its own message.
                SendMessage("Send No-op failed. " + connectionObject.GetLastReply(), RentaRel.CustomActionApi.MessageType.Error);
                return false;
            }
            catch(Exception ex)
            {
                SendMessage("Send No-op failed. " + ex.Message, RentaRel.CustomActionApi.MessageType.Error);
                return false;
            }
        }        

        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
            //No properties to validate
        }
    }
}
