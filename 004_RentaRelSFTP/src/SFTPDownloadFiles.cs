/*
 * Downloads each remote file matching a mask under a remote path into a local folder. Recursion,
 * case sensitivity, transfer mode and case conversion come from properties, read lazily once per
 * run and cleared in OnBeforeExecute. During the bulk download, each file-operation event records
 * the current remote file, and later progress events report a percentage for that file. The whole
 * run is wrapped in a message group.
 */
using System;
using SBSftpCommon;
using RentaRel.CustomActionApi;

namespace RentaRel.SFTP
{
	public class SFTPDownloadFiles : FBSFTPBase
	{
		/// <summary>
		/// Set by OnFileOperation as each file starts; no progress is reported while it is null or
		/// empty.
		/// </summary>
		private string _currentFile;
		private string _localPath;
		private string _remotePath;
		private string _remoteMask;
		private bool? _caseSensitive;
		private bool? _recursive;
		private TSBSFTPFileTransferMode? _downloadMode;
		private TSBSFTPCaseConversion? _caseConversion;

		private string LocalPath
		{
			get
			{
				if (_localPath == null)
				{
					_localPath = ExpandProperty("LocalPath");
				}
				return _localPath;
			}
		}

		private string RemotePath
		{
			get
			{
				if (_remotePath == null)
				{
					_remotePath = ExpandProperty("RemotePath");
				}
				return _remotePath;
			}
		}

		private string RemoteMask
		{
			get
			{
				if (_remoteMask == null)
				{
					_remoteMask = ExpandProperty("RemoteMask");
				}
				return _remoteMask;
			}
		}

		private bool CaseSensitive
		{
			get
			{
				if (!_caseSensitive.HasValue)
				{
					_caseSensitive = (bool) GetProperty("CaseSensitive");
				}
				return _caseSensitive.Value;
			}
		}

		private bool Recursive
		{
			get
			{
				if (!_recursive.HasValue)
				{
					_recursive = (bool) GetProperty("Recursive");
				}
				return _recursive.Value;
			}
		}

		private TSBSFTPFileTransferMode DownloadMode
		{
			get
			{
				if (!_downloadMode.HasValue)
				{
					_downloadMode = (TSBSFTPFileTransferMode) (int) GetProperty("DownloadMode");
				}
				return _downloadMode.Value;
			}
		}

		private TSBSFTPCaseConversion CaseConversion
		{
			get
			{
				if (!_caseConversion.HasValue)
				{
					_caseConversion = (TSBSFTPCaseConversion) (int) GetProperty("CaseConversion");
				}
				return _caseConversion.Value;
			}
		}

		protected override void OnBeforeExecute()
		{
			_currentFile = null;
			_localPath = null;
			_remotePath = null;
			_remoteMask = null;
			_caseSensitive = null;
			_downloadMode = null;
			_caseConversion = null;
			_recursive = null;
		}

		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			StartMessageGroup("Downloading files from: " + RemotePath + RemoteMask);
			try
			{
				try
				{
					connectionObject.DownloadFiles(LocalPath, RemoteMask, RemotePath, CaseSensitive, Recursive, DownloadMode,
					                               CaseConversion);
				}
				catch (FBSFTPOperationException e)
				{
					SendMessage(e.Message);
					return false;
				}
			}
			finally
			{
				// Closes the group on every exit from the try, including the failure return and
				// uncaught exceptions.
				EndMessageGroup();
			}

		    SendCompleteMessage("Files downloaded from: " + RemotePath + RemoteMask + " to: " + LocalPath);
			return true;
		}

		/// <summary>
		/// LocalPath is not checked, so an empty local path reaches DownloadFiles unchanged.
		/// </summary>
		public override void Validate()
		{
			if (String.IsNullOrEmpty(GetString("RemoteMask")))
			{
				SendValidationError("RemoteMask", "The remote mask has not been provided.");
			}

			if (String.IsNullOrEmpty(GetString("RemotePath")))
			{
				SendValidationError("RemotePath", "The remote path to download the files from has not been provided.");
			}
		}

		protected override void OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			base.OnProgressChanged(sender, e);
			// Skips reporting until a file has been named, and also when Total is zero, which
			// would divide by zero.
			if (e.Cancel == false && !String.IsNullOrEmpty(_currentFile) && e.Total > 0)
			{
				var percent = e.Current == 0 ? 0 : (int) ((e.Current*100)/e.Total);
				Context.SendProgressMessage("Downloading " + _currentFile, percent);
			}
		}

		/// <summary>
		/// Runs the base first so that a stop sets Cancel and Skip. Only an uncancelled operation
		/// resets progress to 0 and becomes the current file.
		/// </summary>
		protected override void OnFileOperation(object sender, FileOperationEventArgs e)
		{
			base.OnFileOperation(sender, e);
			if (e.Cancel == false)
			{
				Context.SendProgressMessage("Downloading " + e.RemotePath, 0);
				SendMessage("Downloading file: " + e.RemotePath, MessageType.Verbose);
				_currentFile = e.RemotePath;
			}
		}
	}
}
