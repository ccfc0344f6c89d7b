using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using RentaRel.CustomActionApi;
using SBSftpCommon;
using SBTypes;

namespace RentaRel.SFTP
{
	/// <summary>
	/// A named SFTP connection: SFTPConnect sets it up and registers it with the project, and the
	/// other actions acquire it by name in the category "SFTP". Written on SSH.NET's SftpClient; every
	/// failure reaches the caller as an FBSFTPOperationException, and the events are raised on the
	/// calling thread so that Cancel and Skip take effect at once.
	/// </summary>
	public class FBSFTPObject
	{
		private SftpClient _client;
		private TimeSpan _keepAlive = Timeout.InfiniteTimeSpan;
		private int _serverVersion;

		public FBSFTPObject(string name)
		{
			Name = name;
			Port = 22;
			AllowedProtocols = new SFTPProtocols(true);
		}

		public event EventHandler<ConnectionErrorEventArgs> Error;
		public event EventHandler<SendMessageEventArgs> MessageSent;
		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
		public event EventHandler<FileOperationEventArgs> FileOperation;

		public string Name { get; set; }

		public string Category
		{
			get { return "SFTP"; }
		}

		#region Connection settings

		public string ServerName { get; set; }
		public int Port { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string PrivateKeyFile { get; set; }

		/// <summary>
		/// The server's public key as "algorithm base64", as in its .pub file; a trailing comment is
		/// ignored. Empty refuses every key when the key is checked.
		/// </summary>
		public string ExpectedServerKey { get; set; }

		/// <summary>
		/// Milliseconds; 0 keeps SSH.NET's timeouts.
		/// </summary>
		public int SocketTimeout { get; set; }

		/// <summary>
		/// Downloaded files keep the remote file's modification time.
		/// </summary>
		public bool MaintainTimestamps { get; set; }

		public SFTPProtocols AllowedProtocols { get; set; }

		/// <summary>
		/// Text transfer: line ends of downloaded files become the local ones.
		/// </summary>
		public bool AsciiMode { get; set; }

		#endregion

		#region Server details

		/// <summary>
		/// The key the server presented at the last connect, in the form ExpectedServerKey takes.
		/// </summary>
		public string ReceivedServerKey { get; private set; }

		public string ServerSoftwareName { get; private set; }

		public int ServerSFTPVersion
		{
			get { return _serverVersion; }
		}

		#endregion

		#region Connection

		/// <summary>
		/// Sends a keep-alive after this many seconds without traffic.
		/// </summary>
		public void KeepConnectionAlive(int period)
		{
			_keepAlive = TimeSpan.FromSeconds(period);
			if (_client != null)
				_client.KeepAliveInterval = _keepAlive;
		}

		/// <summary>
		/// Connects, dropping any earlier connection. With checkServerKey set, a server whose key is
		/// not the expected one is refused.
		/// </summary>
		public void Connect(bool checkServerKey)
		{
			// SSH.NET speaks SFTP version 3 and no other.
			if (!AllowedProtocols.VersionThree)
				throw new FBSFTPOperationException("SFTP protocol version 3, the only one this connection speaks, is not among the allowed versions.");
			Disconnect();
			ReceivedServerKey = null;
			Run(() =>
			{
				_client = new SftpClient(ConnectionInfo());
				_client.KeepAliveInterval = _keepAlive;
				if (SocketTimeout > 0)
					_client.OperationTimeout = TimeSpan.FromMilliseconds(SocketTimeout);
				_client.HostKeyReceived += (sender, e) => e.CanTrust = TrustServerKey(e, checkServerKey);
				try
				{
					_client.Connect();
				}
				catch (SshConnectionException) when (ReceivedServerKey != null && !TrustServerKey(null, checkServerKey))
				{
					_client.Dispose();
					_client = null;
					throw new FBSFTPOperationException(String.Format("The server's public key '{0}' is not the expected key '{1}'.", ReceivedServerKey, ExpectedServerKey));
				}
				ServerSoftwareName = _client.ConnectionInfo.ServerVersion;
				_serverVersion = _client.ProtocolVersion;
			});
		}

		public void Reconnect()
		{
			Connect(true);
		}

		public void Disconnect()
		{
			if (_client == null)
				return;
			Run(() =>
			{
				_client.Disconnect();
				_client.Dispose();
				_client = null;
			});
		}

		public bool IsConnected()
		{
			return _client != null && _client.IsConnected;
		}

		private ConnectionInfo ConnectionInfo()
		{
			List<AuthenticationMethod> methods = new List<AuthenticationMethod>();
			if (!String.IsNullOrEmpty(PrivateKeyFile))
				methods.Add(new PrivateKeyAuthenticationMethod(UserName, new PrivateKeyFile(PrivateKeyFile)));
			if (!String.IsNullOrEmpty(Password))
				methods.Add(new PasswordAuthenticationMethod(UserName, Password));
			ConnectionInfo info = new ConnectionInfo(ServerName, Port, UserName, methods.ToArray());
			if (SocketTimeout > 0)
				info.Timeout = TimeSpan.FromMilliseconds(SocketTimeout);
			return info;
		}

		/// <summary>
		/// Records the key received (e) and says whether it may be trusted.
		/// </summary>
		private bool TrustServerKey(HostKeyEventArgs e, bool checkServerKey)
		{
			if (e != null)
				ReceivedServerKey = e.HostKeyName + " " + Convert.ToBase64String(e.HostKey);
			if (!checkServerKey)
				return true;
			string[] expected = ExpectedServerKey.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			return expected.Length >= 2 && ReceivedServerKey == expected[0] + " " + expected[1];
		}

		#endregion

		#region Directories

		/// <summary>
		/// The entries of a directory whose names match the mask (* and ?), "." and ".." included.
		/// </summary>
		public IEnumerable<TElSftpFileInfo> ListDirectory(string path, string mask, bool caseSensitive, bool files, bool dirs)
		{
			Regex pattern = MaskPattern(mask, caseSensitive);
			return Run(() => Client.ListDirectory(String.IsNullOrEmpty(path) ? "." : path)
				.Where(f => (f.IsDirectory ? dirs : files) && pattern.IsMatch(f.Name))
				.Select(f => new TElSftpFileInfo { Name = f.Name, LongName = LongName(f) })
				.ToList());
		}

		public bool DirectoryExists(string path)
		{
			return Run(() => Client.Exists(path) && Client.GetAttributes(path).IsDirectory);
		}

		public void CreateDirectory(string path, TElSftpFileAttributes attributes)
		{
			Run(() =>
			{
				Client.CreateDirectory(path);
				if (attributes.IncludedAttributes != 0)
				{
					// SSH.NET takes the mode as its three octal digits written in decimal, as 755.
					Client.ChangePermissions(path, (short)(
						100 * Permission(attributes.UserRead, attributes.UserWrite, attributes.UserExecute) +
						10 * Permission(attributes.GroupRead, attributes.GroupWrite, attributes.GroupExecute) +
						Permission(attributes.OtherRead, attributes.OtherWrite, attributes.OtherExecute)));
				}
			});
		}

		/// <summary>
		/// The user's home directory as the server's account database gives it, or with longPath the
		/// server's canonical path to it. The account is looked up over an SSH session with this
		/// connection's server and login, as SFTP itself cannot name another user's home.
		/// </summary>
		public string QueryHomeDir(string user, bool longPath)
		{
			return Run(() =>
			{
				using (SshClient ssh = new SshClient(ConnectionInfo()))
				{
					ssh.HostKeyReceived += (sender, e) => e.CanTrust = TrustServerKey(e, true);
					ssh.Connect();
					SshCommand command = ssh.RunCommand("getent passwd '" + user.Replace("'", "'\\''") + "'");
					string[] account = command.Result.Trim().Split(':');
					if (command.ExitStatus != 0 || account.Length < 7)
						throw new FBSFTPOperationException("No such user on the server: " + user);
					return longPath ? Client.Get(account[5]).FullName : account[5];
				}
			});
		}

		/// <summary>
		/// Fills the reply from the server's statvfs for the path.
		/// </summary>
		public void QueryAvailableSpace(string path, TElSftpSpaceAvailableReply reply)
		{
			Run(() =>
			{
				SftpFileSystemInformation status = Client.GetStatus(path);
				long unit = (long)status.BlockSize;
				reply.BytesOnDevice = (long)status.TotalBlocks * unit;
				reply.UnusedBytesOnDevice = (long)status.FreeBlocks * unit;
				reply.BytesAvailableToUser = (long)status.TotalBlocks * unit;
				reply.UnusedBytesAvailableToUser = (long)status.AvailableBlocks * unit;
				reply.BytesPerAllocationUnit = unit;
			});
		}

		#endregion

		#region Files

		public void DownloadFile(string localFile, string remoteFile, TSBFileTransferMode mode)
		{
			Run(() => Download(localFile, remoteFile, mode));
		}

		/// <summary>
		/// Downloads the files in remotePath that match the mask into localPath, and with recursive
		/// the files of every folder below into folders of the same names.
		/// </summary>
		public void DownloadFiles(string localPath, string remoteMask, string remotePath, bool caseSensitive, bool recursive, TSBFileTransferMode mode, TSBCaseConversion caseConversion)
		{
			Regex pattern = MaskPattern(remoteMask, caseSensitive);
			Run(() => DownloadFolder(localPath, FBSFTPUtils.IncludeTrailingSlash(remotePath), pattern, recursive, mode, caseConversion));
		}

		/// <summary>
		/// Copies a file on the server by streaming it through this client.
		/// </summary>
		public void RemoteCopyFile(string source, string destination, bool overwrite)
		{
			Run(() =>
			{
				if (!overwrite && Client.Exists(destination))
					throw new FBSFTPOperationException("The destination file already exists: " + destination);
				using (SftpFileStream input = Client.OpenRead(source))
				using (SftpFileStream output = Client.Open(destination, FileMode.Create, FileAccess.Write))
					Copy(input, output, 0, input.Length);
			});
		}

		private void DownloadFolder(string localPath, string remotePath, Regex pattern, bool recursive, TSBFileTransferMode mode, TSBCaseConversion caseConversion)
		{
			Directory.CreateDirectory(localPath);
			foreach (ISftpFile file in Client.ListDirectory(remotePath))
			{
				if (file.Name == "." || file.Name == "..")
					continue;
				string localName = caseConversion == TSBCaseConversion.ccLowerCase ? file.Name.ToLowerInvariant()
					: caseConversion == TSBCaseConversion.ccUpperCase ? file.Name.ToUpperInvariant() : file.Name;
				if (file.IsDirectory)
				{
					if (recursive)
						DownloadFolder(Path.Combine(localPath, localName), remotePath + file.Name + "/", pattern, recursive, mode, caseConversion);
					continue;
				}
				if (!pattern.IsMatch(file.Name))
					continue;
				FileOperationEventArgs operation = new FileOperationEventArgs(remotePath + file.Name);
				if (FileOperation != null)
					FileOperation(this, operation);
				if (operation.Cancel)
					throw new FBSFTPOperationException("The transfer was cancelled.");
				if (!operation.Skip)
					Download(Path.Combine(localPath, localName), remotePath + file.Name, mode);
			}
		}

		private void Download(string localFile, string remoteFile, TSBFileTransferMode mode)
		{
			bool exists = File.Exists(localFile);
			if (exists && mode == TSBFileTransferMode.ftmSkip)
			{
				SendMessage("Skipped existing file " + localFile);
				return;
			}
			bool append = exists && (mode == TSBFileTransferMode.ftmAppend || mode == TSBFileTransferMode.ftmResume);
			using (SftpFileStream input = Client.OpenRead(remoteFile))
			using (FileStream output = new FileStream(localFile, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
			{
				// Resume goes on from the length of the local file, append adds the whole remote file.
				if (append && mode == TSBFileTransferMode.ftmResume)
					input.Position = Math.Min(output.Length, input.Length);
				Copy(input, output, input.Position, input.Length);
			}
			if (AsciiMode)
			{
				// Latin-1 keeps every byte as it is while the line ends change.
				string text = File.ReadAllText(localFile, Encoding.Latin1);
				File.WriteAllText(localFile, Regex.Replace(text, "\r?\n", Environment.NewLine), Encoding.Latin1);
			}
			if (MaintainTimestamps)
				File.SetLastWriteTimeUtc(localFile, Client.GetLastWriteTimeUtc(remoteFile));
		}

		private void Copy(Stream input, Stream output, long current, long total)
		{
			byte[] buffer = new byte[65536];
			int read;
			while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				output.Write(buffer, 0, read);
				current += read;
				ProgressChangedEventArgs progress = new ProgressChangedEventArgs(current, total);
				if (ProgressChanged != null)
					ProgressChanged(this, progress);
				if (progress.Cancel)
					throw new FBSFTPOperationException("The transfer was cancelled.");
			}
		}

		#endregion

		private SftpClient Client
		{
			get
			{
				if (_client == null)
					throw new FBSFTPOperationException("Not connected.");
				return _client;
			}
		}

		private void SendMessage(string message)
		{
			if (MessageSent != null)
				MessageSent(this, new SendMessageEventArgs(message, MessageType.Information));
		}

		private static int Permission(bool read, bool write, bool execute)
		{
			return (read ? 4 : 0) + (write ? 2 : 0) + (execute ? 1 : 0);
		}

		/// <summary>
		/// "*.txt" matches "a.txt"; ? stands for one character.
		/// </summary>
		private static Regex MaskPattern(string mask, bool caseSensitive)
		{
			string pattern = "^" + Regex.Escape(String.IsNullOrEmpty(mask) ? "*" : mask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
			return new Regex(pattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// The "ls -l" line for an entry, as an SFTP server lists it.
		/// </summary>
		private static string LongName(ISftpFile file)
		{
			string permissions = (file.IsDirectory ? "d" : file.IsSymbolicLink ? "l" : "-") +
				(file.OwnerCanRead ? "r" : "-") + (file.OwnerCanWrite ? "w" : "-") + (file.OwnerCanExecute ? "x" : "-") +
				(file.GroupCanRead ? "r" : "-") + (file.GroupCanWrite ? "w" : "-") + (file.GroupCanExecute ? "x" : "-") +
				(file.OthersCanRead ? "r" : "-") + (file.OthersCanWrite ? "w" : "-") + (file.OthersCanExecute ? "x" : "-");
			return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} 1 {1,-8} {2,-8} {3,8} {4:MMM dd HH:mm} {5}",
				permissions, file.UserId, file.GroupId, file.Length, file.LastWriteTime, file.Name);
		}

		/// <summary>
		/// Runs an operation, turning any failure into an FBSFTPOperationException. A lost connection
		/// is also raised as an Error, with the SSH disconnect reason.
		/// </summary>
		private T Run<T>(Func<T> operation)
		{
			try
			{
				return operation();
			}
			catch (FBSFTPOperationException)
			{
				throw;
			}
			catch (Exception e)
			{
				SshConnectionException lost = e as SshConnectionException;
				if (lost != null && Error != null)
					Error(this, new ConnectionErrorEventArgs((int)lost.DisconnectReason, lost.Message));
				throw new FBSFTPOperationException(e.Message, e);
			}
		}

		private void Run(Action operation)
		{
			Run<object>(() =>
			{
				operation();
				return null;
			});
		}
	}
}
