/*
 * Asks the server for a user's home directory and reports it. It stores the result in the variable
 * named by HomeDirPath when that property is not empty. UseLongPath is passed through to the
 * query.
 */
using System;
using RentaRel.CustomActionApi;

namespace RentaRel.SFTP
{
    public class SFTPGetHomeDirectory : FBSFTPBase
    {
        protected override bool OnExecute(FBSFTPObject connectionObject)
        {
            // The expanded value is checked here, because Validate sees only the raw property.
            var username = ExpandProperty("Username");
            if (String.IsNullOrEmpty(username))
            {
                SendMessage("Username is blank");
                return false;
            }

			bool useLongPath = (bool)GetProperty("UseLongPath");

			SendMessage("Querying home directory for " + username, MessageType.Verbose);
            try
            {
                
                var homeDir = connectionObject.QueryHomeDir(username, useLongPath);
                SendMessage("Home directory: " + homeDir, MessageType.Success);
                // With no variable name, the result is only reported.
                var varName = GetString("HomeDirPath");
                if (!String.IsNullOrEmpty(varName))
                {
                    Context.SetVariable(varName, homeDir);
                }
            }
            catch (FBSFTPOperationException e)
            {
                SendMessage(e.Message);
                return false;
            }

            return true;
        }

        public override void Validate()
        {
            if (String.IsNullOrEmpty(GetString("Username")))
            {
                SendValidationError("Username", "No username has been provided.");
            }
        }
    }
}
