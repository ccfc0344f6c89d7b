/*
 * Runs the shared lifecycle of the SFTP actions. Execute gets the named FBSFTPObject from the
 * project object service, checks the connection or reopens it, and attaches the object's events to
 * this action. It then calls the derived OnExecute, and afterwards detaches the events and
 * releases the object. A stop can come from the OnTerminate event, which sets _setTerminate, or
 * from Context.IsStopSignalled. ActionStoppedByUser, Execute and the progress and file-operation
 * handlers all check both. OnBeforeExecute runs before the connection check, so derived actions
 * can clear cached property values first.
 */
using System;
using SBSftpCommon;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Base class to derive SFTP Actions from
	/// </summary>
	/// <remarks>
	/// This class encapuslates much of the common code used by
	/// actions that use the <see cref="FBSFTPObject"/>
	/// project object.
	/// </remarks>
	public abstract partial class FBSFTPBase : StandardAction
	{
        public FBSFTPBase()
        {
			// Subscribed once here, so a terminate request sets the flag whenever it arrives;
			// Execute clears it again at the start of each run.
			OnTerminate += FBSFTPBase_OnTerminate;
        }

		protected bool ActionStoppedByUser
		{
			get
			{
				// True if either stop source has fired; the framework signal and the terminate
				// event are tracked separately.
				return this._setTerminate || this.Context.IsStopSignalled;
			}
        }

        protected string ConnectionName
        {
            get { return this.GetString("ConnectionName"); }
        }

        protected bool TryReconnect
        {
            // Read fresh on each access, not cached; CheckConnection uses it to decide whether a
            // lost connection is reopened or fails the action.
            get { return (bool)GetProperty("TryReconnect"); }
        }

		protected void SendCompleteMessage(string message)
		{
			// Suppresses the completion message after a stop, so a cancelled run does not report
			// success.
			if (!ActionStoppedByUser)
			{
				SendMessage(message, MessageType.Complete);
			}
        }

		/// <summary>
		/// This terminates a connection (can also be triggered by the framework
		/// asking the action to terminate).
		/// </summary>
		private void FBSFTPBase_OnTerminate(object sender, EventArgs e)
		{
			this._setTerminate = true;
        }

		public sealed override bool Execute()
		{
			// Reset so that a terminate from an earlier run does not fail this one.
			this._setTerminate = false;
			IProjectObjectService service = Context.ProjectObjectService;
			
			string objectName = ConnectionName;

			Context.SendLogMessage("Acquiring connection object", StatusType.stInformation);
			// The "as" cast gives null both when no object has that name and when the object is
			// not an FBSFTPObject; either case ends in the not-found error below.
			ConnectionObject = service.AquireProjectObject(objectName, "SFTP") as FBSFTPObject;

			if (null == ConnectionObject)
			{
				Context.SendLogMessage("SFTP Connection not found: " + this.ConnectionName, StatusType.stError);
				return false;
			}

			try
			{
				// Called before the connection check, so cached values are cleared even when the
				// check then fails.
				this.OnBeforeExecute();

				try
				{
					if (!CheckConnection(ConnectionObject))
					{
						return false;
					}

					// Handlers are attached only after the connection check passes; the inner
					// finally detaches them on every exit path.
					ConnectionObject.FileOperation += OnFileOperation;
					ConnectionObject.MessageSent += OnMessageSent;
					ConnectionObject.ProgressChanged += OnProgressChanged;
					ConnectionObject.Error += OnError;

					bool result = OnExecute(ConnectionObject);
					
					// A stop during OnExecute overrides its result; for example, OnExecute returns
					// true after a cancelled transfer, but Execute still returns false.
					if (Context.IsStopSignalled || _setTerminate)
					{
						return false;
					}
					else
					{
						return result;
					}
				}
				catch (ActionException e)
				{
					// Only ActionException is turned into a message here; other exceptions pass
					// through both finally blocks and propagate.
					this.SendMessage("An error occured while executing action. " + e.Message);
					return false;
				}
				finally
				{
					// Detached so that later use of the same connection object does not call back
					// into this action.
					ConnectionObject.FileOperation -= OnFileOperation;
					ConnectionObject.MessageSent -= OnMessageSent;
					ConnectionObject.ProgressChanged -= OnProgressChanged;
					ConnectionObject.Error -= OnError;
				}
			}
			finally
			{
				Context.SendLogMessage("Releasing connection object", StatusType.stInformation);
				// In the outer finally, so the release also happens when OnBeforeExecute or the
				// connection check throws; the field is cleared afterwards.
				service.ReleaseObject(ConnectionObject);
				ConnectionObject = null;
			}
		}

		protected virtual void OnError(object sender, ConnectionErrorEventArgs e)
		{
			this.SendMessage(String.Format("Error: FTP Error Code {0}.", e.ErrorCode), MessageType.Error);
			if (!String.IsNullOrEmpty(e.ServerCloseReason))
			{
				this.SendMessage("Error: Connection close. " + e.ServerCloseReason, MessageType.Error);
			}
		}

		protected virtual void OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (this.Context.IsStopSignalled || this._setTerminate)
			{
				// Setting Cancel asks the connection object to stop the running transfer once a
				// stop has been requested.
				e.Cancel = true;
			}
		}

		protected virtual void OnFileOperation(object sender, FileOperationEventArgs e)
		{
			if (this.Context.IsStopSignalled || this._setTerminate)
			{
				e.Cancel = true;
				// File operations are both cancelled and skipped after a stop.
				e.Skip = true;
			}
		}

		protected bool AsciiMode
		{
			get
			{
				// Checks first that the property exists, so actions without an AsciiMode property
				// get false instead of a failed property lookup.
				return (Properties.IndexOf("AsciiMode") != -1) && (bool)GetProperty("AsciiMode");
			}
		}

		protected virtual bool CheckConnection(FBSFTPObject connectionObject)
		{
			// Execute passes this same field as the argument, so the field and the parameter refer
			// to one object here.
			if (!ConnectionObject.IsConnected())
			{
				// Try reconnecting

				if (TryReconnect)
				{
					this.SendMessage("Connection was lost: attempting to reconnect", MessageType.Warning);

					try
					{
						// A failed reconnect is reported and fails the action; exceptions of other
						// types propagate to Execute.
						ConnectionObject.Connect(true);
						this.SendMessage("Reconnection successful", MessageType.Complete);
					}
					catch (FBSFTPOperationException e)
					{
						this.SendMessage("Connection to the SFTP server has been lost and cannot be re-established. " + e.Message, MessageType.Error);
						return false;
					}
				}
				else
				{
					this.SendMessage("Connection to the SFTP server has been lost.", MessageType.Error);
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Handles the FBSFTP object's MessageSent event by resending the message
		/// via the custom action api.
		/// </summary>
		private void OnMessageSent(object sender, SendMessageEventArgs e)
		{
			// The message type is forwarded unchanged.
			SendMessage(e.Message, e.Type);
		}

		/// <summary>
		/// Overridden by derived actions to do any work before execution.
		/// </summary>
		protected virtual void OnBeforeExecute()
		{
		}

		public override void Validate()
		{
			// Checks the raw property text, not its expanded value.
			if (String.IsNullOrEmpty(ConnectionName))
			{
				this.SendValidationError("ConnectionName", "No SFTP connection has been selected.");
			}
		}
    }
}
