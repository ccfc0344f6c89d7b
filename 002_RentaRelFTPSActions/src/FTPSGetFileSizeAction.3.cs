#region Using Directives

using System;
using System.Collections.Generic;

using SBSimpleFTPS;

using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Interop;
using RentaRel.FTPS.Utilities;

#endregion

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Gets the size of a remote file on an FTPS server
    /// </summary>
    internal sealed partial class FtpsGetFileSizeAction : FtpsBaseAction
    {
        #region Private Properties

        /// <summary>
        /// The name of the remote file
        /// </summary>
        private string RemoteFile
        {
            get { return ExpandProperty(FtpsBaseAction.PropertyRemoteFile); }
        }

        /// <summary>
        /// An environment variable that is set to the output
        /// </summary>
        private string OutputVariable
        {
            get { return GetString(FtpsBaseAction.PropertyOutputVariable); }
        }

        /// <summary>
        /// Flag indicating whether the file size will be sent to a variable in raw format
        /// </summary>
        private bool RawFileSize
        {
            get { return (bool)GetProperty(PropertyRawFileSize); }
        }

        #endregion

        #region Overridden Public Properties

        /// <summary>
        /// Gets the name of the action
        /// </summary>
        public override string ActionName
        {
            get { return "FTPS Get File Size"; }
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
            if (String.IsNullOrEmpty(this.RemoteFile))
            {
                SendMessage("Remote file value is empty", MessageType.Error);
                return false;
            }

            // A new list on each run keeps entries from earlier runs out of the single-match
            // check.
            this._fileInfoList = new List<TSBFTPFileInfo>();

            //send a message
            SendMessage("Getting file size for '{0}'...", this.RemoteFile);

            SizeItem fileSize;
            string sizeString;

            try
            {
                this.GetFileInfo(connectionObject);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                SendMessage(String.Format("Failed to get file information for remote file '{0}'. {1}", this.RemoteFile, connectionObject.GetLastReply()), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage(String.Format("Failed to get file information for remote file '{0}'. {1}", this.RemoteFile, ex.Message), MessageType.Error);
                return false;
            }

            // Exactly one matching file entry is required.
            if (this._fileInfoList.Count != 1)
            {
                if (this._fileInfoList.Count == 0)
                {
                    SendMessage("No file information found for remote file " + this.RemoteFile, MessageType.Error);
                }
                else
                {
                    SendMessage("Multiple matches returned. Ensure you have specified a valid file name.", MessageType.Error);
                }

                return false;
            }
            
            fileSize = new SizeItem(this._fileInfoList[0].FileSize);
            // The raw form is the plain byte count from RawSize; otherwise SizeItem's formatted
            // text with its unit is used.
            sizeString = this.RawFileSize ? fileSize.RawSize.ToString() : fileSize.ToString();
            SendMessage("File size for '{0}' is {1}", this.RemoteFile, sizeString);

            //set an output variable if it is specified
            if (!String.IsNullOrEmpty(this.OutputVariable))
            {
                try
                {
                    // The variable receives the same text that was logged, raw or formatted.
                    Context.SetVariable(this.OutputVariable, sizeString);
                    SendMessage("Saved file size to variable '{0}'", OutputVariable);
                }
                catch (Exception ex)
                {
                    // A failure to set the variable is logged and fails the action.
                    SendMessage("Unable to save file size to variable. " + ex.Message, MessageType.Error);
                    return false;
                }
            }

            SendMessage("File size retreived successfully", MessageType.Success);

            return true;
        }
        
        /// <summary>
        /// Validates the action properties
        /// </summary>
        /// <param name="validationContext">The set of properties required for validation</param>
        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
            if (String.IsNullOrEmpty(this.GetString(PropertyRemoteFile)))
            {
                this.SendValidationError("Remote File", "No remote file specified");
            }
        }

        #endregion
        
        #region Private Methods

        /// <summary>
        /// Gets information about a remote file
        /// </summary>
        /// <param name="connectionObject">The connection object to use when getting remote file info</param>
        private void GetFileInfo(FtpsObject connectionObject)
        {
            connectionObject.GetDirectoryList(true, RemoteFile);
            foreach (TSBFTPFileInfo fileInfo in connectionObject.DirectoryListing)
            {
                if (fileInfo.FileType == TSBFTPFileType.ftpFile)
                {
                    this._fileInfoList.Add(fileInfo);
                }
            }
        }
        #endregion
    }
}
