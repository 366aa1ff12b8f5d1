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

		/// <summary>
		/// Deletes a file, waiting up to two seconds while it is in use; with
		/// <paramref name="ignoreErrors"/> a failure returns false (logged when <paramref name="LogErr"/>)
		/// instead of being thrown.
		/// </summary>
		public static bool Delete(string fileName, bool ignoreErrors, bool LogErr)
		{
			bool deleted = Delete(fileName, ignoreErrors, false, 2000);
			if (!deleted && LogErr) Diag.Warn("Could not delete " + fileName);
			return deleted;
		}

		/// <summary>True when another process holds the file open so that it can't be written.</summary>
		public static bool IsFileInUse(string fileName)
		{
			try
			{
				using (new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false;
			}
			catch (IOException)
			{
				return File.Exists(fileName);
			}
			catch (UnauthorizedAccessException)
			{
				return false;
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

		/// <summary>
		/// Deletes a file, waiting up to two seconds while it is in use; errors are ignored.
		/// </summary>
		public static bool Delete(string fileName)
		{
			return Delete(fileName, true, false, 2000);
		}

		/// <summary>
		/// A new, not yet existing file name in the temp folder (under <paramref name="company"/>
		/// when given) with the extension <paramref name="extension"/>: either an extension such as
		/// "pdf" or a file name whose extension is taken.
		/// </summary>
		public static string TempFileExt(string extension, string company = "")
		{
			string ext = Path.GetExtension(extension ?? string.Empty);

			if (string.IsNullOrEmpty(ext))
			{
				ext = "." + (extension ?? string.Empty).TrimStart('.');
			}

			string folder = string.IsNullOrEmpty(company) ? Path.GetTempPath() : Path.Combine(Path.GetTempPath(), company);
			Directory.CreateDirectory(folder);

			return Path.Combine(folder, Guid.NewGuid().ToString("N") + ext);
		}

		/// <summary>
		/// Moves a file, replacing the destination when <paramref name="overwrite"/> is set.
		/// </summary>
		/// <param name="source">The file to move.</param>
		/// <param name="destination">Where it goes.</param>
		/// <param name="overwrite">When true (the default) an existing destination is replaced; otherwise the move fails.</param>
		/// <param name="waitInUse">When true a file still held by another process is retried for up to two seconds.</param>
		/// <param name="createFolder">When true the destination folder is created first.</param>
		public static bool Move(string source, string destination, bool overwrite = true, bool waitInUse = false, bool createFolder = false)
		{
			if (createFolder)
			{
				Folders.CreateAnyFolder(Path.GetDirectoryName(Path.GetFullPath(destination)));
			}

			DateTime giveUp = DateTime.Now.AddMilliseconds(waitInUse ? 2000 : 0);

			while (true)
			{
				try
				{
					if (overwrite && File.Exists(destination) && !string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
					{
						File.Delete(destination);
					}

					File.Move(source, destination);
					return true;
				}
				catch (IOException)
				{
					if (DateTime.Now >= giveUp || !File.Exists(source))
					{
						throw;
					}
				}

				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// A file name that does not exist yet, made by numbering <paramref name="fileName"/>:
		/// <c>name&lt;separator&gt;0001.ext</c> with <paramref name="numberLength"/> digits. When
		/// <paramref name="numberFirst"/> is false the first file keeps its own name while it is free
		/// and numbering starts at 2.
		/// </summary>
		public static string UniqueFile(this string fileName, int numberLength = 4, string separator = "_", bool numberFirst = false)
		{
			if (!numberFirst && !File.Exists(fileName))
			{
				return fileName;
			}

			string stem = GetFilePathNoExt(fileName) + separator;
			string ext = Path.GetExtension(fileName);

			for (int n = numberFirst ? 1 : 2; ; n++)
			{
				string name = stem + n.ToString().L0Pad(numberLength) + ext;

				if (!File.Exists(name))
				{
					return name;
				}
			}
		}

		/// <summary>
		/// Waits while another process holds the file, checking every <paramref name="intervalMs"/>
		/// milliseconds for up to <paramref name="maxWaitMs"/>. True when the file is free or missing.
		/// </summary>
		public static bool WaitForFileInUse(string fileName, int maxWaitMs = 5000, int intervalMs = 100)
		{
			DateTime giveUp = DateTime.Now.AddMilliseconds(maxWaitMs);

			while (true)
			{
				try
				{
					if (!File.Exists(fileName))
					{
						return true;
					}

					using (new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
					{
						return true;
					}
				}
				catch (IOException)
				{
					if (DateTime.Now >= giveUp)
					{
						return false;
					}
				}
				catch (UnauthorizedAccessException)
				{
					// Read-only: nobody can be writing to it.
					return true;
				}

				Thread.Sleep(Math.Max(1, intervalMs));
			}
		}

		/// <summary>
		/// The size of a file in bytes; 0 when it does not exist.
		/// </summary>
		public static long GetFileSize(string fileName)
		{
			FileInfo info = new FileInfo(fileName);
			return info.Exists ? info.Length : 0;
		}

		/// <summary>
		/// True for a path that names its drive or root folder, e.g. <c>C:\out\a.txt</c> or
		/// <c>\\server\share\a.txt</c>, rather than a bare or relative name.
		/// </summary>
		public static bool IsFullPath(string path)
		{
			if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
			{
				return false;
			}

			// A path with a single leading backslash is rooted but still relative to the current drive.
			return Path.IsPathRooted(path) && !(path.StartsWith("\\") && !path.StartsWith("\\\\"));
		}

		/// <summary>The first of the two files that exists, else <paramref name="notFound"/>.</summary>
		public static string WhichFileExists(string file1, string file2, string notFound)
		{
			return File.Exists(file1) ? file1 : File.Exists(file2) ? file2 : notFound;
		}

		/// <summary>The file version a program file carries, e.g. <c>9.0.1.2</c>; empty when it has none.</summary>
		public static string GetInfo(string fileName)
		{
			return System.Diagnostics.FileVersionInfo.GetVersionInfo(fileName).FileVersion ?? string.Empty;
		}

		/// <summary>Opens a file in the program the system associates with it.</summary>
		public static void OpenWithDefaultProgram(string fileName)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fileName) { UseShellExecute = true });
		}
	}
}
