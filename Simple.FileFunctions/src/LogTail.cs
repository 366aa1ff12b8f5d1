/*
 * Supports watching a job's log while it is written. JobLogFolder works out which folder to watch
 * and the file pattern for today's process logs. LogTail then polls that folder on a timer, reads
 * only the bytes appended to each matching file since the last poll, and decodes them. It passes
 * each complete line, prefixed with the file's name padded into a column, to a callback.
 * LogLevelChoice supplies the log levels with display names for a picker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Simple.FileFunctions
{
    /// <summary>
    /// Finds the folder a job writes its log to.
    /// </summary>
    public static class JobLogFolder
    {
        /// <remarks>The <c>&lt;LOG&gt;</c> element of the job file; without it the program's default log folder, then a Logs folder beside the job file.</remarks>
        public static string Resolve(string jobFilePath)
        {
            string folder = FromJobFile(jobFilePath);

            if (string.IsNullOrWhiteSpace(folder))
            {
                try
                {
                    // A throwing default-folder lookup counts as no folder, so the Logs fallback
                    // still runs.
                    folder = Folders.GetDefaultFolder(Folders.DefaultFolders.Log);
                }
                catch
                {
                }
            }

            if (string.IsNullOrWhiteSpace(folder) && !string.IsNullOrWhiteSpace(jobFilePath))
            {
                try
                {
                    string dir = Path.GetDirectoryName(jobFilePath);
                    if (!string.IsNullOrEmpty(dir))
                        folder = Path.Combine(dir, "Logs");
                }
                catch
                {
                }
            }

            if (string.IsNullOrWhiteSpace(folder))
                return null;

            // Special-folder and date tokens are expanded last, whichever source gave the folder.
            // If either step throws, the folder keeps whatever had been replaced so far.
            try
            {
                folder = Folders.ReplaceDefaultSpecialFolders(folder, jobFilePath ?? string.Empty);
                folder = Strings.ReplaceDateTokens(folder);
            }
            catch
            {
            }

            return string.IsNullOrWhiteSpace(folder) ? null : folder;
        }

        public static string TodaysPattern()
        {
            // The local date in yyyy-MM-dd form, so this matches files named Process_ plus today's
            // date plus anything, ending in .txt.
            return "Process_" + DateTime.Now.ToString("yyyy-MM-dd") + "*.txt";
        }

        private static string FromJobFile(string jobFilePath)
        {
            // A missing or unreadable job file, bad XML or no LOG element all give null, which
            // sends Resolve to its fallbacks.
            if (string.IsNullOrWhiteSpace(jobFilePath) || !File.Exists(jobFilePath))
                return null;

            try
            {
                // DTDs are refused and no resolver is set, so loading never fetches external
                // entities.
                var settings = new System.Xml.XmlReaderSettings
                {
                    IgnoreComments = true,
                    IgnoreWhitespace = true,
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null
                };

                // Shares read, write and delete, so a job file that another process holds open can
                // still be read.
                using (var stream = new FileStream(jobFilePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var reader = System.Xml.XmlReader.Create(stream, settings))
                {
                    var document = new System.Xml.XmlDocument { XmlResolver = null };
                    document.Load(reader);
                    // The first LOG element directly under any BATCH element, anywhere in the
                    // document.
                    var node = document.SelectSingleNode("//BATCH/LOG");
                    return node == null ? null : node.InnerText;
                }
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>The log levels with their display names, in display order.</summary>
    public sealed class LogLevelChoice
    {
        public DiagLevel Level { get; }
        public string Name { get; }

        private LogLevelChoice(DiagLevel level, string name)
        {
            Level = level;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }

        public static IList<LogLevelChoice> All { get; } = new List<LogLevelChoice>
        {
            new LogLevelChoice(DiagLevel.Off, "None"),
            new LogLevelChoice(DiagLevel.Error, "Errors"),
            new LogLevelChoice(DiagLevel.Warning, "Warnings"),
            new LogLevelChoice(DiagLevel.Info, "Information"),
            new LogLevelChoice(DiagLevel.Verbose, "Verbose")
        }.AsReadOnly();

        /// <summary>
        /// Levels not in the list map to the first entry, None.
        /// </summary>
        public static LogLevelChoice For(DiagLevel level)
        {
            foreach (var choice in All)
            {
                if (choice.Level == level)
                    return choice;
            }
            return All[0];
        }
    }

    public sealed class LogTail : IDisposable
    {
        /// <summary>
        /// Width of the file-name column; shorter names are padded to it.
        /// </summary>
        private const int LabelWidth = 28;

        private readonly string _folder;
        private readonly string _pattern;
        private readonly Action<string> _onLine;
        private readonly Encoding _encoding;

        // _disposed stops a tick that is already on its way.
        private Timer _timer;
        private bool _disposed;
        private bool _polling;
        private readonly object _sync = new object();
        /// <summary>
        /// One read position per file path, with paths compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, FileCursor> _cursors =
            new Dictionary<string, FileCursor>(StringComparer.OrdinalIgnoreCase);

        /// <param name="encoding">Null means <see cref="Diag.Encoding"/>.</param>
        public LogTail(string folder, string pattern, Action<string> onLine,
            Encoding encoding = null, int pollMilliseconds = 500)
        {
            if (onLine == null)
                throw new ArgumentNullException("onLine");

            _folder = folder;
            // A blank pattern means every .txt file.
            _pattern = string.IsNullOrWhiteSpace(pattern) ? "*.txt" : pattern;
            _onLine = onLine;
            _encoding = encoding;

            // Existing files are seeded at their current length before the timer starts, so only
            // text written after construction is reported.
            SeedExisting();
            _timer = new Timer(OnTick, null, pollMilliseconds, pollMilliseconds);
        }

        /// <summary>
        /// Becomes true on the first complete line passed to the callback, even if the callback
        /// throws.
        /// </summary>
        public bool SawAnything { get; private set; }

        /// <summary>
        /// Can be called directly as well as from the timer. The _polling flag makes an overlapping
        /// call return at once rather than wait, so two passes never run together. Outside the
        /// constructor, _cursors is only touched while that flag is held.
        /// </summary>
        public void Poll()
        {
            lock (_sync)
            {
                if (_polling)
                    return;
                _polling = true;
            }

            try
            {
                if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder))
                    return;

                string[] files;
                try
                {
                    files = Directory.GetFiles(_folder, _pattern);
                }
                catch
                {
                    return;
                }

                // Sorted so files are read in the same name order on every pass.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                foreach (var file in files)
                    ReadNew(file);
            }
            catch
            {
            }
            finally
            {
                lock (_sync)
                {
                    _polling = false;
                }
            }
        }

        /// <summary>
        /// A file that fails here is skipped, and a later poll reads it from the start.
        /// </summary>
        private void SeedExisting()
        {
            try
            {
                if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder))
                    return;

                foreach (var file in Directory.GetFiles(_folder, _pattern))
                {
                    try
                    {
                        _cursors[file] = new FileCursor
                        {
                            Offset = new FileInfo(file).Length,
                            Decoder = CurrentEncoding().GetDecoder()
                        };
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private void OnTick(object state)
        {
            if (_disposed)
                return;

            Poll();
        }

        private void ReadNew(string path)
        {
            FileCursor cursor;
            // A file first seen after construction is read from its beginning.
            if (!_cursors.TryGetValue(path, out cursor))
            {
                cursor = new FileCursor { Offset = 0, Decoder = CurrentEncoding().GetDecoder() };
                _cursors[path] = cursor;
            }

            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    if (stream.Length < cursor.Offset)
                    {
                        // Truncated or replaced; a decoder mid-character is as stale as the offset
                        cursor.Offset = 0;
                        cursor.Remainder = new byte[0];
                        cursor.Carry = string.Empty;
                        cursor.Decoder = CurrentEncoding().GetDecoder();
                    }

                    // Nothing new has been written since the last read.
                    if (stream.Length == cursor.Offset)
                        return;

                    stream.Seek(cursor.Offset, SeekOrigin.Begin);

                    // Reads at most 1048576 bytes per file per pass; the rest is read on later
                    // polls from the advanced offset.
                    int toRead = (int)Math.Min(stream.Length - cursor.Offset, 1048576L);
                    var raw = new byte[cursor.Remainder.Length + toRead];
                    // Any held-back bytes go in front of the newly read ones.
                    Buffer.BlockCopy(cursor.Remainder, 0, raw, 0, cursor.Remainder.Length);

                    int read = stream.Read(raw, cursor.Remainder.Length, toRead);
                    // Advanced by the bytes actually read, which can be fewer than requested.
                    cursor.Offset += read;

                    Emit(path, cursor, raw, cursor.Remainder.Length + read);
                }
            }
            catch
            {
                // Locked is normal while the program is writing; try again next tick.
            }
        }

        /// <summary>
        /// Decodes with flush false, so a multibyte character split across reads stays in the
        /// decoder until its remaining bytes arrive. Text after the last newline is kept in Carry
        /// and joined to the next read, so only whole lines are emitted. For example, reading
        /// "ab\r\ncd" emits "ab" and keeps "cd"; a later "e\n" emits "cde".
        /// </summary>
        private void Emit(string path, FileCursor cursor, byte[] raw, int count)
        {
            var decoded = new char[cursor.Decoder.GetCharCount(raw, 0, count, false)];
            cursor.Decoder.GetChars(raw, 0, count, decoded, 0, false);
            cursor.Remainder = new byte[0];

            string text = cursor.Carry + new string(decoded);
            cursor.Carry = string.Empty;

            int start = 0;
            string label = Path.GetFileNameWithoutExtension(path);

            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\n')
                    continue;

                int end = i;
                // Strips a trailing carriage return, so CRLF and LF files give the same lines.
                if (end > start && text[end - 1] == '\r')
                    end--;

                string line = text.Substring(start, end - start);
                start = i + 1;

                SawAnything = true;
                // A throwing callback is ignored, so it cannot stop the remaining lines or the
                // poll.
                try
                {
                    _onLine(Label(label) + line);
                }
                catch
                {
                }
            }

            if (start < text.Length)
                cursor.Carry = text.Substring(start);
        }

        /// <summary>
        /// For example, an 11-character name is padded with 17 spaces to 28. A name of 28 or more
        /// characters gets one trailing space instead.
        /// </summary>
        private static string Label(string label)
        {
            if (string.IsNullOrEmpty(label))
                return string.Empty.PadRight(LabelWidth);
            // A longer label would otherwise run into the line.
            return label.Length >= LabelWidth ? label + " " : label.PadRight(LabelWidth);
        }

        /// <summary>
        /// An explicit encoding wins, then Diag.Encoding, then the system default. It is read only
        /// when a decoder is created, so later changes affect only new or reset cursors.
        /// </summary>
        private Encoding CurrentEncoding()
        {
            return _encoding ?? Diag.Encoding ?? Encoding.Default;
        }

        /// <summary>
        /// Repeat calls do nothing. Disposing stops the timer but keeps the cursors.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            Timer timer = _timer;
            _timer = null;
            if (timer != null)
                timer.Dispose();
        }

        /// <summary>
        /// Offset is the byte position after the last read. Carry is decoded text not yet ended by
        /// a newline. Decoder keeps partial-character state between reads.
        /// </summary>
        private sealed class FileCursor
        {
            public long Offset;
            public byte[] Remainder = new byte[0];
            public string Carry = string.Empty;
            public Decoder Decoder;
        }
    }
}
