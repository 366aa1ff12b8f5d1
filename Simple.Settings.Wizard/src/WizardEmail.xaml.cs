/*
 * Backs the email step of the settings wizard and edits the email fields of a Batch reached
 * through the control's DataContext. On load it fills the OAuth provider combo box and splits the
 * batch's stored EmailTime into a date picker and a time-of-day text box. Edits to either control
 * are combined again and written back as one string. Two suppress flags keep values set by code
 * from being written back or treated as user choices. Buttons open the provider setup, sign-in and
 * IMAP folder dialogs, each owned by the hosting window.
 */
using Simple.ControlLibrary.EML;
using Simple.ControlLibrary.OAuth;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Simple.Settings.Wizard
{
    public partial class WizardEmail : UserControl
    {
        public WizardEmail()
        {
            InitializeComponent();
            // Setup reads the batch through DataContext, so it runs on Loaded rather than in the
            // constructor.
            Loaded += WizardEmail_Loaded;
        }
        private void WizardEmail_Loaded(object sender, RoutedEventArgs e)
        {
            BuildProviderOptions();
            InitializeEmailDateTime();
        }

        private Batch GetBatch()
        {
            try
            {
                // The dynamic member chain is resolved at run time, so a missing member or a null
                // link throws and becomes null here. That is why every caller returns early on
                // null.
                return ((dynamic)this.DataContext).BusinessObject.ConfigFile.Job.Batch;
            }
            catch
            {
                return null;
            }
        }
        private bool _suppressSelectionHandling;
        private bool _suppressDateTimeHandling;
        private void InitializeEmailDateTime()
        {
            var batch = GetBatch();
            if (batch is null)
                return;
            // Setting the picker and text box raises their change handlers, and this flag makes
            // CommitEmailDateTime return early so that loading does not rewrite EmailTime.
            _suppressDateTimeHandling = true;
            if (DateTime.TryParse(batch.EmailTime, out var dt))
            {
                dpEmailDate.SelectedDate = dt.Date;
                // A stored value with a time of 14:30 shows as "14:30:00"; HH is the 24-hour
                // clock.
                txEmailTimeOfDay.Text = dt.ToString("HH:mm:ss");
            }
            else
            {
                // An empty or unparseable stored value clears both controls.
                dpEmailDate.SelectedDate = null;
                txEmailTimeOfDay.Text = "";
            }
            _suppressDateTimeHandling = false;
        }
        /// <summary>
        /// Two overloads share one name so that XAML can wire events with RoutedEventArgs and
        /// events with SelectionChangedEventArgs to the same commit.
        /// </summary>
        private void EmailDateTime_Changed(object sender, RoutedEventArgs e)
        {
            CommitEmailDateTime();
        }
        private void EmailDateTime_Changed(object sender,
            SelectionChangedEventArgs e)
        {
            CommitEmailDateTime();
        }
        private void CommitEmailDateTime()
        {
            if (_suppressDateTimeHandling)
                return;
            var batch = GetBatch();
            if (batch is null)
                return;
            // With no date there is no scheduled time, so EmailTime is cleared whatever the time
            // box holds.
            if (!dpEmailDate.SelectedDate.HasValue)
            {
                batch.EmailTime = "";
                return;
            }
            // Blank time text means midnight, and text TimeSpan cannot parse also falls back to
            // zero: "9:15" gives 09:15:00, while "abc" gives 00:00:00.
            var timeOfDay = TimeSpan.TryParse(
                string.IsNullOrWhiteSpace(txEmailTimeOfDay.Text)
                    ? "00:00:00" : txEmailTimeOfDay.Text,
                out var ts) ? ts : TimeSpan.Zero;
            var dt = dpEmailDate.SelectedDate.Value.Date + timeOfDay;
            // This fixed "yyyy-MM-dd HH:mm:ss" form is what DateTime.TryParse reads back in
            // InitializeEmailDateTime.
            batch.EmailTime = dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private void BuildProviderOptions()
        {
            var batch = GetBatch();
            if (batch is null)
                return;
            // The combo box is bound to a new list copied from AllProviders.
            var items = new System.Collections.Generic.List<OAuthProviderMetadata.Info>(
                OAuthProviderMetadata.AllProviders);
            cbEmailOAuthProvider.ItemsSource = items;
            _suppressSelectionHandling = true;
            // OAuthProvider.None is shown as no selection, and the flag stops this code-made
            // selection from running the selection handler.
            cbEmailOAuthProvider.SelectedItem = batch.EmailOAuthProvider == OAuthProvider.None
                ? null
                : OAuthProviderMetadata.Get(batch.EmailOAuthProvider);
            _suppressSelectionHandling = false;
        }

        private void cbEmailOAuthProvider_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (_suppressSelectionHandling)
                return;
            var batch = GetBatch();
            if (batch is null)
                return;
            var meta = cbEmailOAuthProvider.SelectedItem as OAuthProviderMetadata.Info;
            // The helper gets the batch, the picked provider (null when nothing is selected) and
            // the owner window, and it returns the provider that the combo box is then set to.
            var newProvider = OAuthProviderSelectionHelper.HandleProviderSelected(
                batch,
                meta?.Provider,
                Window.GetWindow(this));
            // The combo box is reset to the returned provider with the flag raised, so this reset
            // does not re-enter the handler.
            _suppressSelectionHandling = true;
            cbEmailOAuthProvider.SelectedItem = newProvider == OAuthProvider.None
                ? null
                : OAuthProviderMetadata.Get(newProvider);
            _suppressSelectionHandling = false;
        }

        private void btnOAuthConfigure_Click(object sender, RoutedEventArgs e)
        {
            // Configure needs only the selected provider, not the batch, and does nothing when
            // none is selected.
            var meta = cbEmailOAuthProvider.SelectedItem as OAuthProviderMetadata.Info;
            if (meta is null)
                return;
            var owner = Window.GetWindow(this);
            OAuthProviderSelectionHelper.ShowSetupDialog(meta.Provider, owner);
        }

        // The batch's sign-in (password or OAuth) in its own dialog.
        private void btnEmailSettings_Click(object sender, RoutedEventArgs e)
        {
            var batch = GetBatch();
            if (batch is null)
                return;
            new EmailSettingsDialog(batch) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void btnSetImapFolder_Click(object sender, RoutedEventArgs e)
        {
            var selectedBatch = GetBatch();
            if (selectedBatch is null)
                return;
            // Server and EffectiveEmailUser must both be non-blank before the folder browser
            // opens.
            if (string.IsNullOrWhiteSpace(selectedBatch.EmailServer) ||
                string.IsNullOrWhiteSpace(selectedBatch.EffectiveEmailUser))
            {
                MessageBox.Show(Window.GetWindow(this), "Enter the Server and User first.",
                    "Select IMAP Folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // The browser starts from the batch's current EmailFolder value.
            var dlg = new ImapFolderBrowserDialog(selectedBatch,
                selectedBatch.EmailFolder)
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() == true)
            {
                // EmailFolder is replaced only when the dialog returns true.
                selectedBatch.EmailFolder = dlg.SelectedFolders;
            }
        }
    }
    /// <summary>
    /// Step view model titled "Download Emails"; it marks itself the current step when constructed
    /// and reports valid in every case.
    /// </summary>
    internal class WizardEmailVM :
        ControlLibrary.Wizard.Models.WizardStepViewModelBase<UserSettings>
    {
        public WizardEmailVM(UserSettings u) : base(u)
        {
            IsCurrentStep = true;
        }
        public override string DisplayName => "Download Emails";

        public override bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Only forwards to the base notification.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }
    }
}
