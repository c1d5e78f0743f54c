/*
 * Queries the available space for a remote path into a reply object that QueryAvailableSpace
 * fills. It reports the bytes available to the user and copies five reply fields into variables.
 * Each variable is written only if its name property is set.
 */
using System;
using SBSftpCommon;
using RentaRel.CustomActionApi;

namespace RentaRel.SFTP
{
    public class SFTPGetSpaceFree : FBSFTPBase
    {
        protected override bool OnExecute(FBSFTPObject connectionObject)
        {
            var path = ExpandProperty("Path");

            // The reply is created here and handed to QueryAvailableSpace to fill; its fields are
            // read only after the call returns without throwing.
            var availableSpace = new TElSftpSpaceAvailableReply();
            SendMessage("Querying available space in " + path, MessageType.Verbose);
            try
            {
                connectionObject.QueryAvailableSpace(path, availableSpace);
            }
            catch (FBSFTPOperationException e)
            {
                SendMessage(e.Message);
                return false;
            }

            SendMessage("Bytes Available To User:" + availableSpace.BytesAvailableToUser, MessageType.Success);

            SetVariableWithNameFromProperty("UnusedBytesAvailableToUserVariable", availableSpace.UnusedBytesAvailableToUser);
            SetVariableWithNameFromProperty("BytesAvailableToUserVariable", availableSpace.BytesAvailableToUser);
            SetVariableWithNameFromProperty("BytesOnDeviceVariable", availableSpace.BytesOnDevice);
            SetVariableWithNameFromProperty("UnusedBytesOnDeviceVariable", availableSpace.UnusedBytesOnDevice);
            SetVariableWithNameFromProperty("BytesPerAllocationUnitVariable", availableSpace.BytesPerAllocationUnit);

            return true;
        }

        /// <summary>
        /// Reads the variable name from the given property. An empty name skips the assignment; for
        /// example, a blank BytesOnDeviceVariable leaves that value unstored.
        /// </summary>
        private void SetVariableWithNameFromProperty(string property, object value)
        {
            var varName = GetString(property);
            if (!String.IsNullOrEmpty(varName))
            {
                Context.SetVariable(varName, value);
            }
        }

        /// <summary>
        /// Only the raw property is checked; an expression that expands to empty still reaches the
        /// query.
        /// </summary>
        public override void Validate()
        {
            if (String.IsNullOrEmpty(GetString("Path")))
            {
                SendValidationError("Path", "No path has been provided.");
            }
        }
    }
}
