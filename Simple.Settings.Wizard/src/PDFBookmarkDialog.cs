/*
 * Shows a modal dialog whose controls bind directly to the Index settings object passed in, so
 * edits land on that object whether the dialog closes with OK or Cancel. DataContext is set in the
 * finally block, so binding still happens when the icon lookup throws.
 */
using Simple.FileFunctions;
using System;
using System.Windows;
using System.Windows.Input;

namespace Simple.Settings.Wizard
{
    public partial class PDFBookmarkDialog
    {
        public PDFBookmarkDialog(Index IndexSettings)
        {
            InitializeComponent();
            // MainWindow can be null, which throws here; the catch leaves the default icon.
            try { this.Icon = System.Windows.Application.Current.MainWindow.Icon; } 
            catch { }
            finally
            {
                DataContext = IndexSettings;
            }
        }

        public ICommand OKCommand
        {
            get
            {
                // Each read builds a new command that can always run; setting DialogResult ends
                // the modal dialog.
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        DialogResult = true;
                        Close();
                    }
                };
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        DialogResult = false;
                        Close();
                    }
                };
            }
        }
    }
}
