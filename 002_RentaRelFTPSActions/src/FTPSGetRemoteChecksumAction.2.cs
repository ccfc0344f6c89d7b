/*
 * Asks the FTPS server for a checksum of a remote file and logs it, optionally saving it to a
 * variable. The ChecksumMethod setting is mapped to a private enum, and ServerSupportsChecksum
 * checks the connection's matching Supports flag. Only then is GetRemoteChecksum called with the
 * enum's numeric value. A failed variable save is logged and ignored, while any failure in the
 * support check or the checksum call returns false.
 */
using System;
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSGetRemoteChecksumAction : FTPSBaseAction
    {
        /// <summary>
        /// The remote file name is kept under the "Filename" property, not "RemoteFile" as in the
        /// other file actions.
        /// </summary>
        private const string Property_RemoteFile = "Filename";
        private const string Property_ChecksumMethod = "ChecksumMethod";
        private const string Property_OutputVariable = "OutputVariable";

        private string RemoteFile
        {
            get { return this.ExpandProperty(Property_RemoteFile); }
        }

        private ChecksumMethod ChecksumType
        {
            get
            {
                string value = this.ExpandProperty(Property_ChecksumMethod);
                // Matching ignores case, so "md5" selects MD5. Any other text, such as "SHA256",
                // falls back to CRC rather than failing.
                switch (value.ToUpper())
                {
                    case "CRC":
                        return ChecksumMethod.CRC;

                    case "MD5":
                        return ChecksumMethod.MD5;

                    case "SHA1":
                        return ChecksumMethod.SHA1;
                }

                return ChecksumMethod.CRC;
            }
        }

        private string OutputVariable
        {
            get { return this.GetString(Property_OutputVariable); }
        }

        public override string ActionName
        {
            get { return "FTPS Get Remote Checksum"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            string checksum;
            try
            {
                // Run inside the try, so an exception while reading the support flags is reported
                // like any other failure.
                if (!this.ServerSupportsChecksum(ConnectionObject))
                {
                    this.SendMessage(string.Format("FTPS Server does not support {0} checksums", ChecksumType.ToString()), MessageType.Error);
                    return false;
                }

                this.SendMessage("Calculating checksum for file '{0}' using {1} method...", RemoteFile, ChecksumType.ToString());

                // The cast passes the enum's position: CRC is 0, MD5 is 1 and SHA1 is 2.
                checksum = ConnectionObject.GetRemoteChecksum(this.RemoteFile, (short)ChecksumType);
                this.SendMessage("Checksum: " + checksum);

                try
                {
                    if (!string.IsNullOrEmpty(this.OutputVariable))
                    {
                        Context.SetVariable(OutputVariable, checksum);
                        this.SendMessage("Checksum saved to variable '{0}'", OutputVariable);
                    }
                }
                catch (Exception ex)
                {
                    // Logged without a message type, unlike the Error messages in the outer
                    // handlers.
                    this.SendMessage("Unable to set variable. " + ex.Message);
                    // ignore the error - continue with the rest of the action
                }

                this.SendMessage("Checksum calculated successfully", MessageType.Info);
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                this.SendMessage("Calculate checksum failed. " + ConnectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception e)
            {
                this.SendMessage("Calculate checksum failed. " + e.Message, MessageType.Error);
                return false;
            }

            return true;
        }

        public override void OnValidate(Interop.ICustomActionValidateContext ValidationContext)
        {
            string remoteFileValue = this.GetString(Property_RemoteFile);
            if (string.IsNullOrEmpty(remoteFileValue))
            {
                this.SendValidationError("Remote File", "No remote file specified");
            }

            // Only emptiness is checked here, so an unrecognised method name passes validation and
            // becomes CRC at run time.
            string checkMethodValue = this.GetString(Property_ChecksumMethod);
            if (string.IsNullOrEmpty(checkMethodValue))
            {
                this.SendValidationError("Checksum Method", "No checksum method specified");
            }
        }

        /// <summary>
        /// Returns the connection's support flag for the selected method. ChecksumType only yields
        /// the three enum members, so each value reaches a named case.
        /// </summary>
        private bool ServerSupportsChecksum(FTPSObject ConnectionObject)
        {
            switch (ChecksumType)
            {
                case ChecksumMethod.CRC:
                    return ConnectionObject.SupportsCRC;

                case ChecksumMethod.MD5:
                    return ConnectionObject.SupportsMD5;

                case ChecksumMethod.SHA1:
                    return ConnectionObject.SupportsSHA1;

                default:
                    this.SendMessage("Invalid Checksum Method");
                    return false;
            }
        }

        /// <summary>
        /// Member order sets the numeric codes, so reordering changes the value passed to
        /// GetRemoteChecksum.
        /// </summary>
        enum ChecksumMethod
        {
            CRC,
            MD5,
            SHA1
        }
    }
}
