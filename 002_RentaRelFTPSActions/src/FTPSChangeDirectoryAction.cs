/*
 * Changes the FTPS session's working directory to a configured path. OnExecute reads the Directory
 * setting through ExpandProperty, rejects an empty result, and then calls ChangeDirectory on the
 * connection it is given. OnValidate checks only the raw, unexpanded setting.
 */
using System;
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSChangeDirectoryAction : FTPSBaseAction
    {
        private const string Property_Directory = "Directory";

        private string Directory
        {
            get { return this.ExpandProperty(Property_Directory); }
        }

        public override string ActionName
        {
            get { return "FTPS Change Directory"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            // The expanded value is checked again here because OnValidate only sees the raw
            // setting. Each read of Directory expands the property anew.
            if (string.IsNullOrEmpty(this.Directory))
            {
                this.SendMessage("Directory value is empty.", MessageType.Error);
                return false;
            }

            try
            {
                this.SendMessage("Changing remote directory to '{0}'...", this.Directory);

                ConnectionObject.ChangeDirectory(this.Directory);

                this.SendMessage("Changed directory successfully.", MessageType.Info);
                return true;
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                // An unaccepted reply is reported with the server's last reply text rather than
                // the exception message. Any other exception falls to the next handler.
                this.SendMessage("Directory change failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception e)
            {
                this.SendMessage("Directory change failed. " + e.Message, MessageType.Error);
                return false;
            }
        }

        public override void OnValidate(Interop.ICustomActionValidateContext ValidationContext)
        {
            var directoryValue = this.GetString(Property_Directory);

            if (string.IsNullOrEmpty(directoryValue))
            {
                this.SendValidationError(Property_Directory, "You must specify a directory to change to.");
            }
        }
    }
}
