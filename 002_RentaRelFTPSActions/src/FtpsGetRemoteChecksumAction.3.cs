/*
 * Computes a checksum of a file on the FTPS server, reports it, and can store it in a workflow
 * variable. OnExecute first uses ServerSupportsChecksum to confirm that the connection advertises
 * the chosen algorithm. It then asks the connection for the checksum, logs it and writes it to the
 * variable named by the output property. The properties are expanded again on each access, so
 * ChecksumType is parsed anew every time it is used. OnValidate only checks that the remote file
 * and method properties are non-empty.
 */
using System;
using System.ComponentModel.Composition;
using SBSimpleFTPS;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS;

namespace RentaRel.FTPS.Actions
{
    [Export(typeof(ICustomAction))]
    [AppliesTo("RentaRelFTPS")]
    [CustomActionIcon("RentaRel.FTPSActions.Icons.rentarel_ftps_small.png")]
    sealed partial class FtpsGetRemoteChecksumAction : FtpsBaseAction
    {
        private string RemoteFile
        {
            get { return ExpandProperty(PropertyRemoteFile); }
        }

        /// <summary>
        /// Maps the expanded method text to the enum without regard to case; for example "md5"
        /// becomes MD5, and any unrecognised text such as "SHA256" falls back to CRC instead of
        /// failing.
        /// </summary>
        private ChecksumMethod ChecksumType
        {
            get
            {
                switch(ExpandProperty(PropertyChecksumMethod).ToUpper())
                {
                    case "CRC":
                        return ChecksumMethod.CRC;
                    case "MD5":
                        return ChecksumMethod.MD5;
                    case "SHA1":
                        return ChecksumMethod.SHA1;
                    default:
                        return ChecksumMethod.CRC;
                }
            }
        }

        /// <summary>
        /// Read with GetString rather than ExpandProperty, so the variable name is used exactly as
        /// entered, without expansion.
        /// </summary>
        private string OutputVariable
        {
            get { return GetString(PropertyOutputVariable);}
        }

        public override string ActionName
        {
            get { return "FTPS Get Remote Checksum"; }
        }

        public override bool OnExecute(FtpsObject connectionObject)
        {
            try
            {
                //Check if server supports checksum command
                if(!ServerSupportsChecksum(connectionObject))
                {
                    SendMessage(string.Format("FTPS Server does not support {0} checksums", ChecksumType.ToString()), RentaRel.CustomActionApi.MessageType.Error);
                    return false;
                }

                SendMessage("Calculating checksum for file '{0}' using {1} method...", RemoteFile, ChecksumType.ToString());

                // The enum is cast to short and passed as its numeric value; the connection
                // returns the checksum as a string.
                string checksum = connectionObject.GetRemoteChecksum(RemoteFile, (short)ChecksumType);

                //Write checksum to output
                SendMessage("Checksum: " + checksum);

                //Set output variable to checksum value
                try
                {
                    // An empty output property means the checksum is only logged, not stored.
                    if (!string.IsNullOrEmpty(OutputVariable))
                    {
                        Context.SetVariable(OutputVariable, checksum);
                        SendMessage("Checksum saved to variable '{0}'", OutputVariable);
                    }
                }
                catch(Exception ex)
                {
                    // A failure to store the variable is logged as a plain message and does not
                    // fail the action; execution goes on to the success message and returns true.
                    SendMessage("Unable to set variable. " + ex.Message);
                }

                SendMessage("Checksum calculated successfully", RentaRel.CustomActionApi.MessageType.Info);
            }
            catch(EElFTPSUnacceptedReplyError)
            {
                // Rejected server replies are caught before the general handler, so the message
                // can carry the server's last reply text instead of the exception message.
                SendMessage("Calculate checksum failed. " + connectionObject.GetLastReply(), RentaRel.CustomActionApi.MessageType.Error);
                return false;
            }
            catch(Exception ex)
            {
                SendMessage("Calculate checksum failed. " + ex.Message, RentaRel.CustomActionApi.MessageType.Error);
                return false;
            }

            return true;
        }

        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
            // Validation checks the raw, unexpanded values, so it cannot tell whether an
            // expression will expand to an empty path at run time.
            if(string.IsNullOrEmpty(GetString(PropertyRemoteFile)))
            {
                SendValidationError("Remote File", "No remote file specified");
            }

            if(string.IsNullOrEmpty(GetString(PropertyChecksumMethod)))
            {
                SendValidationError("Checksum Method", "No checksum method specified");
            }
        }

        private bool ServerSupportsChecksum(FtpsObject connectionObject)
        {
            switch(ChecksumType)
            {
                case ChecksumMethod.CRC:
                    return connectionObject.SupportsCRC;
                case ChecksumMethod.MD5:
                    return connectionObject.SupportsMD5;
                case ChecksumMethod.SHA1:
                    return connectionObject.SupportsSHA1;
                default:
                    SendMessage("Invalid Checksum Method");
                    return false;
            }
        }        
    }
}
