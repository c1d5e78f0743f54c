using System;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Bytes transferred so far of a file's total. Setting Cancel stops the transfer.
	/// </summary>
	public sealed class ProgressChangedEventArgs : EventArgs
	{
		public long Current { get; private set; }
		public long Total { get; private set; }
		public bool Cancel { get; set; }

		public ProgressChangedEventArgs(long current, long total)
		{
			Current = current;
			Total = total;
		}
	}
}
