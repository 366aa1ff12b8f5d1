using System.IO;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Text file helpers shared by the Simple.* parts. Appends from several threads are written one
	/// at a time.
	/// </summary>
	public static class TextFiles
	{
		private static readonly object _writeLock = new object();

		/// <summary>
		/// Appends the text of <paramref name="source"/> to <paramref name="destination"/>, creating
		/// it when needed; a missing source adds nothing.
		/// </summary>
		public static void AppendTextFiles(string source, string destination)
		{
			lock (_writeLock)
			{
				if (File.Exists(source))
				{
					File.AppendAllText(destination, File.ReadAllText(source));
				}
			}
		}

		/// <summary>
		/// Returns once every append in progress has been written, so another process can read the files.
		/// </summary>
		public static void Flush()
		{
			lock (_writeLock)
			{
			}
		}
	}
}
