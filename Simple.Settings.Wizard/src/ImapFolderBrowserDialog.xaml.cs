using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary;
using Simple.ControlLibrary.EML;
using Simple.ControlLibrary.OAuth;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Lists the IMAP folders on the configured mailbox so several of them can be selected at
    /// once with check boxes. The selection is returned as the '|' separated folder list the
    /// monitor already understands.
    /// </summary>
    public partial class ImapFolderBrowserDialog : Window
    {
        // A folder as displayed in the browser. IsChecked reflects whether it currently appears
        // in the configured folder list.
        private sealed class FolderItem
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public bool IsChecked { get; set; }
        }

        // The batch being configured, used to connect to the mailbox.
        private readonly Batch _batch;
        /// <summary>
        /// Folders from the configured list, compared without case, so "INBOX" and "Inbox" both
        /// match the server name.
        /// </summary>
        private readonly HashSet<string> _initialSelection;

        /// <summary>
        /// The selected folders as a '|' separated list, in the same form the batch properties use.
        /// </summary>
        public string SelectedFolders { get; private set; }

        /// <summary>
        /// ImapFolderBrowserDialog constructor
        /// </summary>
        /// <param name="batch">The batch whose mailbox connection settings are used.</param>
        /// <param name="currentFolders">The folder list currently configured ('|' separated).</param>
        public ImapFolderBrowserDialog(Batch batch, string currentFolders)
        {
            InitializeComponent();
            _batch = batch;

            // Empty and blank entries are dropped, so "|INBOX||Sent|" yields two folders and a
            // null list yields none.
            _initialSelection = new HashSet<string>(
                (currentFolders ?? "").Split(new char[] { '|' }).Where(f => !string.IsNullOrWhiteSpace(f)),
                StringComparer.OrdinalIgnoreCase);

            // Folders are fetched on Loaded rather than in the constructor so the window shows its
            // loading text while the server is queried.
            Loaded += ImapFolderBrowserDialog_Loaded;
        }

        /// <summary>Loads the folder list from the mailbox when the dialog first appears.</summary>
        private async void ImapFolderBrowserDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Listing runs on a worker thread so the window stays responsive; building the
                // item list resumes on the UI thread.
                List<FolderItem> items = (await System.Threading.Tasks.Task.Run(() =>
                        BuildImapClient(_batch).GetFolders()))
                    .Select(folderData => new FolderItem()
                    {
                        Name        = folderData.Name,
                        DisplayName = new string(' ', Math.Max(0, folderData.NestingLevel) * 3) + folderData.ShortName,
                        IsChecked   = _initialSelection.Contains(folderData.Name)
                    }).ToList();

                // With no folders the list stays collapsed, and OK then keeps the previous
                // selection.
                if (items.Count == 0)
                {
                    InstructionText.Text = "No folders were returned by the server.";
                    return;
                }

                InstructionText.Text = "Check one or more folders to process:";
                FolderList.ItemsSource = items;
                FolderList.Visibility  = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Any connection or listing failure is shown in place of the instructions instead
                // of closing the dialog.
                InstructionText.Text = $"Could not list folders: {ex.Message}";
            }
            finally
            {
                BusyIndicator.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Builds an <see cref="IMAPClient"/> set up with the
        /// batch's mail credentials (basic password or OAuth2 token).
        /// </summary>
        private static IMAPClient BuildImapClient(Batch batch)
        {
            // With OAuth2 the password is passed as empty and the token provider supplies the
            // credentials instead.
            bool useOAuth = batch.EmailAuthType == EmailAuthenticationType.OAuth;
            IMAPClient client = new IMAPClient(
                batch.EmailServer,
                batch.EffectiveEmailUser,
                useOAuth ? "" : batch.EmailPasswordValue);

            if (useOAuth)
            {
                client.AuthType      = EmailAuthenticationType.OAuth;
                client.TokenProvider = EmailOAuthService.CreateTokenProvider(
                    batch.EmailOAuthProvider, batch.EmailOAuthTokenValue);
            }
            return client;
        }


        #region Event Handler

        /// <summary>Handles the Click event of the OK button.</summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // If loading failed or returned nothing, ItemsSource was never set: the dialog ends
            // as cancelled, so the previous folder list is kept.
            if (FolderList.ItemsSource is List<FolderItem> items)
                SelectedFolders = string.Join("|", items.Where(i => i.IsChecked).Select(i => i.Name));
            else
                SelectedFolders = "";

            DialogResult = FolderList.ItemsSource != null;
            Close();
        }

        /// <summary>Handles the Click event of the Cancel button.</summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        #endregion
    }
}
