/*
 * Downloads every plain file in a remote directory into a local directory, optionally filtered by
 * a wildcard mask or a regular expression. OnExecute resets the per-run counters, checks or
 * creates the local directory, and lists the remote directory once to build a list of names and
 * sizes. It then downloads the list in order, skipping excluded names and, when IgnoreFailures is
 * set, names that fail. The running totals _totalBytesDownloaded and _totalDownloadSize are shared
 * with OnProgressChanged, which reports progress across the whole batch rather than per file.
 * FailIfZeroFiles turns an empty listing, or a run with no successful download, into a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Utilities;
using SBSimpleFTPS;
using System.IO;
using System.Text.RegularExpressions;

namespace RentaRel.FTPS.Actions
{
    sealed class FTPSDownloadFilesAction : FTPSBaseAction
    {
        const string ProgressFormatString = "Download Speed : {0:0.00} {1}/s - {2:0.00} {3} / {4:0.00} {5} Transfered";
        /// <summary>
        /// Only listing entries whose FileType equals this value are queued; all other entries are
        /// skipped.
        /// </summary>
        const int FileType_File = 2;
        
        protected const string Property_RemoteDir = "RemoteDir";
        protected const string Property_FileSpec = "FileSpec";
        protected const string Property_RegexFileSpec = "RegexFileSpec";
        protected const string Property_LocalDir = "LocalDir";
        protected const string Property_CreateIfMissing = "CreateIfMissing";
        protected const string Property_IgnoreFailures = "IgnoreFailures";
        protected const string Property_OverwriteExisting = "OverwriteExisting";
        protected const string Property_FailIfZeroFiles = "FailIfZeroFiles";

        /// <summary>
        /// A snapshot of one listing entry; its size comes from the listing, not from the bytes
        /// received.
        /// </summary>
        struct DownloadItem
        {
            public string Name { get; private set; }
            public long Size { get; private set; }

            public DownloadItem(string Filename, long Filesize) : this()
            {
                this.Name = Filename;
                this.Size = Filesize;
            }
        }

        /// <summary>
        /// Counts only files whose DownloadFile call returned without throwing.
        /// </summary>
        int _filesDownloaded;
        List<DownloadItem> _fileList;
        /// <summary>
        /// Starts as the sum of the listed sizes and is reduced for each file that is excluded,
        /// skipped or fails, so it remains the denominator of the percentage.
        /// </summary>
        Int64 _totalDownloadSize;
        
        /// <summary>
        /// Sum of the listed sizes of the files already completed; each progress event adds the
        /// current file's bytes to it.
        /// </summary>
        Int64 _totalBytesDownloaded;
        DateTime _lastProgressEvent;
        DateTime _downloadStart;

        #region Action Properties

        string RemoteDir { get { return ExpandProperty(Property_RemoteDir); } }
        string FileSpec { get { return ExpandProperty(Property_FileSpec); } }
        bool RegexFileSpec { get { return (Boolean)GetProperty(Property_RegexFileSpec); } }
        string LocalDir { get { return ExpandProperty(Property_LocalDir); } }
        bool CreateIfMissing { get { return (Boolean)GetProperty(Property_CreateIfMissing); } }
        bool IgnoreFailures { get { return (Boolean)GetProperty(Property_IgnoreFailures); } }
        bool OverwriteExisting { get { return (Boolean)GetProperty(Property_OverwriteExisting); } }
        bool FailIfZeroFiles { get { return (Boolean)GetProperty(Property_FailIfZeroFiles); } }
        #endregion

        #region StandardAction Overrides

        public override string ActionName
        {
            get { return "FTPS Download Files"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            // The fields below live on the instance, so every counter and the list are reset at
            // the start of each run.
            var DownloadDir = String.Empty;

            // Count of files downloaded
            _filesDownloaded = 0;

            // The List of files to download
            _fileList = new List<DownloadItem>();

            // Total size of the download so far
            _totalDownloadSize = 0;

            // Number of bytes downloaded so far
            _totalBytesDownloaded = 0;

            // Check property values
            if (!RuntimeValidation()) { return false; }

            // DownloadDir and GetDownloadList make the same choice based on RemoteDir, so the
            // listed directory and the prefix added to each file name match.
            if (String.IsNullOrEmpty(RemoteDir))
            {
                // Get current FTPS directory
                DownloadDir = ConnectionObject.GetCurrentDirectory();
            }
            else
            {
                DownloadDir = RemoteDir;
            }

            // Ensure the remote path is formatted as a directory
            DownloadDir = FTPSCommon.FormatRemotePath(DownloadDir, true);

            try
            {
                // Get file list from server
                SendMessage("Generating file list for '{0}'...", DownloadDir);

                // Download Directory Listing
                GetDownloadList(ConnectionObject);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                // A listing error always fails the action; IgnoreFailures applies only to
                // individual downloads.
                SendMessage(String.Format("Unable to get file list for remote directory '{0}'. {1}", DownloadDir, ConnectionObject.GetLastReply()), MessageType.mtError);
                return false;
            }
            catch (Exception e)
            {
                SendMessage(String.Format("Unable to get file list for remote directory '{0}'. {1}", DownloadDir, e.Message), MessageType.mtError);
                return false;
            }


            if (_fileList.Count == 0)
            {
                SendMessage("No files to download");
                // An empty listing succeeds unless FailIfZeroFiles is set. Names removed later by
                // the filter are covered by the check after the loop.
                return !FailIfZeroFiles;
            }

            // We have progress values here so we can populate them
            _lastProgressEvent = DateTime.Now;
            _downloadStart = DateTime.Now;

            // Loop and download
            foreach (DownloadItem File in _fileList)
            {
                // Files excluded by FileSpec leave _totalDownloadSize, so the percentage can reach
                // 100.
                if (ExcludeItem(File.Name)) { _totalDownloadSize -= File.Size; continue; }

                // Plain concatenation relies on FormatRemotePath having already put DownloadDir
                // into directory form.
                var RemoteFile = DownloadDir + File.Name;
                var LocalFile = Path.Combine(LocalDir, File.Name);

                // Make sure the file ends up inside the local directory
                if (!IsInsideDirectory(LocalDir, LocalFile))
                {
                    // A name that resolves outside LocalDir is skipped with a warning and its size
                    // removed from the total when IgnoreFailures is set; otherwise the whole
                    // action stops.
                    if (IgnoreFailures)
                    {
                        SendMessage(String.Format("Failed to download file '{0}'. The file name is not valid for the local directory.", File.Name), MessageType.mtWarning);
                        _totalDownloadSize -= File.Size;
                        continue;
                    }
                    else
                    {
                        SendMessage(String.Format("Failed to download file '{0}'. The file name is not valid for the local directory.", File.Name), MessageType.mtError);
                        return false;
                    }
                }

                // Check if file exists
                if (System.IO.File.Exists(LocalFile))
                {
                    // An existing local file without OverwriteExisting stops the action even when
                    // IgnoreFailures is set, and files already downloaded stay on disk.
                    if (OverwriteExisting)
                    {
                        SendMessage(String.Format("File '{0}' already exists and will be overwritten", LocalFile), MessageType.mtWarning);
                    }
                    else
                    {
                        SendMessage(String.Format("File '{0}' already exists", LocalFile), MessageType.mtError);
                        return false;
                    }
                }

                // Create local file
                using (FileStream Stream = new FileStream(LocalFile, FileMode.Create, FileAccess.Write))
                {
                    // The try sits inside the using block, so the local stream is closed whether
                    // the download succeeds, fails, or continues to the next file.
                    try
                    {
                        SendMessage("Downloading '{0}'...", File.Name);

                        ConnectionObject.DownloadFile(RemoteFile, Stream);

                        _filesDownloaded++;
                        // Adds the listed size rather than a byte count from the transfer, so the
                        // next file's progress starts from the listed total of the files before
                        // it.
                        _totalBytesDownloaded += File.Size;
                    }
                    catch (EElFTPSUnacceptedReplyError)
                    {
                        // With IgnoreFailures the file's size leaves the total and the loop moves
                        // on; otherwise the first failure ends the action and later files are not
                        // attempted.
                        if (IgnoreFailures)
                        {
                            SendMessage(String.Format("Failed to download file '{0}'. {1}", File.Name, ConnectionObject.GetLastReply()), MessageType.mtWarning);
                            _totalDownloadSize -= File.Size;
                            continue;
                        }
                        else
                        {
                            SendMessage(String.Format("Failed to download file '{0}'. {1}", File.Name, ConnectionObject.GetLastReply()), MessageType.mtError);
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        if (IgnoreFailures)
                        {
                            SendMessage(String.Format("Failed to download file '{0}'. {1}", File.Name, e.Message), MessageType.mtWarning);
                            _totalDownloadSize -= File.Size;
                            continue;
                        }
                        else
                        {
                            SendMessage(String.Format("Failed to download file '{0}'. {1}", File.Name, e.Message), MessageType.mtError);
                            return false;
                        }
                    }
                }
            }

            // Make sure download count >= 1
            if (FailIfZeroFiles && _filesDownloaded == 0)
            {
                // Covers runs in which every listed file was excluded or failed under
                // IgnoreFailures.
                SendMessage("Zero files downloaded", MessageType.mtError);
                return false;
            }

            return true;
        }

        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {
            // Uses the expanded LocalDir; whether the directory exists is checked only at run
            // time.
            if (String.IsNullOrEmpty(LocalDir))
            {
                SendValidationError("Local Directory", "No local directory specified");
            }
        }

        // Called when the connection object sends a progress event
        protected override void OnProgressChanged(object Sender, RentaRel.FTPS.Events.ProgressChangedEventArgs e)
        {
            // The base handler runs first so that a stop request still cancels the current
            // transfer even when this event is throttled.
            base.OnProgressChanged(Sender, e);

            var Seconds = DateTime.Now - _lastProgressEvent;
            if (Seconds.TotalSeconds < 0.5) { return; }

            // Calculate progress
            var Received = _totalBytesDownloaded + e.Current;
            var Time = DateTime.Now - _downloadStart;
            // Speed is averaged over the whole batch since _downloadStart, and the throttle above
            // keeps the elapsed time at roughly half a second or more.
            var SpeedAsDouble = Received / Time.TotalSeconds;
            // A total of zero, as when every listed file is empty, shows as 0 percent.
            var PercentDouble = _totalDownloadSize == 0 ? 0 : (Convert.ToDouble(Received) / Convert.ToDouble(_totalDownloadSize)) * 100;

            // We need to round it off as double.ToString() doesn't round
            PercentDouble = Math.Round(PercentDouble, MidpointRounding.AwayFromZero);
            // Example: with files of 1,000 and 3,000 bytes, once the first completes and 1,500
            // bytes of the second arrive, Received is 2,500; against a total of 4,000 that gives
            // 62.5, which rounds to 63.
            var Percentage = Convert.ToInt32(PercentDouble);

            SpeedItem Speed = new SpeedItem(SpeedAsDouble);
            SizeItem ReceivedItem = new SizeItem(Received);
            SizeItem TotalItem = new SizeItem(_totalDownloadSize);

            // Set the new message
            string Message =
                string.Format(
                    ProgressFormatString,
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
        /// Returns false at the first failed check, after logging it. With CreateIfMissing,
        /// Directory.CreateDirectory also creates any missing parent directories.
        /// </summary>
        private bool RuntimeValidation()
        {
            if (String.IsNullOrEmpty(LocalDir))
            {
                SendMessage("Local directory value is empty", MessageType.mtError);
                return false;
            }

            // Make sure local directory exists
            if (!Directory.Exists(LocalDir))
            {
                if (CreateIfMissing)
                {
                    // Create if missing specified, we will just create the directory
                    try
                    {
                        Directory.CreateDirectory(LocalDir);
                        SendMessage("Created directory '{0}'", LocalDir);
                    }
                    catch (Exception e)
                    {
                        SendMessage(String.Format("Unable to create local directory '{0}'. {1}", LocalDir, e.Message), MessageType.mtError);
                        return false;
                    }
                }
                else
                {
                    // Create if missing NOT specified, return false
                    SendMessage(String.Format("Local directory '{0}' does not exist", LocalDir), MessageType.mtError);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The listing is requested first and then read back from DirectoryListing. Each qualifying
        /// entry is added to _fileList in listing order, and its size is added to
        /// _totalDownloadSize.
        /// </summary>
        private void GetDownloadList(FTPSObject ConnectionObject)
        {
            if (String.IsNullOrEmpty(RemoteDir))
            {
                // Get current FTPS directory
                ConnectionObject.GetDirectoryList(true);
            }
            else
            {
                ConnectionObject.GetDirectoryList(true, RemoteDir);
            }

            // Build the file list ourselves so we can retrieve the file sizes.
            var DirList = ConnectionObject.DirectoryListing;

            foreach (var Item in DirList)
            {
                if (Item.FileType == FileType_File)
                {
                    _fileList.Add(new DownloadItem(Item.FileName, Item.FileSize));

                    _totalDownloadSize += Item.FileSize;
                }
            }
        }

        // Checks that a local file path lies within the given base directory
        private static bool IsInsideDirectory(string BaseDir, string FilePath)
        {
            // Both paths go through Path.GetFullPath, so ".." segments and rooted names are
            // resolved before comparing. Example: LocalDir "C:\Data" with the name "..\x.txt"
            // resolves to "C:\x.txt", which does not start with "C:\Data\", so the file is
            // rejected.
            var BaseFull = Path.GetFullPath(BaseDir);
            // The trailing separator stops a sibling path such as "C:\Data2\x.txt" from matching
            // the prefix "C:\Data".
            if (!BaseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                BaseFull += Path.DirectorySeparatorChar;
            }

            var FileFull = Path.GetFullPath(FilePath);
            // The length test rejects a name that resolves to the directory itself, such as ".";
            // the prefix comparison ignores case.
            return FileFull.Length > BaseFull.Length &&
                FileFull.StartsWith(BaseFull, StringComparison.OrdinalIgnoreCase);
        }

        // Checks if the current filename should be downloaded or not based on
        // the file specification given.
        private bool ExcludeItem(string Filename)
        {
            // If not specified, nothing is excluded
            if (String.IsNullOrEmpty(FileSpec)) { return false; }

            // In regex mode the pattern may match anywhere in the name, ignoring case, so "txt"
            // keeps "notes.txt.bak". An invalid pattern is thrown as FTPSOperationException from
            // the download loop, which does not catch it there, so the base Execute logs it and
            // the action fails at the first file checked.
            if (RegexFileSpec)
            {
                try
                {
                    if (!Regex.IsMatch(Filename, FileSpec, RegexOptions.IgnoreCase))
                    {
                        return true;
                    }
                }
                catch (ArgumentException)
                {
                    throw new FTPSOperationException("Invalid regular expression");
                }

            }
            else
            {
                // Otherwise FileSpec is treated as a mask by FTPSCommon.MatchesFileMask, and names
                // that do not match it are excluded.
                if (!FTPSCommon.MatchesFileMask(Filename, FileSpec))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
