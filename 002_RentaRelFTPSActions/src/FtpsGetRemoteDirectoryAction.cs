/*
 * Reads the FTPS session's current remote directory and logs it, and can also store it in a
 * variable. An unaccepted server reply is reported with the connection's last reply. Any other
 * exception is reported with its message. Both failures return false.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FTPS.Actions
{
    [CauldronAction("FTPS Get Remote Directory", ActionExecutionContext.Execute, typeof(FTPSConnection), DisplayName = "FTPS Get Remote Directory")]
    internal sealed class FtpsGetRemoteDirectoryAction : FtpsBaseAction
    {
        private const string PropertyOutputVariable = "OutputVariable";

        #region Properties 

        private string OutputVariable => GetString(PropertyOutputVariable);

        #endregion

        #region Overrides of FtpsBaseAction

        public override string ActionName => "FTPS Get Remote Directory";

        public override bool OnExecute(FTPSObject connectionObject)
        {
            try
            {
                SendMessage("Getting remote directory...", MessageType.Highlight);

                // This reads the directory the session is in at the moment, which depends on any
                // directory changes made earlier on the same connection.
                var dir = connectionObject.GetCurrentDirectory();

                SendMessage("Remote directory is '{0}'...", dir, MessageType.Highlight);
                // The variable is optional. With no name given, the directory is only logged.
                if (!string.IsNullOrEmpty(OutputVariable))
                {
                    Context.SetVariable(OutputVariable, dir);
                }
                SendMessage("Get remote directory completed successfully", MessageType.Good);
            }
            catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError)
            {
               SendMessage("Get remote directory failed. " + connectionObject.GetLastReply(), MessageType.Error);
               return false;
            }
            catch (Exception ex)
            {
                SendMessage("Get remote directory failed. " + ex.Message, MessageType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The action has no required properties, so there is nothing to validate.
        /// </summary>
        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
        }
        #endregion
    }
}
