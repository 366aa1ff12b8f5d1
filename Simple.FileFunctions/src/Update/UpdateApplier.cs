/*
 * Installs an extracted release zip into a folder and rolls back to a copy on failure. Apply runs
 * the steps in a fixed order: extract into a stage folder, confirm the sentinel files, copy the
 * live folder to a timestamped backup, copy the staged files over the live ones, and register
 * components. Until a backup exists only the stage folder has been touched. The backup path is
 * kept in UpdateState.PendingBackup from before the swap until success or a finished restore.
 * Locked live files are renamed with PendingDeleteSuffix so their paths can be reused, and
 * SweepPendingDeletes removes those leftovers later.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Simple.FileFunctions.Update
{
    /// <summary>
    /// Puts a verified update in place, and puts the previous one back if that fails.<para>
    /// The whole payload is extracted and verified before the first byte of the installation is changed, and a copy of the
    /// current installation is taken before the new files land. A file that is held open is renamed aside so the new copy can
    /// take its path; those aside copies are removed later by <see cref="SweepPendingDeletes"/>.</para></summary>
    public sealed class UpdateApplier
    {
        /// <summary>
        /// Aside names have the form target + "." + 8 hex digits + this suffix, e.g.
        /// "app.dll.1a2b3c4d.pending-delete"; the random part keeps repeated renames of the same
        /// file from colliding.
        /// </summary>
        public const string PendingDeleteSuffix = ".pending-delete";

        private readonly string _installFolder;
        private readonly UpdateProgressHandler _progress;

        /// <summary>
        /// Only the folder is checked; a null progress handler is allowed and Report then does
        /// nothing.
        /// </summary>
        public UpdateApplier(string installFolder, UpdateProgressHandler progress)
        {
            if (string.IsNullOrWhiteSpace(installFolder)) throw new ArgumentNullException("installFolder");
            _installFolder = installFolder;
            _progress = progress;
        }

        /// <summary>Extracts the payload, verifies it against the manifest, backs up, swaps, registers.</summary>
        public void Apply(string payloadPath, UpdateManifest manifest, string workFolder)
        {
            string stage = Path.Combine(workFolder, "stage");
            string backup = null;

            try
            {
                Extract(payloadPath, stage, manifest);
                VerifyStaged(stage, manifest);
                // A null backup means the failure came before the live folder was changed, so the
                // catch block skips the restore.
                backup = Backup(manifest);
                // Set before the first live file is overwritten, so the backup location is
                // recorded while the folder may be half updated.
                UpdateState.PendingBackup = backup;

                // Swap only adds and overwrites, so files in the live folder that are missing from
                // the payload stay where they are.
                Swap(stage);

                Report(UpdateStage.Registering, "Registering components", 0);
                var errors = ComRegistration.RegisterAll(_installFolder, manifest, _progress);
                if (errors.Count > 0)
                    throw new UpdateException("The files were updated but registering components failed:" +
                        Environment.NewLine + string.Join(Environment.NewLine, errors.ToArray()));

                // Only once everything has succeeded is the previous version given up on.
                UpdateState.PendingBackup = string.Empty;
                Report(UpdateStage.Done, "Update complete", 100);
            }
            catch (Exception ex)
            {
                // A failure in Backup itself leaves backup null, and the installation untouched,
                // so no restore is attempted.
                if (backup != null && Directory.Exists(backup))
                {
                    Report(UpdateStage.RollingBack, "Restoring the previous version", -1);
                    // Cleared only once the restore has finished; if the restore throws, the
                    // recorded path is left set.
                    try { Restore(backup); UpdateState.PendingBackup = string.Empty; }
                    catch (Exception restoreError)
                    {
                        EventLogWriter.WriteError("Update failed and the previous version could not be restored automatically. A copy is at " + backup, restoreError, 5000);
                        throw new UpdateException("The update failed and the previous version could not be restored automatically. " +
                            "A complete copy of it is at:" + Environment.NewLine + backup + Environment.NewLine + Environment.NewLine +
                            "Original error: " + ex.Message, ex);
                    }
                }
                // A bare throw keeps the original stack and user-facing message, and other
                // exceptions are wrapped so callers only have to catch UpdateException.
                if (ex is UpdateException) throw;
                throw new UpdateException("The update could not be applied: " + ex.Message, ex);
            }
            finally
            {
                // The stage folder is removed whatever the outcome; the backup folder is kept.
                TryDeleteFolder(stage);
            }
        }

        // ------------------------------------------------------------------ stage

        private void Extract(string payloadPath, string stageFolder, UpdateManifest manifest)
        {
            Report(UpdateStage.Extracting, "Extracting", 0);
            // Leftovers from an earlier run are cleared, so the sentinel check sees only this
            // payload.
            if (Directory.Exists(stageFolder)) Directory.Delete(stageFolder, true);
            Directory.CreateDirectory(stageFolder);

            using (var zip = ZipFile.OpenRead(payloadPath))
            {
                int total = zip.Entries.Count;
                int done = 0;
                foreach (var entry in zip.Entries)
                {
                    done++;
                    // Directory entries have an empty Name and are skipped; their folders are
                    // created when a file inside them is extracted.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // directory entry

                    string relative = Strip(entry.FullName, manifest.StripComponents);
                    if (string.IsNullOrEmpty(relative)) continue;

                    // Paths are resolved before the prefix check, so an entry like "../x.dll"
                    // points outside the stage and is rejected. The appended separator stops a
                    // sibling such as "stage2" from matching.
                    string target = Path.GetFullPath(Path.Combine(stageFolder, relative.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(Path.GetFullPath(stageFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new UpdateException("The update package contains an invalid file path: " + entry.FullName);

                    string directory = Path.GetDirectoryName(target);
                    if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                    entry.ExtractToFile(target, true);

                    // Progress counts every entry, skipped ones included, and reports every 25th,
                    // e.g. entry 50 of 200 gives 25.
                    if (done % 25 == 0) Report(UpdateStage.Extracting, "Extracting", (int)(done * 100L / total));
                }
            }
        }

        private static string Strip(string entryPath, int components)
        {
            // E.g. "pkg/bin/a.dll" with one component stripped becomes "bin/a.dll"; "readme.txt"
            // has no slash to cut, returns null and is skipped.
            string p = entryPath.Replace('\\', '/');
            for (int i = 0; i < components; i++)
            {
                int cut = p.IndexOf('/');
                if (cut < 0) return null;
                p = p.Substring(cut + 1);
            }
            return p;
        }

        private void VerifyStaged(string stageFolder, UpdateManifest manifest)
        {
            // Sentinel paths are relative to the stripped layout, with "/" turned into the
            // platform separator.
            var missing = manifest.Sentinels.Where(s => !File.Exists(Path.Combine(stageFolder, s.Replace('/', Path.DirectorySeparatorChar)))).ToList();
            if (missing.Count > 0)
                throw new UpdateException("The update package is incomplete - these files are missing: " +
                    string.Join(", ", missing.ToArray()) + ". Nothing has been changed.");
        }

        // ------------------------------------------------------------------ backup / restore

        /// <summary>
        /// Copies the current installation aside, keeping the two most recent copies.
        /// </summary>
        private string Backup(UpdateManifest manifest)
        {
            Report(UpdateStage.BackingUp, "Backing up the current version", 0);

            // Backups go in a sibling folder of the installation named JalnoNix.backup, so they
            // stay outside the tree being replaced.
            string root = Path.Combine(Path.GetDirectoryName(_installFolder.TrimEnd(Path.DirectorySeparatorChar)) ?? _installFolder, "JalnoNix.backup");
            Directory.CreateDirectory(root);

            string folder = Path.Combine(root, (UpdateState.GetInstalledVersion(_installFolder) ?? "unknown") + "-" +
                DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(folder);

            var files = Directory.GetFiles(_installFolder, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                // Works for a folder given with or without a trailing separator: the +1 skips the
                // separator that follows the trimmed root.
                string relative = files[i].Substring(_installFolder.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
                string target = Path.Combine(folder, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(files[i], target, true);
                if (i % 25 == 0) Report(UpdateStage.BackingUp, "Backing up", (int)(i * 100L / Math.Max(1, files.Length)));
            }
            // Pruning runs after the new copy exists, so with keep = 2 the new backup and the
            // newest earlier one remain.
            PruneBackups(root, 2);
            return folder;
        }

        /// <summary>Keeps the newest <paramref name="keep"/> backups, by creation time, and removes the rest.</summary>
        private static void PruneBackups(string root, int keep)
        {
            try
            {
                var directories = new DirectoryInfo(root).GetDirectories().OrderByDescending(d => d.CreationTimeUtc).ToArray();
                // Anything past the newest keep folders is deleted; a folder that cannot be
                // removed is left and the others are still tried.
                for (int i = keep; i < directories.Length; i++)
                    try { directories[i].Delete(true); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Copies the staged files over the live ones.
        /// <para>A file that is held open cannot be overwritten, but can be renamed. Renaming it aside under a pending-delete
        /// name lets the update take its path, and the aside copy is removed later.</para></summary>
        private void Swap(string stageFolder)
        {
            Report(UpdateStage.Swapping, "Installing files", 0);

            var staged = Directory.GetFiles(stageFolder, "*", SearchOption.AllDirectories);
            for (int i = 0; i < staged.Length; i++)
            {
                string relative = staged[i].Substring(stageFolder.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
                string target = Path.Combine(_installFolder, relative);
                string directory = Path.GetDirectoryName(target);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

                try
                {
                    File.Copy(staged[i], target, true);
                }
                catch (IOException)
                {
                    // Held by something running: rename it aside and copy again.
                    string aside = target + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + PendingDeleteSuffix;
                    // The locked file keeps running under its new name; if this Move or the second
                    // Copy throws, Apply rolls back.
                    File.Move(target, aside);
                    File.Copy(staged[i], target, true);
                }
                catch (UnauthorizedAccessException)
                {
                    string aside = target + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + PendingDeleteSuffix;
                    File.Move(target, aside);
                    File.Copy(staged[i], target, true);
                }

                if (i % 25 == 0) Report(UpdateStage.Swapping, "Installing files", (int)(i * 100L / Math.Max(1, staged.Length)));
            }
        }

        private void Restore(string backupFolder)
        {
            // Only files that exist in the backup are copied back; files added by the update stay
            // in place.
            var original = Directory.GetFiles(backupFolder, "*", SearchOption.AllDirectories);
            foreach (var file in original)
            {
                string relative = file.Substring(backupFolder.TrimEnd(Path.DirectorySeparatorChar).Length + 1);
                string target = Path.Combine(_installFolder, relative);
                string directory = Path.GetDirectoryName(target);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                try { File.Copy(file, target, true); }
                catch (IOException)
                {
                    // Only IOException leads to a rename here; any other failure propagates to
                    // Apply, which reports the backup location.
                    File.Move(target, target + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + PendingDeleteSuffix);
                    File.Copy(file, target, true);
                }
            }
        }

        /// <summary>Removes the aside copies a previous swap left while their owner was running.</summary>
        public static int SweepPendingDeletes(string installFolder)
        {
            int removed = 0;
            try
            {
                // Each leftover is deleted separately; one still held open stays for a later
                // sweep, and the count covers only files actually removed.
                foreach (string aside in Directory.GetFiles(installFolder, "*" + PendingDeleteSuffix, SearchOption.AllDirectories))
                    try { File.Delete(aside); removed++; } catch { }
            }
            catch { }
            return removed;
        }

        private static void TryDeleteFolder(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }

        /// <summary>
        /// A percent of -1 is sent when no fraction is computed, as for rolling back.
        /// </summary>
        private void Report(UpdateStage stage, string message, int percent) { if (_progress != null) _progress(stage, message, percent); }
    }
}
