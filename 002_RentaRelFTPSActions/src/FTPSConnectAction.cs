/*
 * Configures one reused FTPSObject from this action's properties and opens the FTPS connection
 * when the action runs. Each setting getter reads either the action's own property or, when
 * UseGlobalSettings is on (UseGlobalProxy for the proxy group), the matching global value through
 * FTPSOptionsHelper. Password-type values are fetched raw, decrypted with Context.DecryptString
 * and then expanded. Execute first runs RuntimeValidate, copies the settings onto the connection
 * object, and attaches logging, SSL-error and progress handlers only for the duration of Connect.
 * At design time PropertiesChanged keeps the connection object registered with the project object
 * service under a unique name taken from ConnectionName.
 */
using System;
using RentaRel.CustomActionApi;
using SBSimpleFTPS;
using System.IO;
using RentaRel.FTPS.Utilities;
using System.Text.RegularExpressions;
using RentaRel.FTPS.Events;

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Unlike the other FTPS actions it derives from StandardAction directly, because it owns and
    /// creates the connection object instead of receiving it.
    /// </summary>
    sealed class FTPSConnectAction : StandardAction
    {
        /// <summary>
        /// Keys of the action's own stored properties; the global counterparts are read by literal
        /// names such as "GlobalServer" through FTPSOptionsHelper.
        /// </summary>
        const string Property_ConnectionName = "ConnectionName";
        const string Property_DetailedLogging = "DetailedLogging";
        const string Property_LogNonFatalSSL = "LogNonFatalSSLError";
        const string Property_ListenTimeout = "ListenTimeout";
        const string Property_SocketTimeout = "SocketTimeout";
        const string Property_TransferTimeout = "TransferTimeout";
        const string Property_UseCompression = "UseCompression";
        const string Property_CompressionLevel = "CompressionLevel";
        const string Property_UseGlobalSettings = "UseGlobalSettings";
        const string Property_Server = "Server";
        const string Property_Port = "Port";
        const string Property_Username = "Username";
        const string Property_Token = "Token";
        const string Property_CertFile = "CertFile";
        const string Property_CertToken = "CertToken";
        const string Property_AuthMode = "AuthMode";
        const string Property_PassiveMode = "PassiveMode";
        const string Property_ImplicitSSL = "ImplicitSSL";
        const string Property_EncryptDataChannel = "EncryptDataChannel";
        const string Property_AsciiTransferMode = "AsciiTransferMode";
        const string Property_AllowSelfSigned = "AllowSelfSigned";
        const string Property_AllowSSL2 = "AllowSSL2";
        const string Property_AllowSSL3 = "AllowSSL3";
        const string Property_AllowTLS1 = "AllowTLS1";
        const string Property_AllowTLS11 = "AllowTLS11";
        const string Property_AllowTLS12 = "AllowTLS12";
        const string Property_UseProxy = "UseProxy";
        const string Property_UseGlobalProxy = "UseGlobalProxy";
        const string Property_ProxyHost = "ProxyHost";
        const string Property_ProxyPort = "ProxyPort";
        const string Property_ProxyUsername = "ProxyUsername";
        const string Property_ProxyToken = "ProxyToken";
        const string Property_ProxyType = "ProxyType";
        const string Property_UseGlobalSpeedLimits = "UseGlobalSpeedLimits";
        const string Property_LimitIncoming = "LimitIncoming";
        const string Property_IncomingValue = "IncomingValue";
        const string Property_IncomingUnit = "IncomingUnit";
        const string Property_LimitOutgoing = "LimitOutgoing";
        const string Property_OutgoingValue = "OutgoingValue";
        const string Property_OutgoingUnit = "OutgoingUnit";

        /// <summary>
        /// Created once per action instance and reused across runs; Execute overwrites its settings
        /// each time, and PropertiesChanged registers it with the project object service.
        /// </summary>
        private FTPSObject _connectionObject;
        /// <summary>
        /// Set by the OnTerminate handler and cleared at the start of each Execute; read through
        /// ActionStoppedByUser to cancel an operation in progress.
        /// </summary>
        bool _terminated;

        /// <summary>
        /// Raw, unexpanded name; the setter lets PropertiesChanged write back a name it has made
        /// unique.
        /// </summary>
        private string ConnectionName
        {
            get
            {
                return GetString(Property_ConnectionName);
            }
            set
            {
                SetProperty(Property_ConnectionName, value);
            }
        }

        /// <summary>
        /// Gates the verbose RECEIVE and SEND logging of control-channel commands in
        /// OnControlReceived and OnControlSend.
        /// </summary>
        private bool DetailedLogging
        {
            get
            {
                return (bool)GetProperty(Property_DetailedLogging);
            }
        }

        /// <summary>
        /// When off, OnSSLError reports only fatal SSL errors and drops non-fatal ones.
        /// </summary>
        private bool LogNonFatalSSLError
        {
            get
            {
                return (bool)GetProperty(Property_LogNonFatalSSL);
            }
        }

        /// <summary>
        /// The timeout values are cast directly from the stored object, so the property must hold a
        /// boxed int or the cast throws.
        /// </summary>
        private int ListenTimeout
        {
            get
            {
                return (int)GetProperty(Property_ListenTimeout);
            }
        }

        private int SocketTimeout
        {
            get
            {
                return (int)GetProperty(Property_SocketTimeout);
            }
        }

        private int TransferTimeout
        {
            get
            {
                return (int)GetProperty(Property_TransferTimeout);
            }
        }

        private bool UseCompression
        {
            get
            {
                return (bool)GetProperty(Property_UseCompression);
            }
        }

        /// <summary>
        /// The stored value is turned into a string and parsed as a byte; text that doesn't parse,
        /// such as "high" or "300", throws FTPSOperationException, and since Execute copies
        /// settings before its try block, that exception leaves Execute.
        /// </summary>
        private byte CompressionLevel
        {
            get
            {
                byte result = 6;
                if (!byte.TryParse(GetProperty(Property_CompressionLevel).ToString(), out result))
                    throw new FTPSOperationException("Invalid compression level. Must be between 0 and 9 (inclusive)");
                return result;
            }
        }

        /// <summary>
        /// Switches the server, login, certificate, transfer-mode and SSL-version getters to the
        /// global options; the proxy and speed-limit groups have separate switches.
        /// </summary>
        private bool UseGlobalSettings
        {
            get
            {
                return (bool)GetProperty(Property_UseGlobalSettings);
            }
        }

        private string Server
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetStringPropertyExpanded(Context, "GlobalServer");
                return ExpandProperty(Property_Server);
            }
        }

        /// <summary>
        /// The local value goes through Convert.ToInt32, so a numeric string is accepted here,
        /// unlike the direct int casts used for other numbers.
        /// </summary>
        private int Port
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetIntegerProperty(Context, "GlobalPort");
                return Convert.ToInt32(GetProperty(Property_Port));
            }
        }

        private string Username
        {
            get
            {
                if (UseGlobalSettings)
                    return FTPSOptionsHelper.GetStringPropertyExpanded(Context, "GlobalUsername");
                return ExpandProperty(Property_Username);
            }
        }

        /// <summary>
        /// The stored value is kept encrypted, so it is fetched without expansion, decrypted, and
        /// only then expanded; this is also why the global branch uses GetStringProperty instead of
        /// the expanded variant.
        /// </summary>
        private string Password
        {
            get
            {
                string pass = String.Empty;
                if (UseGlobalSettings)
                    pass = FTPSOptionsHelper.GetStringProperty(Context, "GlobalToken");
                else
                    pass = GetString(Property_Token);
                pass = Context.DecryptString(pass);
                return ExpandExpression(pass);
            }
        }

        /// <summary>
        /// Trimmed so a value of only spaces counts as no certificate in RuntimeValidate and skips
        /// the file check.
        /// </summary>
        private string CertFile
        {
            get
            {
                if (UseGlobalSettings)
                    return FTPSOptionsHelper.GetStringPropertyExpanded(Context, "GlobalCertFile").Trim();
                return ExpandProperty(Property_CertFile).Trim();
            }
        }

        /// <summary>
        /// Same fetch, decrypt, then expand order as Password.
        /// </summary>
        private string CertPassword
        {
            get
            {
                string pass = String.Empty;
                if (UseGlobalSettings)
                    pass = FTPSOptionsHelper.GetStringProperty(Context, "GlobalCertToken");
                else
                    pass = GetString(Property_CertToken);
                pass = Context.DecryptString(pass);
                return ExpandExpression(pass);
            }
        }

        private int AuthMode
        {
            get
            {
                if (UseGlobalSettings)
                    return FTPSOptionsHelper.GetIntegerProperty(Context, "GlobalAuthMode");
                return (int)GetProperty(Property_AuthMode);
            }
        }

        private bool PassiveMode
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalPassiveMode");
                return (bool)GetProperty(Property_PassiveMode);
            }
        }

        private bool ImplicitSSL
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalImplicitSSL");
                return (bool)GetProperty(Property_ImplicitSSL);
            }
        }

        private bool EncryptDataChannel
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalEncryptDataChannel");
                return (bool)GetProperty(Property_EncryptDataChannel);
            }
        }

        /// <summary>
        /// Execute inverts this to set BinaryTransfer: ASCII mode on means binary transfer off.
        /// </summary>
        private bool ASCIITransferMode
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalAsciiTransferMode");
                return (bool)GetProperty(Property_AsciiTransferMode);
            }
        }

        private bool AllowSelfSigned
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalAllowSelfSigned");
                return (bool)GetProperty(Property_AllowSelfSigned);
            }
        }

        /// <summary>
        /// Each SSL and TLS flag is copied one-to-one onto the connection object, so which protocol
        /// versions are offered is decided entirely by these values.
        /// </summary>
        private bool AllowSSL2
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalAllowSSL2");
                return (bool)GetProperty(Property_AllowSSL2);
            }
        }

        private bool AllowSSL3
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalAllowSSL3");
                return (bool)GetProperty(Property_AllowSSL3);
            }
        }

        private bool AllowTLS1
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalAllowTLS1");
                return (bool)GetProperty(Property_AllowTLS1);
            }
        }

        private bool AllowTLS11
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalAllowTLS11");
                return (bool)GetProperty(Property_AllowTLS11);
            }
        }

        private bool AllowTLS12
        {
            get
            {
                if(UseGlobalSettings)
                    return FTPSOptionsHelper.GetBooleanProperty(Context, "GlobalAllowTLS12");
                return (bool)GetProperty(Property_AllowTLS12);
            }
        }

        /// <summary>
        /// UseProxy itself has no global form; only the proxy details below switch on
        /// UseGlobalProxy.
        /// </summary>
        private bool UseProxy
        {
            get
            {
                return (bool)GetProperty(Property_UseProxy);
            }
        }

        private bool UseGlobalProxy
        {
            get
            {
                return (bool)GetProperty(Property_UseGlobalProxy);
            }
        }

        private string ProxyHost
        {
            get
            {
                if (UseGlobalProxy)
                    return FTPSOptionsHelper.GetStringPropertyExpanded(Context, "GlobalProxyHost");
                return ExpandProperty(Property_ProxyHost);
            }
        }

        private int ProxyPort
        {
            get
            {
                if(UseGlobalProxy)
                    return FTPSOptionsHelper.GetIntegerProperty(Context, "GlobalProxyPort");
                return (int)GetProperty(Property_ProxyPort);
            }
        }

        private string ProxyUsername
        {
            get
            {
                if(UseGlobalProxy)
                    return FTPSOptionsHelper.GetStringPropertyExpanded(Context, "GlobalProxyUsername");
                return ExpandProperty(Property_ProxyUsername);
            }
        }

        /// <summary>
        /// Same decrypt-then-expand order as Password, with UseGlobalProxy choosing the source.
        /// </summary>
        private string ProxyPassword
        {
            get
            {
                string pass = String.Empty;
                if (UseGlobalProxy)
                    pass = FTPSOptionsHelper.GetStringProperty(Context, "GlobalProxyToken");
                else
                    pass = GetString(Property_ProxyToken);
                pass = Context.DecryptString(pass);
                return ExpandExpression(pass);
            }
        }

        /// <summary>
        /// Matches the expanded name case-insensitively through ToUpper, so "userpass" maps to
        /// UserPass; an empty or unknown name throws FTPSOperationException. Execute reads it only
        /// when UseProxy is on.
        /// </summary>
        private FTPSProxyType ProxyType
        {
            get
            {
                string type = String.Empty;
                if (UseGlobalProxy)
                    type = FTPSOptionsHelper.GetStringPropertyExpanded(Context, "GlobalProxyType");
                else
                    type = ExpandProperty(Property_ProxyType);
                switch (type.ToUpper())
                {
                    case "NONE":
                        return FTPSProxyType.None;
                    case "USERSITE":
                        return FTPSProxyType.UserSite;
                    case "SITE":
                        return FTPSProxyType.Site;
                    case "OPEN":
                        return FTPSProxyType.Open;
                    case "USERPASS":
                        return FTPSProxyType.UserPass;
                    case "TRANSPARENT":
                        return FTPSProxyType.Transparent;
                    default:
                        throw new FTPSOperationException(String.Format("Invalid proxy type '{0}'", type));
                }
            }
        }

        private bool UseGlobalSpeedLimits
        {
            get
            {
                return (bool)GetProperty(Property_UseGlobalSpeedLimits);
            }
        }

        private bool UseIncomingLimit
        {
            get
            {
                return (bool)GetProperty(Property_LimitIncoming);
            }
        }

        /// <summary>
        /// A count of the chosen unit, not bytes; Execute multiplies it into bytes per second.
        /// </summary>
        private int IncomingLimit
        {
            get
            {
                return (int)GetProperty(Property_IncomingValue);
            }
        }

        /// <summary>
        /// Only "KB/s" and "MB/s" in any letter case are accepted and anything else throws, but
        /// Execute reads the unit only when the incoming limit is on.
        /// </summary>
        private SizeUnit IncomingUnit
        {
            get
            {
                string unit = ExpandProperty(Property_IncomingUnit);
                switch (unit.ToUpper())
                {
                    case "KB/S":
                        return SizeUnit.Kilobytes;
                    case "MB/S":
                        return SizeUnit.Megabytes;
                    default:
                        throw new FTPSOperationException(String.Format("Invalid incoming speed unit '{0}'", unit));
                }
            }
        }

        private bool UseOutgoingLimit
        {
            get
            {
                return (bool)GetProperty(Property_LimitOutgoing);
            }
        }

        private int OutgoingLimit
        {
            get
            {
                return (int)GetProperty(Property_OutgoingValue);
            }
        }

        /// <summary>
        /// Same two accepted units as IncomingUnit, read only when the outgoing limit is on.
        /// </summary>
        private SizeUnit OutgoingUnit
        {
            get
            {
                string unit = ExpandProperty(Property_OutgoingUnit);
                switch (unit.ToUpper())
                {
                    case "KB/S":
                        return SizeUnit.Kilobytes;
                    case "MB/S":
                        return SizeUnit.Megabytes;
                    default:
                        throw new FTPSOperationException(String.Format("Invalid outgoing speed unit '{0}'", unit));
                }
            }
        }

        /// <summary>
        /// True when the host has signalled stop or OnTerminate has fired; OnProgressChanged uses
        /// it to cancel the running operation.
        /// </summary>
        private bool ActionStoppedByUser
        {
            get
            {
                return Context.IsStopSignalled || _terminated;
            }
        }

        /// <summary>
        /// Constructor for new instance
        /// </summary>
        public FTPSConnectAction()
            : base()
        {
            // Starts under a placeholder name; Loaded calls PropertiesChanged, which renames and
            // registers the object whenever ConnectionName differs from it.
            _connectionObject = new FTPSObject("No Name");
            // Termination only raises a flag here; the actual cancelling happens in
            // OnProgressChanged on the next progress event.
            OnTerminate += FTPSConnectAction_OnTerminate;
        }

        void FTPSConnectAction_OnTerminate(object Sender, EventArgs e)
        {
            _terminated = true;
        }

        /// <summary>
        /// Main execution method
        /// </summary>
        public override bool Execute()
        {
            // Cleared first so a terminate from an earlier run doesn't cancel this one.
            _terminated = false;
            // Checks the resolved server, username, password and certificate path and logs the
            // first problem; a failure returns before any setting on the connection object
            // changes.
            if (!RuntimeValidate())
                return false;
            // Hooked before the settings are copied, because the property getters below can throw,
            // for example on a bad compression level or proxy type. The finally block that unhooks
            // it only covers the code after the settings, so a hook left by such a run goes first.
            _connectionObject.ConnectionMessage -= OnConnectionMessage;
            _connectionObject.ConnectionMessage += OnConnectionMessage;
            // Each getter is evaluated here, so the global-or-local choice, decryption and
            // expansion all take effect at this point of the run.
            _connectionObject.Server = Server;
            _connectionObject.Port = Port;
            _connectionObject.Username = Username;
            _connectionObject.Password = Password;
            _connectionObject.CertificateFile = CertFile;
            _connectionObject.CertificatePassword = CertPassword;
            _connectionObject.UseCompression = UseCompression;
            _connectionObject.CompressionLevel = CompressionLevel;
            _connectionObject.ListenTimeout = ListenTimeout;
            _connectionObject.SocketTimeout = SocketTimeout;
            _connectionObject.TransferTimeout = TransferTimeout;
            _connectionObject.PassiveMode = PassiveMode;
            _connectionObject.ImplicitSSL = ImplicitSSL;
            _connectionObject.EncryptData = EncryptDataChannel;
            // ASCII mode on means BinaryTransfer is set false.
            _connectionObject.BinaryTransfer = !ASCIITransferMode;
            _connectionObject.AllowSelfSignedCerts = AllowSelfSigned;
            _connectionObject.AllowSSL2 = AllowSSL2;
            _connectionObject.AllowSSL3 = AllowSSL3;
            _connectionObject.AllowTLS1 = AllowTLS1;
            _connectionObject.AllowTLS11 = AllowTLS11;
            _connectionObject.AllowTLS12 = AllowTLS12;
            _connectionObject.UseProxy = UseProxy;
            // Proxy details are read only when the proxy is on, so a blank or invalid proxy type
            // in a disabled proxy group doesn't throw.
            if (UseProxy)
            {
                _connectionObject.ProxyHost = ProxyHost;
                _connectionObject.ProxyPort = ProxyPort;
                _connectionObject.ProxyUser = ProxyUsername;
                _connectionObject.ProxyPassword = ProxyPassword;
                _connectionObject.ProxyType = ProxyType;
            }
            // A limit's value and unit are read only when the limit is on.
            _connectionObject.IncomingSpeedLimit =
                UseIncomingLimit ? IncomingLimit * (IncomingUnit == SizeUnit.Megabytes ? 1048576L : 1024L) : 0;
            // For example, 5 with MB/s gives 5 × 1048576 = 5242880 and 100 with KB/s gives 102400;
            // the long multiplier makes the product long, so large values don't wrap at int range.
            // A disabled limit is set to 0.
            _connectionObject.OutgoingSpeedLimit =
                UseOutgoingLimit ? OutgoingLimit * (OutgoingUnit == SizeUnit.Megabytes ? 1048576L : 1024L) : 0;
            // The finally block detaches every handler attached here plus ConnectionMessage
            // whether Connect succeeds or fails, so repeated runs don't stack handlers on the
            // reused object.
            try
            {
                _connectionObject.MessageSent += OnMessageSent;
                _connectionObject.SSLError += OnSSLError;
                _connectionObject.ControlReceived += OnControlReceived;
                _connectionObject.ControlSent += OnControlSend;
                _connectionObject.ProgressChanged += OnProgressChanged;
                try
                {
                    // Returning true leaves the connection object connected after the handlers are
                    // removed.
                    _connectionObject.Connect();
                    SendMessage("FTPS Connection established successfully", MessageType.Status);
                    return true;
                }
                catch (EElFTPSUnacceptedReplyError)
                {
                    // For a rejected server reply the message is built from GetLastReply, the
                    // server's own response text, rather than from the exception.
                    SendMessage("Unable to connect to FTPS Server. " + _connectionObject.GetLastReply(), MessageType.Error);
                    return false;
                }
                catch (Exception connectException)
                {
                    // Any other failure is logged and reported as false instead of being thrown to
                    // the host.
                    SendMessage(String.Format("Unable to connect to FTPS Server. {0}",connectException.Message), MessageType.Error);
                    return false;
                }
            }
            finally
            {
                _connectionObject.MessageSent -= OnMessageSent;
                _connectionObject.SSLError -= OnSSLError;
                _connectionObject.ControlReceived -= OnControlReceived;
                _connectionObject.ControlSent -= OnControlSend;
                _connectionObject.ProgressChanged -= OnProgressChanged;
                _connectionObject.ConnectionMessage -= OnConnectionMessage;
            }
        }

        /// <summary>
        /// Validation for designtime
        /// </summary>
        public override void Validate()
        {
            // Design-time checks look only at the raw stored strings, without expansion or
            // decryption, so they test only that something was entered; with global settings the
            // check is passed to FTPSOptionsHelper.
            if (UseGlobalSettings)
                RentaRel.FTPS.Utilities.FTPSOptionsHelper.ValidateServerSettings(ValidateContext);
            else
            {
                if (String.IsNullOrEmpty(GetString(Property_Server)))
                    SendValidationError(Property_Server, "No FTPS server specified");
                if (String.IsNullOrEmpty(GetString(Property_Username)))
                    SendValidationError(Property_Username, "No username specified");
                // Reported under the label "Password" rather than the stored key name.
                if (String.IsNullOrEmpty(GetString(Property_Token)))
                    SendValidationError("Password", "No password specified");
            }
            // Proxy fields are checked only when the proxy is on, with the same global or local
            // split as the server settings.
            if (UseProxy)
            {
                if (UseGlobalProxy)
                    RentaRel.FTPS.Utilities.FTPSOptionsHelper.ValidateProxySettings(ValidateContext);
                else
                {
                    if (String.IsNullOrEmpty(GetString(Property_ProxyHost)))
                        SendValidationError("Proxy Host", "No proxy host specified");
                    if (String.IsNullOrEmpty(GetString(Property_ProxyUsername)))
                        SendValidationError("Proxy Username", "No proxy username specified");
                    if (String.IsNullOrEmpty(GetString(Property_ProxyToken)))
                        SendValidationError("Proxy Password", "No proxy password specified");
                }
            }
        }

        /// <summary>
        /// Method to be called by host when loading the action
        /// </summary>
        public override void Loaded()
        {
            //make sure unique name is enforced
            PropertiesChanged();
        }

        /// <summary>
        /// Method to be called by the host when a property changes so
        /// the action can re register FTPS connection object
        /// </summary>
        public override void PropertiesChanged()
        {
            // Runs only when the name changed: the object is unregistered, renamed, made unique
            // and registered again.
            if (_connectionObject.Name != ConnectionName)
            {
                DesignTimeContext.ProjectObjectService.UnRegisterObject(_connectionObject);
                _connectionObject.Name = ConnectionName;

                // An empty name falls back to a default before the uniqueness check.
                if (String.IsNullOrEmpty(_connectionObject.Name))
                    _connectionObject.Name = "Unamed Connection";

                // Prefixes until no other object in the same category has the name; for example,
                // "Main" becomes "Copy of Main", then "Copy of Copy of Main" if that name is also
                // taken.
                while (DesignTimeContext.ProjectObjectService.IsDuplicateObject(_connectionObject.Name, _connectionObject.Category))
                    _connectionObject.Name = "Copy of " + _connectionObject.Name;

                // Writes the final name back into the property so it matches the registered
                // object, which also keeps the next PropertiesChanged call from repeating this.
                ConnectionName = _connectionObject.Name;
                DesignTimeContext.ProjectObjectService.RegisterObject(_connectionObject);
            }
        }

        /// <summary>
        /// Logs each control-channel reply as verbose only when DetailedLogging is on.
        /// </summary>
        private void OnControlReceived(object Sender, ControlReceiveEventArgs e)
        {
            if (DetailedLogging)
                SendMessage("RECEIVE: " + e.Command, MessageType.Verbose);
        }

        private void OnControlSend(object Sender, ControlSendEventArgs e)
        {
            if (DetailedLogging)
            {
                // Builds a case-insensitive pattern of "PASS", whitespace and the escaped current
                // password, and masks a command that matches it; Password is read, decrypted and
                // expanded again for every sent command while detailed logging is on.
                Regex r = new Regex("PASS\\s" + Regex.Escape(Password ?? String.Empty), RegexOptions.IgnoreCase);
                Match m = r.Match(e.Command);
                if (m.Success)
                    SendMessage("SEND: PASS [Password Suppressed]", MessageType.Verbose);
                else
                    SendMessage("SEND: " + e.Command, MessageType.Verbose);
            }
        }

        /// <summary>
        /// Passes the connection object's messages through as verbose.
        /// </summary>
        void OnMessageSent(object Sender, MessageSentEventArgs e)
        {
            SendMessage(e.Message, MessageType.Verbose);
        }

        /// <summary>
        /// Setting Cancel lets a stop request or terminate interrupt the operation in progress.
        /// </summary>
        void OnProgressChanged(object Sender, ProgressChangedEventArgs e)
        {
            if (ActionStoppedByUser)
                e.Cancel = true;
        }

        void OnSSLError(object Sender, SSLErrorEventArgs e)
        {
            // Fatal errors are always logged as errors, and non-fatal ones as warnings only when
            // LogNonFatalSSLError is on; a remote error is labelled with the Property_Server text
            // "Server", otherwise "Client", and FtpsErrorCodeHelper turns the code into text.
            if (e.Fatal)
                SendMessage(String.Format("A fatal {0} side SSL error occured: {1}",
                    e.Remote ? Property_Server : "Client",
                    FtpsErrorCodeHelper.GetSslErrorReason(e.ErrorCode)), MessageType.Error);
            else if (LogNonFatalSSLError)
                SendMessage(String.Format("A non-fatal {0} side SSL error occured: {1}",
                    e.Remote ? Property_Server : "Client",
                    FtpsErrorCodeHelper.GetSslErrorReason(e.ErrorCode)), MessageType.Warning);
        }

        void OnConnectionMessage(object Sender, ConnectionMessageEventArgs e)
        {
            // Forwards the connection object's messages with the message type it supplies.
            SendMessage(e.Message, e.Type);
        }

        /// <summary>
        /// Unlike Validate, this checks the resolved values, so a property that expands or decrypts
        /// to empty fails here. Checks stop at the first failure; the certificate file is optional,
        /// but if one is named it must exist on the local file system.
        /// </summary>
        bool RuntimeValidate()
        {
            if (String.IsNullOrEmpty(Server))
            {
                SendMessage("Server value is empty", MessageType.Error);
                return false;
            }
            if (String.IsNullOrEmpty(Username))
            {
                SendMessage("Username value is empty", MessageType.Error);
                return false;
            }
            if (String.IsNullOrEmpty(Password))
            {
                SendMessage("Password value is empty", MessageType.Error);
                return false;
            }
            if (!String.IsNullOrEmpty(CertFile))
            {
                if (!File.Exists(CertFile))
                {
                    SendMessage(String.Format("Certificate file '{0}' does not exist",CertFile), MessageType.Error);
                    return false;
                }
            }
            return true;
        }
    }
}
