using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Messages.Transport;
using Renci.SshNet.Sftp;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;
using SBSftpCommon;

namespace RentaRel.SFTP
{
	/// <summary>
	/// The SFTP connection that SFTPConnect registers under its name (category "SFTP") and the other
	/// steps acquire. The work goes through SSH.NET; every failure raises Error and throws
	/// FBSFTPOperationException.
	/// </summary>
	public class FBSFTPObject : IProjectObject
	{
		/// <summary>
		/// The IncludedAttributes flag that marks the permission bits as set.
		/// </summary>
		internal const int PermissionsAttribute = 32;

		private SftpClient _client;
		private TimeSpan _keepAlivePeriod = Timeout.InfiniteTimeSpan;
		private bool _serverKeyMismatch;

		public FBSFTPObject(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
		public string Category { get { return "SFTP"; } }
		public string ServerName { get; set; }
		public int Port { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string PrivateKeyFile { get; set; }

		/// <summary>
		/// The server key to accept, in the form of ReceivedServerKey; empty accepts any key.
		/// </summary>
		public string ExpectedServerKey { get; set; }

		/// <summary>
		/// The key the server sent, as its SHA-256 fingerprint the way ssh-keygen -l prints it:
		/// "SHA256:" and the unpadded base64 of the hash.
		/// </summary>
		public string ReceivedServerKey { get; private set; }

		/// <summary>
		/// Milliseconds to wait for the server; 0 keeps SSH.NET's defaults.
		/// </summary>
		public int SocketTimeout { get; set; }

		public bool MaintainTimestamps { get; set; }

		public event EventHandler<FileOperationEventArgs> FileOperation;
		public event EventHandler<SendMessageEventArgs> MessageSent;
		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
		public event EventHandler<ConnectionErrorEventArgs> Error;

		private SftpClient Client
		{
			get { return _client ?? throw new SshConnectionException("Not connected."); }
		}

		/// <summary>
		/// Sends a keep-alive message every period seconds once connected.
		/// </summary>
		public void KeepConnectionAlive(int period)
		{
			_keepAlivePeriod = TimeSpan.FromSeconds(period);
		}

		public void Connect()
		{
			Disconnect();
			Run("Cannot connect to " + ServerName, () =>
			{
				_client = new SftpClient(CreateConnectionInfo()) { KeepAliveInterval = _keepAlivePeriod };
				if (SocketTimeout > 0)
				{
					_client.OperationTimeout = TimeSpan.FromMilliseconds(SocketTimeout);
				}

				_client.HostKeyReceived += CheckServerKey;
				try
				{
					_client.Connect();
				}
				catch (SshConnectionException) when (_serverKeyMismatch)
				{
					throw new SshConnectionException(string.Format("the server's key {0} does not match the expected key {1}",
						ReceivedServerKey, ExpectedServerKey), DisconnectReason.HostKeyNotVerifiable);
				}
			});
		}

		public void Reconnect()
		{
			Connect();
		}

		public void Disconnect()
		{
			if (_client != null)
			{
				_client.Dispose();
				_client = null;
			}
		}

		public bool IsConnected()
		{
			return _client != null && _client.IsConnected;
		}

		public IEnumerable<TElSftpFileInfo> ListDirectory(string remotePath, string mask, bool caseSensitive, bool includeFiles, bool includeDirectories)
		{
			var pattern = MaskPattern(mask, caseSensitive);
			return Run("Cannot list " + remotePath, () => List(remotePath)
				.Where(file => (file.IsDirectory ? includeDirectories : includeFiles) && pattern.IsMatch(file.Name))
				.Select(file => new TElSftpFileInfo { Name = file.Name, LongName = LongName(file) })
				.ToList());
		}

		public void DownloadFile(string localFile, string remoteFile, TSBSFTPFileTransferMode mode)
		{
			Run("Cannot download " + remoteFile, () => Download(remoteFile, localFile, mode));
		}

		public void DownloadFiles(string localPath, string remoteMask, string remotePath, bool caseSensitive, bool recursive,
			TSBSFTPFileTransferMode mode, TSBSFTPCaseConversion caseConversion)
		{
			var pattern = MaskPattern(remoteMask, caseSensitive);
			Run("Cannot download from " + remotePath, () => DownloadFolder(localPath, remotePath, pattern, recursive, mode, caseConversion));
		}

		/// <summary>
		/// SSH.NET has no server-side copy, so the bytes go through this connection.
		/// </summary>
		public void RemoteCopyFile(string source, string destination, bool allowOverwrite)
		{
			Run("Cannot copy " + source + " to " + destination, () =>
			{
				if (!allowOverwrite && Client.Exists(destination))
				{
					throw new FBSFTPOperationException("Cannot copy " + source + ": " + destination + " already exists.");
				}

				long size = Client.GetAttributes(source).Size;
				using (var input = Client.OpenRead(source))
				using (var output = Client.Create(destination))
				{
					Copy(input, output, 0, size);
				}
			});
		}

		public bool DirectoryExists(string name)
		{
			return Run("Cannot check " + name, () => Client.Exists(name) && Client.GetAttributes(name).IsDirectory);
		}

		public void CreateDirectory(string name, TElSftpFileAttributes attributes)
		{
			Run("Cannot create directory " + name, () =>
			{
				Client.CreateDirectory(name);
				if ((attributes.IncludedAttributes & PermissionsAttribute) != 0)
				{
					// SSH.NET takes the mode as its octal digits written in decimal, 750 for rwxr-x---.
					Client.ChangePermissions(name, (short)(
						Digit(attributes.UserRead, attributes.UserWrite, attributes.UserExecute) * 100
						+ Digit(attributes.GroupRead, attributes.GroupWrite, attributes.GroupExecute) * 10
						+ Digit(attributes.OtherRead, attributes.OtherWrite, attributes.OtherExecute)));
				}
			});
		}

		/// <summary>
		/// SSH.NET sends no home-directory request, so the home folder is read from the server's
		/// account database instead: "getent passwd" for the user, run over an exec channel to the
		/// same server with the same credentials, its sixth field. With useLongPath the SFTP server
		/// resolves it to its canonical path (by changing to it and reading the working folder).
		/// </summary>
		public string QueryHomeDir(string username, bool useLongPath)
		{
			return Run("Cannot query the home directory of " + username, () =>
			{
				string home;
				using (var shell = new SshClient(CreateConnectionInfo()))
				{
					shell.HostKeyReceived += CheckServerKey;
					shell.Connect();
					var command = shell.RunCommand("getent passwd '" + username.Replace("'", "'\\''") + "'");
					var fields = command.Result.Trim().Split(':');
					if (command.ExitStatus != 0 || fields.Length < 7)
					{
						throw new FBSFTPOperationException("Unknown user: " + username);
					}

					home = fields[5];
				}

				if (useLongPath)
				{
					string current = Client.WorkingDirectory;
					Client.ChangeDirectory(home);
					home = Client.WorkingDirectory;
					Client.ChangeDirectory(current);
				}

				return home;
			});
		}

		/// <summary>
		/// Fills the reply from the file-system statistics of the path. Bytes available to the user
		/// are those in use plus those the user may still take.
		/// </summary>
		public void QueryAvailableSpace(string path, TElSftpSpaceAvailableReply reply)
		{
			Run("Cannot query the space available in " + path, () =>
			{
				var status = Client.GetStatus(path);
				long unit = (long)status.BlockSize;
				reply.BytesPerAllocationUnit = unit;
				reply.BytesOnDevice = (long)status.TotalBlocks * unit;
				reply.UnusedBytesOnDevice = (long)status.FreeBlocks * unit;
				reply.BytesAvailableToUser = (long)(status.TotalBlocks - status.FreeBlocks + status.AvailableBlocks) * unit;
				reply.UnusedBytesAvailableToUser = (long)status.AvailableBlocks * unit;
			});
		}

		private ConnectionInfo CreateConnectionInfo()
		{
			var methods = new List<AuthenticationMethod>();
			if (!string.IsNullOrEmpty(PrivateKeyFile))
			{
				methods.Add(new PrivateKeyAuthenticationMethod(UserName, new PrivateKeyFile(PrivateKeyFile)));
			}

			if (!string.IsNullOrEmpty(Password))
			{
				methods.Add(new PasswordAuthenticationMethod(UserName, Password));
			}

			var info = new ConnectionInfo(ServerName, Port, UserName, methods.ToArray());
			if (SocketTimeout > 0)
			{
				info.Timeout = TimeSpan.FromMilliseconds(SocketTimeout);
			}

			return info;
		}

		private void CheckServerKey(object sender, HostKeyEventArgs e)
		{
			ReceivedServerKey = "SHA256:" + e.FingerPrintSHA256;
			_serverKeyMismatch = !string.IsNullOrEmpty(ExpectedServerKey) && ExpectedServerKey != ReceivedServerKey;
			e.CanTrust = !_serverKeyMismatch;
		}

		/// <summary>
		/// The entries of a remote folder by name; an empty path is the working (home) folder.
		/// </summary>
		private IEnumerable<ISftpFile> List(string remotePath)
		{
			return Client.ListDirectory(remotePath.Length == 0 ? "." : remotePath).OrderBy(file => file.Name, StringComparer.Ordinal);
		}

		/// <summary>
		/// Returns false when a FileOperation handler cancelled the run.
		/// </summary>
		private bool DownloadFolder(string localPath, string remotePath, Regex mask, bool recursive,
			TSBSFTPFileTransferMode mode, TSBSFTPCaseConversion caseConversion)
		{
			Directory.CreateDirectory(localPath);
			foreach (var file in List(remotePath).ToList())
			{
				string name = caseConversion == TSBSFTPCaseConversion.sccLowerCase ? file.Name.ToLowerInvariant()
					: caseConversion == TSBSFTPCaseConversion.sccUpperCase ? file.Name.ToUpperInvariant()
					: file.Name;
				if (file.IsDirectory)
				{
					if (recursive && file.Name != "." && file.Name != ".."
						&& !DownloadFolder(Path.Combine(localPath, name), file.FullName, mask, recursive, mode, caseConversion))
					{
						return false;
					}
				}
				else if (mask.IsMatch(file.Name))
				{
					var operation = new FileOperationEventArgs(file.FullName);
					FileOperation?.Invoke(this, operation);
					if (operation.Cancel)
					{
						return false;
					}

					if (!operation.Skip)
					{
						Download(file.FullName, Path.Combine(localPath, name), mode);
					}
				}
			}

			return true;
		}

		private void Download(string remoteFile, string localFile, TSBSFTPFileTransferMode mode)
		{
			long offset = 0;
			if (File.Exists(localFile) && mode == TSBSFTPFileTransferMode.ftmSkip)
			{
				MessageSent?.Invoke(this, new SendMessageEventArgs("Local file exists, skipped: " + localFile, MessageType.Information));
				return;
			}
			else if (File.Exists(localFile) && mode == TSBSFTPFileTransferMode.ftmResume)
			{
				offset = new FileInfo(localFile).Length;
			}

			var attributes = Client.GetAttributes(remoteFile);
			using (var input = Client.OpenRead(remoteFile))
			using (var output = new FileStream(localFile, offset > 0 ? FileMode.Append : FileMode.Create))
			{
				input.Seek(offset, SeekOrigin.Begin);
				Copy(input, output, offset, attributes.Size);
			}

			if (MaintainTimestamps)
			{
				File.SetLastWriteTimeUtc(localFile, attributes.LastWriteTimeUtc);
			}
		}

		private void Copy(Stream input, Stream output, long current, long total)
		{
			var buffer = new byte[32 * 1024];
			int read;
			while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				output.Write(buffer, 0, read);
				current += read;
				var progress = new ProgressChangedEventArgs(current, total);
				ProgressChanged?.Invoke(this, progress);
				if (progress.Cancel)
				{
					throw new FBSFTPOperationException("Transfer cancelled.");
				}
			}
		}

		private static Regex MaskPattern(string mask, bool caseSensitive)
		{
			return new Regex("^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
				caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
		}

		private static int Digit(bool read, bool write, bool execute)
		{
			return (read ? 4 : 0) + (write ? 2 : 0) + (execute ? 1 : 0);
		}

		/// <summary>
		/// An ls -l style line: type and permissions, links, owner and group IDs, size, time, name.
		/// </summary>
		private static string LongName(ISftpFile file)
		{
			var a = file.Attributes;
			var permissions = new[] { a.OwnerCanRead, a.OwnerCanWrite, a.OwnerCanExecute, a.GroupCanRead, a.GroupCanWrite,
				a.GroupCanExecute, a.OthersCanRead, a.OthersCanWrite, a.OthersCanExecute };
			return string.Format(CultureInfo.InvariantCulture, "{0}{1} 1 {2,-8} {3,-8} {4,10} {5:MMM dd HH:mm} {6}",
				file.IsDirectory ? "d" : file.IsSymbolicLink ? "l" : "-",
				string.Concat(permissions.Select((on, i) => on ? "rwx"[i % 3] : '-')),
				file.UserId, file.GroupId, file.Length, file.LastWriteTime, file.Name);
		}

		private void Run(string what, Action operation)
		{
			Run(what, () =>
			{
				operation();
				return true;
			});
		}

		/// <summary>
		/// Turns a failure of SSH.NET, the network or the local files into Error and
		/// FBSFTPOperationException.
		/// </summary>
		private T Run<T>(string what, Func<T> operation)
		{
			try
			{
				return operation();
			}
			catch (Exception e) when (e is SshException || e is SocketException || e is IOException
				|| e is UnauthorizedAccessException || e is ArgumentException || e is ObjectDisposedException)
			{
				var connectionError = e as SshConnectionException;
				int code = e is SftpException sftpError ? (int)sftpError.StatusCode
					: connectionError != null ? (int)connectionError.DisconnectReason
					: e is SocketException socketError ? socketError.ErrorCode
					: 0;
				Error?.Invoke(this, new ConnectionErrorEventArgs(code, connectionError?.Message));
				throw new FBSFTPOperationException(what + ": " + e.Message, e);
			}
		}
	}
}
