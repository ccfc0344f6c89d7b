/*
 * Reads the FTPS session's current remote directory and logs it at Detail level. When
 * OutputVariable is set, it also stores the directory in that workflow variable.
 */
using System;
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSGetRemoteDirectoryAction : FTPSBaseAction
    {
        private const string Property_OutputVariable = "OutputVariable";

        private string OutputVariable
        {
            get
            {
                return this.GetString(Property_OutputVariable);
            }
        }

        public override string ActionName
        {
            get { return "FTPS Get Remote Directory"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            string currentDirectory;

            try
            {
                this.SendMessage("Getting remote directory...");

                currentDirectory = ConnectionObject.GetCurrentDirectory();
                this.SendMessage(string.Format("Remote directory is '{0}'...", currentDirectory), MessageType.Detail);
                
                if (!string.IsNullOrEmpty(this.OutputVariable))
                {
                    // This sits inside the same try as the directory query, so a failed
                    // SetVariable fails the whole action. The checksum and command actions, by
                    // contrast, ignore that error.
                    Context.SetVariable(this.OutputVariable, currentDirectory);
                }

                this.SendMessage("Get remote directory completed successfully", MessageType.Info);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                // An unaccepted reply is reported with the server's own reply text.
                this.SendMessage("Get remote directory failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception e)
            {
                this.SendMessage("Get remote directory failed. " + e.Message, MessageType.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Nothing to check, because OutputVariable is optional.
        /// </summary>
        public override void OnValidate(Interop.ICustomActionValidateContext ValidationContext)
        {
            
        }
    }
}
