/*
 * Lists a remote directory over an already open FTPS connection and gathers the entries into one
 * newline-separated string, which can be logged and stored in a variable. OnExecute resets the
 * per-run fields, builds the listing argument from RemoteDir and FileSpec, and calls
 * GetDirectoryList. While that call runs, each message reaching OnMessageSent is parsed as a
 * listing line and appended through ParseEntry. Entries are written raw, as bare names, or through
 * a placeholder template, depending on FormatMode.
 */
using System;
using System.Collections.Generic;
using SBSimpleFTPS;
using System.IO;
using RentaRel.FTPS.Utilities;
using RentaRel.FTPS.Events;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FTPS.Actions
{
    sealed class FTPSListDirectoryAction : FTPSBaseAction
    {
        /// <summary>
        /// Tokens that GetCustomFormatEntry replaces in the custom template; string.Replace matches
        /// them case-sensitively, so "{Name}" is left as written.
        /// </summary>
        const string Placeholder_Name = "{name}";
        const string Placeholder_Path = "{path}";
        const string Placeholder_Type = "{type}";
        const string Placeholder_SizeRaw = "{size_raw}";
        const string Placeholder_SizePretty = "{size_pretty}";
        const string Placeholder_DateShort = "{date_short}";
        const string Placeholder_DateLong = "{date_long}";
        const string Placeholder_TimeShort = "{time_short}";
        const string Placeholder_TimeLong = "{time_long}";            

        const string Property_RemoteDir = "RemoteDir";
        const string Property_FileSpec = "FileSpec";
        const string Property_OutputVariable = "OutputVariable";
        const string Property_LogListing = "LogListing";
        const string Property_FormatMode = "FormatMode";
        const string Property_CustomFormat = "CustomFormat";

        /// <summary>
        /// Per-run state, reset at the start of OnExecute and filled by the message handler during
        /// GetDirectoryList.
        /// </summary>
        private string _dirListing;
        private string _currentPath;
        private bool _customFormatValid;

        private string RemoteDir
        {
            get
            {
                return ExpandProperty(Property_RemoteDir);
            }
        }

        private string FileSpec
        {
            get
            {
                return ExpandProperty(Property_FileSpec);
            }
        }

        private string OutputVariable
        {
            get
            {
                return GetString(Property_OutputVariable);
            }
        }

        private bool LogListing
        {
            get
            {
                return (bool)GetProperty(Property_LogListing);
            }
        }

        private string FormatMode
        {
            get
            {
                return ExpandProperty(Property_FormatMode);
            }
        }

        private string CustomFormat
        {
            get
            {
                return ExpandProperty(Property_CustomFormat);
            }
        }

        #region FTPSBase Members

        public override string ActionName
        {
            get { return "FTPS List Directory"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            string dir = String.Empty;
            _dirListing = String.Empty;
            _currentPath = String.Empty;
            // Computed once per run so ParseEntry can fall back to the raw line when fmCustom has
            // no template.
            _customFormatValid = !String.IsNullOrEmpty(CustomFormat);
            // _currentPath, the current directory plus a relative RemoteDir, feeds the {path}
            // placeholder; dir, the listing argument, holds only the formatted RemoteDir followed
            // by FileSpec, so "logs" and "*.txt" list the formatted "logs" followed by "*.txt".
            if (!String.IsNullOrEmpty(RemoteDir))
            {
                dir = FTPSCommon.FormatRemotePath(RemoteDir,true);
                _currentPath = FTPSCommon.FormatRemotePath(ConnectionObject.GetCurrentDirectory(),true) + dir;
            }
            else
                _currentPath = FTPSCommon.FormatRemotePath(ConnectionObject.GetCurrentDirectory(), true);
            if (!String.IsNullOrEmpty(FileSpec))
                dir += FileSpec;

            try
            {
                SendMessage(String.Format("Listing directory {0}", dir), MessageType.Verbose);
                // With neither a directory nor a file spec, the listing is taken for the current
                // directory.
                if (String.IsNullOrEmpty(dir))
                    ConnectionObject.GetDirectoryList(false);
                else
                    ConnectionObject.GetDirectoryList(false,dir);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                SendMessage("Directory Listing failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception e)
            {
                SendMessage("Directory Listing failed. " + e.Message, MessageType.Error);
                // An exact match on the library's message for reply code 550 adds a hint, but only
                // when a remote directory was given.
                if (String.Equals(e.Message, "Unaccepted server reply (error code is 550)") && !String.IsNullOrEmpty(RemoteDir))
                    SendMessage("Check that remote directory specified is valid", MessageType.Error);
                return false;
            }
            // The listing is complete by now, since entries arrive through OnMessageSent while
            // GetDirectoryList runs.
            if (LogListing)
                SendMessage(_dirListing, MessageType.Verbose);
            if (!String.IsNullOrEmpty(OutputVariable))
            {
                try
                {
                    Context.SetVariable(OutputVariable, _dirListing);
                    SendMessage("Directory listing saved to variable '{0}'", OutputVariable);
                }
                catch (Exception e)
                {
                    SendMessage(String.Format("Failed to save directory listing to variable '{0}' {1}", OutputVariable, e.Message), MessageType.Error);
                    return false;
                }
            }
            SendMessage("Directory Listing Successfull", MessageType.Status);
            return true;
        }
        
        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {
        }

        #endregion

        /// <summary>
        /// Every message raised during the listing is tried as a listing line; one the parser
        /// rejects throws and is skipped, so it never appears in the result.
        /// </summary>
        protected override void OnMessageSent(object Sender, MessageSentEventArgs e)
        {
            TSBFTPFileInfo info = default(TSBFTPFileInfo);
            try
            {
                TElSimpleFTPSClient.ParseFileListEntry(e.Message, ref info);
                ParseEntry(info,e.Message);
            }
            catch
            {
                //if parsing fails then ignore the entry
            }
        }

        /// <summary>
        /// FormatMode is compared exactly: "fmNames" gives the bare file name, "fmCustom" the
        /// template, and any other value the raw line. Entries are joined with Environment.NewLine,
        /// with no leading or trailing break.
        /// </summary>
        private void ParseEntry(TSBFTPFileInfo FileInfo, string RawEntry)
        {
            string entry = String.Empty;
            switch (FormatMode)
            {
                case "fmNames":
                    entry = FileInfo.FileName;
                    break;
                case "fmCustom":
                    if (_customFormatValid)
                        entry = GetCustomFormatEntry(FileInfo);
                    else
                        entry = RawEntry;
                    break;
                default:
                    entry = RawEntry;
                    break;
            }
            if (String.IsNullOrEmpty(_dirListing))
                _dirListing = entry;
            else
                _dirListing += Environment.NewLine + entry;
        }

        private string GetCustomFormatEntry(TSBFTPFileInfo FileInfo)
        {
            string result = CustomFormat;
            string type = string.Empty;
            switch (FileInfo.FileType)
            {
                case TSBFTPEntryType.Directory:
                    type = "Directory";
                    break;
                case TSBFTPEntryType.File:
                    type = "File";
                    break;
                case TSBFTPEntryType.SymbollicLink:
                    type = "Symbolic Link";
                    break;
                case TSBFTPEntryType.SpecialFile:
                    type = "Special File";
                    break;
                default:
                    type = "Unknown";
                    break;
            }
            SizeItem item = new SizeItem(FileInfo.FileSize);

            // With template "{type}: {path}", a _currentPath of "/data/" and a file a.txt, the
            // result is "File: /data/a.txt".
            result = result.Replace(Placeholder_Name, FileInfo.FileName);
            result = result.Replace(Placeholder_Path, _currentPath + FileInfo.FileName);
            result = result.Replace(Placeholder_Type, type);
            // Dates and times are formatted with the current culture's short and long patterns.
            result = result.Replace(Placeholder_DateShort, FileInfo.FileDate.ToShortDateString());
            result = result.Replace(Placeholder_DateLong, FileInfo.FileDate.ToLongDateString());
            result = result.Replace(Placeholder_TimeShort, FileInfo.FileDate.ToShortTimeString());
            result = result.Replace(Placeholder_TimeLong, FileInfo.FileDate.ToLongTimeString());
            result = result.Replace(Placeholder_SizeRaw, item.RawSize.ToString());
            result = result.Replace(Placeholder_SizePretty, item.ToString());
            return result;
        }
    }
}
