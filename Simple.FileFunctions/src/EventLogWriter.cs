using System;
using System.Diagnostics;

namespace Simple.FileFunctions
{
    /// <summary>
    /// Writes to the Windows Application event log.
    /// </summary>
    public static class EventLogWriter
    {
        /// <summary>
        /// This is both the log every source is registered under and the last-resort source name.
        /// </summary>
        private const string ApplicationLog = "Application";

        /// <summary>
        /// The event source to write under. <c>null</c> or blank falls back to the product name, or
        /// failing that to "Application".
        /// </summary>
        public static string DefaultSource { get; set; }

        /// <summary>Writes an error under the default source.</summary>
        public static void WriteError(string message, int eventId = 5000)
        {
            Write(message, EventLogEntryType.Error, eventId, null);
        }

        public static void WriteError(string message, Exception exception, int eventId = 5000)
        {
            Write(message, EventLogEntryType.Error, eventId, exception);
        }

        public static void WriteWarning(string message, int eventId = 5001)
        {
            Write(message, EventLogEntryType.Warning, eventId, null);
        }

        public static void WriteInformation(string message, int eventId = 5002)
        {
            Write(message, EventLogEntryType.Information, eventId, null);
        }

        public static void Write(string message, EventLogEntryType type, int eventId, Exception exception)
        {
            // Nothing is written when there is neither text nor an exception; a blank message with
            // an exception still logs the exception.
            if (string.IsNullOrWhiteSpace(message) && exception == null) return;
            string detail = message ?? string.Empty;
            if (exception != null)
            {
                if (detail.Length > 0) detail += Environment.NewLine + Environment.NewLine;
                detail += exception.ToString();
            }
            // The cap keeps an entry below the event log's per-entry message size limit, such as
            // when a long exception chain is attached. The marker adds a few characters beyond the
            // 31000.
            if (detail.Length > 31000)
                detail = detail.Substring(0, 31000) + Environment.NewLine + "... (truncated)";

            string source = DefaultSource;
            if (string.IsNullOrWhiteSpace(source))
                source = ResolveFallbackSource();

            // Each TryWrite swallows its own failures, so falling through to the next fallback is
            // the only signal that a write failed.
            if (TryWrite(source, detail, type, eventId)) return;

            // A source that cannot be written falls back to the generic "Application" source.
            // Better than losing the event entirely.
            if (TryWrite(ApplicationLog, detail, type, eventId)) return;

            // An event log refusing a write must never throw at its caller; the Trace listeners get it instead.
            System.Diagnostics.Trace.WriteLine(
                "[" + type.ToString() + "] " + detail);
        }

        private static bool TryWrite(string source, string detail, EventLogEntryType type, int eventId)
        {
            if (string.IsNullOrWhiteSpace(source)) return false;
            try
            {
                // Checking for or registering a source can throw when the process lacks rights,
                // such as when the check hits logs it cannot read. That throw is caught below and
                // reported as a failed write.
                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, ApplicationLog);
                EventLog.WriteEntry(source, detail, type, eventId);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The product name from <see cref="AppBranding"/>, or "Application" when it is blank or cannot
        /// be read.
        /// </summary>
        private static string ResolveFallbackSource()
        {
            // AppBranding.Name is read inside try, so a failure to read it still leaves a source
            // to write under.
            try
            {
                string name = AppBranding.Name;
                return string.IsNullOrWhiteSpace(name) ? ApplicationLog : name;
            }
            catch (Exception)
            {
                return ApplicationLog;
            }
        }
    }
}
