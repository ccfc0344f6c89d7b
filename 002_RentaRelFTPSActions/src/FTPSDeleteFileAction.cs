/*
 * Deletes one remote file named by the expanded RemoteFile property. The path is first normalised
 * with FTPSCommon.FormatRemotePath in file mode, and the resolved path and the outcome are logged.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Utilities;
using SBSimpleFTPS;

namespace RentaRel.FTPS.Actions
{
    sealed class FTPSDeleteFileAction : FTPSBaseAction
    {
        protected const string Property_RemoteFile = "RemoteFile";

        #region Action Properties

        string RemoteFile { get { return ExpandProperty(Property_RemoteFile); } }

        #endregion

        #region StandardAction Overrides

        public override string ActionName
        {
            get { return "FTPS Delete File"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            // The expanded value is checked here, because OnValidate only sees the stored string.
            if (String.IsNullOrEmpty(RemoteFile))
            {
                SendMessage("Remote file value is empty", MessageType.mtError);
                return false;
            }

            try
            {
                // The false argument formats the value as a file path, in contrast to the true,
                // directory form used by the multi-file download.
                var FullPath = FTPSCommon.FormatRemotePath(RemoteFile, false);

                SendMessage("Deleting file '{0}'...", FullPath);
                ConnectionObject.DeleteFile(FullPath);
                SendMessage("File deleted successfully", MessageType.mtInformation);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                // Unaccepted replies are reported with the server's last reply text; other
                // exceptions are reported with their message.
                SendMessage("Delete file failed. " + ConnectionObject.GetLastReply(), MessageType.mtError);
                return false;
            }
            catch (Exception e)
            {
                SendMessage("Delete file failed. " + e.Message, MessageType.mtError);
                return false;
            }

            // Reached only when DeleteFile returned without throwing.
            return true;
        }

        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {
            var _remote = GetString(Property_RemoteFile);

            if (string.IsNullOrEmpty(_remote))
            {
                SendValidationError("Remote File", "No remote file specified");
            }
        }

        #endregion
    }
}
