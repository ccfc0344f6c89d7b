/*
 * Moves the FTPS session up one directory level and reports the result. Any exception returns
 * false, so the caller sees a failed action. The optional LogAfterChange flag adds the new current
 * directory to the log.
 */
using System;
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSChangeUpDirectoryAction : FTPSBaseAction
    {
        private const string Property_LogAfterChange = "LogAfterChange";

        private bool LogAfterChange
        {
            get { return (bool)this.GetProperty(Property_LogAfterChange); }
        }

        public override string ActionName
        {
            get { return "FTPS Change Up Directory"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            try
            {
                ConnectionObject.ChangeUpDirectory();

                if (LogAfterChange)
                {
                    // This is queried after ChangeUpDirectory succeeds, so the logged path is the
                    // parent directory, at Detail level.
                    this.SendMessage(ConnectionObject.GetCurrentDirectory(), MessageType.Detail);
                }

                this.SendMessage("Changed up directory successfully", MessageType.Info);
                return true;
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                this.SendMessage("Change up directory failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception e)
            {
                this.SendMessage("Change up directory failed. " + e.Message, MessageType.Error);
                return false;
            }
        }

        /// <summary>
        /// No settings need checking, because the only property is the boolean LogAfterChange.
        /// </summary>
        public override void OnValidate(Interop.ICustomActionValidateContext ValidationContext)
        {
        }
    }
}
