using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.Proxy.SyncProxy;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Events;
using RentaRel.FTPS.Utilities;
using SBSimpleFTPS;

namespace RentaRel.FTPS
{
    /// <summary>
    /// A named FTPS connection: FTPSConnectAction sets it up and registers it with the project, and
    /// the other actions acquire it by name in the category "FTPS". Written on FluentFTP's client. A
    /// command the server refuses throws EElFTPSUnacceptedReplyError with the reply code; a refused
    /// transfer, and any other failure, throws FTPSOperationException. Events are raised on the
    /// calling thread.
    /// </summary>
    internal class FTPSObject
    {
        // The SSL error codes, as FtpsErrorCodeHelper names them, for a refused server certificate.
        private const int UnknownCertificateAuthority = 75790;
        private const int BadCertificate = 75784;

        private FtpClient _client;

        public FTPSObject(string Name)
        {
            this.Name = Name;
            DirectoryListing = new List<TSBFTPFileInfo>();
        }

        public event EventHandler<ConnectionMessageEventArgs> ConnectionMessage;
        public event EventHandler<ControlReceiveEventArgs> ControlReceived;
        public event EventHandler<ControlSendEventArgs> ControlSent;
        public event EventHandler<MessageSentEventArgs> MessageSent;
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<SSLErrorEventArgs> SSLError;

        public string Name { get; set; }

        public string Category
        {
            get { return "FTPS"; }
        }

        #region Connection settings

        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// A PKCS#12 (.pfx) file with the client certificate and its key.
        /// </summary>
        public string CertificateFile { get; set; }
        public string CertificatePassword { get; set; }
        public bool UseCompression { get; set; }
        public byte CompressionLevel { get; set; }

        /// <summary>
        /// Timeouts in milliseconds; 0 keeps FluentFTP's. ListenTimeout is how long a data connection
        /// may take to open, SocketTimeout applies to the control connection, TransferTimeout to
        /// reading and writing data.
        /// </summary>
        public int ListenTimeout { get; set; }
        public int SocketTimeout { get; set; }
        public int TransferTimeout { get; set; }
        public bool PassiveMode { get; set; }
        public bool ImplicitSSL { get; set; }
        public bool EncryptData { get; set; }
        public bool BinaryTransfer { get; set; }
        public bool AllowSelfSignedCerts { get; set; }
        public bool AllowSSL2 { get; set; }
        public bool AllowSSL3 { get; set; }
        public bool AllowTLS1 { get; set; }
        public bool AllowTLS11 { get; set; }
        public bool AllowTLS12 { get; set; }
        public bool UseProxy { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
        public FTPSProxyType ProxyType { get; set; }

        /// <summary>
        /// Bytes per second, 0 for none: downloads keep under the incoming limit, FluentFTP's uploads
        /// under the outgoing one.
        /// </summary>
        public long IncomingSpeedLimit { get; set; }
        public long OutgoingSpeedLimit { get; set; }

        #endregion

        /// <summary>
        /// The entries of the last parsed listing.
        /// </summary>
        public List<TSBFTPFileInfo> DirectoryListing { get; private set; }

        public bool SupportsCRC
        {
            get { return _client != null && _client.HasFeature(FtpCapability.XCRC); }
        }

        public bool SupportsMD5
        {
            get { return _client != null && _client.HasFeature(FtpCapability.XMD5); }
        }

        public bool SupportsSHA1
        {
            get { return _client != null && _client.HasFeature(FtpCapability.XSHA1); }
        }

        #region Connection

        public void Connect()
        {
            Disconnect();
            // Neither FluentFTP nor .NET has these; the connection says so rather than pretend.
            if (AllowSSL2 || AllowSSL3)
                Say("SSL 2.0 and 3.0 are not available; the connection uses TLS.", MessageType.Warning);
            if (UseCompression)
                Say("MODE Z compression is not available; transfers are not compressed.", MessageType.Warning);

            _client = NewClient();
            FtpConfig config = _client.Config;
            config.EncryptionMode = ImplicitSSL ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit;
            config.DataConnectionEncryption = EncryptData;
            config.DataConnectionType = PassiveMode ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
            config.DownloadDataType = BinaryTransfer ? FtpDataType.Binary : FtpDataType.ASCII;
            config.UploadRateLimit = (uint)(OutgoingSpeedLimit / 1024);
            config.SslProtocols = TlsVersions();
            if (SocketTimeout > 0)
                config.ConnectTimeout = config.ReadTimeout = config.WriteTimeout = SocketTimeout;
            if (TransferTimeout > 0)
                config.DataConnectionReadTimeout = config.DataConnectionWriteTimeout = TransferTimeout;
            if (ListenTimeout > 0)
                config.DataConnectionConnectTimeout = ListenTimeout;
            // The whole PASS line reaches ControlSent; the actions hide the password themselves.
            config.LogUserName = config.LogPassword = true;
            config.LogDurations = false;
            _client.LegacyLogger = OnLog;
            _client.ValidateCertificate += OnValidateCertificate;
            Run(() =>
            {
                if (!String.IsNullOrEmpty(CertificateFile))
                    config.ClientCertificates.Add(X509CertificateLoader.LoadPkcs12FromFile(CertificateFile, CertificatePassword));
                _client.Connect();
            });
        }

        public void Disconnect()
        {
            if (_client != null && _client.IsConnected)
                Run(() => _client.Disconnect());
        }

        /// <summary>
        /// Asks the server (NOOP), so a connection it has dropped shows as lost.
        /// </summary>
        public bool CheckIfConnected()
        {
            return _client != null && _client.IsConnected && _client.IsStillConnected();
        }

        /// <summary>
        /// The server's last reply, as "550 /a: No such file or directory".
        /// </summary>
        public string GetLastReply()
        {
            return _client == null ? String.Empty : (_client.LastReply.Code + " " + _client.LastReply.Message).Trim();
        }

        private FtpClient NewClient()
        {
            NetworkCredential login = new NetworkCredential(Username, Password);
            if (!UseProxy || ProxyType == FTPSProxyType.None)
                return new FtpClient(Server, login, Port);
            // FluentFTP's proxies of this kind send USER user@site; it has none of the other kinds.
            if (ProxyType != FTPSProxyType.UserSite)
                throw new FTPSOperationException(String.Format("Proxy type {0} is not supported", ProxyType));
            return new FtpClientUserAtHostProxy(new FtpProxyProfile
            {
                ProxyHost = ProxyHost,
                ProxyPort = ProxyPort,
                ProxyCredentials = new NetworkCredential(ProxyUser, ProxyPassword),
                FtpHost = Server,
                FtpPort = Port,
                FtpCredentials = login,
            });
        }

        /// <summary>
        /// The TLS versions allowed; none allowed leaves the choice to the system.
        /// </summary>
        private SslProtocols TlsVersions()
        {
#pragma warning disable SYSLIB0039 // TLS 1.0 and 1.1 stay selectable, as the settings offer them.
            return (AllowTLS1 ? SslProtocols.Tls : SslProtocols.None)
                | (AllowTLS11 ? SslProtocols.Tls11 : SslProtocols.None)
                | (AllowTLS12 ? SslProtocols.Tls12 : SslProtocols.None);
#pragma warning restore SYSLIB0039
        }

        /// <summary>
        /// A certificate that fails validation is accepted only when it is self-signed, that is the
        /// only fault, and self-signed certificates are allowed.
        /// </summary>
        private void OnValidateCertificate(FluentFTP.Client.BaseClient.BaseFtpClient Control, FtpSslValidationEventArgs e)
        {
            bool selfSigned = e.Certificate.Subject == e.Certificate.Issuer;
            e.Accept = e.PolicyErrors == SslPolicyErrors.None
                || (AllowSelfSignedCerts && selfSigned && e.PolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors);
            if (!e.Accept && SSLError != null)
                SSLError(this, new SSLErrorEventArgs(selfSigned ? UnknownCertificateAuthority : BadCertificate, true, false));
        }

        /// <summary>
        /// FluentFTP logs each command and reply, a reply of several lines in one entry; they become
        /// ControlSent and ControlReceived, a line each.
        /// </summary>
        private void OnLog(FtpTraceLevel Level, string Entry)
        {
            foreach (string line in Entry.Split('\n'))
            {
                if (line.StartsWith("Command:  ") && ControlSent != null)
                    ControlSent(this, new ControlSendEventArgs(line.Substring(10)));
                else if (line.StartsWith("Response: ") && ControlReceived != null)
                    ControlReceived(this, new ControlReceiveEventArgs(line.Substring(10)));
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// FluentFTP re-reads its working directory, against which it resolves relative listing and
        /// download paths, after a CWD but not after a CDUP; so going up is CWD .. too.
        /// </summary>
        public void ChangeDirectory(string Directory)
        {
            Command("CWD " + Directory);
        }

        public void ChangeUpDirectory()
        {
            Command("CWD ..");
        }

        public string GetCurrentDirectory()
        {
            return Run(() => _client.GetWorkingDirectory());
        }

        public void CreateDirectory(string Directory)
        {
            Command("MKD " + Directory);
        }

        public void RemoveDirectory(string Directory)
        {
            Command("RMD " + Directory);
        }

        public void DeleteFile(string FileName)
        {
            Command("DELE " + FileName);
        }

        public void RenameFile(string SourceFile, string DestinationFile)
        {
            Command("RNFR " + SourceFile, '3');
            Command("RNTO " + DestinationFile);
        }

        /// <summary>
        /// Sends a raw command and returns its reply code, which must be one of the accepted codes.
        /// </summary>
        public short SendCommand(string Command, params short[] AcceptedCodes)
        {
            FtpReply reply = Run(() => _client.Execute(Command));
            short code;
            short.TryParse(reply.Code, out code);
            if (!AcceptedCodes.Contains(code))
                throw new EElFTPSUnacceptedReplyError(code);
            return code;
        }

        /// <summary>
        /// The server's checksum of a file: Method 0 is CRC (XCRC), 1 MD5 (XMD5), 2 SHA1 (XSHA1).
        /// </summary>
        public string GetRemoteChecksum(string FileName, short Method)
        {
            return Command(new[] { "XCRC ", "XMD5 ", "XSHA1 " }[Method] + FileName).Message.Trim();
        }

        private FtpReply Command(string Command, char Expected = '2')
        {
            FtpReply reply = Run(() => _client.Execute(Command));
            if (String.IsNullOrEmpty(reply.Code) || reply.Code[0] != Expected)
            {
                int code;
                int.TryParse(reply.Code, out code);
                throw new EElFTPSUnacceptedReplyError(code);
            }
            return reply;
        }

        #endregion

        #region Transfers

        /// <summary>
        /// Lists a directory, or the entries a path or mask names. Parsed, the LIST lines' entries go
        /// to DirectoryListing; raw, each line is raised through MessageSent.
        /// </summary>
        public void GetDirectoryList(bool Parsed, string Path = null)
        {
            FtpListItem[] items = Run(() => _client.GetListing(Path ?? String.Empty, FtpListOption.ForceList), true);
            DirectoryListing = new List<TSBFTPFileInfo>();
            foreach (FtpListItem item in items)
            {
                TSBFTPFileInfo info = null;
                if (Parsed)
                {
                    TElSimpleFTPSClient.ParseFileListEntry(item.Input, ref info);
                    DirectoryListing.Add(info);
                }
                else if (MessageSent != null)
                    MessageSent(this, new MessageSentEventArgs(item.Input));
            }
        }

        /// <summary>
        /// Downloads a file into the stream, in binary or ASCII as BinaryTransfer says, raising
        /// ProgressChanged as the data comes.
        /// </summary>
        public void DownloadFile(string FileName, Stream Destination)
        {
            Run(() =>
            {
                long total = _client.GetFileSize(FileName);
                bool cancelled = false;
                Stopwatch clock = Stopwatch.StartNew();
                using (Stream source = _client.OpenRead(FileName, _client.Config.DownloadDataType))
                {
                    byte[] buffer = new byte[65536];
                    long current = 0;
                    int read;
                    while (!cancelled && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        Destination.Write(buffer, 0, read);
                        current += read;
                        // Waits until the bytes so far keep to the incoming limit.
                        if (IncomingSpeedLimit > 0)
                            Thread.Sleep((int)Math.Max(0, current * 1000 / IncomingSpeedLimit - clock.ElapsedMilliseconds));
                        ProgressChangedEventArgs progress = new ProgressChangedEventArgs(current, Math.Max(total, current));
                        if (ProgressChanged != null)
                            ProgressChanged(this, progress);
                        cancelled = progress.Cancel;
                    }
                }
                // The transfer's closing reply follows the data; after OpenRead FluentFTP leaves it to
                // the caller, and unread it would answer the next command.
                FtpReply closing = _client.GetReply();
                if (cancelled)
                    throw new FTPSOperationException("The transfer was cancelled.");
                if (!closing.Success)
                    throw new FtpCommandException(closing);
            }, true);
        }

        #endregion

        private void Say(string Message, MessageType Type)
        {
            if (ConnectionMessage != null)
                ConnectionMessage(this, new ConnectionMessageEventArgs(Message, Type));
        }

        /// <summary>
        /// Runs an operation on the client. A refused reply becomes EElFTPSUnacceptedReplyError, or
        /// for a transfer an FTPSOperationException with the same text; any other failure becomes an
        /// FTPSOperationException.
        /// </summary>
        private T Run<T>(Func<T> Operation, bool Transfer = false)
        {
            if (_client == null)
                throw new FTPSOperationException("Not connected");
            try
            {
                return Operation();
            }
            catch (FtpCommandException e)
            {
                int code;
                int.TryParse(e.CompletionCode, out code);
                EElFTPSUnacceptedReplyError refused = new EElFTPSUnacceptedReplyError(code);
                if (Transfer)
                    throw new FTPSOperationException(refused.Message, e);
                throw refused;
            }
            catch (Exception e) when (!(e is EElFTPSUnacceptedReplyError || e is FTPSOperationException))
            {
                throw new FTPSOperationException(e.Message, e);
            }
        }

        private void Run(Action Operation, bool Transfer = false)
        {
            Run<object>(() =>
            {
                Operation();
                return null;
            }, Transfer);
        }
    }
}
