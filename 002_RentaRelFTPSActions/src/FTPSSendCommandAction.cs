/*
 * Sends an arbitrary FTP command and checks its reply code against a configured list.
 * GetResponseCodes parses the AcceptedResponse setting into shorts, ResponseCodesAsString echoes
 * them to the log, and they are passed with the command to SendCommand. The server's reply text is
 * then logged and, if OutputVariable is set, saved by SaveOutputToVariable. A reply code outside
 * the list fails the action, while a failed variable save is only logged.
 */
using System;
using System.Collections.Generic;
using SBSimpleFTPS;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Actions;

namespace RentaRel.FTPS.Actions
{
    internal sealed class FTPSSendCommandAction : FTPSBaseAction
    {
        private const string Property_Command = "Command";
        private const string Property_AcceptedResponse = "AcceptedResponse";
        private const string Property_OutputVariable = "OutputVariable";
        private const string Property_IncludeDetailedOutput = "IncludeDetailedOutput";
        
        private string CommandValue
        {
            get { return this.ExpandProperty(Property_Command); }
        }

        private string AcceptedResponseValue
        {
            get { return this.ExpandProperty(Property_AcceptedResponse); }
        }

        private string OutputVariable
        {
            get { return this.GetString(Property_OutputVariable); }
        }

        public override string ActionName
        {
            get { return "FTPS Send Command"; }
        }

        public override bool OnExecute(FTPSObject ConnectionObject)
        {
            if (string.IsNullOrEmpty(this.CommandValue))
            {
                this.SendMessage("Command value is empty", MessageType.Error);
                return false;
            }

            if (string.IsNullOrEmpty(this.AcceptedResponseValue))
            {
                this.SendMessage("Accepted Response is empty", MessageType.Error);
                return false;
            }

            // Reading AcceptedResponseValue here expands the property again. If every entry is
            // blank or non-numeric, the list is empty and the action stops before contacting the
            // server.
            List<short> responseCodes = this.GetResponseCodes();
            if (responseCodes.Count == 0)
            {
                this.SendMessage("No valid accept codes specified");
                return false;
            }

            this.SendMessage("Sending command '{0}'", this.CommandValue);
            this.SendMessage("Accepted response codes: " + this.ResponseCodesAsString(responseCodes));

            try
            {

                // Reaching the next line means the reply code was accepted; GetLastReply then
                // returns that reply's text.
                short returnCode = ConnectionObject.SendCommand(this.CommandValue, responseCodes.ToArray());
                string responseMessage = ConnectionObject.GetLastReply();

                this.SendMessage("Response Code: " + returnCode.ToString());
                this.SendMessage("Response Message: " + responseMessage);

                this.SaveOutputToVariable(responseMessage);

                this.SendMessage("Command sent successfully", MessageType.Info);
                return true;
            }
            catch (EElFTPSUnacceptedReplyError e)
            {
                this.SendMessage("Return code is " + e.ErrorCode.ToString(), MessageType.Error);
                this.SendMessage("Send command failed. Return code was not in list of accepted return codes.", MessageType.Error);
                return false;
            }
            catch (Exception e)
            {
                this.SendMessage("Send command failed. " + e.Message, MessageType.Error);
                return false;
            }
        }

        public override void OnValidate(Interop.ICustomActionValidateContext ValidationContext)
        {
            string commandValue = this.GetString(Property_Command);
            if (string.IsNullOrEmpty(commandValue))
            {
                this.SendValidationError(Property_Command, "No command specified");
            }

            string responseValue = this.GetString(Property_AcceptedResponse);
            if (string.IsNullOrEmpty(responseValue))
            {
                this.SendValidationError("Accepted Response Codes", "No accepted response codes specified");
            }
        }

        /// <summary>
        /// Splits the setting on commas, skips empty pieces and keeps each piece that
        /// short.TryParse accepts; the rest are logged as warnings. For example, "200, 250,,abc"
        /// gives 200 and 250: the default integer style allows surrounding spaces, the empty piece
        /// is skipped, and "abc" draws a warning. Values outside the short range, such as 70000,
        /// fail parsing the same way, and duplicates are kept.
        /// </summary>
        private List<short> GetResponseCodes()
        {
            var returnList = new List<short>();

            foreach (string item in this.AcceptedResponseValue.Split(','))
            {
                if (!string.IsNullOrEmpty(item))
                {
                    // -1 is only an initial value, because TryParse overwrites it on both paths.
                    short code = -1;
                    if (short.TryParse(item, out code))
                    {
                        returnList.Add(code);
                    }
                    else
                    {
                        this.SendMessage(string.Format("Invalid response code. '{0}' is not numeric", item), MessageType.Warning);
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Joins the codes with ", ", using an empty output to spot the first item. A number's text
        /// is never empty, so this works for every list: the example above gives "200, 250", and an
        /// empty list gives an empty string.
        /// </summary>
        private string ResponseCodesAsString(List<short> responseCodes)
        {
            string output = string.Empty;

            foreach (short item in responseCodes)
            {
                if (string.IsNullOrEmpty(output))
                {
                    output = item.ToString();
                }
                else
                {
                    output = output + ", " + item.ToString();
                }
            }

            return output;
        }

        /// <summary>
        /// Does nothing when OutputVariable is empty. A failed SetVariable is logged as an error
        /// but does not change the action's result.
        /// </summary>
        private void SaveOutputToVariable(string responseString)
        {
            if (!string.IsNullOrEmpty(this.OutputVariable))
            {
                try
                {
                    Context.SetVariable(this.OutputVariable, responseString);
                    this.SendMessage("Saved command output to variable '{0}'", this.OutputVariable);
                }
                catch (Exception e)
                {
                    this.SendMessage("Unable to save output to variable. " + e.Message, MessageType.Error);
                    // continue - ignore the error
                }
            }
        }
    }
}
