/*
 * Copies a file from one remote path to another on the named connection. Source, destination and
 * the overwrite flag are read lazily from properties and cached in fields that OnBeforeExecute
 * clears, so each run reads them again. A blank source or destination fails before any remote
 * call.
 */
using System;
using RentaRel.CustomActionApi;

namespace RentaRel.SFTP
{
	public class SFTPCopyRemoteFile : FBSFTPBase
	{
		private string _source;
		private string _destination;
	    /// <summary>
	    /// Null until first read; HasValue marks whether AllowOverwrite has been loaded in this
	    /// run.
	    /// </summary>
	    private bool? _overwrite;

		private string Source
		{
			get
			{
				if (_source == null)
				{
					_source = ExpandProperty("Source");
				}
				return _source;
			}
		}

		private string Destination
		{
			get
			{
				if (_destination == null)
				{
					_destination = ExpandProperty("Destination");
				}
				return _destination;
			}
		}

	    private bool AllowOverwrite
	    {
	        get
	        {
	            if (!_overwrite.HasValue)
	            {
	                _overwrite = (bool) GetProperty("AllowOverwrite");
	            }
	            return _overwrite.Value;
	        }
	    }

		/// <summary>
		/// The base calls this before the connection check, so values cached by a previous run are
		/// not reused.
		/// </summary>
		protected override void OnBeforeExecute()
		{
			_source = null;
			_destination = null;
            _overwrite = null;
		}

		protected override bool OnExecute(FBSFTPObject connectionObject)
		{

			if (String.IsNullOrEmpty(Source))
			{
				SendMessage("Source is blank");
				return false;
			}

			if (String.IsNullOrEmpty(Destination))
			{
				SendMessage("Destination is blank");
				return false;
			}

			SendMessage(string.Format("Copying remote file '{0}' to '{1}'.", Source, Destination), MessageType.Verbose);
			try
			{
				connectionObject.RemoteCopyFile(Source, Destination, AllowOverwrite);
			}
			catch (FBSFTPOperationException e)
			{
				SendMessage(e.Message);
				return false;
			}

			SendCompleteMessage("File successfully copied.");
			return true;
		}

		/// <summary>
		/// Checks the raw property text, not the expanded value, so an expression that expands to
		/// empty passes here and is caught in OnExecute.
		/// </summary>
		public override void Validate()
		{
			if (String.IsNullOrEmpty(GetString("Source")))
			{
				SendValidationError("Source", "No source filename has been provided.");
			}

			if (String.IsNullOrEmpty(GetString("Destination")))
			{
				SendValidationError("Destination", "No destination filename has been provided.");
			}
		}
	}
}
