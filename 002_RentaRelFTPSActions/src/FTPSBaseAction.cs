/*
 * Wraps each FTPS action in a shared execution routine. It acquires a named FTPS connection object
 * from the project object service and attaches handlers that relay the connection's events into
 * the action log. It then confirms or restores the connection and hands the object to the derived
 * class's OnExecute. Execute and Validate are sealed, so derived actions add behaviour only
 * through ActionName, OnExecute, OnValidate and the virtual event handlers. Once the object has
 * been acquired, a finally block detaches the handlers and releases the object on every path, and
 * a stop from the context or from OnTerminate turns the run into a failure whatever OnExecute
 * returned.
 */
using System;
using System.Linq;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using RentaRel.FTPS.Events;
using RentaRel.FTPS.Utilities;
using SBSimpleFTPS;

namespace RentaRel.FTPS.Actions
{
    abstract class FTPSBaseAction : StandardAction
    {
        protected const string Property_ConnectionName = "ConnectionName";
        protected const string Property_DetailedLogging = "DetailedLogging";
        protected const string Property_TryReconnect = "TryReconnect";
        protected const string Property_LogNonFatalSSL = "LogNonFatalSSLError";

        /// <summary>
        /// Set by the OnTerminate handler and cleared at the start of each Execute, so a
        /// termination during an earlier run does not fail the next one.
        /// </summary>
        bool _terminated;

        public abstract string ActionName { get; }
        public abstract bool OnExecute(FTPSObject ConnectionObject);
        public abstract void OnValidate(ICustomActionValidateContext ValidationContext);

        /// <summary>
        /// Holds the acquired connection only while Execute runs; the finally block releases it to
        /// the service and sets it back to null.
        /// </summary>
        private FTPSObject _connectionObject { get; set; }

        #region Common Action Properties

        /// <summary>
        /// Expanded value, so the name used at run time can differ from the raw stored text that
        /// Validate checks.
        /// </summary>
        protected string ConnectionName { get { return ExpandProperty(Property_ConnectionName); } }
        /// <summary>
        /// Unboxed with a direct cast, so each of these flags has to be stored as a Boolean
        /// property value or the getter throws.
        /// </summary>
        protected bool TryReconnect { get { return (Boolean)GetProperty(Property_TryReconnect); } }
        protected bool DetailedLogging { get { return (Boolean)GetProperty(Property_DetailedLogging); } }
        protected bool LogNonFatalSSLError { get { return (Boolean)GetProperty(Property_LogNonFatalSSL); } }

        /// <summary>
        /// True when the execute context has signalled a stop or the OnTerminate event has fired;
        /// read by the progress handler to cancel transfers and by Execute after OnExecute returns.
        /// </summary>
        protected bool ActionStoppedByUser
        {
            get { return ((ICustomActionExecuteContext)Context).IsStopSignalled || _terminated; }
        }

        #endregion

        public FTPSBaseAction()
        {
            // The handler only sets _terminated, which ActionStoppedByUser reads alongside the
            // context's stop signal.
            OnTerminate += FTPSBaseAction_OnTerminate;
        }

        #region StandardAction Overrides

        public sealed override bool Execute()
        {
            _terminated = false;

            var Result = false;
            var ConnName = ConnectionName;

            // Get FTPS Connection
            var MyContext = (ICustomActionExecuteContext)Context;
            var ProjService = MyContext.ProjectObjectService;

            SendMessage("Aquiring connection object...", StatusType.stInformation);
            // The as cast yields null both when no object of that name exists and when the object
            // is not an FTPSObject; either case ends the run before the try block, so the finally
            // never touches a null object.
            _connectionObject = ProjService.AquireProjectObject(ConnName, "FTPS") as FTPSObject;

            if (_connectionObject == null)
            {
                SendMessage(String.Format("FTPS Connection not found: {0}", ConnectionName), MessageType.mtError);
                return false;
            }

            // Attach Event Handlers
            try
            {
                // Handlers are attached before the connection check so that messages and SSL
                // errors raised during a reconnect attempt also reach the log.
                _connectionObject.ConnectionMessage += OnConnectionMessage;
                _connectionObject.ControlReceived += OnControlReceived;
                _connectionObject.ControlSent += OnControlSent;
                _connectionObject.MessageSent += OnMessageSent;
                _connectionObject.ProgressChanged += OnProgressChanged;
                _connectionObject.SSLError += OnSSLError;

                // Check if connected
                if (!CheckIfConnected(_connectionObject))
                {
                    // CheckIfConnected has already logged the reason; the finally block still
                    // detaches the handlers and releases the object.
                    return false;
                }

                // Execute action
                Result = OnExecute(_connectionObject);

                // A stop overrides OnExecute's result, so a derived action that returned true
                // after its transfer was cancelled still ends as failed.
                if (ActionStoppedByUser)
                {
                    SendMessage(String.Format("{0} terminated by user", ActionName), MessageType.mtError);
                    return false;
                }

                return Result;
            }
            catch (EElFTPSUnacceptedReplyError ue)
            {
                // For an unaccepted reply the server's last reply text is logged instead of the
                // exception message.
                SendMessage(String.Format("{0} action failed. {1}", ActionName, _connectionObject.GetLastReply()), MessageType.mtError);
                return false;
            }
            catch (Exception e)
            {
                SendMessage(String.Format("{0} action failed. {1}", ActionName, e.Message), MessageType.mtError);
                return false;
            }
            finally
            {
                // Detach event handlers
                _connectionObject.ConnectionMessage -= OnConnectionMessage;
                _connectionObject.ControlReceived -= OnControlReceived;
                _connectionObject.ControlSent -= OnControlSent;
                _connectionObject.MessageSent -= OnMessageSent;
                _connectionObject.ProgressChanged -= OnProgressChanged;
                _connectionObject.SSLError -= OnSSLError;

                // Release the FTPS connection object back
                ProjService.ReleaseObject(_connectionObject);
                // Cleared so that nothing else on this instance can reach an object that has
                // already been handed back to the service.
                _connectionObject = null;
            }
        }

        public sealed override void Validate()
        {
            // Checks the raw stored string rather than the expanded ConnectionName, then always
            // calls the derived OnValidate so both sets of errors are reported in one pass.
            if (String.IsNullOrEmpty(GetString(Property_ConnectionName)))
            {
                SendValidationError("Connection Name", "You must specify a connection name.");
            }

            OnValidate(ValidateContext);
        }

        #endregion

        // Called when the connection object messages
        protected virtual void OnConnectionMessage(object Sender, ConnectionMessageEventArgs e)
        {
            // The connection's own message type is passed through unchanged.
            SendMessage(e.Message, e.Type);
        }

        // Called when the connection object receives a command
        protected virtual void OnControlReceived(object Sender, ControlReceiveEventArgs e)
        {
            // Command traffic is logged only when DetailedLogging is set, and the property is read
            // again on every event.
            if (DetailedLogging)
            {
                SendMessage("RECEIVE: " + e.Command, MessageType.mtDetail);
            }
        }

        // Called when the connection object sends a command
        protected virtual void OnControlSent(object Sender, ControlSendEventArgs e)
        {
            if (DetailedLogging)
            {
                SendMessage("SEND: " + e.Command, MessageType.mtDetail);
            }
        }

        // Called when the connection object sends a message
        protected virtual void OnMessageSent(object Sender, MessageSentEventArgs e)
        {
            SendMessage(e.Message, MessageType.mtDetail);
        }

        // Called when the connection object sends a progress event
        protected virtual void OnProgressChanged(object Sender, ProgressChangedEventArgs e)
        {
            // Seems that SimpleBlackbox puts transfers into a child thread so we can't just simply throw
            // an exception from this function to cancel it, thus we simply just tell SimpleBlackbox to cancel.
            if (ActionStoppedByUser)
            {
                e.Cancel = true;
            }
        }

        // Called when the connection object receives a ssl error
        protected virtual void OnSSLError(object Sender, SSLErrorEventArgs e)
        {
            // Fatal errors are always logged as errors; non-fatal ones are logged as warnings only
            // when LogNonFatalSSLError is set and are otherwise dropped. e.Remote selects "Server"
            // rather than "Client" in the text.
            if (e.Fatal)
            {
                SendMessage(
                    String.Format("A fatal {0} side SSL error occured: {1}",
                        e.Remote ? "Server" : "Client",
                        FtpsErrorCodeHelper.GetSslErrorReason(e.ErrorCode)),
                    MessageType.mtError);
                return;
            }

            if (LogNonFatalSSLError)
            {
                SendMessage(
                    String.Format("A non-fatal {0} side SSL error occured: {1}",
                        e.Remote ? "Server" : "Client",
                        FtpsErrorCodeHelper.GetSslErrorReason(e.ErrorCode)),
                    MessageType.mtWarning);
            }
        }

        protected virtual void FTPSBaseAction_OnTerminate(object Sender, EventArgs e)
        {
            _terminated = true;
        }

        // Called to check if the connection is currently connected
        // Also handles re-connecting if we were connected before
        protected virtual bool CheckIfConnected(FTPSObject ConnectionObject)
        {
            // Returns true when the object reports itself connected or a reconnect succeeds. Any
            // exception from Connect is caught here and turned into false with its message logged,
            // so Execute does not call OnExecute on a lost connection.
            if (!ConnectionObject.CheckIfConnected())
            {
                if (TryReconnect)
                {
                    // Try re-connect if we lost the connection
                    SendMessage("Connection was lost. Attempting to reconnect...", MessageType.mtWarning);
                    try
                    {
                        ConnectionObject.Connect();
                        SendMessage("Reconnection successful", MessageType.mtInformation);
                    }
                    catch (Exception e)
                    {
                        SendMessage("Connection to FTPS server was lost and cannot be re-established. " + e.Message, MessageType.mtError);
                        return false;
                    }
                }
                else
                {
                    SendMessage("The connection to the FTPS server has been lost.", MessageType.mtError);
                    return false;
                }
            }

            return true;
        }
    }
}
