/*
 * Runs the SFTP actions through ProjectRunner against a local sshd and checks exit codes, log
 * lines, host variables and the files on disk. Connect builds a full property set for a connection
 * named "sftp" that each test can override, and Step adds actions on that connection with
 * TryReconnect off unless set. The base class gives each test its own remote folder in the SFTP
 * user's home, read and written directly through the file system, plus a local temporary folder
 * for downloads. In these tests, any action that logs an error is expected to leave exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RentaRel.Tests
{
    /// <summary>
    /// The SFTP actions against sshd (scripts/servers.sh), each test in a folder of its own in the SFTP
    /// user's home.
    /// </summary>
    public class SftpTests : ServerFolderTests
    {
        /// <summary>
        /// The tests read files from here directly: the host public key, a client key pair, and the
        /// SFTP user's home under "/home".
        /// </summary>
        private const string Servers = "/tmp/rentarel-servers";

        /// <summary>
        /// Remote folders are created in the SFTP user's home, so a path like "t-xxxxxxxx/a.txt"
        /// sent to the server and OnServer("a.txt") name the same file.
        /// </summary>
        public SftpTests()
            : base(Servers + "/home")
        {
        }

        /// <summary>
        /// Keeps only the first two space-separated fields of a public key file, the key type and
        /// the base64 key, and drops the trailing comment: "ssh-ed25519 AAAA... user@host" becomes
        /// "ssh-ed25519 AAAA...". The log and error lines asserted below show keys in this form.
        /// </summary>
        private static string ServerKey(string file)
        {
            return string.Join(" ", File.ReadAllText(Path.Combine(Servers, file)).Split(' ').Take(2));
        }

        /// <summary>
        /// By default the connect uses "Token" as the password, pins the host key and leaves every
        /// protocol flag off. Each change replaces a default by name, later changes win, and an
        /// unknown name is added as a new property.
        /// </summary>
        private static object Connect(params (string Name, object Value)[] changes)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>
            {
                ["ConnectionName"] = "sftp", ["Hostname"] = "127.0.0.1", ["Port"] = 2222, ["Username"] = "rentarel",
                ["Token"] = "rentarel-secret", ["Password"] = "", ["PrivateKeyFile"] = "", ["ServerPublicKey"] = ServerKey("ssh_host_ed25519_key.pub"), ["CachePublicKey"] = false,
                ["SocketTimeout"] = 10000, ["MaintainTimestamp"] = false, ["KeepAlive"] = false, ["KeepAlivePeriod"] = 0, ["ForceSFTP4OrHigher"] = false,
                ["AllowSFTPProtocol1"] = false, ["AllowSFTPProtocol2"] = false, ["AllowSFTPProtocol3"] = false,
                ["AllowSFTPProtocol4"] = false, ["AllowSFTPProtocol5"] = false, ["AllowSFTPProtocol6"] = false,
            };
            foreach ((string name, object value) in changes)
                properties[name] = value;
            return new { action = "RentaRel.SFTP.SFTPConnect", properties };
        }

        /// <summary>
        /// An action on the connection "sftp" with the properties given as name, value pairs.
        /// </summary>
        private static object Step(string action, params object[] pairs)
        {
            // TryReconnect starts as false, so a lost connection fails the step unless a test
            // passes it. Because pairs are assigned afterwards, they can override both defaults.
            Dictionary<string, object> properties = new Dictionary<string, object> { ["ConnectionName"] = "sftp", ["TryReconnect"] = false };
            // Names sit at even indexes with their values right after them. An odd count throws on
            // the last name, since pairs[i + 1] is out of range.
            for (int i = 0; i < pairs.Length; i += 2)
                properties[(string)pairs[i]] = pairs[i + 1];
            return new { action = "RentaRel.SFTP." + action, properties };
        }

        [Fact]
        public void ConnectsWithAPasswordAndCachesTheServerKey()
        {
            // The home directory is read over a second session, which checks the server against the cached key.
            ProjectRunner run = Run(Connect(("ServerPublicKey", ""), ("CachePublicKey", true)),
                Step("SFTPGetHomeDirectory", "Username", "rentarel", "UseLongPath", false, "HomeDirPath", "Home"));

            // When no key is expected and caching is on, the connect logs the key it learned as
            // the new ServerPublicKey property.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[Property] ServerPublicKey = " + ServerKey("ssh_host_ed25519_key.pub") + " (String)", run.Log);
            // The connect succeeds with version 3 even though every AllowSFTPProtocol flag is
            // false.
            Assert.Contains("[Information] Server SFTP Protocol Version : 3", run.Log);
        }

        [Fact]
        public void ConnectsWithAKeyOnlyToTheExpectedServer()
        {
            // This is a client key. Its public half is used in the refused run as an expected host
            // key that cannot match the server's.
            string key = Path.Combine(Servers, "id_ed25519");
            // A comment after the expected key still passes, so only the key type and key are
            // compared.
            ProjectRunner accepted = Run(Connect(("Token", ""), ("PrivateKeyFile", key), ("ServerPublicKey", ServerKey("ssh_host_ed25519_key.pub") + " host")));
            ProjectRunner refused = Run(Connect(("Token", ""), ("PrivateKeyFile", key), ("ServerPublicKey", ServerKey("id_ed25519.pub"))));
            // With no expected key and caching off, the connect fails, and the error quotes the
            // empty expected key as ''.
            ProjectRunner unknown = Run(Connect(("ServerPublicKey", "")));

            Assert.Equal(0, accepted.ExitCode);
            Assert.Contains("[Information] Server Public Key validated", accepted.Log);
            Assert.Equal(1, refused.ExitCode);
            Assert.Contains("[Error] The server's public key '" + ServerKey("ssh_host_ed25519_key.pub") + "' is not the expected key", refused.Log);
            Assert.Equal(1, unknown.ExitCode);
            Assert.Contains("[Error] The server's public key '" + ServerKey("ssh_host_ed25519_key.pub") + "' is not the expected key ''.", unknown.Log);
        }

        [Fact]
        public void ProtocolVersionsWithoutVersion3FailTheConnect()
        {
            // With 4 or higher forced, the server's version 3 is not allowed, so the connect
            // fails.
            ProjectRunner run = Run(Connect(("ForceSFTP4OrHigher", true)));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[Error] SFTP protocol version 3, the only one this connection speaks, is not among the allowed versions.", run.Log);
        }

        [Fact]
        public void ListsMatchingEntriesToTheLogAndAVariable()
        {
            // With case-sensitive "*.txt", only a.txt is listed. B.TXT fails on case, c.log on its
            // extension, and sub.txt is a directory, which IncludeDirectories false leaves out.
            PutFile("a.txt", "a");
            PutFile("B.TXT", "b");
            PutFile("c.log", "c");
            PutFile("sub.txt/d", "d");

            ProjectRunner run = Run(Connect(), Step("SFTPListDirectory", "RemotePath", _remote, "RemoteMask", "*.txt", "CaseSensitive", true,
                "IncludeFiles", true, "IncludeDirectories", false, "SuppressParentDirectories", true, "LongFilenames", false, "LogListingToVariable", "Listing"));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[Group] Listing files in: " + _remote + "/*.txt", run.Log);
            Assert.Contains("  [Information] a.txt", run.Log);
            // The variable holds each listed name followed by Environment.NewLine.
            Assert.Equal("a.txt" + Environment.NewLine, run.Host.Variables["Listing"]);
        }

        [Fact]
        public void CreatesADirectoryWithItsPermissionsUnlessItExists()
        {
            // User rwx, group r-x and other --- make octal 750, the mode asserted below.
            Func<bool, object> create = fail => Step("SFTPCreateDirectory", "NewDirectoryName", _remote + "/new", "FailIfDirectoryExists", fail,
                "UserReadPermission", true, "UserWritePermission", true, "UserExecutePermission", true, "GroupReadPermission", true, "GroupWritePermission", false,
                "GroupExecutePermission", true, "OtherReadPermission", false, "OtherWritePermission", false, "OtherExecutePermission", false);

            // The first call creates the directory. The second, with FailIfDirectoryExists false,
            // only logs information and continues. The third fails, which gives exit code 1.
            ProjectRunner run = Run(Connect(), create(false), create(false), create(true));

            Assert.Equal(1, run.ExitCode);
            Assert.Equal((UnixFileMode)Convert.ToInt32("750", 8), File.GetUnixFileMode(OnServer("new")));
            Assert.Contains("[Success] Directory created: " + _remote + "/new", run.Log);
            Assert.Contains("[Information] Directory already exists: " + _remote + "/new", run.Log);
            Assert.Contains("[Error] Directory already exists: " + _remote + "/new", run.Log);
        }

        [Fact]
        public void CopiesARemoteFileOverwritingOnlyWhenAllowed()
        {
            string source = PutFile("a.txt", "new text");
            string destination = PutFile("b.txt", "old");
            Func<bool, object> copy = overwrite => Step("SFTPCopyRemoteFile", "Source", source, "Destination", destination, "AllowOverwrite", overwrite);

            // The destination is read between the two runs, so the refused copy is shown to have
            // left "old" in place.
            ProjectRunner refused = Run(Connect(), copy(false));
            Assert.Equal("old", File.ReadAllText(OnServer("b.txt")));
            ProjectRunner copied = Run(Connect(), copy(true));

            Assert.Equal(1, refused.ExitCode);
            Assert.Contains("[Error] The destination file already exists: " + destination, refused.Log);
            Assert.Equal(0, copied.ExitCode);
            Assert.Equal("new text", File.ReadAllText(OnServer("b.txt")));
        }

        [Fact]
        public void DownloadsAFileToAFolderOrAName()
        {
            // CRLF content lets the two downloads differ: the binary download keeps the bytes,
            // while ASCII mode writes LF line ends.
            string remote = PutFile("notes.txt", "one\r\ntwo\r\n");
            // The server file gets a known time, so MaintainTimestamp can be seen carried over to
            // the local copy.
            File.SetLastWriteTimeUtc(OnServer("notes.txt"), new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc));

            // If LocalFile is an existing folder, the file keeps its remote name inside it. A full
            // path gives the copy that name instead.
            ProjectRunner run = Run(Connect(("MaintainTimestamp", true)),
                Step("SFTPDownloadFile", "RemoteFile", remote, "LocalFile", _local, "DownloadMode", 0, "AsciiMode", false),
                Step("SFTPDownloadFile", "RemoteFile", remote, "LocalFile", _local + "/text.doc", "DownloadMode", 0, "AsciiMode", true));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("one\r\ntwo\r\n", File.ReadAllText(Path.Combine(_local, "notes.txt")));
            Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(_local, "text.doc")));
            Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(_local, "text.doc")));
        }

        /// <summary>
        /// Traced with local "local" and remote "remote text": 0 replaces the file, 1 keeps the
        /// local file, 2 appends the whole remote text, and 3 resumes. Resuming keeps the 5 local
        /// bytes and appends the remote text from offset 5 ("e text"), which gives "locale text".
        /// </summary>
        [Theory]
        [InlineData(0, "remote text")]
        [InlineData(1, "local")]
        [InlineData(2, "localremote text")]
        [InlineData(3, "locale text")]
        public void TransferModeDecidesWhatHappensToAnExistingFile(int mode, string expected)
        {
            string remote = PutFile("file.txt", "remote text");
            File.WriteAllText(Path.Combine(_local, "file.txt"), "local");

            ProjectRunner run = Run(Connect(), Step("SFTPDownloadFile", "RemoteFile", remote, "LocalFile", _local + "/file.txt", "DownloadMode", mode));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(expected, File.ReadAllText(Path.Combine(_local, "file.txt")));
        }

        [Fact]
        public void DownloadsFilesByMaskCaseAndFolder()
        {
            // Mixed name case, a non-matching extension and a subfolder let the two downloads
            // below select different files.
            PutFile("A.TXT", "a");
            PutFile("b.txt", "b");
            PutFile("c.log", "c");
            PutFile("Sub/D.txt", "d");
            Func<string, bool, bool, int, object> download = (local, caseSensitive, recursive, conversion) => Step("SFTPDownloadFiles", "LocalPath", local,
                "RemotePath", _remote, "RemoteMask", "*.txt", "CaseSensitive", caseSensitive, "Recursive", recursive, "DownloadMode", 0, "CaseConversion", conversion);

            // The flat case-sensitive run gets only b.txt. The recursive case-insensitive run with
            // CaseConversion 1 gets every .txt file, with file and folder names lowercased, so
            // Sub/D.txt becomes sub/d.txt.
            ProjectRunner run = Run(Connect(), download(_local + "/flat", true, false, 0), download(_local + "/tree", false, true, 1));

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] { "b.txt" }, Directory.GetFiles(_local + "/flat", "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(_local + "/flat", f)));
            // Sorted ordinally because directory enumeration order is not fixed.
            Assert.Equal(new[] { "a.txt", "b.txt", "sub/d.txt" }, Directory.GetFiles(_local + "/tree", "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(_local + "/tree", f)).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal("d", File.ReadAllText(_local + "/tree/sub/d.txt"));
        }

        [Fact]
        public void GetsAUsersHomeDirectoryIntoAVariable()
        {
            ProjectRunner run = Run(Connect(),
                Step("SFTPGetHomeDirectory", "Username", "rentarel", "UseLongPath", true, "HomeDirPath", "Home"),
                Step("SFTPGetHomeDirectory", "Username", "nobody-here", "UseLongPath", false, "HomeDirPath", "Other"));

            // Exit code 1 comes from the unknown user step, and the first step's variable is still
            // set.
            Assert.Equal(1, run.ExitCode);
            // With UseLongPath true, the variable holds the absolute path on the server, and that
            // path is the home on this machine's disk.
            Assert.Equal(Servers + "/home", run.Host.Variables["Home"]);
            Assert.Contains("[Error] No such user on the server: nobody-here", run.Log);
        }

        [Fact]
        public void GetsTheFreeSpaceIntoItsFiveVariables()
        {
            ProjectRunner run = Run(Connect(), Step("SFTPGetSpaceFree", "Path", _remote, "BytesOnDeviceVariable", "OnDevice", "UnusedBytesOnDeviceVariable", "UnusedOnDevice",
                "BytesAvailableToUserVariable", "ToUser", "UnusedBytesAvailableToUserVariable", "UnusedToUser", "BytesPerAllocationUnitVariable", "Unit"));

            // Server and tests share one machine, so DriveInfo on the test folder describes the
            // device the server reports.
            DriveInfo drive = new DriveInfo(OnServer(""));
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(drive.TotalSize, run.Host.Variables["OnDevice"]);
            Assert.Equal(drive.TotalSize, run.Host.Variables["ToUser"]);
            // Free space can change between the action and this read, so the unused counts are
            // allowed a 100 MB band while the totals must match exactly.
            Assert.InRange((long)run.Host.Variables["UnusedOnDevice"], drive.TotalFreeSpace - 100000000, drive.TotalFreeSpace + 100000000);
            Assert.InRange((long)run.Host.Variables["UnusedToUser"], drive.AvailableFreeSpace - 100000000, drive.AvailableFreeSpace + 100000000);
            // The expected allocation unit assumes a file system with 4096-byte blocks.
            Assert.Equal(4096L, run.Host.Variables["Unit"]);
        }

        [Fact]
        public void DisconnectedConnectionFailsUnlessReconnectIsAsked()
        {
            object list = Step("SFTPListDirectory", "RemotePath", _remote, "RemoteMask", "*", "CaseSensitive", false, "IncludeFiles", true,
                "IncludeDirectories", true, "SuppressParentDirectories", true, "LongFilenames", false, "LogListingToVariable", "");
            // The listing keeps Step's TryReconnect false, so after the disconnect it fails with
            // the lost-connection error.
            ProjectRunner lost = Run(Connect(), Step("SFTPDisconnect"), list);
            // TryReconnect true in the pairs overrides Step's default, so the listing reconnects
            // first and then succeeds.
            ProjectRunner reconnected = Run(Connect(), Step("SFTPDisconnect"), Step("SFTPListDirectory", "TryReconnect", true, "RemotePath", _remote, "RemoteMask", "*",
                "CaseSensitive", false, "IncludeFiles", true, "IncludeDirectories", true, "SuppressParentDirectories", true, "LongFilenames", false, "LogListingToVariable", ""));

            Assert.Equal(1, lost.ExitCode);
            Assert.Contains("[Success] Disconnected", lost.Log);
            Assert.Contains("[Error] Connection to the SFTP server has been lost.", lost.Log);
            Assert.Equal(0, reconnected.ExitCode);
            Assert.Contains("[Warning] Connection was lost: attempting to reconnect", reconnected.Log);
            Assert.Contains("[Success] Reconnection successful", reconnected.Log);
        }

        [Fact]
        public void CheckIfConnectedReportsAndReconnectsWhenAsked()
        {
            ProjectRunner connected = Run(Connect(), Step("SFTPCheckIfConnected", "ReconnectIfNotConnected", false));
            ProjectRunner notConnected = Run(Connect(), Step("SFTPDisconnect"), Step("SFTPCheckIfConnected", "ReconnectIfNotConnected", false));
            // The last check, which does not reconnect, must pass, so the earlier check really
            // restored the connection.
            ProjectRunner reconnected = Run(Connect(), Step("SFTPDisconnect"), Step("SFTPCheckIfConnected", "ReconnectIfNotConnected", true), Step("SFTPCheckIfConnected", "ReconnectIfNotConnected", false));

            Assert.Equal(0, connected.ExitCode);
            Assert.Contains("[Success] Connected", connected.Log);
            Assert.Equal(1, notConnected.ExitCode);
            Assert.Contains("[Error] Not connected.", notConnected.Log);
            Assert.Equal(0, reconnected.ExitCode);
            Assert.Contains("[Success] Successfully reconnected", reconnected.Log);
        }

        [Fact]
        public void UnknownConnectionAndMissingPropertiesAreReported()
        {
            ProjectRunner unknown = Run(Connect(), Step("SFTPDisconnect", "ConnectionName", "nope"));
            // Both empty names are reported as validation errors on their own properties.
            ProjectRunner invalid = Run(Connect(), Step("SFTPCopyRemoteFile", "Source", "", "Destination", "", "AllowOverwrite", false));
            // There is no connect step here; the empty name is reported as a validation error
            // rather than a missing connection.
            ProjectRunner unnamed = Run(Step("SFTPDisconnect", "ConnectionName", ""));

            Assert.Equal(1, unknown.ExitCode);
            Assert.Contains("[Error] SFTP Connection not found: nope", unknown.Log);
            Assert.Contains("[Validation error] [Source] No source filename has been provided.", invalid.Log);
            Assert.Contains("[Validation error] [Destination] No destination filename has been provided.", invalid.Log);
            Assert.Contains("[Validation error] [ConnectionName] No SFTP connection has been selected.", unnamed.Log);
        }

        [Fact]
        public async Task TerminateStopsADownload()
        {
            // 2L << 30 is 2 GiB, large enough that the download is still running when the stop
            // arrives.
            string remote = PutFile("big.bin", "");
            using (FileStream big = File.OpenWrite(OnServer("big.bin")))
                big.SetLength(2L << 30);

            ProjectRunner run = new ProjectRunner();
            Task done = run.Start(new { actions = new[] { Connect(), Step("SFTPDownloadFile", "RemoteFile", remote, "LocalFile", _local + "/big.bin", "DownloadMode", 0) } });
            // Waits for the first progress line, so Stop lands during the transfer rather than
            // during the connect.
            run.WaitForLog("[Progress ");
            run.Host.Stop();
            // WaitAsync limits the wait to 60 seconds and throws a TimeoutException if the run has
            // not ended by then.
            await done.WaitAsync(TimeSpan.FromSeconds(60));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("The transfer was cancelled.", run.Log);
            // A local file shorter than the source shows that the transfer stopped partway.
            Assert.True(new FileInfo(_local + "/big.bin").Length < 2L << 30);
        }
    }
}
