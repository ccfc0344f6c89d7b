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
    /// Downloads a specific file from an FTPS server
    /// </summary>
    internal sealed partial class FtpsDownloadFileAction : FtpsBaseAction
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
        /// The local destination directory
        /// </summary>
        private string DestDirectory
        {
            get { return ExpandProperty(FtpsBaseAction.PropertyDestDirectory); }
        }

        /// <summary>
        /// Boolean flag indicating whether to use a different name for the file locally.
        /// </summary>
        private bool SpecifyNewName
        {
            get { return (bool)GetProperty(PropertySpecifyNewName); }
        }

        /// <summary>
        /// The new name of the file locally
        /// </summary>
        private string NewFileName
        {
            get { return ExpandProperty(FtpsBaseAction.PropertyNewName); }
        }

        /// <summary>
        /// Flag indicating whether to overwrite the file if it exists already
        /// </summary>
        private bool OverwriteExisting
        {
            get { return (bool)GetProperty(PropertyOverwriteExisting); }
        }
        #endregion

        #region Overridden Public Properties

        /// <summary>
        /// Gets the name of the action
        /// </summary>
        public override string ActionName
        {
            get { return "FTPS Download File"; }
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
            string localFileName = String.Empty;
            string serverFileName = String.Empty;

            //validate the user input properties
            if (!RuntimeValidation())
            {
                return false;
            }

            // With a new name the remote name is ignored for the local file; otherwise the last
            // segment of the remote path becomes the local name.
            if (SpecifyNewName == true)
            {
                localFileName = Path.Combine(DestDirectory, NewFileName);
            }
            else
            {
                localFileName = FTPSCommon.ExtractRemoteFileName(RemoteFile);
                localFileName = Path.Combine(DestDirectory, localFileName);
            }

            try
            {
                // Both timestamps are reset before the transfer so that progress throttling and
                // speed start from this download, not from an earlier run.
                _lastProgressEvent = DateTime.Now;
                _downloadStart = DateTime.Now;

                // The server path is rebuilt as the directory part, with a trailing separator,
                // plus the file name, so it always has one separator between them.
                serverFileName = FTPSCommon.ExtractRemoteFilePath(RemoteFile, true);
                serverFileName += FTPSCommon.ExtractRemoteFileName(RemoteFile);

                //send a message
                SendMessage("Downloading '{0}' to '{1}'...", serverFileName, localFileName);

                // The existence check comes before the stream is opened because FileMode.Create
                // truncates an existing file straight away.
                if (File.Exists(localFileName))
                {
                    if (OverwriteExisting == true)
                    {
                        SendMessage(String.Format("File '{0}' exists and will be overwritten", localFileName), MessageType.Warning);
                    }
                    else
                    {
                        SendMessage(String.Format("File '{0}' already exists", localFileName), MessageType.Error);
                        return false;
                    }
                }

                // FileMode.Create makes a new file or truncates an existing one; overwrite
                // permission was settled above.
                using (FileStream writer = new FileStream(localFileName, FileMode.Create, FileAccess.Write))
                {
                    // If the transfer fails, the partly written local file is left in place.
                    connectionObject.DownloadFile(serverFileName, writer);
                }

                SendMessage("Downloaded file successfully", MessageType.Success);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                SendMessage("Download file failed. " + connectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage("Download file failed. " + ex.Message, MessageType.Error);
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
            if (String.IsNullOrEmpty(this.GetString(PropertyRemoteFile)))
            {
                this.SendValidationError("Remote File", "No remote file specified");
            }

            if (String.IsNullOrEmpty(this.GetString(PropertyDestDirectory)))
            {
                this.SendValidationError("Destination Directory", "No destination directory specified");
            }

            // The new name is only required when SpecifyNewName is set.
            string fileName = this.GetString(PropertyNewName);
            if (this.SpecifyNewName == true && String.IsNullOrEmpty(fileName))
            {
                this.SendValidationError("New File Name", "No new file name specified");
            }
        }

        #endregion

        #region Overridden Protected Methods

        /// <summary>
        /// Handles the FtpsObject.MessageSent event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event arguments</param>
        protected override void OnMessageSent(object sender, MessageSentEventArgs e)
        {
            
        }

        /// <summary>
        /// Handles the FtpsObject.ProgressChanged event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event arguments</param>
        protected override void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The base handler runs before throttling, so it still sees every progress event.
            base.OnProgressChanged(sender, e);

            TimeSpan timespan = (DateTime.Now - _lastProgressEvent);
            // Progress is reported at most about every half second, to avoid flooding the build
            // log.
            if (timespan.TotalSeconds < 0.5F)
            {
                return;
            }

            long current = e.Current;
            long total = e.Total;

            TimeSpan downloadTime = (DateTime.Now - _downloadStart);
            // Average speed in bytes per second since the download started, e.g. 5,000,000 bytes
            // after 10 s gives 500,000.
            double speed = current/downloadTime.TotalSeconds;
            
            //calculate percentage complete; an unknown total of zero shows as 0
            int percentage = total == 0 ? 0 : Convert.ToInt32(Math.Round(((double)current/total)*100, MidpointRounding.AwayFromZero));

            //get speed as string
            SpeedItem speedItem = new SpeedItem(speed);
            SizeItem currenSizeItem = new SizeItem(current);
            SizeItem totalSizeItem = new SizeItem(total);

            string progressMessage = String.Format(FtpsBaseAction.ProgressFormatString, speedItem.Speed, speedItem.UnitAsString, currenSizeItem.Size,
                                                currenSizeItem.UnitAsString, totalSizeItem.Size, totalSizeItem.UnitAsString);

            base.Context.SendProgressMessage(progressMessage, percentage);

            // The timestamp is updated only after a report is sent, so skipped events do not push
            // back the next report.
            this._lastProgressEvent = DateTime.Now;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Validates the input properties
        /// </summary>
        /// <returns>True if validation is successful, otherwise false.</returns>
        private bool RuntimeValidation()
        {
            if (String.IsNullOrEmpty(RemoteFile))
            {
                SendMessage("Remote File value is empty", MessageType.Error);
                return false;
            }

            if (String.IsNullOrEmpty(DestDirectory))
            {
                SendMessage("Destination Directory value is empty", MessageType.Error);
                return false;
            }

            // The destination directory must already exist; this action never creates it.
            if (Directory.Exists(DestDirectory) == false)
            {
                SendMessage(String.Format("Destination Directory '{0}' does not exist", DestDirectory), MessageType.Error);
                return false;
            }

            if (SpecifyNewName == true && String.IsNullOrEmpty(NewFileName))
            {
                // This failure is sent with the default message type, unlike the other checks
                // here.
                SendMessage("New File Name value is empty");
                return false;
            }

            return true;
        }

        #endregion
    }
}
