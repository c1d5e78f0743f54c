/*
 * Reports whether the named connection is up. If ReconnectIfNotConnected is set, it tries
 * Reconnect, and it returns true only when the connection is up afterwards.
 */
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.SFTP
{
	public class SFTPCheckIfConnected : FBSFTPBase
	{
		protected override bool OnExecute(FBSFTPObject connectionObject)
		{
			if (connectionObject.IsConnected())
			{
				Context.SendLogMessage("Connected", StatusType.Information);
				return true;
			}

			var reconnect = (bool)GetProperty("ReconnectIfNotConnected");
			if (reconnect)
			{
				Context.SendLogMessage("Not connected.", StatusType.Verbose);
				try
				{
					connectionObject.Reconnect();
				}
				catch (FBSFTPOperationException e)
				{
					Context.SendLogMessage("Reconnection failed: " + e.Message, StatusType.Error);
					return false;
				}

				Context.SendLogMessage("Successfully reconnected", StatusType.Information);
				return true;
			}

			Context.SendLogMessage("Not connected.", StatusType.Error);
			return false;
		}
		/// <summary>
		/// Returns true so that the base's own check and reconnect are skipped and OnExecute sees
		/// the connection state as it is.
		/// </summary>
		protected override bool CheckConnection(FBSFTPObject connectionObject)
		{
			return true;
		}
	}
}
