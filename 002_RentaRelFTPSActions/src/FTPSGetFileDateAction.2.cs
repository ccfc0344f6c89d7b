/*
 * Reads the date of one remote file and either stores it in a workflow variable or logs it.
 * OnExecute resets _fileInfoList, GetFileInfo fills it from a directory listing of RemoteFile
 * keeping only plain file entries, and OnExecute then requires exactly one entry. The date is
 * formatted by the OutputFormat setting, through SetVariableValue when OutputVariable is set and
 * LogFileDate otherwise. Both switch on the same format names and fall back to DateTime.ToString
 * for unknown ones. A listing failure, a count other than one, or a failed variable save returns
 * false.
 */
using System;
using System.Collections.Generic;
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSGetFileDateAction : FTPSBaseAction
    {
        /// <summary>
        /// Holds the file entries matched by the last listing. It is replaced at each OnExecute, so
        /// entries from earlier runs never count towards the match check.
        /// </summary>
        private List<TSBFTPFileInfo> _fileInfoList;

        private const string Property_RemoteFile = "RemoteFile";
        private const string Property_OutputVariable = "OutputVariable";
        private const string Property_OutputFormat = "OutputFormat";

        /// <summary>
        /// These format names are compared exactly, case included, against the expanded
        /// OutputFormat setting. Any other text, including an empty one, takes the default branch.
        /// </summary>
        private const string OutputFormat_DateTime = "Date Time";
        private const string OutputFormat_ShortDate = "Short Date";
        private const string OutputFormat_LongDate = "Long Date";
        private const string OutputFormat_ShortTime = "Short Time";
        private const string OutputFormat_LongTime = "Long Time";
        private const string OutputFormat_DateTimeObject = "Date Time Object";

        private string RemoteFile
        {
            get { return this.ExpandProperty(Property_RemoteFile); }
        }

        private string OutputVariable
        {
            // Read with GetString, unlike RemoteFile and OutputFormat, which go through
            // ExpandProperty.
            get { return this.GetString(Property_OutputVariable); }
        }

        private string OutputFormat
        {
            get { return this.ExpandProperty(Property_OutputFormat); }
        }

        public override string ActionName
        {
            get { return "FTPS Get File Date"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            if (string.IsNullOrEmpty(this.RemoteFile))
            {
                this.SendMessage("Remote file value is empty", MessageType.Error);
                return false;
            }

            // Must be created before GetFileInfo runs, since that method only appends to this
            // list.
            _fileInfoList = new List<TSBFTPFileInfo>();

            this.SendMessage("Getting file date for '{0}'...", this.RemoteFile);

            try
            {
                this.GetFileInfo(ConnectionObject);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                this.SendMessage(string.Format("Failed to get file information for remote file '{0}'. {1}", this.RemoteFile, ConnectionObject.GetLastReply()), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                this.SendMessage(string.Format("Failed to get file information for remote file '{0}'. {1}", this.RemoteFile, ex.Message), MessageType.Error);
                return false;
            }

            // Exactly one plain file entry is required. Zero means the name matched nothing or
            // only directories; two or more means the listing returned several files, so no single
            // date can be chosen.
            if (_fileInfoList.Count != 1)
            {
                if (_fileInfoList.Count == 0)
                {
                    this.SendMessage("No file information found for remote file " + this.RemoteFile, MessageType.Error);
                }
                else
                {
                    this.SendMessage("Multiple matches returned. Ensure you have specified a valid file name.", MessageType.Error);
                }

                return false;
            }

            var fileDate = _fileInfoList[0].FileDate;

            // An empty OutputVariable means the date is only logged. Otherwise a failed save ends
            // the action with false before the success message.
            if (!string.IsNullOrEmpty(this.OutputVariable))
            {
                if (!this.SetVariableValue(fileDate))
                {
                    return false;
                }
            }
            else
            {
                this.LogFileDate(fileDate);
            }

            this.SendMessage("File date retrieved successfully", MessageType.Info);
            return true;
        }

        /// <summary>
        /// Only RemoteFile is required; OutputVariable and OutputFormat may be left empty.
        /// </summary>
        public override void OnValidate(Interop.ICustomActionValidateContext ValidationContext)
        {
            var remoteFileValue = this.GetString(Property_RemoteFile);
            if (string.IsNullOrEmpty(remoteFileValue))
            {
                this.SendValidationError("Remote File", "No remote file specified");
            }
        }

        /// <summary>
        /// Requests a listing for RemoteFile and copies only ftFile entries, dropping directories
        /// and other types. Exceptions are left to the handlers in OnExecute.
        /// </summary>
        private void GetFileInfo(FTPSObject ConnectionObject)
        {
            ConnectionObject.GetDirectoryList(true, this.RemoteFile);
            List<TSBFTPFileInfo> list = ConnectionObject.DirectoryListing;

            foreach (var item in list)
            {
                if (item.FileType == TFileType.ftFile)
                {
                    _fileInfoList.Add(item);
                }
            }
        }
        /// <summary>
        /// Failures while setting the variable are logged and give false, which fails the action.
        /// </summary>
        private bool SetVariableValue(DateTime fileDate)
        {
            try
            {
                // OutputFormat is expanded again on each read. Each branch logs the value before
                // storing it, so the log shows the date even if SetVariable then throws. The
                // formatting calls use the current culture, so the same date can give different
                // text on different machines.
                switch (OutputFormat)
                {
                    case OutputFormat_DateTime:
                        {
                            this.SendMessage("File date time is " + fileDate.ToString());
                            Context.SetVariable(this.OutputVariable, fileDate.ToString());
                            break;
                        }
                    case OutputFormat_ShortDate:
                        {
                            this.SendMessage("File short date is " + fileDate.ToShortDateString());
                            Context.SetVariable(this.OutputVariable, fileDate.ToShortDateString());
                            break;
                        }
                    case OutputFormat_LongDate:
                        {
                            this.SendMessage("File long date is " + fileDate.ToLongDateString());
                            Context.SetVariable(this.OutputVariable, fileDate.ToLongDateString());
                            break;
                        }
                    case OutputFormat_ShortTime:
                        {
                            this.SendMessage("File short time is " + fileDate.ToShortTimeString());
                            Context.SetVariable(this.OutputVariable, fileDate.ToShortTimeString());
                            break;
                        }
                    case OutputFormat_LongTime:
                        {
                            this.SendMessage("File long time is " + fileDate.ToLongTimeString());
                            Context.SetVariable(this.OutputVariable, fileDate.ToLongTimeString());
                            break;
                        }
                    case OutputFormat_DateTimeObject:
                        {
                            this.SendMessage("File date time is " + fileDate.ToString());
                            // Stores the OLE Automation date as a double instead of text. For
                            // example, noon on 1 January 1900 becomes 2.5, because day 0 is 30
                            // December 1899.
                            Context.SetVariable(this.OutputVariable, fileDate.ToOADate());
                            break;
                        }
                    // Unknown or empty format names store the same text as the Date Time branch.
                    default:
                        this.SendMessage("File date time is " + fileDate.ToString());
                        Context.SetVariable(this.OutputVariable, fileDate.ToString());
                        break;
                }
                this.SendMessage("File date saved to variable '{0}'", OutputVariable);
                return true;
            }
            catch (Exception e)
            {
                this.SendMessage("Failed to set output variable. " + e.Message, MessageType.Error);
                return false;
            }
        }

        /// <summary>
        /// Logs the date in the chosen format without storing it. The Date Time Object branch logs
        /// plain DateTime.ToString text, because there is no variable to hold the number.
        /// </summary>
        private void LogFileDate(DateTime fileDate)
        {
            switch (OutputFormat)
            {
                case OutputFormat_DateTime:
                    {
                        this.SendMessage("File date time is " + fileDate.ToString());
                        break;
                    }
                case OutputFormat_ShortDate:
                    {
                        this.SendMessage("File short date is " + fileDate.ToShortDateString());
                        break;
                    }
                case OutputFormat_LongDate:
                    {
                        this.SendMessage("File long date is " + fileDate.ToLongDateString());
                        break;
                    }
                case OutputFormat_ShortTime:
                    {
                        this.SendMessage("File short time is " + fileDate.ToShortTimeString());
                        break;
                    }
                case OutputFormat_LongTime:
                    {
                        this.SendMessage("File long time is " + fileDate.ToLongTimeString());
                        break;
                    }
                case OutputFormat_DateTimeObject:
                    {
                        this.SendMessage("File date time is " + fileDate.ToString());
                        break;
                    }
                default:
                    this.SendMessage("File date time is " + fileDate.ToString());
                    break;
            }
        }
    }
}
