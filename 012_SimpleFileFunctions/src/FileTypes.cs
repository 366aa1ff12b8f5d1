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
		/// True when the file's extension is one of <paramref name="types"/> (each entry may list
		/// several, comma-separated, with or without dots), compared without regard to case.
		/// </summary>
		public static bool IsInType(string fileName, string[] types)
		{
			string extension = GetFileExtension(fileName);
			if (extension.Length == 0 || types == null) return false;
			foreach (string entry in types)
			{
				foreach (string type in (entry ?? string.Empty).Split(','))
				{
					if (string.Equals(type.Trim().TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase)) return true;
				}
			}
			return false;
		}

		/// <summary>The file name with its extension set to <paramref name="type"/> (added where it has none).</summary>
		public static string SetType(this string fileName, string type)
		{
			if (string.IsNullOrEmpty(fileName)) return fileName;
			int dot = fileName.LastIndexOf('.');
			if (dot <= fileName.LastIndexOfAny(new[] { '\\', '/' })) dot = fileName.Length;
			return fileName.Substring(0, dot) + "." + (type ?? string.Empty).TrimStart('.');
		}
	}
}
