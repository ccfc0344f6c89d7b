#region Using Directives

using System;

using SBSimpleFTPS;

using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Interop;

#endregion

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Creates a new directory on a server
    /// </summary>
    internal sealed class FtpsCreateDirectoryAction : FtpsBaseAction
    {
        #region Private Properties

        /// <summary>
        /// The name of the remote directory to be created
        /// </summary>
        private string Directory
        {
            get { return ExpandProperty(FtpsBaseAction.PropertyDirectory); }
        }

        #endregion

        #region Overridden Public Properties

        /// <summary>
        /// Gets the name of the action
        /// </summary>
        public override string ActionName
        {
            get { return "FTPS Create Directory"; }
        }

        #endregion

        #region Overridden Public Methods

        /// <summary>
        /// Execute the action
        /// </summary>
        /// <param name="connectionObject">An instance of the component object created in <see cref="FtpsBaseAction.InitializeComponentObject"/></param>
        /// <returns>True if the action executes successfully, otherwise false.</returns>
        public override bool OnExecute(FtpsObject connectionObject)
        {
            // Validation runs on the expanded value, so a property that expands to an empty string
            // fails here even when the design-time check in OnValidate passed.
            if (String.IsNullOrEmpty(this.Directory))
            {
                SendMessage("Directory value is empty", MessageType.Error);
                return false;
            }

            // Unaccepted server replies are caught first so that the message carries the server's
            // own reply text, not the exception text.
            try
            {
                // The directory name is passed as expanded, with no path formatting, unlike the
                // delete and download actions.
                connectionObject.CreateDirectory(Directory);
                SendMessage("Directory created successfully");
            }
            catch (EElFTPSUnacceptedReplyError)
            {
                SendMessage("Create directory failed. " + connectionObject.GetLastReply(), MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                SendMessage("Create directory failed. " + ex.Message, MessageType.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validate the action properties
        /// </summary>
        /// <param name="validationContext">The set of properties required for validation</param>
        public override void OnValidate(ICustomActionValidateContext validationContext)
        {
            // Design-time validation reads the raw property, because variables cannot be expanded
            // until the build runs.
            if (String.IsNullOrEmpty(this.GetString(PropertyDirectory)))
            {
                this.SendValidationError("New Directory", "No value has been specified for New Directory");
            }
        }
        #endregion
    }
}
