using System;
using System.IO;
using System.Windows;
using Simple.FileFunctions;

namespace Simple.ControlLibrary
{
    /// <summary>
    /// The message boxes and file and folder dialogs of the Simple.* windows. Every message is
    /// also written to the diagnostic log. Where no one is at the desktop (a service, an
    /// unattended job) nothing is shown: messages go to the log only, and the dialogs return as if
    /// cancelled.
    /// </summary>
    public static partial class Dialogs
    {
        private static bool CanShow
        {
            get { return Environment.UserInteractive; }
        }

        /// <summary>Shows a message; <paramref name="isError"/> shows it as an error.</summary>
        public static void MsgBox(string message, string title = "", bool isError = false)
        {
            if (isError) Diag.Error(Titled(title, message));
            else Diag.Info(Titled(title, message));

            if (CanShow) ShowMessage(message, title, isError);
        }

        /// <summary>Shows an error message.</summary>
        public static void ErrorDialog(string title, string message)
        {
            MsgBox(message, title, true);
        }

        /// <summary>
        /// Asks whether a folder chosen under a default folder is stored with that folder's
        /// keyword (e.g. %DEFAULTINPUT%), so the job follows the machine's default folders.
        /// </summary>
        public static bool ReplaceFolderDialog()
        {
            return CanShow && AskYesNo("The selected folder is inside a default folder. Store it with the default folder's keyword, so that it follows the default folder on each computer?", AppBranding.Name);
        }

        /// <summary>Lets the user pick a folder; empty when cancelled.</summary>
        public static string BrowseFolder(string initialFolder, string description)
        {
            return CanShow ? ShowFolderDialog(initialFolder, description) : string.Empty;
        }

        /// <summary>
        /// Lets the user pick a file to open, starting at <paramref name="initialPath"/> (a folder,
        /// or a file whose name is suggested); empty when cancelled.
        /// </summary>
        public static string OpenDialog(string initialPath, string filter, string defaultExt)
        {
            return CanShow ? ShowFileDialog(false, initialPath, filter, defaultExt) : string.Empty;
        }

        /// <summary>Lets the user pick a file to save as; empty when cancelled.</summary>
        public static string SaveDialog(string initialPath, string filter, string defaultExt)
        {
            return CanShow ? ShowFileDialog(true, initialPath, filter, defaultExt) : string.Empty;
        }

        private static string Titled(string title, string message)
        {
            return string.IsNullOrEmpty(title) ? message : title + ": " + message;
        }

        // Windows types are touched only in these methods, which run only where a user can see them.
        private static void ShowMessage(string message, string title, bool isError)
        {
            MessageBox.Show(message, title ?? string.Empty, MessageBoxButton.OK, isError ? MessageBoxImage.Error : MessageBoxImage.Information);
        }

        private static bool AskYesNo(string question, string title)
        {
            return MessageBox.Show(question, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private static string ShowFolderDialog(string initialFolder, string description)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = description ?? string.Empty;
                if (!string.IsNullOrEmpty(initialFolder) && Directory.Exists(initialFolder)) dialog.SelectedPath = initialFolder;
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : string.Empty;
            }
        }

        private static string ShowFileDialog(bool save, string initialPath, string filter, string defaultExt)
        {
            Microsoft.Win32.FileDialog dialog = save ? (Microsoft.Win32.FileDialog)new Microsoft.Win32.SaveFileDialog() : new Microsoft.Win32.OpenFileDialog();
            if (!string.IsNullOrEmpty(initialPath))
            {
                if (Directory.Exists(initialPath))
                {
                    dialog.InitialDirectory = initialPath;
                }
                else
                {
                    string folder = Path.GetDirectoryName(initialPath);
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) dialog.InitialDirectory = folder;
                    dialog.FileName = Path.GetFileName(initialPath);
                }
            }

            if (!string.IsNullOrEmpty(filter)) dialog.Filter = filter;
            dialog.DefaultExt = (defaultExt ?? string.Empty).TrimStart('.');
            return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
        }
    }
}
