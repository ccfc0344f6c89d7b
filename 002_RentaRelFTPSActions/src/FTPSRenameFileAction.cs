/*
 * Renames a remote file from SourceFile to DestFile on the FTPS connection. Both names are
 * expanded at run time and must be non-empty. OnValidate checks the raw settings and reports each
 * missing one separately.
 */
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSRenameFileAction : FTPSBaseAction
    {
        private const string Property_SourceFile = "SourceFile";
        private const string Property_DestFile = "DestFile";

        private string SourceFile
        {
            get { return this.ExpandProperty(Property_SourceFile); }
        }

        private string DestinationFile
        {
            get { return this.ExpandProperty(Property_DestFile); }
        }

        public override string ActionName
        {
            get { return "FTPS Rename File"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            if (string.IsNullOrEmpty(this.SourceFile))
            {
                this.SendMessage("Source file value is empty", MessageType.Error);
                return false;
            }

            // Both checks run before any server call, so no rename is attempted unless both names
            // are present.
            if (string.IsNullOrEmpty(this.DestinationFile))
            {
                this.SendMessage("Destination file value is empty", MessageType.Error);
                return false;
            }

            try
            {
                // Both names are expanded again at this call, one ExpandProperty read each.
                ConnectionObject.RenameFile(this.SourceFile, this.DestinationFile);

                this.SendMessage("File renamed successfully", MessageType.Info);
                return true;
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                this.SendMessage("File rename failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (FTPSOperationException e)
            {
                // Unlike the other actions, this second handler catches FTPSOperationException
                // only, not Exception.
                this.SendMessage("File rename failed. " + e.Message, MessageType.Error);
                return false;
            }
        }

        public override void OnValidate(Interop.ICustomActionValidateContext ValidationContext)
        {
            var sourceFileValue = this.GetString(Property_SourceFile);
            var destFileValue = this.GetString(Property_DestFile);

            // The two checks run independently, so a setting with neither name raises two
            // validation errors.
            if (string.IsNullOrEmpty(sourceFileValue))
            {
                this.SendValidationError("Source File", "No source file specified");
            }

            if (string.IsNullOrEmpty(destFileValue))
            {
                this.SendValidationError("Destination File", "No destination file specified");
            }
        }
    }
}
