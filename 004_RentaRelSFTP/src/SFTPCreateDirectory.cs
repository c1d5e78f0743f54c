/*
 * Creates a remote directory with permission flags taken from nine boolean properties. When the
 * directory already exists, FailIfDirectoryExists decides the outcome: an error and false when
 * set, a verbose note and true when not. The directory name and the flag are cached per run and
 * reset in OnBeforeExecute.
 */
using System;
using SBSftpCommon;
using RentaRel.CustomActionApi;

namespace RentaRel.SFTP
{
	public class SFTPCreateDirectory : FBSFTPBase
	{
		private string _directoryName;
		private bool? _failIfDirectoryExists;

		private string DirectoryName
		{
			get
			{
				if (_directoryName == null)
				{
					_directoryName = ExpandProperty("NewDirectoryName",true);
				}
				return _directoryName;
			}
		}

		private bool FailIfDirectoryExists
		{
			get
			{
				if (!_failIfDirectoryExists.HasValue)
				{
					_failIfDirectoryExists = (bool)GetProperty("FailIfDirectoryExists");
				}
				return _failIfDirectoryExists.Value;
			}
		}

		protected override void OnBeforeExecute()
		{
			_directoryName = null;
			_failIfDirectoryExists = null;
		}

		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			// Attributes are built before the existence check, so all nine permission properties
			// are read even when no directory is created.
			var attrs = CreateAttributes();

			if (connectionObject.DirectoryExists(DirectoryName))
			{
				var messageType = FailIfDirectoryExists ? MessageType.Error : MessageType.Verbose;
				SendMessage("Directory already exists: " + DirectoryName, messageType);
				// For example, with the flag false, an existing directory counts as success.
				return !FailIfDirectoryExists;
			}

			try
			{
				connectionObject.CreateDirectory(DirectoryName, attrs);
			}
			catch (FBSFTPOperationException e)
			{
				SendMessage(e.Message);
				return false;
			}

			SendCompleteMessage("Directory created: " + DirectoryName);
			return true;
		}

		/// <summary>
		/// Maps each property to one user, group or other read, write or execute flag. For example,
		/// UserRead and GroupRead true with the rest false gives a directory readable by owner and
		/// group only.
		/// </summary>
		private TElSftpFileAttributes CreateAttributes()
		{
			return new TElSftpFileAttributes
			{
				UserRead = (bool) GetProperty("UserReadPermission"),
				UserWrite = (bool) GetProperty("UserWritePermission"),
				UserExecute = (bool) GetProperty("UserExecutePermission"),
				GroupRead = (bool) GetProperty("GroupReadPermission"),
				GroupWrite = (bool) GetProperty("GroupWritePermission"),
				GroupExecute = (bool) GetProperty("GroupExecutePermission"),
				OtherRead = (bool) GetProperty("OtherReadPermission"),
				OtherWrite = (bool) GetProperty("OtherWritePermission"),
				OtherExecute = (bool) GetProperty("OtherExecutePermission"),
				IncludedAttributes = FBSFTPObject.PermissionsAttribute
			};
		}

		/// <summary>
		/// Checks the raw name; an expression that expands to empty is not caught here.
		/// </summary>
		public override void Validate()
		{
			if (String.IsNullOrEmpty(GetString("NewDirectoryName")))
			{
				SendValidationError("NewDirectoryName", "No new directory name has been provided.");
			}
		}
	}
}
