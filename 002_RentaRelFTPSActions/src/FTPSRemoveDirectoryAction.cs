/*
 * Deletes one remote directory over the FTPS connection, named by the expanded Directory setting.
 * OnValidate requires the raw setting, and OnExecute rejects an empty expanded value before
 * calling RemoveDirectory.
 */
using System;
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSRemoveDirectoryAction : FTPSBaseAction
    {
        private const string Property_Directory = "Directory";

        private string Directory
        {
            get { return this.ExpandProperty(Property_Directory); }
        }

        public override string ActionName
        {
            get { return "FTPS Remove Directory"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            // Each read of Directory expands the property again. This check stops an empty name
            // from reaching the server.
            if (string.IsNullOrEmpty(this.Directory))
            {
                this.SendMessage("Directory value is empty.", MessageType.Error);
                return false;
            }

            try
            {
                ConnectionObject.RemoveDirectory(this.Directory);

                this.SendMessage("Removed directory successfully", MessageType.Info);
                return true;
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                // A refused reply is reported with the server's last reply text; other exceptions
                // use their own message.
                this.SendMessage("Remove directory failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception e)
            {
                this.SendMessage("Remove directory failed. " + e.Message, MessageType.Error);
                return false;
            }
        }

        public override void OnValidate(Interop.ICustomActionValidateContext ValidationContext)
        {
            string directoryValue = this.GetString(Property_Directory);
            if (string.IsNullOrEmpty(directoryValue))
            {
                this.SendValidationError(Property_Directory, "No directory specified to remove.");
            }
        }
    }
}
