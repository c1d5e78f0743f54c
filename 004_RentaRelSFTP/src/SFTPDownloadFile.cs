/*
 * Downloads one remote file to a local path using the transfer mode from DownloadMode. When the
 * local path has no file name, the remote file's name is added to it. Progress events become
 * percentage messages labelled with the remote file.
 */
using System;
using System.IO;
using SBSftpCommon;
using RentaRel.CustomActionApi;

namespace RentaRel.SFTP
{
	public class SFTPDownloadFile : FBSFTPBase
	{
		private string _remoteFile;
		private string _localFile;
		private TSBSFTPFileTransferMode? _mode;

		private string RemoteFile
		{
			get
			{
				if (_remoteFile == null)
				{
					_remoteFile = ExpandProperty("RemoteFile");
				}
				return _remoteFile;
			}
		}

		private string LocalFile
		{
			get
			{
				if (_localFile == null)
				{
					_localFile = ExpandProperty("LocalFile");
				}
				return _localFile;
			}
			set { _localFile = value; }
		}

		private TSBSFTPFileTransferMode Mode
		{
			get
			{
				if (!_mode.HasValue)
				{
					_mode = (TSBSFTPFileTransferMode)(int)GetProperty("DownloadMode");
				}
				return _mode.Value;
			}
		}

		protected override void OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			base.OnProgressChanged(sender, e);
			if (e.Cancel == false && e.Total > 0)
			{
				// Multiplies before dividing so that integer division keeps precision; for
				// example, 512 of 2048 gives 25. The Total > 0 check prevents division by zero.
				var percent = e.Current == 0 ? 0 : (int) ((e.Current*100)/e.Total);
                Context.SendProgressMessage("Downloading " + RemoteFile, percent);
			}
		}

		protected override void OnBeforeExecute()
		{
			_remoteFile = null;
			_localFile = null;
		}

		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			if (String.IsNullOrEmpty(LocalFile))
			{
				SendMessage("Local filename is blank");
				return false;
			}

			if (String.IsNullOrEmpty(RemoteFile))
			{
				SendMessage("Remote filename is blank");
				return false;
			}

			// Path.GetFileName returns empty for a path that ends in a separator. For example,
			// LocalFile C:\in\ with RemoteFile /out/a.txt becomes C:\in\a.txt.
			if (String.IsNullOrEmpty(Path.GetFileName(LocalFile)))
			{
				LocalFile = Path.Combine(LocalFile, Path.GetFileName(RemoteFile));
			}

			SendMessage("Downloading " + RemoteFile, MessageType.Verbose);
			try
			{
				connectionObject.DownloadFile(LocalFile, RemoteFile, Mode);
			}
			catch (FBSFTPOperationException e)
			{
				SendMessage(string.Format("Failed to download file '{0}'. {1}", RemoteFile, e.Message));
				return false;
			}


            SendCompleteMessage("File downloaded: " + RemoteFile);
			return true;
		}

		/// <summary>
		/// Checks raw properties only; expanded values are checked again in OnExecute.
		/// </summary>
		public override void Validate()
		{
			if (String.IsNullOrEmpty(GetString("RemoteFile")))
			{
				SendValidationError("RemoteFile", "The remote file to download has not been provided.");
			}

			if (String.IsNullOrEmpty(GetString("LocalFile")))
			{
				SendValidationError("LocalFile", "The local path to save the file to has not been provided.");
			}
		}
	}
}
