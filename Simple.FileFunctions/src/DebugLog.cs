using System;
using System.Windows.Forms;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Diagnostic / debug logging, routed onto <see cref="Diag"/> and its
	/// <see cref="SimpleTraceListener"/>.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The public surface — <see cref="AddToLog"/> plus the Enabled / FileName / Overwrite
	/// switches — forwards to the shared Diag log. The diagnostic log is opt-in via the
	/// <see cref="Enabled"/> switch and keeps its explicit path / token support.
	/// </para>
	/// </remarks>
	public static class DebugLog
	{
		#region private variables

		private static string _sFilename = null;
		#endregion

		#region public methods

		/// <summary>
		/// Determines whether or not the log is enabled. 
		/// </summary>
		public static bool Enabled { get; set; }

		/// <summary>
		/// Returns the Filename of the Log. 
		/// </summary>
		public static string FileName
		{
			get
			{
				// Null and empty are returned unchanged, and AddToLog treats both as "log off".
				if (string.IsNullOrEmpty(_sFilename))
				{
					return _sFilename;
				}

				// Expand date/time tokens first, then Simple.* special-folder tokens, then
				// resolve to a full path relative to the application if not already rooted.
				string expanded = Strings.ReplaceDateTokens(_sFilename);
				// Tokens are expanded on every read, so a date token picks a new file when the day
				// changes.
				expanded = Folders.ReplaceDefaultSpecialFolders(expanded, "");

				// A relative name is resolved against the application folder, not the current
				// directory.
				if (!string.IsNullOrEmpty(expanded) && !System.IO.Path.IsPathRooted(expanded))
				{
					expanded = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, expanded);
				}

				return expanded;
			}
			set { _sFilename = value; }
		}

		/// <summary>
		/// Legacy accessor kept for source compatibility. The shared log no longer retains an
		/// in-memory copy of the log text, so this always returns an empty string.
		/// </summary>
		public static string LogText
		{
			get { return string.Empty; }
		}

		/// <summary>
		/// When set, the log file is emptied before each message is written.
		/// </summary>
		public static bool Overwrite { get; set; }

		/// <summary>
		/// When true the diagnostic log file is trimmed to the remembered size once the
		/// session ends, so repeated runs do not grow the file without limit.
		/// </summary>
		public static bool LimitLogSize
		{
			get { return Diag.LimitLogSize; }
			set { Diag.LimitLogSize = value; }
		}

		/// <summary>
		/// The remembered diagnostic log size (in <see cref="LogSizeLimitUnit"/> units).
		/// </summary>
		public static double LogSizeLimit
		{
			get { return Diag.LogSizeLimit; }
			set { Diag.LogSizeLimit = value; }
		}

		/// <summary>
		/// The unit the <see cref="LogSizeLimit"/> is expressed in.
		/// </summary>
		public static LogSizeUnit LogSizeLimitUnit
		{
			get { return Diag.LogSizeLimitUnit; }
			set { Diag.LogSizeLimitUnit = value; }
		}

		/// <summary>
		/// Adds a line to the debug log, tagged with the given diagnostic level.
		/// </summary>
		/// <param name="sLineToAdd">The line to append.</param>
		/// <param name="level">The verbosity tier; lower numbers are more important.</param>
		public static void AddToLog(string sLineToAdd, DiagLevel level = DiagLevel.Verbose)
		{
			if (!Enabled)
			{
				return;
			}

			// FileName is read once so the attached and truncated path is the same even if a date
			// token changes.
			string filename = FileName;

			if (string.IsNullOrEmpty(filename))
			{
				return;
			}

			// Route the diagnostic log onto the shared Diag / SimpleTraceListener machinery.
			Diag.Attach(filename);

			// Legacy Overwrite flag: empty the file before writing.
			if (Overwrite)
			{
				// With Overwrite on, each message empties the file first, so the file only ever
				// holds the latest line.
				Truncate(filename);
			}

			// The diagnostic log is opt-in via the Enabled switch; if the caller enabled it
			// while the Diag level is still off, raise the level so the message is kept.
			if (!Diag.Enabled)
			{
				// Enabling this log forces the shared Diag switch on for every other caller in the
				// process as well.
				Diag.Enabled = true;
			}

			// Raises the level to Verbose but never lowers it, so any level passed here is
			// written.
			if (Diag.Level < DiagLevel.Verbose)
			{
				Diag.Level = DiagLevel.Verbose;
			}

			Diag.Write(sLineToAdd, level);
		}

		/// <summary>
		/// Flushes the log to disk. 
		/// </summary>
		public static void SaveLog()
		{
			// Intentional no-op. The shared trace listener auto-flushes, so there is
			// nothing to save here.
		}

		/// <summary>
		/// Clears out the in-memory backup of the log.
		/// </summary>
		public static void ResetLog()
		{
			// Intentional no-op. The shared log no longer keeps a backup copy of the log text
			// in memory, so there is nothing to reset.
		}
		#endregion

		#region private methods

		/// <summary>
		/// Empties the log file so it can be written fresh (used by the legacy Overwrite flag).
		/// </summary>
		private static void Truncate(string path)
		{
			try
			{
				if (System.IO.File.Exists(path))
				{
					// Only an existing file is emptied; a missing one is created later by the
					// listener.
					System.IO.File.WriteAllText(path, string.Empty);
				}
			}
			catch
			{
				// Fail silently if the file cannot be opened.
			}
		}
		#endregion
	}
}
