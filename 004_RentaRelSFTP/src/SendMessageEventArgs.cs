using System;
using RentaRel.CustomActionApi;

namespace RentaRel.SFTP
{
	/// <summary>
	/// A message the connection has for the user while it works, such as a skipped file.
	/// </summary>
	public sealed class SendMessageEventArgs : EventArgs
	{
		public string Message { get; private set; }
		public MessageType Type { get; private set; }

		public SendMessageEventArgs(string message, MessageType type)
		{
			Message = message;
			Type = type;
		}
	}
}
