/*
 * Base for actions that work on a shared SFTP connection looked up by name. Execute gets the named
 * project object and calls OnBeforeExecute so subclasses can reset per-run state. It then checks
 * or restores the connection and hooks the connection's events to this action for the length of
 * OnExecute. Afterwards it unhooks the handlers and releases the object. A terminate or the
 * context's stop signal sets cancellation flags on progress and file-operation events, and makes
 * Execute return false even if OnExecute succeeded.
 */
using System;
using RentaRel.CustomActionApi;
using SBSftpCommon;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.SFTP
{
	public abstract class FBSFTPBase : StandardAction
	{
		/// <summary>
		/// Set by the OnTerminate handler and cleared at the start of each Execute, so a terminate
		/// from an earlier run does not cancel the next one.
		/// </summary>
		private bool _setTerminate;

		private FBSFTPObject ConnectionObject { get; set; }

		protected bool ActionStoppedByUser
		{
			get { return _setTerminate || Context.IsStopSignalled; }
		}

		protected string ConnectionName
		{
			get { return GetString("ConnectionName"); }
		}

		protected bool TryReconnect
		{
			get { return (bool)GetProperty("TryReconnect"); }
		}

		protected abstract bool OnExecute(FBSFTPObject connectionObject);

		public FBSFTPBase()
		{
			OnTerminate += FBSFTPBase_OnTerminate;

		}

		protected void SendCompleteMessage(string message)
		{
			if (!ActionStoppedByUser)
				SendMessage(message, MessageType.Success);
		}

		private void FBSFTPBase_OnTerminate(object sender, EventArgs e)
		{
			_setTerminate = true;
		}

		public sealed override bool Execute()
		{
			_setTerminate = false;
			var objectService = (IProjectObjectServiceEx)Context.ProjectObjectService;
			var connName = ConnectionName;
			Context.SendLogMessage("Aquiring connection object", StatusType.Verbose);

			// The as-cast gives null both when no object has that name and when the object is not
			// an FBSFTPObject; either way Execute returns before the try blocks, so ReleaseObject
			// is not called.
			ConnectionObject = objectService.AquireProjectObject(connName, "SFTP") as FBSFTPObject;
			if (ConnectionObject == null)
			{
				Context.SendLogMessage("SFTP Connection not found: " + ConnectionName, StatusType.Error);
				return false;

			}

			try
			{
				OnBeforeExecute();

				try
				{
					if (!CheckConnection(ConnectionObject))
						return false;

					// Handlers are attached only after the connection check, and the inner finally
					// removes them, so the shared object does not keep calling into this action
					// after it returns.
					ConnectionObject.FileOperation += OnFileOperation;
					ConnectionObject.MessageSent += OnMessageSent;
					ConnectionObject.ProgressChanged += OnProgressChanged;
					ConnectionObject.Error += OnError;
					var result = OnExecute(ConnectionObject);
					
					// A stop that arrives during OnExecute turns even a true result into failure.
					if (Context.IsStopSignalled || _setTerminate)
						return false;

					return result;
				}
				catch (ActionException ae)
				{
					// Only ActionException becomes a message and false; other exceptions propagate
					// after both finally blocks have run.
					SendMessage("An error occured while executing action. " + ae.Message);
					return false;
				}
				finally
				{
					ConnectionObject.FileOperation -= OnFileOperation;
					ConnectionObject.MessageSent -= OnMessageSent;
					ConnectionObject.ProgressChanged -= OnProgressChanged;
					ConnectionObject.Error -= OnError;
				}

			}
			finally
			{
				Context.SendLogMessage("Releasing connection object", StatusType.Verbose);
				// Runs whether OnExecute succeeded, failed or threw, so each successful acquire is
				// matched by one release.
				objectService.ReleaseObject(ConnectionObject);
				ConnectionObject = null;
			}
		}

	    protected virtual void OnError(object sender, ConnectionErrorEventArgs e)
	    {
	        SendMessage(string.Format("Error: FTP Error Code {0}.", e.ErrorCode));
            if (!string.IsNullOrEmpty(e.ServerCloseReason))
                SendMessage("Error: Connection close. " + e.ServerCloseReason);   
	    }

		/// <summary>
		/// Setting Cancel asks the connection to abort; subclasses call this base first and then
		/// read Cancel.
		/// </summary>
		protected virtual void OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (Context.IsStopSignalled || _setTerminate)
				e.Cancel = true;
		}

		/// <summary>
		/// On stop, both Cancel and Skip are set.
		/// </summary>
		protected virtual void OnFileOperation(object sender, FileOperationEventArgs e)
		{
			if (Context.IsStopSignalled || _setTerminate)
			{
				e.Cancel = true;
				e.Skip = true;
			}
		}

		/// <summary>
		/// Returns true when already connected. Otherwise, if TryReconnect is set, it calls Connect
		/// once and returns false only when that throws FBSFTPOperationException.
		/// </summary>
		protected virtual bool CheckConnection(FBSFTPObject connectionObject)
		{
			if (!ConnectionObject.IsConnected())
			{
				if (TryReconnect)
				{
					SendMessage("Connection was lost: attempting to reconnect", MessageType.Warning);
					try
					{
						ConnectionObject.Connect();
						SendMessage("Reconnection successful", MessageType.Success);
					}
					catch (FBSFTPOperationException e)
					{
						SendMessage("Connection to the SFTP server has been lost and cannot be re-established. " + e.Message);
						return false;
					}
					
				}
				else
				{
					SendMessage("Connection to the SFTP server has been lost.");
					return false;
				}
			}
			return true;
		}

		private void OnMessageSent(object sender, SendMessageEventArgs e)
		{
			SendMessage(e.Message, e.Type);
		}

		protected virtual void OnBeforeExecute()
		{
			//nop
		}

		/// <summary>
		/// Checks the raw property only; an expression that names no registered object fails later
		/// in Execute.
		/// </summary>
		public override void Validate()
		{
			if (string.IsNullOrEmpty(ConnectionName))
				SendValidationError("ConnectionName", "No SFTP connection has been selected.");
		}
	}
}
