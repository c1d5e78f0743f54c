/*
 * Event data with an error code and an optional server close reason, both fixed at construction.
 */
using System;

namespace RentaRel.SFTP
{
	public sealed class ConnectionErrorEventArgs : EventArgs
	{
		public int ErrorCode { get; private set; }
        public string ServerCloseReason { get; private set; }

		public ConnectionErrorEventArgs(int errorCode, string closeReason)
		{
			ErrorCode = errorCode;
            ServerCloseReason = closeReason;
		}
	}
}
