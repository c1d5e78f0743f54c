// Stand-in for the SBSftpCommon namespace of a commercial SFTP library that no registry serves:
// only the types the SFTP steps (004) use, as plain data. The SFTP work itself is done by
// RentaRel.SFTP.FBSFTPObject over SSH.NET.
namespace SBSftpCommon
{
	/// <summary>
	/// What a download does when the local file already exists. The steps store it as an integer.
	/// </summary>
	public enum TSBSFTPFileTransferMode
	{
		/// <summary>Replace the local file.</summary>
		ftmOverwrite = 0,
		/// <summary>Keep the local file and skip the download.</summary>
		ftmSkip = 1,
		/// <summary>Append the rest of the remote file to the local file.</summary>
		ftmResume = 2
	}

	/// <summary>
	/// How downloaded files are named locally. The steps store it as an integer.
	/// </summary>
	public enum TSBSFTPCaseConversion
	{
		sccNone = 0,
		sccLowerCase = 1,
		sccUpperCase = 2
	}

	/// <summary>
	/// Attributes of a remote file; IncludedAttributes says which are set (32: the permissions).
	/// </summary>
	public class TElSftpFileAttributes
	{
		public bool UserRead { get; set; }
		public bool UserWrite { get; set; }
		public bool UserExecute { get; set; }
		public bool GroupRead { get; set; }
		public bool GroupWrite { get; set; }
		public bool GroupExecute { get; set; }
		public bool OtherRead { get; set; }
		public bool OtherWrite { get; set; }
		public bool OtherExecute { get; set; }
		public int IncludedAttributes { get; set; }
	}

	/// <summary>
	/// One entry of a remote folder: its name, and an ls -l style line in LongName.
	/// </summary>
	public class TElSftpFileInfo
	{
		public string Name { get; set; }
		public string LongName { get; set; }
	}

	/// <summary>
	/// The space of the file system that holds a remote path, in bytes.
	/// </summary>
	public class TElSftpSpaceAvailableReply
	{
		public long BytesOnDevice { get; set; }
		public long UnusedBytesOnDevice { get; set; }
		public long BytesAvailableToUser { get; set; }
		public long UnusedBytesAvailableToUser { get; set; }
		public long BytesPerAllocationUnit { get; set; }
	}
}
