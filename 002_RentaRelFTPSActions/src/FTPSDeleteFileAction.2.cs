#region Using Directives

using System;
using System.IO;

using SBSimpleFTPS;

using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Interop;
using RentaRel.FTPS.Events;
using RentaRel.FTPS.Utilities;

#endregion

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Deletes a remote file from an FTPS server
    /// </summary>
    internal sealed class FtpsDeleteFileAction : FtpsBaseAction
    {
        #region Private Properties

        /// <summary>
        /// The name of the remote file to be deleted
        /// </summary>
        private string RemoteFile
        {
            get { return ExpandProperty(FtpsBaseAction.PropertyRemoteFile); }
        }

        #endregion

        #region Overridden Public Properties

        /// <summary>
        /// Gets the name of the action
        /// </summary>
        public override string ActionName
        {
            get { return "FTPS Delete File"; }
        }

        #endregion

        #region Overridden Public Methods

        /// <summary>
        /// Executes the action
        /// </summary>
        /// <param name="connectionObject">An instance of the component object created in <see cref="FtpsBaseAction.InitializeComponentObject"/></param>
        /// <returns>True if the action executes successfully, otherwise false.</returns>
        public override bool OnExecute(FtpsObject connectionObject)
        {
            // The expanded value is checked because a variable may expand to nothing at run time.
            if (String.IsNullOrEmpty(this.RemoteFile))
            {
                SendMessage("Remote file value is empty", MessageType.Error);
                return false;
            }

            try
            {
                // The path is formatted without a trailing separator because it names a file, not
                // a directory.
                string serverFileName = FTPSCommon.FormatRemotePath(RemoteFile, false);

                SendMessage("Deleting file '{0}'...", serverFileName);
                connectionObject.DeleteFile(serverFileName);
                SendMessage("File deleted successfully", MessageType.Success);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                // An unaccepted reply is reported with the server's last reply, which says more
                // than the exception message.
                SendMessage("Delete file failed. " + connectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage("Delete file failed. " + ex.Message, MessageType.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validate the action properties
        /// </summary>
        /// <param name="validationContext">The set of properties required for validation</param>
        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
            // Checks the unexpanded property, since expansion only happens at run time.
            if (String.IsNullOrEmpty(this.GetString(PropertyRemoteFile)))
            {
                this.SendValidationError("Remote File", "No remote file specified");
            }
        }

        #endregion
    }
}
