using System;

namespace RentaRel.SFTP
{
	/// <summary>
	/// Raised by every failed operation of FBSFTPObject, with the reason in its message.
	/// </summary>
	public class FBSFTPOperationException : Exception
	{
		public FBSFTPOperationException(string message)
			: base(message)
		{ }

		public FBSFTPOperationException(string message, Exception innerException)
			: base(message, innerException)
		{ }
	}
}
