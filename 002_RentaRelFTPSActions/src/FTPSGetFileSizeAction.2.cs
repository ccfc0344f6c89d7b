/*
 * Looks up one remote file's size and logs it, optionally saving it to a workflow variable.
 * _fileInfoList is reset, GetFileInfo fills it with plain file entries from a listing of
 * RemoteFile, and exactly one entry must remain. The size is wrapped in a SizeItem and turned into
 * text by its ToString, or by its RawSize value when RawFileSize is set.
 */
using System;
using System.Collections.Generic;
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSGetFileSizeAction : FTPSBaseAction
    {
        /// <summary>
        /// Refilled on each OnExecute. GetFileInfo appends to it, so the reset must come first.
        /// </summary>
        private List<TSBFTPFileInfo> _fileInfoList;

        private const string Property_RemoteFile = "RemoteFile";
        private const string Property_OutputVariable = "OutputVariable";
        private const string Property_RawFileSize = "RawFileSize";

        private string RemoteFile
        {
            get { return this.ExpandProperty(Property_RemoteFile); }
        }

        private string OutputVariable
        {
            get { return this.GetString(Property_OutputVariable); }
        }

        private bool RawFileSize
        {
            // Cast straight from GetProperty, so the stored setting is expected to hold a boolean.
            get { return (bool)this.GetProperty(Property_RawFileSize); }
        }

        public override string ActionName
        {
            get { return "FTPS Get File Size"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            if (string.IsNullOrEmpty(this.RemoteFile))
            {
                this.SendMessage("Remote file value is empty", MessageType.Error);
                return false;
            }

            _fileInfoList = new List<TSBFTPFileInfo>();

            this.SendMessage("Getting file size for '{0}'...", RemoteFile);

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

            // Zero entries means no plain file matched, and more than one means the listing named
            // several files. In either case no single size is reported.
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

            // The size comes from the single remaining entry; SizeItem decides how the readable
            // form looks.
            var sizeItem = new SizeItem(_fileInfoList[0].FileSize);

            string output;

            // The same string is both logged and saved, so the variable holds whichever form
            // RawFileSize selects.
            if (!this.RawFileSize)
            {
                output = sizeItem.ToString();
            }
            else
            {
                output = sizeItem.RawSize.ToString();
            }

            this.SendMessage("File size for '{0}' is {1}", RemoteFile, output);
            
            // A failed variable save is logged as an error and fails the action.
            if (!string.IsNullOrEmpty(OutputVariable))
            {
                try
                {
                    Context.SetVariable(OutputVariable, output);
                    this.SendMessage("Saved file size to variable '{0}'", this.OutputVariable);
                }
                catch (Exception e)
                {
                    this.SendMessage("Unable to save file size to variable. " + e.Message, MessageType.Error);
                    return false;
                }
            }

            this.SendMessage("File size retreived successfully", MessageType.Info);
            return true;
        }

        /// <summary>
        /// OutputVariable and RawFileSize are optional, so only the remote file name is checked
        /// here.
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
        /// Copies only ftFile entries from the listing into _fileInfoList. Listing exceptions
        /// propagate to OnExecute, which reports them with the server's last reply or the exception
        /// message.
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
    }
}
