#region Using Directives

using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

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
    /// Downloads files from an FTPS server
    /// </summary>
    internal sealed partial class FtpsDownloadFilesAction : FtpsBaseAction
    {
        #region DownloadItem Structure

        /// <summary>
        /// Structure for list of files to download
        /// </summary>
        private partial struct DownloadItem
        {
            #region Constructor

            /// <summary>
            /// Construcor for DownloadItem objects
            /// </summary>
            /// <param name="filename">The name of the file</param>
            /// <param name="filesize">The size of the file</param>
            public DownloadItem(string filename, long filesize)
                : this()
            {
                this.Name = filename;
                this.Size = filesize;
            }

            #endregion
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// The name of the remote directory from which files will be downloaded
        /// </summary>
        private string RemoteDir
        {
            get { return ExpandProperty(FtpsBaseAction.PropertyRemoteDir); }
        }

        /// <summary>
        /// A filename or a file mask (wildcards * and ? may be used)
        /// </summary>
        private string FileSpec
        {
            get
            {
                return ExpandProperty(FtpsBaseAction.PropertyFileSpec);
            }
        }

        /// <summary>
        /// Determines whether a regular expression will be used for matching
        /// </summary>
        private bool RegexFileSpec
        {
            get { return (bool)GetProperty(PropertyRegexFileSpec); }
        }

        /// <summary>
        /// The local directory to which files will be downloaded
        /// </summary>
        private string LocalDir
        {
            get { return ExpandProperty(FtpsBaseAction.PropertyLocalDir); }
        }

        /// <summary>
        /// Flag indicating whether to create the local directory if it does not exist
        /// </summary>
        private bool CreateIfMissing
        {
            get { return (bool)GetProperty(PropertyCreateIfMissing); }
        }

        /// <summary>
        /// Flag indicating whether to continue retrieving files if one or more files fail
        /// </summary>
        private bool IgnoreFailures
        {
            get { return (bool)GetProperty(PropertyIgnoreFailures); }
        }
        /// <summary>
        /// Flag indicating whether to overwrite the file if it exists already
        /// </summary>
        private bool OverwriteExisting
        {
            get { return (bool)GetProperty(PropertyOverwriteExisting); }
        }

        /// <summary>
        /// Flag indicating whether to return failure if there are no files to download
        /// </summary>
        private bool FailIfZeroFiles
        {
            get { return (bool)GetProperty(PropertyFailIfZeroFiles); }
        }
        #endregion

        #region Overridden Public Properties

        /// <summary>
        /// Gets the name of the action
        /// </summary>
        public override string ActionName
        {
            get { return "FTPS Download Files"; }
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
            string remoteDir = String.Empty;

            // The counters and the file list live in fields, so they are reset on every run to
            // keep totals from a previous run out of this one.
            _filesDownloaded = 0;
            _fileList = new List<DownloadItem>();
            _totalDownloadSize = 0;
            _totalBytesDownloaded = 0;

            //validate properties
            if (!RuntimeValidation())
            {
                return false;
            }

            //Build a list of files that fit the criteria specified by the user
            if (String.IsNullOrEmpty(RemoteDir) == true)
            {
                remoteDir = connectionObject.GetCurrentDirectory();
            }
            else
            {
                remoteDir = RemoteDir;
            }

            // The trailing separator lets each file name be appended straight onto the directory
            // below.
            remoteDir = FTPSCommon.FormatRemotePath(remoteDir, true);

            try
            {
                SendMessage("Generating file list for '{0}'...", remoteDir);
                GetDownloadList(connectionObject);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                SendMessage(String.Format("Unable to get file list for remote directory '{0}'. {1}", remoteDir, connectionObject.GetLastReply()), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage(String.Format("Unable to get file list for remote directory '{0}'. {1}", remoteDir, ex.Message), MessageType.Error);
                return false;
            }

            // An empty listing counts as success unless FailIfZeroFiles is set.
            if (_fileList.Count == 0)
            {
                SendMessage("No files to download");
                return !FailIfZeroFiles;
            }

            // Timing starts after the listing, so speed covers transfer time only.
            this._lastProgressEvent = DateTime.Now;
            this._downloadStart = DateTime.Now;

            foreach (DownloadItem item in this._fileList)
            {
                //check to see if this file should be excluded
                if (ExcludeItem(item.Name) == true)
                {
                    this._totalDownloadSize -= item.Size;
                    continue;
                }

                string serverFileName = remoteDir + item.Name;
                string localFileName = Path.Combine(LocalDir, item.Name);

                // Remote names come from the server listing, so a name with '..' or a rooted path
                // could resolve outside LocalDir; such items are skipped or make the run fail.
                if (!IsWithinDirectory(LocalDir, localFileName))
                {
                    if (IgnoreFailures == true)
                    {
                        SendMessage(String.Format("Failed to download file '{0}'. The file name resolves outside the local directory", item.Name), MessageType.Warning);
                        // The skipped file's size is removed from the total so the percentage can
                        // still reach 100.
                        this._totalDownloadSize -= item.Size;
                        continue;
                    }
                    else
                    {
                        SendMessage(String.Format("Failed to download file '{0}'. The file name resolves outside the local directory", item.Name), MessageType.Error);
                        return false;
                    }
                }

                if (File.Exists(localFileName))
                {
                    if (OverwriteExisting == true)
                    {
                        SendMessage(String.Format("File '{0}' already exists and will be overwritten", localFileName), MessageType.Warning);
                    }
                    else
                    {
                        // Without overwrite permission, an existing local file stops the whole run
                        // even when IgnoreFailures is set.
                        SendMessage(String.Format("File '{0}' already exists", localFileName), MessageType.Error);
                        return false;
                    }
                }

                // The stream is opened outside the try, so an error opening the local file
                // propagates out of OnExecute instead of being handled by IgnoreFailures.
                using (FileStream writer = new FileStream(localFileName, FileMode.Create, FileAccess.Write))
                {
                    try
                    {
                        //send a message
                        SendMessage("Downloading '{0}'...", item.Name);

                        connectionObject.DownloadFile(serverFileName, writer);
                        _filesDownloaded += 1;
                        // Completed bytes are added after each file so progress for the next file
                        // continues from the running total.
                        _totalBytesDownloaded += item.Size;
                    }
                    catch (EElFTPSUnacceptedReplyError)
                    {
                        if (IgnoreFailures == true)
                        {
                            SendMessage(String.Format("Failed to download file '{0}'. {1}", item.Name, connectionObject.GetLastReply()), MessageType.Warning);
                            // The failed file's size is removed from the total, but bytes already
                            // received for it are not counted as done.
                            this._totalDownloadSize -= item.Size;
                        }
                        else
                        {
                            SendMessage(String.Format("Failed to download file '{0}'. {1}", item.Name, connectionObject.GetLastReply()), MessageType.Error);
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IgnoreFailures == true)
                        {
                            SendMessage(String.Format("Failed to download file '{0}'. {1}", item.Name, ex.Message), MessageType.Warning);
                            this._totalDownloadSize -= item.Size;
                        }
                        else
                        {
                            SendMessage(String.Format("Failed to download file '{0}'. {1}", item.Name, ex.Message), MessageType.Error);
                            return false;
                        }
                    }
                }
            }

            // Reached when every listed file was excluded or failed under IgnoreFailures.
            if (FailIfZeroFiles == true && _filesDownloaded == 0)
            {
                SendMessage("Zero files downloaded", MessageType.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates the action properties
        /// </summary>
        /// <param name="validationContext">The set of properties required for validation</param>
        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
            if (String.IsNullOrEmpty(this.LocalDir))
            {
                this.SendValidationError("Local Directory", "No local directory specified");
            }
        }

        #endregion

        #region Overridden Protected Methods

        /// <summary>
        /// Handles the FtpsObject.ProgressChanged event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event arguments</param>
        protected override void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            base.OnProgressChanged(sender, e);

            TimeSpan timeSpan = DateTime.Now - this._lastProgressEvent;
            if (timeSpan.TotalSeconds < 0.5F)
            {
                return;
            }

            // Overall progress is the completed files plus the current file's bytes so far.
            long currentBytesDownloaded = this._totalBytesDownloaded + e.Current;

            TimeSpan downloadTime = (DateTime.Now - _downloadStart);
            double speed = currentBytesDownloaded / downloadTime.TotalSeconds;

            //calculate percentage complete; a total of zero shows as 0
            int percentage = _totalDownloadSize == 0 ? 0 : Convert.ToInt32(Math.Round(((double)currentBytesDownloaded / _totalDownloadSize) * 100, MidpointRounding.AwayFromZero));

            //get speed as string
            SpeedItem speedItem = new SpeedItem(speed);
            SizeItem currenSizeItem = new SizeItem(currentBytesDownloaded);
            SizeItem totalSizeItem = new SizeItem(_totalDownloadSize);

            string progressMessage = String.Format(FtpsBaseAction.ProgressFormatString, speedItem.Speed, speedItem.UnitAsString, currenSizeItem.Size, 
                                                currenSizeItem.UnitAsString, totalSizeItem.Size, totalSizeItem.UnitAsString);

            base.Context.SendProgressMessage(progressMessage, percentage);

            this._lastProgressEvent = DateTime.Now;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Validate user input properties
        /// </summary>
        /// <returns>True if validation is successful, otherwise false.</returns>
        private bool RuntimeValidation()
        {
            if (String.IsNullOrEmpty(this.LocalDir))
            {
                SendMessage("Local directory value is empty", MessageType.Error);
                return false;
            }

            // Creating the local directory is the only case where this action changes the local
            // file system before downloading.
            if (!Directory.Exists(LocalDir))
            {
                if (this.CreateIfMissing == true)
                {
                    try
                    {
                        Directory.CreateDirectory(LocalDir);
                        SendMessage("Created directory '{0}'", LocalDir);
                    }
                    catch (Exception ex)
                    {
                        SendMessage(String.Format("Unable to create local directory '{0}'. {1}", LocalDir, ex.Message), MessageType.Error);
                        return false;
                    }
                }
                else
                {
                    SendMessage(String.Format("Local directory '{0}' does not exist", LocalDir), MessageType.Error);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether a path lies inside the given directory
        /// </summary>
        /// <param name="baseDir">The base directory</param>
        /// <param name="path">The path to check</param>
        /// <returns>True if the path is inside the base directory, otherwise false.</returns>
        private static bool IsWithinDirectory(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir);
            // The trailing separator stops a sibling such as 'C:\dl2' from matching the base
            // 'C:\dl'.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case, and the base directory itself does not count, since the
            // full path must be longer than the base.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
        }

        /// <summary>
        /// Get a list of files to be downloaded
        /// </summary>
        /// <param name="connectionObject">The component object with which to determine directory contents</param>
        private void GetDownloadList(FtpsObject connectionObject)
        {
            // An empty remote directory lists the current directory, matching how OnExecute builds
            // the server paths.
            if (string.IsNullOrEmpty(this.RemoteDir))
            {
                connectionObject.GetDirectoryList(true);
            }
            else
            {
                connectionObject.GetDirectoryList(true, RemoteDir);
            }

            foreach (TSBFTPFileInfo fileInfo in connectionObject.DirectoryListing)
            {
                //if this is not a file then continue
                if (fileInfo.FileType != TSBFTPFileType.ftpFile)
                {
                    continue;
                }

                //add the file to the download items
                this._fileList.Add(new DownloadItem(fileInfo.FileName, fileInfo.FileSize));

                this._totalDownloadSize += fileInfo.FileSize;
            }
        }

        /// <summary>
        /// Determines whether the file name meets the download criteria
        /// </summary>
        /// <param name="filename">A file name</param>
        /// <returns>True if the file will be excluded, otherwise false.</returns>
        private bool ExcludeItem(string filename)
        {
            // An empty file spec includes every file.
            if (String.IsNullOrEmpty(this.FileSpec))
            {
                return false;
            }

            if (RegexFileSpec == true)
            {
                try
                {
                    // The regex is matched anywhere in the name unless the pattern itself is
                    // anchored.
                    if (Regex.IsMatch(filename, FileSpec, RegexOptions.IgnoreCase) == false)
                    {
                        return true;
                    }
                }
                catch (ArgumentException)
                {
                    // An invalid pattern stops the whole run, because this exception is thrown out
                    // of the download loop instead of being caught per file.
                    throw new FtpsOperationException("Invalid regular expression");
                }
            }
            else
            {
                if (FTPSCommon.MatchesFileMask(filename, FileSpec) == false)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

    }
}
