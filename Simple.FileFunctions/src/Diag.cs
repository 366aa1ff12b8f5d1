using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Static diagnostic logger: the shared Simple.* file log.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Messages are written through <see cref="Trace"/> to a <see cref="SimpleTraceListener"/>;
	/// warnings and errors fall back to <see cref="EventLogWriter"/> (5000/5001) when no file
	/// log is attached or the process runs as a service.
	/// </para>
	/// <para>
	/// Callers use Enabled / Level (filtered through the <see cref="DiagLevel"/> pyramid),
	/// IncludeMemorySize, RunningAsService, Encoding,
	/// LimitLogSize / LogSizeLimit / LogSizeLimitUnit, and the
	/// Attach / Detach / Write / Info / Verbose / Warn / Error members.
	/// </para>
	/// <para>
	/// <list type="bullet">
	/// <item><description>The default log file is <c>Process_&lt;date&gt;_&lt;product&gt;.txt</c> in the
	/// configured log folder, or under the writable app-data folder's <c>Logs</c> folder.</description></item>
	/// <item><description><see cref="Attach"/> adds a <see cref="SimpleTraceListener"/> if absent and
	/// defers when the target folder is unavailable, retrying on the next write.</description></item>
	/// <item><description><see cref="IncludeMemorySize"/> writes the process working set with each line.</description></item>
	/// </list>
	/// </para>
	/// </remarks>
	public static class Diag
	{
		private static readonly object _sync = new object();
		private static string _logFile = string.Empty;
		private static string _pendingFile = string.Empty;
		
		#region public switches and properties
		
		/// <summary>
		/// Whether the diagnostic log is switched on. <c>Write</c> is a no-op when this is false.
		/// </summary>
		public static bool Enabled { get; set; }
		
		/// <summary>
		/// Verbosity tier as exposed to callers; filtered through the <see cref="DiagLevel"/>
		/// pyramid when a message is written. Lower numbers are more important.
		/// </summary>
		public static DiagLevel Level { get; set; }
		
		/// <summary>
		/// Starts with the level off, so no diagnostic lines are written until a caller
		/// sets a level.
		/// </summary>
		static Diag()
		{
			_logFile = string.Empty;
			_pendingFile = string.Empty;
			
			// Enabled starts true but Level starts Off, and Passes needs both, so nothing is
			// written until a level is set.
			Enabled = true;
			Level = DiagLevel.Off;

			// While not debugging, remove .NET's auto-registered DefaultTraceListener so normal
			// runs cannot emit messages to the Debug output window; leave it attached under the
			// debugger for debugging.
			if (!Debugger.IsAttached)
			{
				// "Default" is the name of the listener .NET registers by itself.
				try { Trace.Listeners.Remove("Default"); } catch { }
			}

			Encoding = Encoding.Default;
			LimitLogSize = true;
			// 1024 * 1024 with unit Bytes is a 1 MB cap.
			LogSizeLimit = 1024 * 1024;
			LogSizeLimitUnit = LogSizeUnit.Bytes;
		}
		
		/// <summary>Sets <see cref="Level"/> from a raw value. Values of 100 and above are
		/// reduced by 100; a Verbose-or-higher value of 10 or more also turns on memory capture.</summary>
		public static void SetLevel(int rawLevel)
		{
			int resolved = rawLevel;
			
			// Example: raw 103 becomes 3 and raw 104 becomes 4, while memory capture tests the raw
			// value, so 104 turns it on.
			if (resolved >= 100)
			{
				resolved -= 100;
			}
			
			// Only the Verbose (4) level historically incurred the memory cost.
			if (resolved >= 4)
			{
				IncludeMemorySize = (rawLevel >= 10);
			}
			
			// Clamped to 0..4, so raw 10 (with memory) and 7 both end as Verbose.
			if (resolved < 0) resolved = 0;
			if (resolved > 4) resolved = 4;
			
			Level = (DiagLevel)resolved;
		}
		
		/// <summary>Writes the process working-set size with each log line (memory capture,
		/// the old level 10 behaviour).</summary>
		public static bool IncludeMemorySize { get; set; }
		
		/// <summary>When true, warnings and errors are also written to the OS event log even
		/// while the file log is attached.</summary>
		public static bool RunningAsService { get; set; }
		
		/// <summary>Text encoding for the log file (default; legacy default for log files).</summary>
		public static System.Text.Encoding Encoding { get; set; }
		
		#endregion
		
		#region log size management (pass-through to shared machinery)
		
		/// <summary>When true the shared log file is trimmed to the remembered size on session
		/// end (detach / exit), so repeated runs do not grow the file without limit.</summary>
		public static bool LimitLogSize { get; set; }
		
		/// <summary>The remembered shared-log size (in <see cref="LogSizeLimitUnit"/> units).</summary>
		public static double LogSizeLimit { get; set; }
		
		/// <summary>The unit the <see cref="LogSizeLimit"/> is expressed in.</summary>
		public static LogSizeUnit LogSizeLimitUnit { get; set; }
		
		#endregion
		
		#region command-line parsing

		/// <summary>
		/// Inspects process arguments for a debug-logging request and, when present, enables
		/// the log file and switches at-or-above-that-level logging on.
		/// </summary>
		/// <param name="args">The application's command-line arguments.</param>
		/// <param name="productKey">The registry root key (e.g. "JalnoNix"), used to build
		/// the default log file path under the install's log folder.</param>
		/// <returns>True if a debug-logging request was found and applied.</returns>
		/// <remarks>
		/// <para>
		/// Accepted spellings: <c>/D</c> (application default), or <c>/D&lt;n&gt;</c> / <c>-D&lt;n&gt;</c>
		/// with the <see cref="DiagLevel"/> number from 0 (off) to 4 (verbose) — for example <c>/D3</c>.
		/// The prefix letter is case-insensitive. Anything that is not such a request is ignored.
		/// </para>
		/// </remarks>
		public static bool ApplyCommandLine(string[] args, string productKey)
		{
			if (args == null)
			{
				return false;
			}

			bool requested = false;
			// A bare "/D" keeps Info as the level.
			int requestedLevel = (int)DiagLevel.Info;

			foreach (string arg in args)
			{
				if (string.IsNullOrEmpty(arg))
				{
					continue;
				}

				char prefix = arg[0];

				if (prefix != '/' && prefix != '-')
				{
					continue;
				}

				// arg now looks like "/D..." or "-D...": the letter itself plus an optional level.
				string option = arg.Substring(1);

				if (option.Length == 0 || char.ToLowerInvariant(option[0]) != 'd')
				{
					// This is not the debug switch; ignore it.
					continue;
				}

				// Whatever follows the 'D' may have an optional ':' or '=' before the number,
				// and may be empty, which means "the application default level".
				string levelText = option.Substring(1).TrimStart(':', '=');

				// Reject anything that is not empty and not purely numeric (e.g. "/Demo"),
				// so unrelated switches that merely start with D are left alone.
				if (levelText.Length > 0 && !IsAllDigits(levelText))
				{
					continue;
				}

				requested = true;

				int parsed;

				// Later "/D" arguments win over earlier ones; a number too big for int keeps the
				// previous level but still counts as a request.
				if (levelText.Length > 0 && int.TryParse(levelText, out parsed))
				{
					requestedLevel = parsed;
				}
			}

			if (!requested)
			{
				return false;
			}

			SetLevel(requestedLevel);

			// "/D0" is a request to switch logging off, so it disables logging and reports false.
			if ((int)Level == (int)DiagLevel.Off)
			{
				Enabled = false;
				return false;
			}

			Enabled = true;

			// Attach the application-default file log if it is not already in place.
			if (!IsAttached)
			{
				// DefaultLogFile may return null, and Attach then only detaches.
				Attach(DefaultLogFile(productKey));
			}

			return true;
		}

		/// <summary>Returns true when the string contains only the 0-9 characters.</summary>
		private static bool IsAllDigits(string value)
		{
			foreach (char c in value)
			{
				if (c < '0' || c > '9')
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Resolves the default per-day log file path from the install's log folder:
		/// <c>Process_yyyy-MM-dd_&lt;productKey&gt;.txt</c> under the Log folder, falling back to
		/// the writable app-data folder's <c>Logs</c> folder when no log folder is configured.
		/// </summary>
		/// <param name="productKey">The registry root key to scope the file under.</param>
		public static string DefaultLogFile(string productKey)
		{
			string folder = null;

			try
			{
				folder = Folders.GetDefaultFolder(Folders.DefaultFolders.Log);
			}
			catch
			{
				// Leave folder null so the fallback below applies.
			}

			// Both null and whitespace-only folders count as not configured.
			if (string.IsNullOrWhiteSpace(folder))
			{
				// No configured folder: fall back to the writable app-data log area.
				string scope = string.IsNullOrWhiteSpace(productKey) ? "JalnoNix" : productKey;

				try
				{
					folder = Path.Combine(Folders.GetWritableAppDataPath(scope), "Logs");
				}
				catch
				{
					// Without any folder there is no default log file; callers get null.
					return null;
				}
			}

			// The date comes from local time, so a process running past midnight keeps its earlier
			// file until it attaches again.
			string fileName = "Process_" + DateTime.Now.ToString("yyyy-MM-dd");

			if (!string.IsNullOrWhiteSpace(productKey))
			{
				fileName += "_" + productKey;
			}

			return Path.Combine(folder, fileName + ".txt");
		}
		#endregion
		
		#region attach / detach
		
		/// <summary>The log file currently attached; empty when none is.</summary>
		public static string LogFile
		{
			get { return _logFile; }
		}
		
		/// <summary>True while a log file is attached.</summary>
		public static bool IsAttached
		{
			get { return !string.IsNullOrEmpty(_logFile); }
		}
		
		/// <summary>
		/// Attaches the shared Simple.* log (SimpleTraceListener) using the caller's
		/// per-day file path (e.g. <c>App_yyMMdd.txt</c>). Fail-graceful: a file that cannot
		/// be attached now is retried on the next write.
		/// </summary>
		/// <param name="logFile">Daily path, e.g. <c>App_yyMMdd.txt</c>. Null/blank just detaches.</param>
		public static void Attach(string logFile)
		{
			if (string.IsNullOrWhiteSpace(logFile))
			{
				Detach();
				return;
			}
			
			lock (_sync)
			{
				// Compared without regard to case, the same way Windows compares paths.
				if (string.Equals(_logFile, logFile, StringComparison.OrdinalIgnoreCase))
				{
					return; // already on today's file, do not churn the listener
				}
				
				if (!TryAttach(logFile))
				{
					// The folder may be unavailable for now; retry on the next write.
					_pendingFile = logFile;
				}
			}
		}
		
		/// <summary>Flushes and removes the trace listeners. Safe to call repeatedly.</summary>
		public static void Detach()
		{
			lock (_sync)
			{
				string detached = _logFile;
				
				_logFile = string.Empty;
				_pendingFile = string.Empty;
				
				// Flush any buffered messages and close access to the file so we can
				// remove an empty log file if no entries were ever written.
				try
				{
					Trace.Flush();

					// Close and remove every registered listener.
					while (Trace.Listeners.Count > 0)
					{
						try { Trace.Listeners[0].Close(); } catch { }
						Trace.Listeners.RemoveAt(0);
					}
				}
				catch
				{
				}
				
				// If nothing was written, remove the now-empty log file from disk.
				// File access has been closed above, so the delete should succeed.
				try
				{
					// A log that never received a line is deleted so empty daily files do not pile
					// up.
					if (!string.IsNullOrEmpty(detached) &&
					    File.Exists(detached) &&
					    new FileInfo(detached).Length == 0)
					{
						Files.Delete(detached, false, false, 2000);
					}
				}
				catch
				{
				}
			}
		}
		
		#endregion
		
		#region message writing
		
		public static void Write(string message, DiagLevel level = DiagLevel.Info)
		{
			if (!Passes(level))
			{
				return;
			}
			
			try
			{
				// Checked without the lock for speed; RetryPending checks again under the lock.
				if (!string.IsNullOrEmpty(_pendingFile))
				{
					RetryPending();
				}
				
				// Prepend the current process working-set size when memory capture is on.
				if (IncludeMemorySize)
				{
					// The size is taken when the line is written, so it includes the cost of
					// logging.
					message = MemorySize() + " - " + message;
				}
				
				Trace.WriteLine(message);
			}
			catch
			{
				// Logging never throws into caller code.
			}
		}

		public static void Info(string message)
		{
			Write(message, DiagLevel.Info);
		}

		public static void Verbose(string message)
		{
			Write(message, DiagLevel.Verbose);
		}

		public static void Warn(string message)
		{
			WriteProblem(message, null, false);
		}

		public static void Error(string message)
		{
			WriteProblem(message, null, true);
		}

		public static void Error(string message, Exception exception)
		{
			WriteProblem(message, exception, true);
		}

		/// <summary>
		/// Level pyramid: the message fires when its level is at or above <see cref="Level"/>,
		/// i.e. when the level number is less than or equal (an Error level 1 fires at every
		/// level except Off; a Verbose level 4 fires only at Verbose).
		/// </summary>
		private static bool Passes(DiagLevel level)
		{
			if (!Enabled)
			{
				return false;
			}

			// Off on either side blocks the message, so a message with level Off never fires.
			if (level == DiagLevel.Off || Level == DiagLevel.Off)
			{
				return false;
			}

			// Lower numbers are more important, so "<=" lets Error through at Info or Verbose.
			return level <= Level;
		}
		
		/// <summary>
		/// Problems go through the shared log when it is attached and the level passes.
		/// When nothing is attached, or the process runs as a service, they are also
		/// recorded in the Application event log (5000/5001) via <see cref="EventLogWriter"/>.
		/// </summary>
		private static void WriteProblem(string message, Exception exception, bool isError)
		{
			if (string.IsNullOrEmpty(message) && exception == null)
			{
				return;
			}
			
			string text = message ?? string.Empty;
			
			if (exception != null)
			{
				if (text.Length > 0) text += ": ";
				text += exception.ToString();
			}
			
			try
			{
				if (!string.IsNullOrEmpty(_pendingFile))
				{
					RetryPending();
				}

				// Warnings are tested at the Busy level, which sets where warnings start.
				if (IsAttached && Passes(isError ? DiagLevel.Error : DiagLevel.Busy))
				{
					Trace.WriteLine((isError ? "ERROR - " : "WARNING - ") + text);
				}

				// An interactive app with the shared log attached does not also write
				// the problem to the event log.
				if (IsAttached && !RunningAsService)
				{
					return; // handled by the shared log
				}
			}
			catch
			{
				// Fall through to the event log below.
			}

			try
			{
				if (isError)
				{
					// 5000 is the event id for errors and 5001 for warnings, so event-log filters
					// rely on these numbers.
					EventLogWriter.WriteError(text, 5000);
				}
				else
				{
					EventLogWriter.WriteWarning(text, 5001);
				}
			}
			catch
			{
				// Logging never throws into caller code.
			}
		}
		
		/// <summary>Current process working-set size, formatted; empty string when unavailable.</summary>
		private static string MemorySize()
		{
			try
			{
				using (Process process = Process.GetCurrentProcess())
				{
					return FormatFileSize(process.WorkingSet64);
				}
			}
			catch
			{
				return string.Empty;
			}
		}
		
		/// <summary>Formats a byte count for the legacy memory line (bytes / KB / MB / GB).</summary>
		private static string FormatFileSize(double size)
		{
			if (size < 1024)
			{
				return size.ToString("#,##0") + " Bytes";
			}
			else if (size < 1024 * 1024 * 1024d)
			{
				return (size / 1024).ToString("#,##0") + " KB";
			}
			else if (size < 1024 * 1024 * 1024d * 1024)
			{
				return (size / 1024 / 1024).ToString("#,##0.00") + " MB";
			}
			
			return (size / 1024 / 1024 / 1024).ToString("#,##0.00") + " GB";
		}
		
		#endregion
		
		#region private helpers
		
		/// <summary>Retries a deferred attach. Clears the pending file on success.</summary>
		private static void RetryPending()
		{
			lock (_sync)
			{
				if (string.IsNullOrEmpty(_pendingFile))
				{
					return;
				}

				if (TryAttach(_pendingFile))
				{
					_pendingFile = string.Empty;
				}
			}
		}
		
		/// <summary>
		/// Adds the shared Simple.* <see cref="SimpleTraceListener"/> only if a listener
		/// with the same name is not already registered, so reattaching the same file
		/// does not churn the open log file handle.
		/// </summary>
		private static bool TryAttach(string logFile)
		{
			try
			{
				// Flush first so nothing buffered is lost during an attach/detach cycle.
				Trace.Flush();
				
				// Add-listener-if-absent.
				foreach (TraceListener existing in Trace.Listeners)
				{
                                        // The listener name is set to its file path in TryAttach,
                                        // which is how an existing one is found again.
                                        if (existing is SimpleTraceListener && string.Equals(existing.Name, logFile, StringComparison.OrdinalIgnoreCase))
                                        {
                                                _logFile = logFile;
                                                Trace.AutoFlush = true;
                                                return true;
                                        }
				}

				// Switching files: release any previous shared listener before adding
				// the new file's listener, otherwise the old open handle leaks.
				for (int i = Trace.Listeners.Count - 1; i >= 0; i--)
				{
					if (Trace.Listeners[i] is SimpleTraceListener)
					{
						try { Trace.Listeners[i].Close(); } catch { }
						Trace.Listeners.RemoveAt(i);
					}
				}
				
				// Any previous shared listener is gone, so no file stays attached until the new one is added.
				_logFile = string.Empty;
				string folder = Path.GetDirectoryName(logFile);
				
				if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
				{
					// A folder that cannot be created throws into the catch, and the file is kept
					// pending.
					Directory.CreateDirectory(folder);
				}
				
                                SimpleTraceListener listener = new SimpleTraceListener(logFile);
                                listener.Name = logFile;
                                // The size settings are copied at attach time; later changes reach
                                // only listeners attached afterwards.
                                listener.LimitLogSize = LimitLogSize;
                                listener.LogSizeLimit = LogSizeLimit;
                                listener.LogSizeLimitUnit = LogSizeLimitUnit;
                                Trace.Listeners.Add(listener);

                                // AutoFlush makes each line reach the disk at once, which is why
                                // SaveLog has nothing to do.
                                Trace.AutoFlush = true;
                                _logFile = logFile;
                                return true;
                        }
			catch
			{
				// Volume/permission problems are swallowed silently; the caller retries later.
				return false;
			}
		}
		#endregion
	}
}
