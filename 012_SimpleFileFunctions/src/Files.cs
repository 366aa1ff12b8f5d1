using System;
using System.IO;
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
		/// A new file name in the temp folder of <paramref name="company"/>, with the extension
		/// given, or that of the file given (e.g. "pdf" or <c>C:\in\scan.pdf</c>).
		/// </summary>
		public static string TempFileExt(string extension, string company = "Simple")
		{
			if (extension.IndexOfAny(new[] { '.', '\\', '/' }) >= 0)
				extension = FileTypes.GetFileExtension(extension);
			string folder = Path.Combine(Path.GetTempPath(), company ?? "Simple");
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, Guid.NewGuid().ToString("N") + "." + extension);
		}

		/// <summary>
		/// Moves a file; with <paramref name="overwrite"/> an existing destination is deleted
		/// first. False when the move failed and <paramref name="ignoreErrors"/> is set.
		/// </summary>
		public static bool Move(string sourceFile, string destFile, bool overwrite = false, bool removeReadOnly = false, bool ignoreErrors = false)
		{
			try
			{
				if (overwrite)
					Delete(destFile, false, removeReadOnly, 2000);
				File.Move(sourceFile, destFile);
				return true;
			}
			catch (Exception)
			{
				if (ignoreErrors) return false;
				throw;
			}
		}
	}
}
