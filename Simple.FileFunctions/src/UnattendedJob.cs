using System.Xml;

namespace Simple.FileFunctions
{
    /// <summary>
    /// Decides whether a job file can run without someone present at JalnoNix.
    ///
    /// Pre-Index Batch turned off and a scanner input are the two that wait on a person.
    /// </summary>
    public static class UnattendedJob
    {
        /// <summary>
        /// Flag paths are appended to this, e.g. "INDEX/PRE-INDEX_BATCH" becomes
        /// "/SIMPLE_CONFIG/JALNONIX_JOB/INDEX/PRE-INDEX_BATCH".
        /// </summary>
        private const string JobRoot = "/SIMPLE_CONFIG/JALNONIX_JOB/";

        /// <summary>Can <paramref name="jobFile"/> run on its own? <paramref name="reason"/> says why not.</summary>
        public static bool CanRun(string jobFile, out string reason)
        {
            // reason stays empty whenever true is returned.
            reason = string.Empty;

            // An unreadable file is not rejected here; the run itself finds and reports the problem.
            var doc = new XmlDocument();
            try { doc.Load(jobFile); }
            catch { return true; }

            // A flag missing from the file, or unreadable, rejects nothing.
            if (ReadFlag(doc, "INDEX/PRE-INDEX_BATCH") == false)
            {
                reason = "Pre-Index Batch is not enabled, so every document would wait for someone to "
                       + "index it.";
                return false;
            }
            // Only an explicit true rejects; a missing flag is taken as no scanner input.
            if (ReadFlag(doc, "BATCH/SCAN_INPUT") == true)
            {
                reason = "Its input is the scanner, which needs someone present to scan each batch.";
                return false;
            }
            return true;
        }

        /// <summary>As <see cref="CanRun(string, out string)"/>, when the reason is not to be read.</summary>
        public static bool CanRun(string jobFile)
        {
            string reason;
            return CanRun(jobFile, out reason);
        }

        /// <summary>A job flag's value: true, false, or <c>null</c> when the file does not say.</summary>
        private static bool? ReadFlag(XmlDocument doc, string path)
        {
            XmlNode node = doc.SelectSingleNode(JobRoot + path);
            if (node == null) return null;
            // Accepts true or false in any case, or an integer where any non-zero value is true.
            // For example, "1" and " TRUE " give true, "0" gives false, and "yes" gives null.
            string value = node.InnerText.Trim();
            if (value.Equals("true", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (value.Equals("false", System.StringComparison.OrdinalIgnoreCase)) return false;
            int n;
            return int.TryParse(value, out n) ? n != 0 : (bool?)null;
        }
    }
}
