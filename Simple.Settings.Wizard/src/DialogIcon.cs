/*
 * Copies a window icon onto a dialog, preferring the owner's icon and falling back to the
 * application's main window.
 */
using System.Windows;

namespace Simple.Settings.Wizard
{
    internal static class DialogIcon
    {
        // Gives a dialog the icon of its owner, or else of the main window.
        public static void ApplyFromOwner(Window dialog)
        {
            if (dialog == null) { return; }
            try
            {
                // Returning here keeps the owner's icon from being replaced by the main window's.
                // Any exception is swallowed, so the dialog keeps its default icon.
                if (dialog.Owner != null && dialog.Owner.Icon != null)
                {
                    dialog.Icon = dialog.Owner.Icon;
                    return;
                }
                if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.Icon != null)
                {
                    dialog.Icon = Application.Current.MainWindow.Icon;
                }
            }
            catch { }
        }
    }
}
