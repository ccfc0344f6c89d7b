/*
 * Downloads a single remote file into a local directory, either under its remote name or under a
 * new name taken from the properties. OnExecute checks the expanded properties, builds the local
 * target path and a rebuilt remote path, and then refuses or warns about an existing local file
 * depending on OverwriteExisting. It streams the download into a newly created local file. While
 * the transfer runs, OnProgressChanged turns the connection's progress events into throttled speed
 * and percentage messages, using two time fields that OnExecute sets just before the transfer, and
 * the base MessageSent relay is silenced.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Utilities;
using SBSimpleFTPS;
using System.IO;

namespace RentaRel.FTPS.Actions
{
    sealed class FTPSDownloadFileAction : FTPSBaseAction
    {
        /// <summary>
        /// Placeholders are the speed and its unit, the received size and its unit, then the total
        /// size and its unit, each with two decimals.
        /// </summary>
        const string ProgressFormatString = "Download Speed : {0:0.00} {1}/s - {2:0.00} {3} / {4:0.00} {5} Transfered";
        
        protected const string Property_RemoteFile = "RemoteFile";
        protected const string Property_DestDirectory = "DestDirectory";
        protected const string Property_SpecifyNewName = "SpecifyNewName";
        protected const string Property_NewName = "NewName";
        protected const string Property_OverwriteExisting = "OverwriteExisting";

        /// <summary>
        /// Time of the last progress message sent; events arriving within half a second of it are
        /// dropped.
        /// </summary>
        DateTime _lastProgressEvent;
        /// <summary>
        /// Start of the transfer, used to average the speed over the whole download.
        /// </summary>
        DateTime _downloadStart;

        #region Action Properties

        string RemoteFile { get { return ExpandProperty(Property_RemoteFile); } }
        string DestDirectory { get { return ExpandProperty(Property_DestDirectory); } }
        bool SpecifyNewName { get { return (Boolean)GetProperty(Property_SpecifyNewName); } }
        string NewFileName { get { return ExpandProperty(Property_NewName); } }
        bool OverwriteExisting { get { return (Boolean)GetProperty(Property_OverwriteExisting); } }

        #endregion

        #region StandardAction Overrides

        public override string ActionName
        {
            get { return "FTPS Download File"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            var FullPath = String.Empty;
            var RemotePath = String.Empty;

            // Runs against the expanded values and the local file system, unlike OnValidate, which
            // checks stored strings.
            if (!RuntimeValidation()) { return false; }

            // Make up new path+filename
            if (SpecifyNewName)
            {
                FullPath = Path.Combine(DestDirectory, NewFileName);
            }
            else
            {
                // Without a new name, the local file takes the file-name part extracted from
                // RemoteFile.
                FullPath = FTPSCommon.ExtractRemoteFileName(RemoteFile);
                FullPath = Path.Combine(DestDirectory, FullPath);
            }

            try
            {
                // Setup progress monitoring
                _lastProgressEvent = DateTime.Now;
                _downloadStart = DateTime.Now;

                // Clean up remote path
                RemotePath = FTPSCommon.ExtractRemoteFilePath(RemoteFile, true);
                // The remote path is rebuilt from its directory part, extracted with the directory
                // flag set, followed by the file-name part.
                RemotePath += FTPSCommon.ExtractRemoteFileName(RemoteFile);

                SendMessage("Downloading '{0}' to '{1}'...", RemotePath, FullPath);

                // Check if file exists
                if (File.Exists(FullPath))
                {
                    // Without OverwriteExisting, an existing file stops the action before any
                    // local file is opened; with it, FileMode.Create below truncates the existing
                    // file.
                    if (OverwriteExisting)
                    {
                        SendMessage(String.Format("File '{0}' exists and will be overwritten", FullPath), MessageType.mtWarning);
                    }
                    else
                    {
                        SendMessage(String.Format("File '{0}' already exists", FullPath), MessageType.mtError);
                        return false;
                    }
                }

                // Create local file
                using (FileStream TempFile = new FileStream(FullPath, FileMode.Create, FileAccess.Write))
                {
                    // Do the download
                    ConnectionObject.DownloadFile(RemotePath, TempFile);
                }

                // The using block has closed the local stream by this point.
                SendMessage("Downloaded file successfully", MessageType.mtInformation);

                return true;
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                SendMessage("Download file failed. " + ConnectionObject.GetLastReply(), MessageType.mtError);
                return false;
            }
            catch (Exception e)
            {
                SendMessage("Download file failed. " + e.Message, MessageType.mtError);
                return false;
            }
        }

        /// <summary>
        /// Checks stored strings only, and requires NewName only when SpecifyNewName is set.
        /// </summary>
        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {
            var _remote = GetString(Property_RemoteFile);
            var _destdir = GetString(Property_DestDirectory);
            var _newname = GetString(Property_NewName);

            if (string.IsNullOrEmpty(_remote))
            {
                SendValidationError("Remote File", "No remote file specified");
            }

            if (string.IsNullOrEmpty(_destdir))
            {
                SendValidationError("Destination Directory", "No destination directory specified");
            }

            if (SpecifyNewName && string.IsNullOrEmpty(_newname))
            {
                SendValidationError("New File Name", "No new file name specified");
            }
        }

        protected override void OnMessageSent(object Sender, RentaRel.FTPS.Events.MessageSentEventArgs e)
        {
            // Since we won't use "Message Sent" event to describe the progress of the action,
            // we will disable it so that the message doesn't show in the log window.
        }

        // Called when the connection object sends a progress event
        protected override void OnProgressChanged(object Sender, RentaRel.FTPS.Events.ProgressChangedEventArgs e)
        {
            // Calls the base handler first so that a stop request still cancels the transfer even
            // when this event is throttled away.
            base.OnProgressChanged(Sender, e);

            // Throttle progress updates
            var Seconds = DateTime.Now - _lastProgressEvent;
            // Because _lastProgressEvent and _downloadStart are set together, this also keeps the
            // elapsed Time below at roughly half a second or more, so the speed division does not
            // use a near-zero time.
            if (Seconds.TotalSeconds < 0.5) { return; }

            var Received = e.Current;
            var Total = e.Total;

            // Calculate rough download speed
            var Time = DateTime.Now - _downloadStart;
            var SpeedAsDouble = Received / Time.TotalSeconds;

            // Calculate the page progress; an unknown total of zero shows as 0 percent
            var PercentDouble = Total == 0 ? 0 : (Convert.ToDouble(Received) / Convert.ToDouble(Total)) * 100;

            // We need to round it off as double.ToString() doesn't round
            PercentDouble = Math.Round(PercentDouble, MidpointRounding.AwayFromZero);
            // Example: 1,536 of 4,096 bytes gives 37.5, which rounds away from zero to 38.
            var Percentage = Convert.ToInt32(PercentDouble);

            // These helpers supply the scaled value and the unit string that fill each pair of
            // placeholders.
            SpeedItem Speed = new SpeedItem(SpeedAsDouble);
            SizeItem ReceivedItem = new SizeItem(Received);
            SizeItem TotalItem = new SizeItem(Total);

            // Set the new message
            string Message = string.Format(ProgressFormatString,
                Speed.Speed,
                Speed.UnitAsString,
                ReceivedItem.Size,
                ReceivedItem.UnitAsString,
                TotalItem.Size,
                TotalItem.UnitAsString
                );

            // Send the progress message
            ((ICustomActionExecuteContext)Context).SendProgressMessage(Message, Percentage);

            // Track last event interval
            _lastProgressEvent = DateTime.Now;
        }

        #endregion

        /// <summary>
        /// Returns false at the first failing check, after logging it. DestDirectory must already
        /// exist, because this action never creates it.
        /// </summary>
        private bool RuntimeValidation()
        {
            if (String.IsNullOrEmpty(RemoteFile))
            {
                SendMessage("Remote File value is empty", MessageType.mtError);
                return false;
            }

            if (String.IsNullOrEmpty(DestDirectory))
            {
                SendMessage("Destination Directory value is empty", MessageType.mtError);
                return false;
            }

            // Directory here is System.IO.Directory, tested against the expanded path on the local
            // machine.
            if (!Directory.Exists(DestDirectory))
            {
                SendMessage(String.Format("Destination Directory '{0}' does not exist", DestDirectory), MessageType.mtError);
                return false;
            }

            if (SpecifyNewName && String.IsNullOrEmpty(NewFileName))
            {
                SendMessage("New File Name value is empty");
                return false;
            }

            return true;
        }
    }
}
