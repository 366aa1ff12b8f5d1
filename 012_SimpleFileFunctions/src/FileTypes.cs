using System;
using System.IO;

namespace Simple.FileFunctions
{
	/// <summary>
	/// File type helpers shared by the Simple.* parts.
	/// </summary>
	public static class FileTypes
	{
		/// <summary>
		/// The extension of a file name without its dot, e.g. "txt" for <c>C:\log\run.txt</c>;
		/// empty when the name has none.
		/// </summary>
		public static string GetFileExtension(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				return string.Empty;
			}

			return Path.GetExtension(fileName).TrimStart('.');
		}

		/// <summary>
		/// True when the file's extension is one of <paramref name="types"/>, a comma-separated
		/// list such as "tif,pdf" (any case).
		/// </summary>
		public static bool IsInType(string fileName, string types)
		{
			string ext = GetFileExtension(fileName);
			return ext.Length > 0 && Array.Exists(types.Split(','), t => t.Trim().TrimStart('.').Equals(ext, StringComparison.OrdinalIgnoreCase));
		}
	}
}
