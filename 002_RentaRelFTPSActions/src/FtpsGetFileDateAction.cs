using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    [CauldronAction("FtpsGetFileDate", ActionExecutionContext.Execute, typeof(FTPSConnection), DisplayName = "FTPS Get File Date")]
#pragma warning disable 612, 618
    internal sealed class FtpsGetFileDateAction : FtpsBaseAction
    {
        /// <summary>
        /// This list is recreated on every execution, so matches from an earlier run never count.
        /// </summary>
        private List<SBSimpleFTPS.TSBFTPFileInfo> _fileInfoList;

        private const string PropertyRemoteFile = "RemoteFile";
        private const string PropertyOutputVariable = "OutputVariable";
        private const string PropertyOutputFormat = "OutputFormat";

        /// DateTime: Parameter value = "Date Time".
        /// Converts the file date to a string value, e.g. "05/05/2018 12:30:00".
        private const string OutputFormatDateTime = "Date Time";
        /// ShortDate: Parameter value = "Short Date".
        /// Converts the file date to its string representation using the short date pattern
        /// of the current culture's System.Globalization.DateTimeFormatInfo class, e.g. "05/05/2018".
        private const string OutputFormatShortDate = "Short Date";
        /// LongDate: Parameter value = "Long Date".
        /// Converts the file date to its string representation using the long date pattern
        /// of the current culture's System.Globalization.DateTimeFormatInfo class, e.g. "05 May 2018".
        private const string OutputFormatLongDate = "Long Date";
        /// ShortTime: Parameter value = "Short Time".
        /// Converts the file date to its string representation using the short time pattern
        /// of the current culture's System.Globalization.DateTimeFormatInfo class, e.g. "12:30".
        private const string OutputFormatShortTime = "Short Time";
        /// LongTime: Parameter value = "Long Time".
        /// Converts to file date to its string representation using the long time pattern
        /// of the current culture's System.Globalization.DateTimeFormatInfo class, e.g. "12:30:00".
        private const string OutputFormatLongTime = "Long Time";
        /// DateTimeObject: Parameter value = "Date Time Object".
        /// Converts the file date to a double-precision floating-point number that specifies the
        /// number of days since December 30, 1899, e.g. "43224.520833".
        private const string OutputFormatDateTimeObject = "Date Time Object";

        #region Properties
        private string RemoteFile => ExpandProperty(PropertyRemoteFile);

        private string OutputVariable => GetString(PropertyOutputVariable);

        private string OutputFormat => ExpandProperty(PropertyOutputFormat);

        #endregion

        #region Overrides of FtpsBaseAction

        public override string ActionName => "FTPS Get File Date";

        public override bool OnExecute(FTPSObject connectionObject)
        {
            // The property is checked after expansion. OnValidate only sees the raw text, so a
            // variable may still expand to empty here.
            if (string.IsNullOrEmpty(RemoteFile))
            {
                SendMessage("Remote file value is empty", MessageType.Error);
                return false;
            }

            _fileInfoList = new List<SBSimpleFTPS.TSBFTPFileInfo>();
            SendMessage("Getting file date for '{0}'...", RemoteFile);

            try
            {
                // The unaccepted-reply catch must stay ahead of catch (Exception). It reports the
                // server's last reply instead of the exception message.
                GetFileInfo(connectionObject);
            }
            catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError)
            {
                SendMessage("Failed to get file information for remote file '" + RemoteFile + "'. " + connectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage("Failed to get file information for remote file '" + RemoteFile + "'. " + ex.Message, MessageType.Error);
                return false;
            }

            // Exactly one file must match. Directories are filtered out in GetFileInfo, so a name
            // that matches only a folder counts as zero.
            if (_fileInfoList.Count != 1)
            {
                if (_fileInfoList.Count == 0)
                    SendMessage("No file information found for remote file " + RemoteFile, MessageType.Error);
                else
                    SendMessage("Multiple matches returned. Ensure you have specified a valid file name.", MessageType.Error);
                return false;
            }

            DateTime fileDate = _fileInfoList[0].FileDate;

            // With no output variable, the date is only logged in the chosen format.
            if (!string.IsNullOrEmpty(OutputVariable))
            {
                // SetVariableValue returns false after reporting any exception, which fails the
                // action.
                if (!SetVariableValue(fileDate))
                    return false;
            }
            else
                LogFileDate(fileDate);

            SendMessage("File date retrieved successfully", MessageType.Good);
            return true;
        }

        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
            if (string.IsNullOrEmpty(GetString(PropertyRemoteFile)))
                SendValidationError("Remote File", "No remote file specified");
        }

        #endregion

        #region Implementation

        /// <summary>
        /// The listing for the directory is filtered by file name, and only entries of file type
        /// are kept.
        /// </summary>
        private void GetFileInfo(FTPSObject connectionObject)
        {
            //Get the filename:
            var filename = FTPSCommon.ExtractRemoteFileName(RemoteFile);

            //Get the directory:     
            //Returns the remote directory's path with its trailing "/", so "/a.txt" gives 
            //"/". Returns Empty if path does not contain directory information. 
            var directoryName = FTPSCommon.ExtractRemoteFilePath(RemoteFile, true);

            //Get the file details:
            var infoList = connectionObject.GetDirectoryListing_SBFTP(directoryName, filename);

            foreach (var fileInfo in infoList)
            {
                //Only files are added to the list.
                if (fileInfo.FileType == SBSimpleFTPS.TSBFTPFileType.ftFile)
                {
                    _fileInfoList.Add(fileInfo);
                }
            }
        }

        private bool SetVariableValue(DateTime fileDate)
        {
            try
            {
                // Set the output variable based on the output format property.
                switch (OutputFormat)
                {
                    case OutputFormatDateTime:
                        // The message uses the current culture but the variable gets invariant
                        // culture. For example, 25 May 2018 12:30 is stored as "05/25/2018
                        // 12:30:00" whatever the machine's locale.
                        SendMessage("File date time is " + fileDate.ToString(), MessageType.Highlight);
                        Context.SetVariable(OutputVariable, fileDate.ToString(CultureInfo.InvariantCulture));
                        break;
                    case OutputFormatShortDate:
                        SendMessage("File short date is " + fileDate.ToShortDateString(), MessageType.Highlight);
                        // Short and long date and time strings follow the current culture, so
                        // stored values differ between locales.
                        Context.SetVariable(OutputVariable, fileDate.ToShortDateString());
                        break;
                    case OutputFormatLongDate:
                        SendMessage("File long date is " + fileDate.ToLongDateString(), MessageType.Highlight);
                        Context.SetVariable(OutputVariable, fileDate.ToLongDateString());
                        break;
                    case OutputFormatShortTime:
                        SendMessage("File short time is " + fileDate.ToShortTimeString(), MessageType.Highlight);
                        Context.SetVariable(OutputVariable, fileDate.ToShortTimeString());
                        break;
                    case OutputFormatLongTime:
                        SendMessage("File long time is " + fileDate.ToLongTimeString(), MessageType.Highlight);
                        Context.SetVariable(OutputVariable, fileDate.ToLongTimeString());
                        break;
                    case OutputFormatDateTimeObject:
                        SendMessage("File date time is " + fileDate.ToString(), MessageType.Highlight);
                        // This stores a double, not a string. The whole part counts days and the
                        // fraction is the time of day, so 12:30 adds 12.5/24 = 0.520833.
                        Context.SetVariable(OutputVariable, fileDate.ToOADate());
                        break;
                    // An empty or unrecognised format falls back to the invariant "Date Time"
                    // output.
                    default:
                        SendMessage("File date time is " + fileDate.ToString(), MessageType.Highlight);
                        Context.SetVariable(OutputVariable, fileDate.ToString(CultureInfo.InvariantCulture));
                        break;
                }
                SendMessage("File date saved to variable '{0}'", OutputVariable);
                return true;
            }
            catch (Exception ex)
            {
                SendMessage("Failed to set output variable. " + ex.Message, MessageType.Error);
                return false;
            }
        }

        /// <summary>
        /// Logging only, with the same format choice as SetVariableValue. "Date Time Object" logs
        /// the plain date text, not the number.
        /// </summary>
        private void LogFileDate(DateTime fileDate)
        {
            // Log the file date.
            switch (OutputFormat)
            {
                case OutputFormatDateTime:
                    SendMessage("File date time is " + fileDate.ToString(), MessageType.Highlight);
                    break;
                case OutputFormatShortDate:
                    SendMessage("File short date is " + fileDate.ToShortDateString(), MessageType.Highlight);
                    break;
                case OutputFormatLongDate:
                    SendMessage("File long date is " + fileDate.ToLongDateString(), MessageType.Highlight);
                    break;
                case OutputFormatShortTime:
                    SendMessage("File short time is " + fileDate.ToShortTimeString(), MessageType.Highlight);
                    break;
                case OutputFormatLongTime:
                    SendMessage("File long time is " + fileDate.ToLongTimeString(), MessageType.Highlight);
                    break;
                case OutputFormatDateTimeObject:
                    SendMessage("File date time is " + fileDate.ToString(), MessageType.Highlight);
                    break;
                default:
                    SendMessage("File date time is " + fileDate.ToString(), MessageType.Highlight);
                    break;
            }
        }
        #endregion
    }
#pragma warning restore 612, 618
}
