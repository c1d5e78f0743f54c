/*
 * Sets up and opens an SFTP connection. At design time it registers its connection object with the
 * project object service under a unique name, which other actions use to acquire it. Execute
 * copies host, port, credentials, key file, expected server key, timeout and keep-alive settings
 * from properties onto the object, then connects. After connecting it logs the key as validated
 * when one was configured. Otherwise it caches the received key into ServerPublicKey when
 * CachePublicKey is set, or warns that no key was checked.
 */
using System;
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace RentaRel.SFTP
{
	public class SFTPConnect : StandardAction, ICustomActionDesignTimeCleanup
	{
		private FBSFTPObject ConnectObject;

		public SFTPConnect()
		{
			ConnectObject = new FBSFTPObject("No Name");
		}

        public override bool Execute()
		{
			ConnectObject.ServerName = ExpandProperty("Hostname");
			ConnectObject.Port = (int)GetProperty("Port");
			Context.SendLogMessage(string.Format("Connecting to '{0}' on port {1}.", ConnectObject.ServerName, ConnectObject.Port), StatusType.Verbose);
			ConnectObject.UserName = ExpandProperty("Username");
			// A decrypted Token wins over the Password property, and an empty or null decryption
			// falls back to expanding Password. The decrypted value is expanded with its escape
			// sequences left as written.
			var password = Context.DecryptString(GetString("Token"));
			if (string.IsNullOrEmpty(password))
			{
				password = ExpandProperty("Password");
			}
			else
			{
				password = Context.ExpandExpression(password, convertEscapeSequences: false);
			}	
			
			ConnectObject.PrivateKeyFile = ExpandProperty("PrivateKeyFile");
			// expand as possibly stored in variable from earlier connection
			ConnectObject.Password = password;
			ConnectObject.ExpectedServerKey = ExpandProperty("ServerPublicKey"); //expand as could be stored as variable
			ConnectObject.SocketTimeout = (int)GetProperty("SocketTimeout");
            ConnectObject.MaintainTimestamps = (bool)GetProperty("MaintainTimestamp");
			if ((bool)GetProperty("KeepAlive"))
			{
				ConnectObject.KeepConnectionAlive((int)GetProperty("KeepAlivePeriod"));
				Context.SendLogMessage("Set KeepAlive to " + GetProperty("KeepAlivePeriod"), StatusType.Verbose);
			}

			Context.SendLogMessage("Connecting...", StatusType.Verbose);
			try
			{
				ConnectObject.Connect();
			}
			catch (FBSFTPOperationException e)
			{
				SendMessage(e.Message);
				return false;
			}

			// Reached only after Connect returned without throwing.
			if (!string.IsNullOrEmpty(ConnectObject.ExpectedServerKey))
			{
				Context.SendLogMessage("Server Public Key validated: " + ConnectObject.ExpectedServerKey, StatusType.Verbose);
			}
			else if((bool)GetProperty("CachePublicKey"))
			{
				//make the received key property as it's not yet set (note the connect object will NOT cache this key for security reasons)
				SetProperty("ServerPublicKey", ConnectObject.ReceivedServerKey);
				Context.SendLogMessage("Server public key cached: " + ConnectObject.ReceivedServerKey, StatusType.Verbose);
			}
			else
			{
				Context.SendLogMessage("WARNING: Server Public Key not validated - no key configured",StatusType.Warning);
				Context.SendLogMessage("Server public key: " + ConnectObject.ReceivedServerKey, StatusType.Warning);
			}


			Context.SendLogMessage("Connected to " + ConnectObject.ServerName, StatusType.Information);
			return true;
		}

		public override void Validate()
		{
		}

		public bool SupportsAbort()
		{
			return true;
		}

		public override void Loaded()
		{
			PropertiesChanged();
		}

		public override void PropertiesChanged()
		{
			// Re-registers only when the ConnectionName property differs from the object's name.
			// The object is unregistered first so that its old name does not count as a duplicate,
			// and then it is renamed.
			if (ConnectObject.Name != GetProperty("ConnectionName").ToString())
			{
				DesignTimeContext.ProjectObjectService.UnRegisterObject(ConnectObject);
				ConnectObject.Name = GetProperty("ConnectionName").ToString();
				if(String.IsNullOrEmpty(ConnectObject.Name))
				{
					ConnectObject.Name = "Unamed Connection";
				}
				
				// Prefixes "Copy of " until the name is unique within the object's category. For
				// example, a taken "Main" becomes "Copy of Main", then "Copy of Copy of Main". The
				// final name is written back to the property.
				while (DesignTimeContext.ProjectObjectService.IsDuplicateObject(ConnectObject.Name, ConnectObject.Category))
				{
					ConnectObject.Name = "Copy of " + ConnectObject.Name;
				}

				SetProperty("ConnectionName", ConnectObject.Name);
				DesignTimeContext.ProjectObjectService.RegisterObject(ConnectObject);
			}
		}

		/// <summary>
		/// Design-time cleanup unregisters the object only when both the object and the service are
		/// present.
		/// </summary>
		public void Cleanup(ICustomActionDesignTimeContext Context)
		{
			if (ConnectObject != null)
			{
				if (Context.ProjectObjectService != null)
				{
					Context.ProjectObjectService.UnRegisterObject(ConnectObject);
				}
			}
		}
	}
}
