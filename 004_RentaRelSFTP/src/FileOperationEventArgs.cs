using System;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Raised before each file of a multi-file transfer: Skip passes over this file, Cancel stops
	/// the run.
	/// </summary>
	public sealed class FileOperationEventArgs : EventArgs
	{
		public string RemotePath { get; private set; }
		public bool Cancel { get; set; }
		public bool Skip { get; set; }

		public FileOperationEventArgs(string remotePath)
		{
			RemotePath = remotePath;
		}
	}
}
