/*
 * Disconnects the named connection and logs it. The base check still requires the connection to be
 * up, or to be restored, before this runs.
 */
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.SFTP
{
    public class SFTPDisconnect : FBSFTPBase
    {
        protected override bool OnExecute(FBSFTPObject connectionObject)
        {
            connectionObject.Disconnect();
            Context.SendLogMessage("Disconnected", StatusType.Information);
            return true;
        }
    }
}
