namespace RentaRel.SFTP
{
	public static class FBSFTPUtils
	{
		/// <summary>
		/// Appends "/" unless the path is empty or already ends with one.
		/// </summary>
		public static string IncludeTrailingSlash(string path)
		{
			return string.IsNullOrEmpty(path) || path.EndsWith("/") ? path : path + "/";
		}
	}
}
