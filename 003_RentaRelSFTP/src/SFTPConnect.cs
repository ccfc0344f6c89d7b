/*
 * Configures an FBSFTPObject from the action's properties, connects it, and then checks or caches
 * the server's public key. At design time PropertiesChanged registers this same object with the
 * project object service under a unique ConnectionName. FBSFTPBase actions later find it there
 * through AquireProjectObject, and Cleanup unregisters it. Execute sets the host, port,
 * credentials, key settings, timeouts and protocol choice on the object, then calls Connect. The
 * Error and MessageSent handlers are attached only for the duration of that call.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using SBSftpCommon;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Establishes and SFTP connection and registers an object for that
	/// connection.
	/// </summary>
	public partial class SFTPConnect : StandardAction, ICustomActionDesignTimeCleanup
	{
		/// <summary>
		/// The placeholder name is replaced by the first PropertiesChanged call, which Loaded
		/// makes.
		/// </summary>
		public SFTPConnect()
		{
			this.ConnectObject = new FBSFTPObject("No Name");
		}

		public override bool Execute()
		{	
			ConnectObject.ServerName = this.ExpandProperty("Hostname");			
			ConnectObject.Port = (int)GetProperty("Port");

			this.Context.SendLogMessage(string.Format("Connecting to '{0}' on port {1}.", ConnectObject.ServerName, ConnectObject.Port), StatusType.stInformation);

			ConnectObject.UserName = this.ExpandProperty("Username");
			// try decrypting token first (may be encrypted string macro)
			string password = Context.DecryptString(GetString("Token"));
			// next try the string macro property expressed as normal
			if (String.IsNullOrEmpty(password))
			{
				// An empty decrypt result means no encrypted token is stored, so the plain
				// Password property is used with its macros expanded.
				password = this.ExpandProperty("Password");
			}
			else
			{
				// The decrypted text may itself contain macros, so it is expanded afterwards.
				password = Context.ExpandExpression(password, false);
			}

			
			ConnectObject.PrivateKeyFile = this.ExpandProperty("PrivateKeyFile");
			ConnectObject.Password = password;
			
			ConnectObject.ExpectedServerKey = this.ExpandProperty("ServerPublicKey");
			ConnectObject.SocketTimeout = (int)GetProperty("SocketTimeout");
			ConnectObject.MaintainTimestamps = (bool)GetProperty("MaintainTimestamp");

			SFTPProtocols protocols = new SFTPProtocols(false);

			// Forcing version 4 or higher turns on versions 4, 5 and 6 and ignores every
			// individual AllowSFTPProtocol setting.
			if ((bool)GetProperty("ForceSFTP4OrHigher"))
			{
				protocols.VersionFour = true;
				protocols.VersionFive = true;
				protocols.VersionSix = true;
			}
			else
			{

				bool sftp1 = (bool)GetProperty("AllowSFTPProtocol1");
				bool sftp2 = (bool)GetProperty("AllowSFTPProtocol2");
				bool sftp3 = (bool)GetProperty("AllowSFTPProtocol3");
				bool sftp4 = (bool)GetProperty("AllowSFTPProtocol4");
				bool sftp5 = (bool)GetProperty("AllowSFTPProtocol5");
				bool sftp6 = (bool)GetProperty("AllowSFTPProtocol6");

				// check for all false values
				if (!sftp1 && !sftp2 && !sftp3 && !sftp4 && !sftp5 && !sftp6)
				{
					// if no protocol is selected then use best match
					protocols = new SFTPProtocols(true);
				}
				else
				{
					// Each checked box switches on its own version; for example, boxes 3 and 5
					// give VersionThree and VersionFive and nothing else.
					if (sftp1)
					{
						protocols.VersionOne = true;
					}

					if (sftp2)
					{
						protocols.VersionTwo = true;
					}

					if (sftp3)
					{
						protocols.VersionThree = true;
					}

					if (sftp4)
					{
						protocols.VersionFour = true;
					}

					if (sftp5)
					{
						protocols.VersionFive = true;
					}

					if (sftp6)
					{
						protocols.VersionSix = true;
					}
				}
			}

			// Set before Connect so that protocol negotiation uses this selection.
			ConnectObject.AllowedProtocols = protocols;
			
			if ((bool)GetProperty("KeepAlive"))
			{
				// Keep-alive is configured before the connection is opened.
				ConnectObject.KeepConnectionAlive((int)GetProperty("KeepAlivePeriod"));
				this.Context.SendLogMessage("Set KeepAlive to " + GetProperty("KeepAlivePeriod").ToString(), StatusType.stInformation);
			}

			this.Context.SendLogMessage("Connecting...", StatusType.stInformation);
			// Attached just for the connect attempt; the finally below removes them on success and
			// on failure alike.
			ConnectObject.Error += this.OnError;
			ConnectObject.MessageSent += this.ConnectObject_MessageSent;
			try
			{
				// Only caching may take an unknown server's key; with neither a key nor caching the
				// server is refused before the credentials are sent.
				ConnectObject.Connect(!String.IsNullOrEmpty(ConnectObject.ExpectedServerKey) || !(bool)GetProperty("CachePublicKey"));
			}
			catch (FBSFTPOperationException soe)
			{
				this.SendMessage(soe.Message, MessageType.Error);
				// The server software name is logged on failure too, with whatever value the
				// object holds after the failed attempt.
				this.Context.SendLogMessage(String.Format("Server Software : {0}", ConnectObject.ServerSoftwareName), StatusType.stInformation);
				return false;
			}
			finally
			{
				ConnectObject.Error -= this.OnError;
				ConnectObject.MessageSent -= this.ConnectObject_MessageSent;
			}

			// must validate server key
			if (!String.IsNullOrEmpty(ConnectObject.ExpectedServerKey))
			{
				// Reached only after Connect returned with the configured key set as
				// ExpectedServerKey.
				this.Context.SendLogMessage("Server Public Key validated: " + ConnectObject.ExpectedServerKey, StatusType.stInformation);
			}
			else if ((bool)GetProperty("CachePublicKey"))
			{
				// Writes the received key back into ServerPublicKey, so later runs of this action
				// take the key branch above instead of caching again.
				this.SetProperty("ServerPublicKey", ConnectObject.ReceivedServerKey);
				// Reconnects check the server against the cached key.
				ConnectObject.ExpectedServerKey = ConnectObject.ReceivedServerKey;
				this.Context.SendLogMessage("Server public key cached: " + ConnectObject.ReceivedServerKey, StatusType.stInformation);
			}
			else
			{
				this.Context.SendLogMessage("WARNING: Server Public Key not validated - no key configured", StatusType.stWarning);
				this.Context.SendLogMessage("Server public key: " + ConnectObject.ReceivedServerKey, StatusType.stWarning);
			}
			
			this.Context.SendLogMessage("Connected to " + ConnectObject.ServerName, StatusType.stSuccess);
			this.Context.SendLogMessage(String.Format("Server Software : {0}", ConnectObject.ServerSoftwareName), StatusType.stInformation);
			this.Context.SendLogMessage(String.Format("Server SFTP Protocol Version : {0}", ConnectObject.ServerSFTPVersion), StatusType.stInformation);
			return true;
		}

		void ConnectObject_MessageSent(object sender, SendMessageEventArgs e)
		{
			// Messages from the connection object go only to the log here, whereas FBSFTPBase
			// resends them through SendMessage.
			Context.SendLogMessage(e.Message, StatusType.stInformation);
		}

		protected virtual void OnError(object sender, ConnectionErrorEventArgs e)
		{
			// Same handling as FBSFTPBase.OnError; this class derives from StandardAction, so it
			// carries its own copy.
			this.SendMessage(String.Format("Error: FTP Error Code {0}.", e.ErrorCode), MessageType.Error);
			if (!String.IsNullOrEmpty(e.ServerCloseReason))
			{
				this.SendMessage("Error: Connection close. " + e.ServerCloseReason, MessageType.Error);
			}
		}
		
		public override void Validate()
		{
		}

		public bool SupportsAbort()
		{
			return true;
		}

		public override void Loaded()
		{
			this.PropertiesChanged();
		}

		public override void PropertiesChanged()
		{
			// Acts only when the object's name differs from the ConnectionName property; otherwise
			// registration stays as it is.
			if (this.ConnectObject.Name != this.GetProperty("ConnectionName").ToString())
			{
				// The object is unregistered before it is renamed, so its own old entry cannot
				// count as a duplicate in the loop below.
				DesignTimeContext.ProjectObjectService.UnRegisterObject(this.ConnectObject);
				this.ConnectObject.Name = this.GetProperty("ConnectionName").ToString();
				if (String.IsNullOrEmpty(this.ConnectObject.Name))
				{
					this.ConnectObject.Name = "Unamed Connection";
				}

				// Prefixes until the name is free; for example, with "Main" and "Copy of Main"
				// both taken, the result is "Copy of Copy of Main".
				while (DesignTimeContext.ProjectObjectService.IsDuplicateObject(this.ConnectObject.Name, this.ConnectObject.Category))
				{
					// prefix duplicate name
					this.ConnectObject.Name = "Copy of " + this.ConnectObject.Name;
				}

				// ensure no duplicates
				SetProperty("ConnectionName", this.ConnectObject.Name);
				// The name is written back to the property first, so the property and the
				// registered name match and the next PropertiesChanged sees no change.
				DesignTimeContext.ProjectObjectService.RegisterObject(this.ConnectObject);
			}
		}

		public void Cleanup(RentaRel.CustomActionApi.Interop.ICustomActionDesignTimeContext Context)
		{
			// Does nothing when there is no object or no project object service; the parameter
			// named Context hides the inherited property.
			if (ConnectObject != null && Context.ProjectObjectService != null)
			{
				Context.ProjectObjectService.UnRegisterObject(ConnectObject);
			}
		}
	}
}
