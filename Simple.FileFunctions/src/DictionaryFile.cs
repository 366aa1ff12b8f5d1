using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Simple.FileFunctions
{
	/// <summary>A dictionary text file of OCR matching: one entry a line, in the file's own encoding.</summary>
	public static class DictionaryFile
	{
		/// <summary>
		/// The non-blank lines of the file. <paramref name="encoding"/> gets the file's encoding (from
		/// its byte order mark; UTF-8 without one), so a save can keep it.
		/// </summary>
		public static List<string> Read(string path, ref Encoding encoding)
		{
			using (StreamReader reader = new StreamReader(path, new UTF8Encoding(false), true))
			{
				List<string> lines = new List<string>();
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Trim().Length > 0) lines.Add(line);
				}
				encoding = reader.CurrentEncoding;
				return lines;
			}
		}

		/// <summary>Writes the entries, one a line, in <paramref name="encoding"/> (UTF-8 when null).</summary>
		public static void Write(string path, IEnumerable<string> entries, Encoding encoding)
		{
			File.WriteAllLines(path, entries.Where(e => e != null), encoding ?? new UTF8Encoding(false));
		}
	}
}
