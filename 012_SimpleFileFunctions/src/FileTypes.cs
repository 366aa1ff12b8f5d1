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
	}
}
