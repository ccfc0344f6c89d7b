/*
 * Base for custom actions hosted over COM. The host passes one of four context objects (execute,
 * validate, design-time or mailbox) with each call, and the On* callbacks and ExecuteWrapper store
 * it in a field just for that call and clear it in a finally block. Helpers for properties,
 * options, expressions, file sets and property sets search the stored contexts in that fixed
 * order, and throw MissingContextException when none is set. So these helpers only work while a
 * host callback has set a context. ActionException thrown by user code is turned into host
 * messages or validation errors, and a registered mailbox lets one action send messages to
 * another.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.CustomActionApi
{
    [ComVisible(true)]
    public abstract partial class BaseAction
    {
        #region Members

        /// <summary>
        /// Set through SetContext and checked first by every lookup helper, so an execute context
        /// hides any other context that is set at the same time.
        /// </summary>
        private ICustomActionExecuteContext _context;
        /// <summary>
        /// Held only during OnValidate; SendValidationError and SendOptionsValidationError need it.
        /// </summary>
        private ICustomActionValidateContext _validateContext;
        /// <summary>
        /// Held only during OnLoaded and OnPropertiesChanged.
        /// </summary>
        private ICustomActionDesignTimeContext _designTimeContext;
        /// <summary>
        /// Held only during OnSendMail and OnReceiveMail, and checked last in the lookup order.
        /// </summary>
        private ICustomActionMailboxContext _mailboxContext;
        /// <summary>
        /// Target of SendMail. OnRegisterMailbox sets it and OnUnregisterMailbox clears it, and
        /// unlike the contexts it stays set across calls.
        /// </summary>
        private ICustomActionMailbox _mailbox;
        /// <summary>
        /// Reset at the start of OnValidate and set by either validation-error helper; OnValidate
        /// returns its negation as the result.
        /// </summary>
        private bool _validationErrors;

        /// <summary>
        /// Signature of the user step that ExecuteWrapper runs; true means the step succeeded.
        /// </summary>
        internal delegate bool ExecuteDelegate();

        #endregion

        /// <summary>
        /// Called by OnValidate while ValidateContext is available; report problems through
        /// SendValidationError or by throwing ActionException.
        /// </summary>
        public abstract void Validate();

        public virtual void Loaded()
        {
        }

        public virtual void PropertiesChanged()
        {
        }

        /// <summary>
        /// Runs from OnReceiveMail with the mailbox context set, so the property and expression
        /// helpers work here.
        /// </summary>
        public virtual void MailReceived(ICustomActionMessage message)
        {
        }

        /// <summary>
        /// Passes the message to the registered mailbox's Receive with a null context. A mailbox
        /// must be registered first; OnSendMail checks this before it calls here.
        /// </summary>
        public void SendMail(ICustomActionMessage message)
        {
            _mailbox.Receive(message, null);
        }

        public void SendMail(string message, string newParams = "")
        {
            // Wraps the text as the activity Name. For example, SendMail("Done") sends Name "Done"
            // with Params "".
            SendMail(new ActionActivity { Name = message, Params = newParams });
        }

        #region Contexts

        /// <summary>
        /// Only the execute context counts here, so this throws during validation or design time
        /// even though the property helpers still work then.
        /// </summary>
        protected ICustomActionExecuteContext Context
        {
            get
            {
                if (_context == null)
                    throw new MissingContextException("Action is not currently executing.");
                return _context;
            }
        }

        /// <summary>
        /// Passing null ends the execute scope. ExecuteWrapper and the output and start-directory
        /// handlers pair this with SetContext(null) in a finally block.
        /// </summary>
        internal void SetContext(ICustomActionExecuteContext context)
        {
            _context = context;
        }

        protected ICustomActionValidateContext ValidateContext
        {
            get
            {
                if (_validateContext == null)
                    throw new MissingContextException("Action is not currently validating.");
                return _validateContext;
            }
        }

        protected ICustomActionDesignTimeContext DesignTimeContext
        {
            get
            {
                if (_designTimeContext == null)
                    throw new MissingContextException("Not currently design time.");
                return _designTimeContext;
            }
        }

        #endregion

        #region Options

        /// <summary>
        /// Asks the first context that is set, in the same order as Properties, for the named
        /// options object and returns its property store. With no context it throws
        /// MissingContextException; an unknown category and name pair throws ActionException.
        /// </summary>
        protected IPropertyStore GetOptions(string category, string name)
        {
            IOptionsObject options = null;
            if (_context != null)
                options = _context.GetOptionsObject(category, name);
            else if (_validateContext != null)
                options = _validateContext.GetOptionsObject(category, name);
            else if (_designTimeContext != null)
                options = _designTimeContext.GetOptionsObject(category, name);
            else if (_mailboxContext != null)
                options = _mailboxContext.GetOptionsObject(category, name);
            else
                throw new MissingContextException("Context object not found.");

            if (options == null)
                throw new ActionException(string.Format("Options object not found. Category \"{0}\", Name \"{1}\"", category, name));

            return options.Properties;
        }

        protected string GetOptionString(string category, string name, string propertyName)
        {
            // A null property value comes back as an empty string.
            return GetOptions(category, name).PropertyAsString[propertyName] ?? string.Empty;
        }

        #endregion

        #region Messages

        /// <summary>
        /// Formats the text, then logs it as Information. For example, SendMessage("Copied {0}
        /// files", 3) logs "Copied 3 files". Because string.Format runs even when no args are
        /// given, literal braces must be doubled.
        /// </summary>
        protected void SendMessage(string message, params object[] args)
        {
            SendMessage(string.Format(message, args), MessageType.Information);
        }

        protected void SendMessage(string message, MessageType type)
        {
            // Needs the execute context: calling this from Validate or from design-time code
            // throws MissingContextException.
            Context.SendLogMessage(message, MessageHelper.ToStatusType(type));
        }

        protected void StartMessageGroup(string groupName)
        {
            // Like SendMessage, this needs the execute context.
            Context.StartMessageGroup(groupName);
        }

        protected void EndMessageGroup()
        {
            Context.EndMessageGroup();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Resolved again on each access from the first context that is set. For example, during
        /// OnValidate it returns the validate context's store.
        /// </summary>
        protected IPropertyStore Properties
        {
            get
            {
                if (_context != null)
                    return _context.Properties;
                if (_validateContext != null)
                    return _validateContext.Properties;
                if (_designTimeContext != null)
                    return _designTimeContext.Properties;
                if (_mailboxContext != null)
                    return _mailboxContext.Properties;
                throw new MissingContextException("Context object not found.");
            }
        }

        protected object GetProperty(string propertyName)
        {
            // IndexOf returns -1 for an unknown name, and that case becomes an ActionException.
            if (Properties.IndexOf(propertyName) > -1)
                return Properties.PropertyAsVariant[propertyName];
            throw new ActionException("Property not found : " + propertyName);
        }

        protected string GetString(string propertyName)
        {
            if (Properties.IndexOf(propertyName) > -1)
                return Properties.PropertyAsString[propertyName] ?? string.Empty;
            throw new ActionException("Property not found : " + propertyName);
        }

        protected void SetProperty(string propertyName, object value)
        {
            // The name is checked before the value, so an unknown name that comes with a null
            // value reports the name.
            if (Properties.IndexOf(propertyName) == -1)
                throw new ActionException("Property not found : " + propertyName);
            if (value == null)
                throw new ArgumentNullException("value");

            // Chooses the typed setter by exact runtime type: a boxed int goes to
            // PropertyAsInteger, but a long or a float falls through to PropertyAsVariant.
            Type valueType = value.GetType();
            if (valueType == typeof(int))
            {
                Properties.PropertyAsInteger[propertyName] = (int)value;
                return;
            }
            if (valueType == typeof(double))
            {
                Properties.PropertyAsDouble[propertyName] = (double)value;
                return;
            }
            if (valueType == typeof(bool))
            {
                Properties.PropertyAsBoolean[propertyName] = (bool)value;
                return;
            }
            if (valueType == typeof(string))
            {
                Properties.PropertyAsString[propertyName] = (string)value;
                return;
            }
            Properties.PropertyAsVariant[propertyName] = value;
        }

        /// <summary>
        /// The name the host shows for the property, or the property name itself when the host gives
        /// no alias.
        /// </summary>
        protected string GetPropertyAlias(string propertyName)
        {
            int index = Properties.IndexOf(propertyName);
            IProperty property = index > -1 ? Properties.Items[index] as IProperty : null;
            if (property == null || string.IsNullOrEmpty(property.Alias))
                return propertyName;
            return property.Alias;
        }

        protected string ExpandProperty(string propertyName)
        {
            return ExpandProperty(propertyName, false);
        }

        protected string ExpandProperty(string propertyName, bool failIfBlank)
        {
            string value = null;
            // The alias is looked up first so that the rewrapped error names the property as the
            // host shows it.
            string alias = GetPropertyAlias(propertyName);
            if (_context == null && _validateContext == null && _designTimeContext == null && _mailboxContext == null)
                throw new MissingContextException("Context object not found.");
            try
            {
                // The blank check runs after expansion, so stored text that expands to nothing
                // counts as blank.
                value = ExpandExpression(GetString(propertyName) ?? string.Empty);
                if (failIfBlank && string.IsNullOrEmpty(value))
                    throw new ActionException("Property value is blank");
                return value;
            }
            catch (ActionException ex)
            {
                // Only ActionException is rewrapped, including the blank-value one, with the alias
                // in front, e.g. "Failed to expand Target Dir : Property value is blank".
                // MissingContextException passes through unchanged.
                throw new ActionException(string.Format("Failed to expand {0} : {1}", alias, ex.Message));
            }
        }

        protected string ExpandExpression(string expression)
        {
            // Empty input returns before any context is touched, so this works even when no
            // context is set.
            if (string.IsNullOrEmpty(expression))
                return string.Empty;
            try
            {
                if (_context != null)
                    return _context.ExpandExpression(expression, true);
                if (_validateContext != null)
                    return _validateContext.ExpandExpression(expression, true);
                if (_designTimeContext != null)
                    return _designTimeContext.ExpandExpression(expression, true);
                if (_mailboxContext != null)
                    return _mailboxContext.ExpandExpression(expression, true);
                throw new MissingContextException("Context object not found.");
            }
            catch (COMException ex)
            {
                // COM errors from the host's expander become ActionException, so ExecuteWrapper
                // and ExpandProperty report them as ordinary failures.
                throw new ActionException("Invalid Expression : " + ex.Message, ex);
            }
        }

        #endregion

        #region File Sets

        protected IFileSetService FileSetService
        {
            get
            {
                if (_context != null)
                    return _context.FileSetService;
                if (_validateContext != null)
                    return _validateContext.FileSetService;
                if (_designTimeContext != null)
                    return _designTimeContext.FileSetService;
                if (_mailboxContext != null)
                    return _mailboxContext.FileSetService;
                throw new MissingContextException("Context object not found.");
            }
        }

        protected IFileSet[] GetFileSets()
        {
            List<IFileSet> fileSets = new List<IFileSet>();
            // Copies the host list into an array by index from 0 to Count - 1; an empty list gives
            // an empty array.
            IFileSetList fileSetList = FileSetService.GetFileSetList();
            for (int i = 0; i < fileSetList.Count; i++)
                fileSets.Add(fileSetList.FileSets(i));
            return fileSets.ToArray();
        }

        protected IFileSet GetFileSet(string name)
        {
            return FileSetService.GetFileSetByName(name);
        }

        #endregion

        #region Property Sets

        protected IPropertySetService PropertySetService
        {
            get
            {
                if (_context != null)
                    return _context.PropertySetService;
                if (_validateContext != null)
                    return _validateContext.PropertySetService;
                if (_designTimeContext != null)
                    return _designTimeContext.PropertySetService;
                if (_mailboxContext != null)
                    return _mailboxContext.PropertySetService;
                throw new MissingContextException("Context object not found.");
            }
        }

        protected IPropertySet[] GetPropertySets()
        {
            return GetPropertySets(string.Empty);
        }

        /// <summary>
        /// Types is passed to the host as given; an empty string asks for every property set.
        /// </summary>
        protected IPropertySet[] GetPropertySets(string types)
        {
            List<IPropertySet> propertySets = new List<IPropertySet>();
            IPropertySetList propertySetList = PropertySetService.GetPropertySetList(types);
            for (int i = 0; i < propertySetList.Count; i++)
                propertySets.Add(propertySetList[i]);
            return propertySets.ToArray();
        }

        protected IPropertySet GetPropertySet(string name)
        {
            return PropertySetService.GetPropertySetByName(name);
        }

        #endregion

        #region Validation

        protected void SendValidationError(string actionPropertyName, string message)
        {
            // Needs the validate context, so it only works inside OnValidate; it also records the
            // error for OnValidate's result.
            ValidateContext.SendValidationErrorMessage(actionPropertyName, message);
            _validationErrors = true;
        }

        protected void SendOptionsValidationError(string message)
        {
            ValidateContext.SendOptionsValidationError(message);
            _validationErrors = true;
        }

        protected void ValidateNonEmptyProperty(string propertyName)
        {
            // Reports under the alias so the host shows the user-facing name. Whitespace-only
            // values pass, because only null or empty values fail.
            if (string.IsNullOrEmpty(GetString(propertyName)))
                SendValidationError(GetPropertyAlias(propertyName), "This property is required");
        }

        #endregion

        #region Host callbacks

        internal bool OnValidate(ICustomActionValidateContext Context)
        {
            _validateContext = Context;
            // Reset on each call so errors from an earlier validation do not carry over.
            _validationErrors = false;
            try
            {
                try
                {
                    Validate();
                }
                catch (ActionException ex)
                {
                    // An ActionException becomes one more validation error under the name "Error",
                    // so the call still returns false. Other exceptions escape once the finally
                    // block has cleared the context.
                    SendValidationError("Error", ex.Message);
                }
                // True only if neither Validate nor the catch above sent any error.
                return !_validationErrors;
            }
            finally
            {
                _validateContext = null;
            }
        }

        internal void OnLoaded(ICustomActionDesignTimeContext Context)
        {
            _designTimeContext = Context;
            try
            {
                try
                {
                    Loaded();
                }
                catch (ActionException ex)
                {
                    // Design-time failures go back to the host as a plain Exception whose message
                    // is prefixed with "Error: ".
                    throw new Exception("Error: " + ex.Message);
                }
            }
            finally
            {
                _designTimeContext = null;
            }
        }

        internal void OnPropertiesChanged(ICustomActionDesignTimeContext Context)
        {
            _designTimeContext = Context;
            try
            {
                try
                {
                    PropertiesChanged();
                }
                catch (ActionException ex)
                {
                    throw new Exception("Error: " + ex.Message);
                }
            }
            finally
            {
                _designTimeContext = null;
            }
        }

        internal void OnSendMail(ICustomActionMessage message, ICustomActionMailboxContext context)
        {
            _mailboxContext = context;
            try
            {
                // Checked before SendMail, so a missing mailbox fails with this message rather
                // than inside SendMail.
                if (_mailbox == null)
                    throw new MissingMemberException("A mailbox is not currently registered.");
                try
                {
                    // The mailbox context is set during the send, although SendMail passes null as
                    // the context to the receiver.
                    SendMail(message);
                }
                catch (ActionException ex)
                {
                    throw new Exception("Error: " + ex.Message);
                }
            }
            finally
            {
                _mailboxContext = null;
            }
        }

        /// <summary>
        /// Counterpart of OnSendMail for incoming messages: it runs MailReceived with the mailbox
        /// context set.
        /// </summary>
        protected void OnReceiveMail(ICustomActionMessage message, ICustomActionMailboxContext context)
        {
            _mailboxContext = context;
            try
            {
                try
                {
                    MailReceived(message);
                }
                catch (ActionException ex)
                {
                    throw new Exception("Error: " + ex.Message);
                }
            }
            finally
            {
                _mailboxContext = null;
            }
        }

        internal void OnRegisterMailbox(ICustomActionMailbox mailbox)
        {
            // Only one mailbox is held; registering again replaces the previous one.
            _mailbox = mailbox;
        }

        internal void OnUnregisterMailbox(ICustomActionMailbox mailbox)
        {
            _mailbox = null;
        }

        /// <summary>
        /// Runs one user step with the execute context set. Returns the step's own result, or false
        /// after logging an error if the step throws.
        /// </summary>
        internal bool ExecuteWrapper(ICustomActionExecuteContext Context, ExecuteDelegate Target)
        {
            SetContext(Context);
            try
            {
                return Target();
            }
            catch (ActionException ex)
            {
                // Logged before the finally block clears the context, because SendMessage needs
                // it; for an ActionException only its message is shown.
                SendMessage(ex.Message, MessageType.Error);
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception, including MissingContextException, is logged with its full
                // ToString text.
                SendMessage("An unexpected error occured : " + ex.ToString(), MessageType.Error);
                return false;
            }
            finally
            {
                SetContext(null);
            }
        }

        #endregion
    }
}
