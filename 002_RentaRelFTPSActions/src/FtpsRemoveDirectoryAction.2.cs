/*
 * Removes a directory on the FTPS server, taking the path from the expanded Directory property.
 * OnExecute refuses an empty path before contacting the server. It turns any exception into an
 * error message and a false result.
 */
using System;
using System.ComponentModel.Composition;
using SBSimpleFTPS;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS;

namespace RentaRel.FTPS.Actions
{
    sealed class FtpsRemoveDirectoryAction : FtpsBaseAction
    {
        private string Directory
        {
            get { return ExpandProperty(PropertyDirectory); }
        }

        public override string ActionName
        {
            get { return "FTPS Remove Directory"; }
        }

        public override bool OnExecute(FtpsObject connectionObject)
        {
            //Check directory value is not empty
            if(string.IsNullOrEmpty(Directory))
            {
                SendMessage("Directory value is empty.", RentaRel.CustomActionApi.MessageType.Error);
                return false;
            }

            try
            {
                //Remove remote directory
                connectionObject.RemoveDirectory(Directory);

                SendMessage("Removed directory successfully", RentaRel.CustomActionApi.MessageType.Info);

                return true;
            }
            catch(EElFTPSUnacceptedReplyError)
            {
                // Rejected replies report the server's last reply text, while other exceptions
                // report their own message.
                SendMessage("Remove directory failed. " + connectionObject.GetLastReply(), RentaRel.CustomActionApi.MessageType.Error);                
                return false;
            }
            catch(Exception ex)
            {
                SendMessage("Remove directory failed. " + ex.Message, RentaRel.CustomActionApi.MessageType.Error);                
                return false;
            }
        }

        public override void OnValidate(ICustomActionValidateContext validationContext)
        {    
            // Only the unexpanded value is checked for emptiness; whether the directory exists or
            // can be removed is known only when the server answers at run time.
            if(string.IsNullOrEmpty(GetString(PropertyDirectory)))
            {
                SendValidationError(PropertyDirectory, "No directory specified to remove.");
            }
        }
    }
}
