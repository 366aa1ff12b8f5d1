/*
 * Holds a log file path and an accumulating segment suffix, and forwards text to Diag. The path
 * only gates writing and names derived files; Append itself writes through Diag.Write.
 */
using System;
using System.Text;
using System.Threading;

namespace Simple.FileFunctions
{
    public class Log
    {
        private string _logFile;
        private string _logSegment = string.Empty;

        public Encoding LogEncoding = Encoding.Default;

        public string LogFile
        {
            get { return _logFile; }
            set { _logFile = value; }
        }

        /// <summary>
        /// For a named thread, inserts an underscore and the thread name between the path without
        /// its extension and the extension. Unnamed threads get LogFile itself.
        /// </summary>
        public string LogFileThread
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Thread.CurrentThread.Name))
                    return _logFile;

                return Files.GetFilePathNoExt(_logFile) + "_" + Thread.CurrentThread.Name + "." +
                       FileTypes.GetFileExtension(_logFile);
            }
        }

        /// <summary>
        /// Uses the same naming as LogFileThread, with the accumulated segment in place of the
        /// thread name.
        /// </summary>
        private string GetLogFile()
        {
            if (string.IsNullOrWhiteSpace(_logSegment))
                return _logFile;

            return Files.GetFilePathNoExt(_logFile) + "_" + _logSegment + "." + FileTypes.GetFileExtension(_logFile);
        }

        public string LogSegment
        {
            get { return _logSegment; }
            set
            {
                // Segments accumulate rather than replace: "A" then "B" gives "AB", and setting
                // "B" again leaves "AB" because it already ends with it.
                if (value != _logSegment && !_logSegment.EndsWith(value))
                    _logSegment += value;
            }
        }

        /// <summary>
        /// Writes the text through Diag when a log file is set; failures are logged, not thrown.
        /// </summary>
        public void Append(string text, string segment = "", DiagLevel level = DiagLevel.Verbose)
        {
            try
            {
                // With no log file set, the text is dropped silently.
                if (string.IsNullOrEmpty(_logFile))
                    return;

                if (!string.IsNullOrWhiteSpace(segment))
                    LogSegment = segment;

                Diag.Write(text, level);
            }
            catch (Exception ex)
            {
                Diag.Error("Error writing to process log", ex);
            }
        }
    }
}
