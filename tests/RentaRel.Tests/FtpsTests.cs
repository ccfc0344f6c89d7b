/*
 * Runs the FTPS actions end to end against a local FTPS server. Each test builds a project from a
 * connect action plus steps, runs it through ProjectRunner, and then checks the exit code, the
 * captured log text, output variables and the files left in the server or local folders. Connect
 * and Step fill in the properties every action needs, so a test names only the ones it changes.
 * Every step finds its session through the connection name "ftps" that the connect action
 * registers, so the connect action comes first in each project.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RentaRel.Tests
{
    /// <summary>
    /// The FTPS actions against ProFTPD (scripts/servers.sh), each test in a folder of its own in the
    /// FTP root.
    /// </summary>
    public class FtpsTests : ServerFolderTests
    {
        public FtpsTests()
            : base("/tmp/rentarel-servers/ftp")
        {
        }

        /// <summary>
        /// Builds a connect action with a full property set: explicit TLS on port 2121, passive
        /// mode, an encrypted data channel, self-signed certificates allowed and only TLS 1.2
        /// enabled. Each (Name, Value) pair in changes then replaces or adds one key. For example,
        /// Connect(("Port", 2990)) gives the same set with only Port replaced, and a name missing
        /// from the defaults, such as IncomingValue, is added as a new key.
        /// </summary>
        private static object Connect(params (string Name, object Value)[] changes)
        {
            // The keys must match the property names the connect action reads, because
            // JsonSerializer writes this dictionary as a JSON object keyed by exactly these
            // strings.
            Dictionary<string, object> properties = new Dictionary<string, object>
            {
                ["ConnectionName"] = "ftps", ["DetailedLogging"] = false, ["LogNonFatalSSLError"] = false, ["UseGlobalSettings"] = false,
                ["UseGlobalProxy"] = false, ["Server"] = "127.0.0.1", ["Port"] = 2121, ["Username"] = "rentarel", ["Token"] = "rentarel-secret",
                ["CertFile"] = "", ["CertToken"] = "", ["ImplicitSSL"] = false, ["PassiveMode"] = true, ["EncryptDataChannel"] = true,
                ["AsciiTransferMode"] = false, ["AllowSelfSigned"] = true, ["AllowSSL2"] = false, ["AllowSSL3"] = false, ["AllowTLS1"] = false,
                ["AllowTLS11"] = false, ["AllowTLS12"] = true, ["UseCompression"] = false, ["CompressionLevel"] = 6, ["ListenTimeout"] = 0,
                ["SocketTimeout"] = 10000, ["TransferTimeout"] = 0, ["UseProxy"] = false,
                ["LimitIncoming"] = false, ["LimitOutgoing"] = false,
            };
            // The indexer overwrites rather than throwing as Add would, so a name given twice
            // keeps its last value.
            foreach ((string name, object value) in changes)
                properties[name] = value;
            // Serialises to an object with "action" and "properties" members, which is the element
            // shape of the project's actions array.
            return new { action = "RentaRel.FTPS.Actions.FTPSConnectAction", properties };
        }

        /// <summary>
        /// An action on the connection "ftps" with the properties given as name, value pairs.
        /// </summary>
        private static object Step(string action, params object[] pairs)
        {
            // Only the four properties shared by every step are preset. TryReconnect starts false,
            // so a lost connection fails the step unless a test turns it on.
            Dictionary<string, object> properties = new Dictionary<string, object>
            {
                ["ConnectionName"] = "ftps", ["DetailedLogging"] = false, ["TryReconnect"] = false, ["LogNonFatalSSLError"] = false,
            };
            // pairs alternates name and value, so Step("X", "Directory", "/d") sets Directory to
            // "/d". The array must hold an even count, and each name must be a string for the cast
            // to succeed.
            for (int i = 0; i < pairs.Length; i += 2)
                properties[(string)pairs[i]] = pairs[i + 1];
            // The short action name is joined to the namespace prefix, so "FTPSNoopAction" becomes
            // "RentaRel.FTPS.Actions.FTPSNoopAction".
            return new { action = "RentaRel.FTPS.Actions." + action, properties };
        }

        #region Connection

        /// <summary>
        /// Explicit TLS is tested on 2121 and implicit TLS on 2990. The no-op that follows the
        /// connect shows that the session is usable, not merely opened.
        /// </summary>
        [Theory]
        [InlineData(false, 2121)]
        [InlineData(true, 2990)]
        public void ConnectsWithExplicitOrImplicitTls(bool implicitTls, int port)
        {
            ProjectRunner run = Run(Connect(("ImplicitSSL", implicitTls), ("Port", port)), Step("FTPSNoopAction"));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[Success] FTPS Connection established successfully", run.Log);
        }

        [Fact]
        public void DetailedLoggingHidesThePassword()
        {
            // With detailed logging on, the control-channel dialogue goes to the log as SEND and
            // RECEIVE lines. The test requires that the PASS line is masked and that the password
            // text appears nowhere in the log.
            ProjectRunner run = Run(Connect(("DetailedLogging", true)));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[Debug] SEND: PASS [Password Suppressed]", run.Log);
            Assert.Contains("[Debug] RECEIVE: 230 User rentarel logged in", run.Log);
            Assert.DoesNotContain("rentarel-secret", run.Log);
        }

        [Fact]
        public void SelfSignedCertificateIsRefusedUnlessAllowed()
        {
            // Only AllowSelfSigned differs from the defaults, so refusing the server's certificate
            // must turn into a failed connect and exit code 1.
            ProjectRunner run = Run(Connect(("AllowSelfSigned", false)));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] A fatal Client side SSL error occured: Unknown Certificate Authority", run.Log);
            Assert.Contains("[Error] Unable to connect to FTPS Server.", run.Log);
        }

        [Fact]
        public void WrongPasswordFailsWithTheServersReply()
        {
            // The server's 530 reply is expected to be appended to the action's own error text.
            ProjectRunner run = Run(Connect(("Token", "wrong")));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] Unable to connect to FTPS Server. 530 Login incorrect.", run.Log);
        }

        [Fact]
        public void ConnectChecksItsSettings()
        {
            // Blank Server, Username and Token each produce a validation error. The Token setting
            // is reported under the name Password.
            ProjectRunner missing = Run(Connect(("Server", ""), ("Username", ""), ("Token", "")));
            // "%Empty%" is not blank text, so it passes validation, but it expands to "" from the
            // project's variables. The failure therefore appears as a run-time error rather than
            // as a validation error.
            ProjectRunner emptyServer = ProjectRunner.Run(new { variables = new { Empty = "" }, actions = new[] { Connect(("Server", "%Empty%")) } });
            // A certificate path that does not exist must fail the connect by naming the path, not
            // be ignored.
            ProjectRunner noCertificate = Run(Connect(("CertFile", "/nowhere/client.pfx")));

            Assert.Contains("[Validation error] [Server] No FTPS server specified", missing.Log);
            Assert.Contains("[Validation error] [Username] No username specified", missing.Log);
            Assert.Contains("[Validation error] [Password] No password specified", missing.Log);
            Assert.Contains("[Error] Server value is empty", emptyServer.Log);
            Assert.Equal(1, noCertificate.ExitCode);
            Assert.Contains("[Error] Certificate file '/nowhere/client.pfx' does not exist", noCertificate.Log);
        }

        [Fact]
        public void ConnectTakesTheGlobalSettingsWhenAsked()
        {
            object global = new
            {
                category = "FTPS", name = "Global",
                properties = new
                {
                    GlobalServer = "127.0.0.1", GlobalPort = 2990, GlobalUsername = "rentarel", GlobalToken = "rentarel-secret", GlobalCertFile = "", GlobalCertToken = "",
                    GlobalPassiveMode = true, GlobalImplicitSSL = true, GlobalEncryptDataChannel = true, GlobalAsciiTransferMode = false, GlobalAllowSelfSigned = true,
                    GlobalAllowSSL2 = false, GlobalAllowSSL3 = false, GlobalAllowTLS1 = false, GlobalAllowTLS11 = false, GlobalAllowTLS12 = true,
                },
            };
            // The connection's own Server is blank and its Port is 1, so the connected run can
            // succeed only by taking the global options, which use implicit TLS on 2990. Without
            // that options object, the same action fails both options validation and the lookup by
            // category and name.
            object connect = Connect(("UseGlobalSettings", true), ("Server", ""), ("Port", 1));

            ProjectRunner connected = ProjectRunner.Run(new { options = new[] { global }, actions = new[] { connect, Step("FTPSNoopAction") } });
            ProjectRunner missing = ProjectRunner.Run(new { actions = new[] { connect } });

            Assert.Equal(0, connected.ExitCode);
            Assert.Contains("[Options validation error] No global FTPS server specified", missing.Log);
            Assert.Contains("[Error] Options object not found. Category \"FTPS\", Name \"Global\"", missing.Log);
        }

        [Fact]
        public void ConnectionsRegisterByNameAndADuplicateBecomesACopy()
        {
            // Both connects use the name "ftps". The second, on the implicit port, is expected to
            // be registered as "Copy of ftps", and the step then reaches it by that name.
            ProjectRunner run = Run(Connect(), Connect(("Port", 2990), ("ImplicitSSL", true)), Step("FTPSNoopAction", "ConnectionName", "Copy of ftps"));

            Assert.Equal(0, run.ExitCode);
            // The [Property] log line shows the value the step actually ran with, which confirms
            // the step chose the copy.
            Assert.Contains("[Property] ConnectionName = Copy of ftps (String)", run.Log);
        }

        [Fact]
        public void UnknownConnectionIsReported()
        {
            // A name that no connect registered must fail the step and be named in the error.
            ProjectRunner run = Run(Connect(), Step("FTPSNoopAction", "ConnectionName", "nope"));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] FTPS Connection not found: nope", run.Log);
        }

        [Fact]
        public void DisconnectedConnectionFailsUnlessTryReconnect()
        {
            // After an explicit disconnect, a step with TryReconnect off must fail with a
            // lost-connection error.
            ProjectRunner lost = Run(Connect(), Step("FTPSDisconnectAction"), Step("FTPSNoopAction"));
            // With TryReconnect on, the same step logs a warning, reconnects and completes, so the
            // run exits with 0.
            ProjectRunner reconnected = Run(Connect(), Step("FTPSDisconnectAction"), Step("FTPSNoopAction", "TryReconnect", true));

            Assert.Equal(1, lost.ExitCode);
            Assert.Contains("[Success] Disconnected", lost.Log);
            Assert.Contains("[Error] The connection to the FTPS server has been lost.", lost.Log);
            Assert.Equal(0, reconnected.ExitCode);
            Assert.Contains("[Warning] Connection was lost. Attempting to reconnect...", reconnected.Log);
            Assert.Contains("[Information] Send No-op successfull", reconnected.Log);
        }

        [Fact]
        public void CheckIfConnectedReportsAndReconnectsWhenAsked()
        {
            // With Reconnect false, the action only reports the state and fails the project when
            // the session is down. With Reconnect true, it restores the session so that the
            // following no-op succeeds.
            ProjectRunner connected = Run(Connect(), Step("FTPSCheckIfConnectedAction", "Reconnect", false));
            ProjectRunner notConnected = Run(Connect(), Step("FTPSDisconnectAction"), Step("FTPSCheckIfConnectedAction", "Reconnect", false));
            ProjectRunner reconnected = Run(Connect(), Step("FTPSDisconnectAction"), Step("FTPSCheckIfConnectedAction", "Reconnect", true), Step("FTPSNoopAction"));

            Assert.Equal(0, connected.ExitCode);
            Assert.Contains("[Information] ftps connection is connected", connected.Log);
            Assert.Equal(1, notConnected.ExitCode);
            Assert.Contains("[Error] ftps connection is not connected", notConnected.Log);
            Assert.Equal(0, reconnected.ExitCode);
            Assert.Contains("[Information] Successfully reconnected", reconnected.Log);
        }

        #endregion

        #region Commands

        [Fact]
        public void CreatesADirectoryAndReportsARefusalWithTheServersReply()
        {
            // The same directory is created twice. The first call succeeds and the second must
            // fail with the server's 550 reply, which sets the exit code of the whole run to 1
            // while the directory remains.
            ProjectRunner run = Run(Connect(), Step("FTPSCreateDirectoryAction", "Directory", _remote + "/new"), Step("FTPSCreateDirectoryAction", "Directory", _remote + "/new"));

            Assert.True(Directory.Exists(OnServer("new")));
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Information] Directory created successfully", run.Log);
            // The 550 reply quotes the path exactly as it was sent, here without a leading slash.
            Assert.Contains("[Error] Create directory failed. 550 " + _remote + "/new: File exists", run.Log);
        }

        [Fact]
        public void RemovesADirectory()
        {
            Directory.CreateDirectory(OnServer("old"));

            ProjectRunner run = Run(Connect(), Step("FTPSRemoveDirectoryAction", "Directory", _remote + "/old"));

            Assert.Equal(0, run.ExitCode);
            Assert.False(Directory.Exists(OnServer("old")));
        }

        [Fact]
        public void ChangesDirectoryDownAndUp()
        {
            // _remote is passed without a leading slash, but the server reports the working
            // directory as an absolute path, hence the "/" prefix in the expected values. One
            // level up from the test folder is the FTP root "/".
            ProjectRunner run = Run(Connect(), Step("FTPSChangeDirectoryAction", "Directory", _remote),
                Step("FTPSGetRemoteDirectoryAction", "OutputVariable", "Inside"),
                Step("FTPSChangeUpDirectoryAction", "LogAfterChange", true),
                Step("FTPSGetRemoteDirectoryAction", "OutputVariable", "Outside"));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("/" + _remote, run.Host.Variables["Inside"]);
            Assert.Equal("/", run.Host.Variables["Outside"]);
            // LogAfterChange writes the new directory as a Debug line just before the success
            // line, so the two must be adjacent in the log.
            Assert.Contains("[Debug] /" + Environment.NewLine + "[Information] Changed up directory successfully", run.Log);
        }

        [Fact]
        public void RenamesAndDeletesFiles()
        {
            // PutFile's return value is passed as a remote path, so it serves directly as
            // SourceFile and RemoteFile.
            string file = PutFile("a.txt", "a");

            ProjectRunner run = Run(Connect(), Step("FTPSRenameFileAction", "SourceFile", file, "DestFile", file + ".old"),
                Step("FTPSDeleteFileAction", "RemoteFile", file + ".old"));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[Information] File renamed successfully", run.Log);
            Assert.Contains("[Information] File deleted successfully", run.Log);
            // After the rename and the delete, the server folder must be empty, which shows that
            // the renamed file was the one deleted.
            Assert.Empty(Directory.GetFiles(OnServer("")));
        }

        [Fact]
        public void SendCommandAcceptsOnlyTheGivenReplyCodes()
        {
            // AcceptedResponse is a comma-separated list. In "200, 215,x", the spaces are
            // tolerated and the non-numeric "x" only draws a warning, while 215 still matches
            // SYST's reply. The full reply line, code included, goes into the variable.
            ProjectRunner accepted = Run(Connect(), Step("FTPSSendCommandAction", "Command", "SYST", "AcceptedResponse", "200, 215,x", "OutputVariable", "Reply"));
            // With only 200 accepted, SYST's 215 reply fails the step, and the error names the
            // code the server returned.
            ProjectRunner refused = Run(Connect(), Step("FTPSSendCommandAction", "Command", "SYST", "AcceptedResponse", "200", "OutputVariable", "Reply"));

            Assert.Equal(0, accepted.ExitCode);
            Assert.Contains("[Warning] Invalid response code. 'x' is not numeric", accepted.Log);
            Assert.Equal("215 UNIX Type: L8", accepted.Host.Variables["Reply"]);
            Assert.Equal(1, refused.ExitCode);
            Assert.Contains("[Error] Return code is 215", refused.Log);
        }

        #endregion

        #region Listing and transfers

        [Fact]
        public void ListsADirectoryToTheLogAndAVariable()
        {
            PutFile("a.txt", "12345");
            Directory.CreateDirectory(OnServer("sub"));

            // An empty FileSpec lists everything. The custom format turns each entry into a
            // "{type}:{name}:{path}" line, and paths come back absolute.
            ProjectRunner run = Run(Connect(), Step("FTPSListDirectoryAction", "RemoteDir", _remote, "FileSpec", "", "OutputVariable", "Listing",
                "LogListing", true, "FormatMode", "fmCustom", "CustomFormat", "{type}:{name}:{path}"));

            Assert.Equal(0, run.ExitCode);
            // Entries are split on Environment.NewLine and sorted before the comparison, so the
            // server's listing order does not matter.
            string[] lines = ((string)run.Host.Variables["Listing"]).Split(Environment.NewLine);
            Assert.Equal(new[] { "Directory:sub:/" + _remote + "/sub", "File:a.txt:/" + _remote + "/a.txt" }, lines.OrderBy(l => l));
        }

        [Fact]
        public void ListingAMissingDirectoryFailsWithTheServersCode()
        {
            // A directory that does not exist must fail the listing and report the server's 450
            // code.
            ProjectRunner run = Run(Connect(), Step("FTPSListDirectoryAction", "RemoteDir", "/" + _remote + "/missing", "FileSpec", "", "OutputVariable", "",
                "LogListing", false, "FormatMode", "fmNames", "CustomFormat", ""));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] Directory Listing failed. Unaccepted server reply (error code is 450)", run.Log);
        }

        [Fact]
        public void DownloadsAFileUnderItsNameOrANewOne()
        {
            string file = PutFile("a.bin", "first");

            // The same file is downloaded three times: under its own name, under the new name
            // b.bin, and again as b.bin with OverwriteExisting off. Only the third download fails.
            // b.bin keeps the content of the second download, and the failure sets the exit code
            // to 1.
            ProjectRunner run = Run(Connect(),
                Step("FTPSDownloadFileAction", "RemoteFile", file, "DestDirectory", _local, "SpecifyNewName", false, "NewName", "", "OverwriteExisting", false),
                Step("FTPSDownloadFileAction", "RemoteFile", file, "DestDirectory", _local, "SpecifyNewName", true, "NewName", "b.bin", "OverwriteExisting", false),
                Step("FTPSDownloadFileAction", "RemoteFile", file, "DestDirectory", _local, "SpecifyNewName", true, "NewName", "b.bin", "OverwriteExisting", false));

            Assert.Equal("first", File.ReadAllText(Path.Combine(_local, "a.bin")));
            Assert.Equal("first", File.ReadAllText(Path.Combine(_local, "b.bin")));
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] File '" + Path.Combine(_local, "b.bin") + "' already exists", run.Log);
        }

        [Fact]
        public void DownloadKeepsToTheIncomingSpeedLimit()
        {
            // At 100 KB/s, 256 KB needs about 2.56 seconds. The 2.5 s floor allows slight
            // rounding, and the stopwatch also covers the connect, which can only add time.
            string file = PutFile("a.bin", new string('x', 256 * 1024));
            Stopwatch clock = Stopwatch.StartNew();

            // IncomingValue and IncomingUnit are not among Connect's defaults, so the changes add
            // them alongside LimitIncoming.
            ProjectRunner run = Run(Connect(("LimitIncoming", true), ("IncomingValue", 100), ("IncomingUnit", "KB/s")),
                Step("FTPSDownloadFileAction", "RemoteFile", file, "DestDirectory", _local, "SpecifyNewName", false, "NewName", "", "OverwriteExisting", false));

            Assert.Equal(0, run.ExitCode);
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(2.5), "256 KB at 100 KB/s took " + clock.Elapsed);
        }

        [Fact]
        public void DownloadingAMissingFileFails()
        {
            ProjectRunner run = Run(Connect(), Step("FTPSDownloadFileAction", "RemoteFile", "/" + _remote + "/missing.txt", "DestDirectory", _local,
                "SpecifyNewName", false, "NewName", "", "OverwriteExisting", false));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] Download file failed.", run.Log);
        }

        /// <summary>
        /// Lists "/" + _remote with the given mask or expression, creating the local folder if it
        /// is missing and overwriting existing files. If no folder is given, the files go to _local
        /// + "/new", which CreateIfMissing must create.
        /// </summary>
        private object DownloadFiles(string fileSpec, bool regex, bool ignoreFailures, bool failIfZeroFiles, string localDir = null)
        {
            return Step("FTPSDownloadFilesAction", "RemoteDir", "/" + _remote, "FileSpec", fileSpec, "RegexFileSpec", regex, "LocalDir", localDir ?? _local + "/new",
                "CreateIfMissing", true, "IgnoreFailures", ignoreFailures, "OverwriteExisting", true, "FailIfZeroFiles", failIfZeroFiles);
        }

        [Fact]
        public void DownloadsFilesByMaskOrRegularExpression()
        {
            PutFile("a.txt", "a");
            PutFile("b.TXT", "b");
            PutFile("c.log", "c");
            PutFile("sub.txt/d.txt", "d");

            // "*.txt" must also take b.TXT, so mask matching ignores case. sub.txt is a folder and
            // neither it nor d.txt inside it may be downloaded. The expression ^[bc] takes the
            // names that begin with b or c.
            ProjectRunner run = Run(Connect(), DownloadFiles("*.txt", false, false, true, _local + "/mask"), DownloadFiles("^[bc]", true, false, true, _local + "/regex"));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] { "a.txt", "b.TXT" }, Directory.GetFiles(_local + "/mask").Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(new[] { "b.TXT", "c.log" }, Directory.GetFiles(_local + "/regex").Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void DownloadFilesFailsOnNoFilesOnlyWhenAsked()
        {
            // The first two runs see an empty folder, because a.log is written only after them.
            // The last two see a folder where nothing matches "*.txt". In each pair,
            // FailIfZeroFiles alone decides between exit code 0 and 1.
            ProjectRunner emptyAllowed = Run(Connect(), DownloadFiles("", false, false, false));
            ProjectRunner emptyRefused = Run(Connect(), DownloadFiles("", false, false, true));
            PutFile("a.log", "a");
            ProjectRunner noneMatchAllowed = Run(Connect(), DownloadFiles("*.txt", false, false, false));
            ProjectRunner noneMatchRefused = Run(Connect(), DownloadFiles("*.txt", false, false, true));

            Assert.Equal(0, emptyAllowed.ExitCode);
            Assert.Equal(1, emptyRefused.ExitCode);
            // An empty folder is logged as Information even though the run fails, whereas the
            // no-match case is logged as an Error.
            Assert.Contains("[Information] No files to download", emptyRefused.Log);
            Assert.Equal(0, noneMatchAllowed.ExitCode);
            Assert.Equal(1, noneMatchRefused.ExitCode);
            Assert.Contains("[Error] Zero files downloaded", noneMatchRefused.Log);
        }

        [Fact]
        public void DownloadFilesGoesOnPastAFailureOnlyWhenAsked()
        {
            PutFile("a.txt", "a");
            PutFile("b.txt", "b");
            // Removing every permission bit on a.txt is meant to make the server's read of it fail
            // while b.txt stays readable.
            File.SetUnixFileMode(OnServer("a.txt"), UnixFileMode.None);

            // With IgnoreFailures on, the failure on a.txt is only a warning and b.txt still
            // arrives. With it off, the same failure is an error and the exit code becomes 1.
            ProjectRunner ignored = Run(Connect(), DownloadFiles("", false, true, true, _local + "/ignored"));
            ProjectRunner stopped = Run(Connect(), DownloadFiles("", false, false, true, _local + "/stopped"));

            Assert.Equal(0, ignored.ExitCode);
            Assert.Contains("[Warning] Failed to download file 'a.txt'.", ignored.Log);
            Assert.Equal("b", File.ReadAllText(_local + "/ignored/b.txt"));
            Assert.Equal(1, stopped.ExitCode);
            Assert.Contains("[Error] Failed to download file 'a.txt'.", stopped.Log);
        }

        /// <summary>
        /// Each OutputFormat name maps to a .NET standard format string, and an unrecognised name
        /// falls back to "G", the same as "Date Time".
        /// </summary>
        [Theory]
        [InlineData("Date Time", "G")]
        [InlineData("Short Date", "d")]
        [InlineData("Long Date", "D")]
        [InlineData("Short Time", "t")]
        [InlineData("Long Time", "T")]
        [InlineData("anything else", "G")]
        public void GetsAFilesDateInEachFormat(string outputFormat, string format)
        {
            // The time has zero seconds and no fraction, so a reply carrying only whole minutes or
            // seconds still compares equal.
            DateTime date = DateTime.UtcNow.Date.AddDays(-3).AddHours(10).AddMinutes(30);
            string file = PutFile("a.txt", "a");
            File.SetLastWriteTimeUtc(OnServer("a.txt"), date);

            ProjectRunner run = Run(Connect(), Step("FTPSGetFileDateAction", "RemoteFile", file, "OutputVariable", "Date", "OutputFormat", outputFormat));

            Assert.Equal(0, run.ExitCode);
            // The expected text is the UTC write time formatted in the current culture, so the
            // action must return that same UTC time formatted the same way.
            Assert.Equal(date.ToString(format), run.Host.Variables["Date"]);
        }

        [Fact]
        public void GetsAFilesDateAsAnObjectAndFailsForAMissingFile()
        {
            DateTime date = DateTime.UtcNow.Date.AddDays(-3).AddHours(10).AddMinutes(30);
            string file = PutFile("a.txt", "a");
            File.SetLastWriteTimeUtc(OnServer("a.txt"), date);

            // "Date Time Object" stores the time as an OLE Automation date number rather than
            // text. The second step asks for a file that does not exist and must fail with the
            // server's 450 code.
            ProjectRunner run = Run(Connect(), Step("FTPSGetFileDateAction", "RemoteFile", file, "OutputVariable", "Date", "OutputFormat", "Date Time Object"),
                Step("FTPSGetFileDateAction", "RemoteFile", file + ".missing", "OutputVariable", "", "OutputFormat", ""));

            Assert.Equal(date.ToOADate(), run.Host.Variables["Date"]);
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] Failed to get file information for remote file '" + file + ".missing'. Unaccepted server reply (error code is 450)", run.Log);
        }

        [Theory]
        [InlineData(1536, false, "1.50 KB")]
        [InlineData(1536, true, "1536")]
        [InlineData(37, false, "37 bytes")]
        public void GetsAFilesSizeRawOrWithItsUnit(int size, bool raw, string expected)
        {
            // 1536 bytes divided by 1024 gives 1.5, shown as "1.50 KB" with two decimals. The raw
            // form gives the plain byte count, and 37 bytes is below 1024, so it stays in bytes.
            string file = PutFile("a.bin", new string('x', size));

            ProjectRunner run = Run(Connect(), Step("FTPSGetFileSizeAction", "RemoteFile", file, "OutputVariable", "Size", "RawFileSize", raw));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(expected, run.Host.Variables["Size"]);
        }

        [Theory]
        [InlineData("CRC", "FDF5003D")]
        [InlineData("md5", "BCFC6349B29DF51FC96F7F1A15460911")]
        [InlineData("SHA1", "ABA4DDD5F63E0B20310A109F545C62BF6858857B")]
        public void GetsTheServersChecksumOfAFile(string method, string expected)
        {
            // The expected digests belong to this exact text, trailing newline included. Method
            // names match without regard to case, as "md5" shows, and results come back as
            // uppercase hex.
            string file = PutFile("a.txt", "RentaRel checksum\n");

            ProjectRunner run = Run(Connect(), Step("FTPSGetRemoteChecksumAction", "Filename", file, "ChecksumMethod", method, "OutputVariable", "Checksum"));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(expected, run.Host.Variables["Checksum"]);
        }

        [Fact]
        public void ChecksumFailsWhereTheServerOffersNone()
        {
            string file = PutFile("a.txt", "a");

            // The server on the implicit-TLS port is expected to offer no CRC command, so the
            // action must fail with a message naming the method.
            ProjectRunner run = Run(Connect(("ImplicitSSL", true), ("Port", 2990)), Step("FTPSGetRemoteChecksumAction", "Filename", file, "ChecksumMethod", "CRC", "OutputVariable", ""));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] FTPS Server does not support CRC checksums", run.Log);
        }

        [Fact]
        public async Task TerminateStopsADownload()
        {
            // 2L << 30 is 2,147,483,648 bytes. SetLength grows the file to that size without the
            // test writing the data, giving a download long enough to interrupt.
            string file = PutFile("big.bin", "");
            using (FileStream big = File.OpenWrite(OnServer("big.bin")))
                big.SetLength(2L << 30);

            ProjectRunner run = new ProjectRunner();
            // Start runs the project on a worker task, so the test can stop the host while the
            // download is still under way.
            Task done = run.Start(new { actions = new[] { Connect(), Step("FTPSDownloadFileAction", "RemoteFile", file, "DestDirectory", _local,
                "SpecifyNewName", false, "NewName", "", "OverwriteExisting", false) } });
            // The test waits until the transfer has begun, so the stop lands during the download
            // and not during the connect.
            run.WaitForLog("Downloading '");
            run.Host.Stop();
            // WaitAsync throws TimeoutException after 60 seconds, so a run that ignores the stop
            // fails the test instead of hanging it.
            await done.WaitAsync(TimeSpan.FromSeconds(60));

            Assert.Equal(1, run.ExitCode);
            // The whole log is passed as the failure message, so a missing line shows what was
            // logged instead.
            Assert.True(run.Log.Contains("[Error] Download file failed. The transfer was cancelled."), run.Log);
            Assert.Contains("[Error] FTPS Download File terminated by user", run.Log);
            // The partial local file must be shorter than the source file, which shows that the
            // transfer stopped early.
            Assert.True(new FileInfo(Path.Combine(_local, "big.bin")).Length < 2L << 30);
        }

        #endregion
    }
}
