/*
 * Reads the date of one remote file from an FTPS directory listing and either logs it or stores it
 * in a named variable, in the form chosen by OutputFormat. OnExecute checks the remote path and
 * creates a new _fileInfoList. GetFileInfo then fills that list with the file entries the server
 * lists for that path, and exactly one entry must result. That entry's FileDate goes to
 * SetVariableValue when an output variable name is set, and to LogFileDate otherwise. Both methods
 * choose the text form with the same switch over OutputFormat.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using SBSimpleFTPS;

using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Interop;

#endregion

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Gets the date of a remote file on an FTPS server
    /// </summary>
    internal sealed partial class FtpsGetFileDateAction : FtpsBaseAction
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
        /// The name of the output variable
        /// </summary>
        private string OutputVariable
        {
            // Read with GetString, while RemoteFile and OutputFormat go through ExpandProperty.
            get { return GetString(FtpsBaseAction.PropertyOutputVariable); }
        }

        /// <summary>
        /// The output format
        /// </summary>
        private string OutputFormat
        {
            get { return ExpandProperty(FtpsBaseAction.PropertyOutputFormat); }
        }
        #endregion

        #region Overridden Public Properties

        /// <summary>
        /// Gets the name of the action
        /// </summary>
        public override string ActionName
        {
            get { return "FTPS Get File Date"; }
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
            // Checks the value returned by ExpandProperty, while OnValidate checks the raw
            // property with GetString, so a value that expands to empty passes validation but
            // fails here.
            if (String.IsNullOrEmpty(this.RemoteFile))
            {
                SendMessage("Remote file value is empty", MessageType.Error);
                return false;
            }

            // A new list on every run keeps entries from an earlier run out of the single-match
            // check below.
            this._fileInfoList = new List<TSBFTPFileInfo>();

            //send a message
            SendMessage("Getting file date for '{0}'...", this.RemoteFile);

            DateTime fileDate = new DateTime();

            // Listing errors fail the action: an EElFTPSUnacceptedReplyError is reported with the
            // server's last reply, and any other exception with its message.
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

            // Exactly one file entry is required. For example, a path whose listing yields two
            // file entries gives a count of 2 and the multiple-matches error. Directories never
            // count here, because GetFileInfo skips every entry that is not ftpFile.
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

            // Safe to index, because the check above guarantees the count is 1.
            fileDate = this._fileInfoList[0].FileDate;

            //send output either to the log view or an output variable
            if (!String.IsNullOrEmpty(OutputVariable))
            {
                // SetVariableValue has already logged the error when it returns false, so the
                // action fails without the success message.
                if (!this.SetVariableValue(fileDate))
                {
                    return false;
                }
            }
            else
            {
                // With no variable name the date is only written to the log, in the same format
                // choice.
                this.LogFileDate(fileDate);
            }

            SendMessage("File date retrieved successfully", MessageType.Success);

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
            // DirectoryListing is read after GetDirectoryList returns, so the listing call must
            // come first. Only entries whose type is ftpFile are kept; all others are dropped.
            connectionObject.GetDirectoryList(true, this.RemoteFile);
            foreach (TSBFTPFileInfo fileInfo in connectionObject.DirectoryListing)
            {
                if (fileInfo.FileType == TSBFTPFileType.ftpFile)
                {
                    this._fileInfoList.Add(fileInfo);
                }
            }
        }

        /// <summary>
        /// Sets the value of an environment variable
        /// </summary>
        /// <param name="fileDate">The file date</param>
        private bool SetVariableValue(DateTime fileDate)
        {
            try
            {
                // OutputFormat is compared with the FtpsBaseAction constants. An empty or
                // unmatched value falls to the default case, which acts like OutputFormatDateTime.
                // The To...String methods format with the current culture.
                switch (this.OutputFormat)
                {
                    case FtpsBaseAction.OutputFormatDateTime:
                        SendMessage("File date time is " + fileDate.ToString());
                        Context.SetVariable(OutputVariable, fileDate.ToString());
                        break;
                    case FtpsBaseAction.OutputFormatShortDate:
                        SendMessage("File short date is " + fileDate.ToShortDateString());
                        Context.SetVariable(OutputVariable, fileDate.ToShortDateString());
                        break;
                    case FtpsBaseAction.OutputFormatLongDate:
                        SendMessage("File long date is " + fileDate.ToLongDateString());
                        Context.SetVariable(OutputVariable, fileDate.ToLongDateString());
                        break;
                    case FtpsBaseAction.OutputFormatShortTime:
                        SendMessage("File short time is " + fileDate.ToShortTimeString());
                        Context.SetVariable(OutputVariable, fileDate.ToShortTimeString());
                        break;
                    case FtpsBaseAction.OutputFormatLongTime:
                        SendMessage("File long time is " + fileDate.ToLongTimeString());
                        Context.SetVariable(OutputVariable, fileDate.ToLongTimeString());
                        break;
                    // Logs the same text as the DateTime case, but stores a number instead of
                    // text.
                    case FtpsBaseAction.OutputFormatDateTimeObject:
                        SendMessage("File date time is " + fileDate.ToString());
                        // Stores the OLE Automation date, a boxed double counting days from its
                        // base date plus the time as a fraction of a day. For example, 6 p.m. adds
                        // 0.75 to the day count.
                        Context.SetVariable(OutputVariable, (object)fileDate.ToOADate());
                        break;
                    default:
                        SendMessage("File date time is " + fileDate.ToString());
                        Context.SetVariable(OutputVariable, fileDate.ToString());
                        break;
                }

                // Reached only after one of the cases has set the variable without throwing.
                SendMessage("File size saved to variable '{0}'", OutputVariable);
                return true;
            }
            catch (Exception ex)
            {
                // A failure to set the variable is logged and fails the action.
                SendMessage("Failed to set output variable. " + ex.Message, MessageType.Error);
                // A failed SetVariable is caught here, so OnExecute can return false instead of
                // letting the exception propagate.
                return false;
            }
        }

        /// <summary>
        /// Logs the file date
        /// </summary>
        /// <param name="fileDate">The file date</param>
        private void LogFileDate(DateTime fileDate)
        {
            // Uses the same cases as SetVariableValue but only logs. OutputFormatDateTimeObject
            // logs the full date text, because the numeric form is written only to a variable.
            switch (this.OutputFormat)
            {
                case FtpsBaseAction.OutputFormatDateTime:                    
                    SendMessage("File date time is " + fileDate.ToString());
                    break;
                case FtpsBaseAction.OutputFormatShortDate:
                    SendMessage("File short date is " + fileDate.ToShortDateString());
                    break;
                case FtpsBaseAction.OutputFormatLongDate:
                    SendMessage("File long date is " + fileDate.ToLongDateString());
                    break;
                case FtpsBaseAction.OutputFormatShortTime:
                    SendMessage("File short time is " + fileDate.ToShortTimeString());
                    break;
                case FtpsBaseAction.OutputFormatLongTime:
                    SendMessage("File long time is " + fileDate.ToLongTimeString());
                    break;
                case FtpsBaseAction.OutputFormatDateTimeObject:
                    SendMessage("File date time is " + fileDate.ToString());
                    break;
                default:
                    SendMessage("File date time is " + fileDate.ToString());
                    break;
            }            
        }

        #endregion
    }
}
