/*
 * Trace listener that writes each traced line, stamped with date and time, to a log file that
 * several processes may share. Write fragments are buffered until WriteLine or Close completes
 * them. Each finished line goes through Append, which takes a named mutex derived from the file
 * path. TargetFile then picks the file, applying the size-limit rollover, and the file is opened,
 * appended to and closed for that single line. Errors anywhere in writing are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Simple.FileFunctions
{
    /// <summary>
    /// Appends one line to the log per TraceListener.WriteLine.
    /// </summary>
    public class SimpleTraceListener : TraceListener
    {
        /// <summary>
        /// How long a writer waits for the other writers before writing anyway.
        /// </summary>
        private const int LockTimeoutMs = 2000;

        private readonly string _mutexName;
        private readonly object _sync = new object();
        /// <summary>
        /// Text from Write calls not yet ended by a WriteLine; guarded by _sync.
        /// </summary>
        private readonly StringBuilder _partial = new StringBuilder();

        public SimpleTraceListener(string fileName)
        {
            FileName = fileName;
            Name = fileName;

            _mutexName = MutexNameFor(fileName);

            // Defaults: the size limit is on, at 1048576 bytes.
            LimitLogSize = true;
            LogSizeLimit = 1048576;
            LogSizeLimitUnit = LogSizeUnit.Bytes;
        }

        public string FileName { get; private set; }

        public bool LimitLogSize { get; set; }

        public double LogSizeLimit { get; set; }

        public LogSizeUnit LogSizeLimitUnit { get; set; }

        public Encoding Encoding { get; set; }

        /// <summary>
        /// Null is ignored; other text is held until the next WriteLine or Close.
        /// </summary>
        public override void Write(string message)
        {
            if (message == null)
                return;

            lock (_sync)
            {
                _partial.Append(message);
            }
        }

        /// <summary>
        /// The buffered fragments and this message become one line with one timestamp. A null
        /// message with nothing buffered writes an empty stamped line.
        /// </summary>
        public override void WriteLine(string message)
        {
            string line;
            lock (_sync)
            {
                if (_partial.Length > 0)
                {
                    _partial.Append(message);
                    line = _partial.ToString();
                    _partial.Length = 0;
                }
                else
                {
                    line = message ?? string.Empty;
                }
            }

            Append(Stamp(line));
        }

        /// <summary>
        /// No file is held open between lines, so there is nothing to flush. Buffered fragments
        /// wait for WriteLine or Close.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// A fragment left without a WriteLine is written as its own stamped line before closing.
        /// </summary>
        public override void Close()
        {
            string tail = null;
            lock (_sync)
            {
                if (_partial.Length > 0)
                {
                    tail = _partial.ToString();
                    _partial.Length = 0;
                }
            }

            if (tail != null)
                Append(Stamp(tail));

            base.Close();
        }

        /// <summary>
        /// The date in yyyy-MM-dd form, then the first 12 characters of Strings.TimeMS, then " - "
        /// and the message.
        /// </summary>
        private static string Stamp(string message)
        {
            return DateTime.Now.ToString("yyyy-MM-dd") + " " +
                   Strings.TimeMS().Substring(0, 12) + " - " + message;
        }

        private void Append(string line)
        {
            Mutex mutex = null;
            bool locked = false;

            try
            {
                mutex = OpenMutex();
                if (mutex != null)
                {
                    try
                    {
                        // If the mutex is not acquired within LockTimeoutMs, the line is still
                        // written without holding it, and the release below is skipped.
                        locked = mutex.WaitOne(LockTimeoutMs);
                    }
                    catch (AbandonedMutexException)
                    {
                        // A writer died holding it; we own it and the file is intact.
                        locked = true;
                    }
                }

                WriteLineToFile(line);
            }
            catch
            {
                // Logging never throws into the caller.
            }
            finally
            {
                try
                {
                    if (mutex != null)
                    {
                        // Released only if this call owns the mutex; the handle is closed every
                        // time.
                        if (locked)
                            mutex.ReleaseMutex();
                        mutex.Close();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Creates the directory if needed and appends the line with a newline. The encoding is
        /// Encoding, else Diag.Encoding, else the system default.
        /// </summary>
        private void WriteLineToFile(string line)
        {
            string target = TargetFile(line);
            if (string.IsNullOrEmpty(target))
                return;

            string directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            Encoding encoding = Encoding ?? Diag.Encoding ?? Encoding.Default;

            // Opened and closed for each line, sharing read, write and delete so other writers and
            // readers are not shut out between lines.
            using (var stream = new FileStream(target, FileMode.Append, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var writer = new StreamWriter(stream, encoding))
            {
                writer.WriteLine(line);
            }
        }

        /// <summary>
        /// Where this line should go: FileName itself until it is full, then numbered
        /// siblings. Held under the mutex so the size can't change under us.
        /// </summary>
        private string TargetFile(string line)
        {
            // Example with the default limit of 1048576 bytes: if app.log is 1048570 bytes and the
            // line is 10 characters, the sum 1048580 exceeds the limit, so app-1.log is tried.
            // Then app-2.log follows, and so on, until a file is missing or still has room. The
            // check adds the line's character count, not its encoded byte count.
            string candidate = FileName;
            if (!LimitLogSize || string.IsNullOrEmpty(candidate))
                return candidate;

            try
            {
                double limitBytes = LogSizeLimit;
                // The Bytes unit uses LogSizeLimit as it is.
                switch (LogSizeLimitUnit)
                {
                    case LogSizeUnit.Kilobytes:
                        limitBytes = LogSizeLimit * 1024d;
                        break;
                    case LogSizeUnit.Megabytes:
                        limitBytes = LogSizeLimit * 1024d * 1024d;
                        break;
                }

                string basePath = candidate;
                int number = 1;

                while (File.Exists(candidate) &&
                       new FileInfo(candidate).Length + line.Length > limitBytes)
                {
                    candidate = Path.Combine(
                        Path.GetDirectoryName(basePath) ?? string.Empty,
                        Path.GetFileNameWithoutExtension(basePath) + "-" + number +
                        Path.GetExtension(basePath));
                    number++;
                }
            }
            catch
            {
                // If sizing throws, the line goes to FileName itself.
                return FileName;
            }

            return candidate;
        }

        /// <summary>
        /// One name per log file, from the lower-cased path, so every writer of that file shares one mutex.
        /// </summary>
        private static string MutexNameFor(string fileName)
        {
            try
            {
                // Lower-casing makes paths that differ only in case share one mutex. The MD5 hex
                // of the path gives a fixed-length name. On failure this returns null, and Append
                // then writes without a mutex.
                byte[] bytes = Encoding.UTF8.GetBytes((fileName ?? string.Empty).ToLowerInvariant());
                using (var md5 = MD5.Create())
                {
                    string hex = System.BitConverter.ToString(md5.ComputeHash(bytes))
                        .Replace("-", string.Empty);
                    // The Global\ prefix puts the name in the machine-wide namespace, so writers
                    // in other sessions share it.
                    return "Global\\SimpleLog_" + hex;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens or creates the mutex without owning it; Append does the waiting. If the Global
        /// name cannot be used, it falls back to the session-local name, and if that also fails it
        /// returns null.
        /// </summary>
        private Mutex OpenMutex()
        {
            if (string.IsNullOrEmpty(_mutexName))
                return null;

            try
            {
                return new Mutex(false, _mutexName);
            }
            catch
            {
                try
                {
                    return new Mutex(false, _mutexName.Replace("Global\\", string.Empty));
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// A SimpleTraceListener under another name.
    /// </summary>
    public class DateTimeTextWriterTraceListener : SimpleTraceListener
    {
        /// <summary>
        /// Adds nothing to its base and writes exactly as SimpleTraceListener does.
        /// </summary>
        public DateTimeTextWriterTraceListener(string fileName)
            : base(fileName)
        {
        }
    }
}
