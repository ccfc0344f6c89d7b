using System;
using System.IO;

namespace RentaRel.Tests
{
    /// <summary>
    /// Tests that work in a folder of their own on a server of scripts/servers.sh, which they reach
    /// on disk as well, and download into a local folder of their own.
    /// </summary>
    public abstract class ServerFolderTests
    {
        private readonly string _root;
        protected readonly string _remote = "t-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        protected readonly string _local = Directory.CreateTempSubdirectory("rentarel-").FullName;

        protected ServerFolderTests(string root)
        {
            _root = root;
            Directory.CreateDirectory(OnServer(""));
            File.SetUnixFileMode(OnServer(""), (UnixFileMode)0x1FF);
        }

        protected string OnServer(string path)
        {
            return Path.Combine(_root, _remote, path);
        }

        /// <summary>
        /// Writes a file the server's user may change, and returns its path on the server.
        /// </summary>
        protected string PutFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OnServer(path)));
            File.WriteAllText(OnServer(path), text);
            File.SetUnixFileMode(OnServer(path), (UnixFileMode)0x1B6);
            return _remote + "/" + path;
        }

        protected static ProjectRunner Run(params object[] actions)
        {
            return ProjectRunner.Run(new { actions });
        }
    }
}
