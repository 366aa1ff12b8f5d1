using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Simple.FileFunctions
{
	/// <summary>
	/// File helpers shared by the Simple.* parts.
	/// </summary>
	public static class Files
	{
		/// <summary>
		/// The full path of a file without its extension, e.g. <c>C:\log\run</c> for <c>C:\log\run.txt</c>.
		/// </summary>
		public static string GetFilePathNoExt(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				return fileName;
			}

			string folder = Path.GetDirectoryName(fileName);
			string name = Path.GetFileNameWithoutExtension(fileName);

			return string.IsNullOrEmpty(folder) ? name : Path.Combine(folder, name);
		}

		/// <summary>
		/// Deletes a file, waiting up to <paramref name="waitMs"/> milliseconds for another
		/// process to let go of it.
		/// </summary>
		/// <param name="fileName">The file to delete; a missing file counts as deleted.</param>
		/// <param name="ignoreErrors">When true a file that still cannot be deleted is left and
		/// false is returned; otherwise the last error is thrown.</param>
		/// <param name="removeReadOnly">When true a read-only file is made writable first.</param>
		/// <param name="waitMs">How long to keep retrying while the file is in use.</param>
		/// <returns>True when the file is gone.</returns>
		public static bool Delete(string fileName, bool ignoreErrors, bool removeReadOnly, int waitMs)
		{
			DateTime giveUp = DateTime.Now.AddMilliseconds(waitMs);

			while (true)
			{
				try
				{
					if (!File.Exists(fileName))
					{
						return true;
					}

					if (removeReadOnly)
					{
						File.SetAttributes(fileName, File.GetAttributes(fileName) & ~FileAttributes.ReadOnly);
					}

					File.Delete(fileName);
					return true;
				}
				catch (IOException)
				{
					// In use: try again until the wait is over.
					if (DateTime.Now >= giveUp)
					{
						if (ignoreErrors) return false;
						throw;
					}
				}
				catch (Exception)
				{
					if (ignoreErrors) return false;
					throw;
				}

				Thread.Sleep(100);
			}
		}

		/// <summary>The folder of a file's path; empty when it names none.</summary>
		public static string GetFileFolder(string fileName)
		{
			int end = string.IsNullOrEmpty(fileName) ? -1 : fileName.LastIndexOfAny(new[] { '\\', '/' });
			return end < 0 ? string.Empty : fileName.Substring(0, end);
		}

		/// <summary>The file name of a path (either separator), e.g. <c>run.txt</c> for <c>C:\log\run.txt</c>.</summary>
		public static string GetFileName(this string fileName)
		{
			if (string.IsNullOrEmpty(fileName)) return string.Empty;
			return fileName.Substring(fileName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
		}

		/// <summary>The file name of a path without its extension.</summary>
		public static string GetFileNameNoExt(string fileName)
		{
			string name = GetFileName(fileName);
			int dot = name.LastIndexOf('.');
			return dot <= 0 ? name : name.Substring(0, dot);
		}

		/// <summary>Replaces each character Windows does not allow in a file name with <paramref name="replacement"/>.</summary>
		public static string ReplaceInvalidFileChars(string value, string replacement)
		{
			if (string.IsNullOrEmpty(value)) return value;
			StringBuilder result = new StringBuilder();
			foreach (char c in value)
			{
				if (c < 32 || "\"<>|:*?\\/".IndexOf(c) >= 0 || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0) result.Append(replacement);
				else result.Append(c);
			}
			return result.ToString();
		}

		/// <summary>True for a path from a drive or share root (<c>C:\..</c>, <c>\\server\..</c>) or, off Windows, from <c>/</c>.</summary>
		public static bool IsFullPath(string path)
		{
			if (string.IsNullOrEmpty(path)) return false;
			if (path.Length > 2 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')) return true;
			return path.StartsWith("\\\\") || (Path.DirectorySeparatorChar == '/' && path.StartsWith("/"));
		}

		/// <summary>
		/// A free name for a new file: the name itself while no such file exists, else the name
		/// with <paramref name="separator"/> and a counter <paramref name="numberLength"/> digits
		/// wide, from 2 up (<c>run_0002.txt</c>). With <paramref name="numberFirst"/> even the
		/// first file is numbered, from 1.
		/// </summary>
		public static string UniqueFile(this string fileName, int numberLength = 4, string separator = "_", bool numberFirst = false)
		{
			if (string.IsNullOrEmpty(fileName) || (!numberFirst && !File.Exists(fileName))) return fileName;
			string folder = GetFileFolder(fileName);
			string name = GetFileNameNoExt(fileName);
			string extension = GetFileName(fileName).Substring(name.Length);
			string prefix = (folder.Length == 0 ? string.Empty : fileName.Substring(0, folder.Length + 1)) + name + separator;
			for (int number = numberFirst ? 1 : 2; ; number++)
			{
				string candidate = prefix + number.ToString().PadLeft(numberLength, '0') + extension;
				if (!File.Exists(candidate)) return candidate;
			}
		}
	}
}
