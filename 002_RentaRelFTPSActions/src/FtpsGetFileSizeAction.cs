/*
 * Looks up one remote file's size over the FTPS connection and reports it. The RemoteFile path is
 * split into a directory and a file name, the directory is listed with the name as a filter, and
 * only plain-file entries go into _fileInfoList. OnExecute needs exactly one entry. It wraps that
 * entry's size in a SizeItem, formats it as raw or readable text, logs it, and can also store it
 * in a variable. Every failure sends an error message and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    [CauldronAction("FTPS Get File Size", ActionExecutionContext.Execute, typeof(FTPSConnection), DisplayName = "FTPS Get File Size")]
#pragma warning disable 612, 618
    internal sealed class FtpsGetFileSizeAction : FtpsBaseAction
    {
        /// <summary>
        /// Set to a new list on each OnExecute, then filled by GetFileInfo. It only ever holds file
        /// entries, so its count decides whether the remote file was found uniquely.
        /// </summary>
        private List<SBSimpleFTPS.TSBFTPFileInfo> _fileInfoList;

        private const string PropertyRemoteFile = "RemoteFile";
        private const string PropertyOutputVariable = "OutputVariable";
        private const string PropertyRawFileSize = "RawFileSize";

        #region Properties

        /// <summary>
        /// An expression-bodied property, so ExpandProperty runs again on every read of RemoteFile.
        /// </summary>
        private string RemoteFile => ExpandProperty(PropertyRemoteFile);

        private string OutputVariable => GetString(PropertyOutputVariable);

        /// <summary>
        /// The stored property value is unboxed straight to bool.
        /// </summary>
        private bool RawFileSize => (bool)GetProperty(PropertyRawFileSize);
        #endregion

        #region Overrides of FtpsBaseAction

        public override string ActionName => "FTPS Get File Size";

        public override bool OnExecute(FTPSObject connectionObject)
        {
            if (string.IsNullOrEmpty(RemoteFile))
            {
                SendMessage("Remote file value is empty", MessageType.Error);
                return false;
            }

            // A new list means entries from an earlier run on this instance never count toward the
            // single-match check below.
            _fileInfoList = new List<SBSimpleFTPS.TSBFTPFileInfo>();
            SendMessage("Getting file size for '{0}'...", RemoteFile);

            try
            {
                GetFileInfo(connectionObject);
            }
            catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError)
            {
                // An unaccepted server reply is reported with the connection's last reply text.
                // Any other exception is reported with its own message.
                SendMessage("Failed to get file information for remote file '" + RemoteFile + "'. " + connectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage("Failed to get file information for remote file '" + RemoteFile + "'. " + ex.Message, MessageType.Error);
                return false;
            }
            
            // Exactly one file must match. An empty list means the file was not found. Two or more
            // entries, for example from a name the listing treats as a pattern, count as
            // ambiguous, and both cases fail.
            if (_fileInfoList.Count != 1)
            {
                if (_fileInfoList.Count == 0)
                    SendMessage("No file information found for remote file " + RemoteFile, MessageType.Error);
                else
                    SendMessage("Multiple matches returned. Ensure you have specified a valid file name.", MessageType.Error);
                return false;
            }

            var fileSize = new SizeItem(_fileInfoList[0].FileSize);
            // Raw mode uses the numeric RawSize string. Otherwise SizeItem's own ToString
            // formatting is used.
            var fileSizeString = RawFileSize ? fileSize.RawSize.ToString() : fileSize.ToString();

            SendMessage("File size for '{0}' is {1}", RemoteFile, fileSizeString);
            // The output variable is optional, since the size has already been logged. If setting
            // it throws, the action fails.
            if (!string.IsNullOrEmpty(OutputVariable))
            {
                try
                {
                    Context.SetVariable(OutputVariable, fileSizeString);
                    SendMessage("Saved file size to variable '{0}'", OutputVariable);
                }
                catch ( Exception ex )
                {
                    SendMessage("Unable to save file size to variable. " + ex.Message, MessageType.Error);
                    return false;
                }
            }
            
            SendMessage("File size retreived successfully", MessageType.Good);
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
        /// Only ftFile entries are kept, so a directory with the same name as the file is ignored.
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
        #endregion
    }
#pragma warning restore 612, 618
}
