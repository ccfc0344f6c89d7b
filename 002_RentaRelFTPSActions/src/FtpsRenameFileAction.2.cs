/*
 * Renames a file on the FTPS server from the expanded source path to the expanded destination
 * path. OnExecute checks that both paths are non-empty before sending the rename, so nothing
 * reaches the server if either is missing. Only two exception types are caught and turned into an
 * error message with a false result; any other exception leaves OnExecute to its caller.
 */
using System.ComponentModel.Composition;
using SBSimpleFTPS;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS;

namespace RentaRel.FTPS.Actions
{
    [Export(typeof(ICustomAction))]
    [AppliesTo("RentaRelFTPS")]
    [CustomActionIcon("RentaRel.FTPSActions.Icons.rentarel_ftps_small.png")]
    sealed class FtpsRenameFileAction : FtpsBaseAction
    {
        private string SourceFile
        {
            get { return ExpandProperty(PropertySourceFile); }
        }

        private string DestinationFile
        {
            get { return ExpandProperty(PropertyDestFile); }
        }

        public override string ActionName
        {
            get { return "FTPS Rename File"; }
        }

        public override bool OnExecute(FtpsObject connectionObject)
        {
            //Check source file is not empty
            if(string.IsNullOrEmpty(SourceFile))
            {
                SendMessage("Source file value is empty", RentaRel.CustomActionApi.MessageType.Error);
                return false;
            }

            //Check destination file is not empty
            if(string.IsNullOrEmpty(DestinationFile))
            {
                SendMessage("Destination file value is empty", RentaRel.CustomActionApi.MessageType.Error);
                return false;
            }

            try
            {
                //Rename file
                connectionObject.RenameFile(SourceFile, DestinationFile);

                SendMessage("File renamed successfully", RentaRel.CustomActionApi.MessageType.Info);

                return true;
            }
            catch(EElFTPSUnacceptedReplyError)
            {
                SendMessage("File rename failed. " + connectionObject.GetLastReply(), RentaRel.CustomActionApi.MessageType.Error);
                return false;
            }
            catch(FtpsOperationException ex)
            {
                SendMessage("File rename failed. " + ex.Message, RentaRel.CustomActionApi.MessageType.Error);
                return false;
            }            
        }

        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
            // Both values are read up front and checked separately, so each missing one raises its
            // own validation error instead of stopping at the first.
            var source = GetString(PropertySourceFile);
            var destination = GetString(PropertyDestFile);

            if(string.IsNullOrEmpty(source))
            {
                SendValidationError("Source File", "No source file specified");
            }

            if(string.IsNullOrEmpty(destination))
            {
                SendValidationError("Destination File", "No destination file specified");
            }
        }
    }
}
