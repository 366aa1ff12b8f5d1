/*
 * Shows a dialog that collects OAuth app registration values (client ID, tenant ID, client secret
 * and whether app-only authentication is used), with its layout set by an AppRegistrationProfile.
 * The constructor copies the incoming values into the public properties, then builds either a
 * self-service form or a contact-only message. In the form, the auth-mode radios drive
 * UpdateConditionalRows, which enables the credential fields and decides which redirect row and
 * note to show. SaveButton_Click validates the boxes, writes trimmed values back to the properties
 * and closes with true, while Cancel and OK close with false, so callers should read the
 * properties only after a true result.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Simple.ControlLibrary.OAuth;

namespace Simple.Settings.Wizard
{
    public partial class AppRegistrationDialog
    {
        /// <summary>
        /// Set once in the constructor and read by the build, validation and link methods.
        /// </summary>
        private readonly AppRegistrationProfile _profile;

        /// <summary>
        /// Each holds the value passed in until Save replaces it; a null string argument becomes an
        /// empty string.
        /// </summary>
        public bool UseAppOnly { get; private set; }
        public string ClientId { get; private set; }
        public string TenantId { get; private set; }
        public string ClientSecret { get; private set; }

        public AppRegistrationDialog(AppRegistrationProfile profile, bool useAppOnly, string clientId, string tenantId, string clientSecret)
        {
            InitializeComponent();
            if (profile == null) { throw new ArgumentNullException("profile"); }
            _profile = profile;
            if (!string.IsNullOrWhiteSpace(profile.Title)) { Title = profile.Title; }

            UseAppOnly = useAppOnly;
            ClientId = clientId ?? string.Empty;
            TenantId = tenantId ?? string.Empty;
            ClientSecret = clientSecret ?? string.Empty;

            if (profile.IsSelfService) { BuildSelfService(); }
            else { BuildContactOnly(); }

            // This waits for SourceInitialized so that an Owner assigned after construction,
            // before ShowDialog, is already set when the icon is copied.
            SourceInitialized += (s, e) => DialogIcon.ApplyFromOwner(this);
        }

        // Only a message telling the user whom to contact, with a single OK button.
        void BuildContactOnly()
        {
            SelfServicePanel.Visibility = Visibility.Collapsed;
            ContactPanel.Visibility = Visibility.Visible;
            SaveButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            OkButton.Visibility = Visibility.Visible;
            ContactMessageText.Text = _profile.ContactMessage ?? string.Empty;
            // The contact layout needs less room than the full form.
            Height = 220;
        }

        void BuildSelfService()
        {
            SelfServicePanel.Visibility = Visibility.Visible;
            ContactPanel.Visibility = Visibility.Collapsed;

            InstructionText.Text = _profile.Instruction ?? string.Empty;
            InstructionText.Visibility = string.IsNullOrWhiteSpace(_profile.Instruction) ? Visibility.Collapsed : Visibility.Visible;

            if (_profile.ShowAuthModeChoice)
            {
                AuthModePanel.Visibility = Visibility.Visible;
                UserAuthRadio.Content = _profile.UserAuthLabel;
                AppAuthRadio.Content = _profile.AppAuthLabel;
                UserAuthDescriptionText.Text = _profile.UserAuthDescription ?? string.Empty;
                AppAuthDescriptionText.Text = _profile.AppAuthDescription ?? string.Empty;
                // UpdateConditionalRows runs again at the end of this method, so the rows match
                // the initial choice whether or not setting IsChecked raises AuthMode_Changed
                // here.
                AppAuthRadio.IsChecked = UseAppOnly;
                UserAuthRadio.IsChecked = !UseAppOnly;
            }
            else
            {
                AuthModePanel.Visibility = Visibility.Collapsed;
            }

            RegisterAppButton.Visibility = string.IsNullOrWhiteSpace(_profile.RegistrationUrl) ? Visibility.Collapsed : Visibility.Visible;
            HelpLinkHost.Visibility = string.IsNullOrWhiteSpace(_profile.HelpUrl) ? Visibility.Collapsed : Visibility.Visible;
            HelpLinkText.Text = _profile.HelpLinkText ?? "Help";
            // The links row is hidden only when both the register button and the help link are
            // hidden.
            LinksPanel.Visibility = RegisterAppButton.Visibility == Visibility.Collapsed && HelpLinkHost.Visibility == Visibility.Collapsed
                ? Visibility.Collapsed : Visibility.Visible;

            ClientIdBox.Text = ClientId;
            // Example: a blank tenant with RequiresTenantId set shows "common". With
            // RequiresTenantId false, the box keeps the given value but is collapsed just below.
            TenantIdBox.Text = string.IsNullOrEmpty(TenantId) && _profile.RequiresTenantId ? "common" : TenantId;
            ClientSecretBox.Text = ClientSecret;

            Visibility tenantVisibility = _profile.RequiresTenantId ? Visibility.Visible : Visibility.Collapsed;
            TenantLabel.Visibility = tenantVisibility;
            TenantIdBox.Visibility = tenantVisibility;

            Visibility secretVisibility = _profile.RequiresClientSecret ? Visibility.Visible : Visibility.Collapsed;
            ClientSecretLabel.Visibility = secretVisibility;
            ClientSecretBox.Visibility = secretVisibility;

            RedirectUriText.Text = _profile.RedirectUri ?? string.Empty;
            UpdateConditionalRows();
        }

        void AuthMode_Changed(object sender, RoutedEventArgs e)
        {
            UpdateConditionalRows();
        }

        bool AppOnlySelected
        {
            // IsChecked is a nullable bool, so null counts as unchecked. When no choice is shown
            // this is false, whatever UseAppOnly was.
            get { return _profile.ShowAuthModeChoice && AppAuthRadio.IsChecked == true; }
        }

        void UpdateConditionalRows()
        {
            // CredentialsPanel stays null until InitializeComponent has created it, so an earlier
            // call leaves the controls alone.
            if (CredentialsPanel == null) { return; }

            bool appOnly = AppOnlySelected;
            // Credentials can be edited unless the choice is shown and user authentication is
            // picked.
            CredentialsPanel.IsEnabled = !_profile.ShowAuthModeChoice || appOnly;

            // Example: picking app-only shows AppOnlyNote and hides the redirect row, while user
            // mode with a RedirectUri shows the row with RedirectUriNote. The panel collapses when
            // both parts are hidden.
            string note = appOnly ? _profile.AppOnlyNote : _profile.RedirectUriNote;
            RedirectRow.Visibility = !appOnly && !string.IsNullOrWhiteSpace(_profile.RedirectUri) ? Visibility.Visible : Visibility.Collapsed;
            RedirectNoteText.Text = note ?? string.Empty;
            RedirectNoteText.Visibility = string.IsNullOrWhiteSpace(note) ? Visibility.Collapsed : Visibility.Visible;
            RedirectPanel.Visibility = RedirectRow.Visibility == Visibility.Collapsed && RedirectNoteText.Visibility == Visibility.Collapsed
                ? Visibility.Collapsed : Visibility.Visible;
        }

        void RegisterAppButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_profile.RegistrationUrl);
        }

        void HelpLink_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_profile.HelpUrl);
        }

        void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) { return; }
            try
            {
                // UseShellExecute hands the URL to the shell so the default browser opens it. Any
                // failure becomes a warning box instead of an exception.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open browser: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            bool appOnly = AppOnlySelected;
            // Fields are checked only when they are in use, so in user mode a blank form still
            // saves.
            if (!_profile.ShowAuthModeChoice || appOnly)
            {
                if (string.IsNullOrWhiteSpace(ClientIdBox.Text)) { Warn("Client ID is required."); return; }
                if (_profile.RequiresTenantId && string.IsNullOrWhiteSpace(TenantIdBox.Text)) { Warn("Tenant ID is required."); return; }
                if (_profile.RequiresClientSecret && string.IsNullOrWhiteSpace(ClientSecretBox.Text)) { Warn("Client Secret is required."); return; }
            }

            // When no choice is shown, UseAppOnly is saved as false.
            UseAppOnly = appOnly;
            ClientId = ClientIdBox.Text.Trim();
            // Example: with RequiresTenantId set and a blank box, which can happen in user mode
            // because validation is skipped, the saved tenant is "common". Without
            // RequiresTenantId the tenant is cleared.
            TenantId = _profile.RequiresTenantId
                ? (string.IsNullOrWhiteSpace(TenantIdBox.Text) ? "common" : TenantIdBox.Text.Trim())
                : string.Empty;
            ClientSecret = _profile.RequiresClientSecret ? ClientSecretBox.Text.Trim() : string.Empty;
            DialogResult = true;
            Close();
        }

        void Warn(string message)
        {
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The contact-only dialog collects nothing, so it closes with false, the same as
            // Cancel.
            DialogResult = false;
            Close();
        }
    }
}
