/*
 * Sends the FTP NOOP command, accepting only reply code 200, and reports success or failure. The
 * action has no settings, so it validates nothing.
 */
using System;
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSNoopAction : FTPSBaseAction
    {
        public override string ActionName
        {
            get { return "FTPS No-op"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            try
            {
                // Any reply other than 200 surfaces as EElFTPSUnacceptedReplyError, which is
                // logged below with the server's last reply.
                ConnectionObject.SendCommand("NOOP", new short[] { 200 });

                this.SendMessage("Send No-op successfull", MessageType.Info);
                return true;
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                this.SendMessage("Send No-op failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception e)
            {
                this.SendMessage("Send No-op failed. " + e.Message, MessageType.Error);
                return false;
            }
        }

        public override void OnValidate(Interop.ICustomActionValidateContext ValidationContext)
        {
            
        }
    }
}
