using System;
using RentaRel.CustomActionApi;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Any failure of an SFTP operation; the actions catch it and log its message.
	/// </summary>
	public class FBSFTPOperationException : Exception
	{
		public FBSFTPOperationException(string message)
			: base(message)
		{
		}

		public FBSFTPOperationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// The SFTP protocol versions a connection may use.
	/// </summary>
	public class SFTPProtocols
	{
		/// <summary>
		/// True allows every version, false none.
		/// </summary>
		public SFTPProtocols(bool all)
		{
			VersionOne = VersionTwo = VersionThree = VersionFour = VersionFive = VersionSix = all;
		}

		public bool VersionOne { get; set; }
		public bool VersionTwo { get; set; }
		public bool VersionThree { get; set; }
		public bool VersionFour { get; set; }
		public bool VersionFive { get; set; }
		public bool VersionSix { get; set; }
	}

	public static class FBSFTPUtils
	{
		/// <summary>
		/// "/data" gives "/data/"; an empty path, meaning the current directory, stays empty.
		/// </summary>
		public static string IncludeTrailingSlash(string path)
		{
			if (String.IsNullOrEmpty(path) || path.EndsWith("/"))
				return path;
			return path + "/";
		}
	}

	public class SendMessageEventArgs : EventArgs
	{
		public SendMessageEventArgs(string message, MessageType type)
		{
			Message = message;
			Type = type;
		}

		public string Message { get; private set; }
		public MessageType Type { get; private set; }
	}

	/// <summary>
	/// A lost connection: the SSH disconnect reason's code and the server's text.
	/// </summary>
	public class ConnectionErrorEventArgs : EventArgs
	{
		public ConnectionErrorEventArgs(int errorCode, string serverCloseReason)
		{
			ErrorCode = errorCode;
			ServerCloseReason = serverCloseReason;
		}

		public int ErrorCode { get; private set; }
		public string ServerCloseReason { get; private set; }
	}

	/// <summary>
	/// Raised as a transfer goes on; setting Cancel stops it.
	/// </summary>
	public class ProgressChangedEventArgs : EventArgs
	{
		public ProgressChangedEventArgs(long current, long total)
		{
			Current = current;
			Total = total;
		}

		public long Current { get; private set; }
		public long Total { get; private set; }
		public bool Cancel { get; set; }
	}

	/// <summary>
	/// Raised before each file of a multi-file transfer; Skip passes the file by, Cancel stops the
	/// transfer.
	/// </summary>
	public class FileOperationEventArgs : EventArgs
	{
		public FileOperationEventArgs(string remotePath)
		{
			RemotePath = remotePath;
		}

		public string RemotePath { get; private set; }
		public bool Cancel { get; set; }
		public bool Skip { get; set; }
	}
}
