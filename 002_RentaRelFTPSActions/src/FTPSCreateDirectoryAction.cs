/*
 * Creates one directory on the FTPS server from the expanded Directory property, passing the value
 * to the connection without reformatting it, and logs either success or the failure reason.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Utilities;
using SBSimpleFTPS;

namespace RentaRel.FTPS.Actions
{
    sealed class FTPSCreateDirectoryAction : FTPSBaseAction
    {
        protected const string Property_Directory = "Directory";

        #region Action Properties

        string Directory { get { return ExpandProperty(Property_Directory); } }

        #endregion

        #region StandardAction Overrides

        public override string ActionName
        {
            get { return "FTPS Create Directory"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            // OnValidate checks the stored string; this checks the expanded value that is actually
            // sent to the server.
            if (String.IsNullOrEmpty(Directory))
            {
                SendMessage("Directory value is empty", MessageType.mtError);
                return false;
            }

            try
            {
                ConnectionObject.CreateDirectory(Directory);
                SendMessage("Directory created successfully");
                return true;
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                // Unaccepted replies log the server's last reply text and any other exception logs
                // its message; both cases end the action with false.
                SendMessage("Create directory failed. " + ConnectionObject.GetLastReply(), MessageType.mtError);
                return false;
            }
            catch (Exception e)
            {
                SendMessage("Create directory failed. " + e.Message, MessageType.mtError);
                return false;
            }
        }

        public override void OnValidate(ICustomActionValidateContext ValidationContext)
        {
            // Reads the raw stored value, so an entry that expands to an empty string passes here
            // and is caught by the check in OnExecute.
            var _directory = GetString(Property_Directory);

            if (string.IsNullOrEmpty(_directory))
            {
                SendValidationError("New Directory", "No value has been specified for New Directory");
            }
        }

        #endregion
    }
}
