using System;
using System.Diagnostics;
using System.IO;

namespace Simple.FileFunctions.Update
{
    /// <summary>
    /// What the updater keeps between runs: the backup of an update that has not finished, and the version installed.</summary>
    public static class UpdateState
    {
        private const string PendingBackupFile = "PendingBackup.txt";

        /// <summary>
        /// The backup taken by an update that has not finished, so an interrupted update can still find the previous version;
        /// empty when there is none. It is kept in the program's writable data folder.</summary>
        public static string PendingBackup
        {
            get
            {
                try
                {
                    string file = StateFile();
                    return File.Exists(file) ? File.ReadAllText(file).Trim() : string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            set
            {
                string file = StateFile();
                if (string.IsNullOrEmpty(value))
                {
                    if (File.Exists(file)) File.Delete(file);
                }
                else
                {
                    File.WriteAllText(file, value);
                }
            }
        }

        /// <summary>The product version of the JalnoNix.exe in <paramref name="installFolder"/>; null when there is none.</summary>
        public static string GetInstalledVersion(string installFolder)
        {
            try
            {
                string exe = Path.Combine(installFolder, "JalnoNix.exe");
                if (!File.Exists(exe)) return null;
                string version = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
                return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string StateFile()
        {
            return Path.Combine(Folders.GetWritableAppDataPath("JalnoNix"), PendingBackupFile);
        }
    }
}
