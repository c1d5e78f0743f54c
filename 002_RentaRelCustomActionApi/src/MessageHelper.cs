/*
 * Converts the public message severities to the host's status codes for logging.
 */
namespace RentaRel.CustomActionApi
{
	using System;
	using RentaRel.CustomActionApi.Interop;

	internal static class MessageHelper
	{

		/// <summary>
		/// Verbose maps to the host's trace status; an undefined value throws ActionException.
		/// </summary>
		public static StatusType ToStatusType(MessageType type)
		{
			switch (type)
			{
				case MessageType.Error:
					return StatusType.stError;
				case MessageType.Information:
					return StatusType.stInfo;
				case MessageType.Success:
					return StatusType.stSuccess;
				case MessageType.Warning:
					return StatusType.stWarning;
				case MessageType.Verbose:
					return StatusType.stTrace;
				default:
					throw new ActionException("Invalid MessageType " + Enum.GetName(typeof(MessageType), type));
			}

		}
	}

}
