/*
 * Gets a checksum of a remote file from the FTPS server. The ChecksumMethod property is read
 * case-insensitively and falls back to CRC. The connection's support flag for that method is
 * checked before any request is sent. The enum's numeric value picks the algorithm in
 * GetRemoteChecksum. The result is logged and can also be stored in a variable.
 */
using System;
using System.IO;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.FTPS.Actions
{
    [CauldronAction("FtpsGetRemoteChecksum", ActionExecutionContext.Execute, typeof(FTPSConnection), DisplayName = "FTPS Get Remote Checksum")]
#pragma warning disable 612, 618
    internal sealed class FtpsGetRemoteChecksumAction : FtpsBaseAction
    {
        /// <summary>
        /// The implicit values CRC = 0, MD5 = 1 and SHA1 = 2 are cast to short and passed to
        /// GetRemoteChecksum, so reordering these members changes which algorithm is requested.
        /// </summary>
        private enum ChecksumMethod
        {
            CRC,
            MD5,
            SHA1
        }

        private const string PropertyRemoteFile = "Filename";
        private const string PropertyChecksumMethod = "ChecksumMethod";
        private const string PropertyOutputVariable = "OutputVariable";

        #region Properties
        private string RemoteFile => ExpandProperty(PropertyRemoteFile);

        private ChecksumMethod ChecksumType
        {
            get
            {
                // This is worked out again on every read. "md5" gives MD5, and an unrecognised
                // value such as "SHA256" quietly becomes CRC rather than raising an error.
                switch (ExpandProperty(PropertyChecksumMethod).ToUpper())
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

        private string OutputVariable => GetString(PropertyOutputVariable);

        #endregion

        #region Overrides of FtpsBaseAction

        public override string ActionName => "FTPS Get Remote Checksum";

        public override bool OnExecute(FTPSObject connectionObject)
        {
            try
            {
                // Checking the support flag first avoids sending a command the server has not
                // advertised.
                if (!ServerSupportsChecksum(connectionObject))
                {
                    SendMessage(string.Format("FTPS Server does not support {0} checksums", ChecksumType), MessageType.Error);
                    return false;
                }
                SendMessage("Calculating checksum for file '{0}' using {1} method...", RemoteFile, ChecksumType.ToString());
                // For example, SHA1 is sent as (short)2.
                var checksum = connectionObject.GetRemoteChecksum(RemoteFile, (short) ChecksumType);

                SendMessage("Checksum: " + checksum, MessageType.Highlight);
                // This inner try means a failure to set the variable is only logged. The checksum
                // has already been reported and the action still returns true.
                try
                {
                    if (!string.IsNullOrEmpty(OutputVariable))
                    {
                        Context.SetVariable(OutputVariable, checksum);
                        SendMessage("Checksum saved to variable '{0}'", OutputVariable);
                    }
                }
                catch (Exception ex)
                {
                    SendMessage("Unable to set variable. " + ex.Message, MessageType.Highlight); 
                }
                SendMessage("Checksum calculated successfully", MessageType.Good);
            }
            catch (SBSimpleFTPS.EElFTPSUnacceptedReplyError)
            {
                SendMessage("Calculate checksum failed. " + connectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage("Calculate checksum failed. " + ex.Message, MessageType.Error);
                return false;
            }
            return true;
        }

        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
            // Validation checks the raw, unexpanded property strings, so a value that expands to
            // empty can still pass here.
            if (string.IsNullOrEmpty(GetString(PropertyRemoteFile)))
                SendValidationError("Remote File", "No remote file specified");
            if (string.IsNullOrEmpty(GetString(PropertyChecksumMethod)))
                SendValidationError("Checksum Method", "No checksum method specified");
        }
        #endregion

        #region Implementation
        private bool ServerSupportsChecksum(FTPSObject connectionObject)
        {
            // ChecksumType only ever returns one of the three named members, so the default branch
            // is not reached through this property.
            switch (ChecksumType)
            {
                case ChecksumMethod.CRC:
                    return connectionObject.SupportsCRC;
                case ChecksumMethod.MD5:
                    return connectionObject.SupportsMD5;
                case ChecksumMethod.SHA1:
                    return connectionObject.SupportsSHA1;
                default:
                    SendMessage("Invalid Checksum Method", MessageType.Highlight);
                    return false;
            }
        }
        #endregion
    }
#pragma warning restore 612, 618
}
