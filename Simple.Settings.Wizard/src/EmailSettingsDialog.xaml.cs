/*
 * Edits the email credentials of a batch, using either a user name and password or an OAuth
 * sign-in with a chosen provider. The constructor loads the password box, provider combo and OAuth
 * check box from the batch, then shows the matching panel. Choosing a provider goes through
 * OAuthProviderSelectionHelper, and the combo is then reset to the provider it kept. A shared flag
 * stops that reset from running the selection handler again. Sign-in, sign-out, provider choice
 * and the check box write to the batch as they happen, and the OK handler sets the auth type and
 * password last.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Simple.ControlLibrary;
using Simple.ControlLibrary.EML;
using Simple.ControlLibrary.OAuth;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Dialog used to configure the email settings for a batch.
    /// </summary>
    public partial class EmailSettingsDialog : Window
    {
        // The batch being configured.
        private readonly Batch _settings;

        /// <summary>
        /// Set while the provider combo is changed from code so the selection handler ignores it.
        /// </summary>
        private bool _suppressSelectionHandling;

        /// <summary>
        /// EmailSettingsDialog Constructor
        /// </summary>
        /// <param name="settings">The <see cref="Batch"/> to be configured.</param>
        public EmailSettingsDialog(Batch settings)
        {
            InitializeComponent();
            _settings = settings;
            DataContext = _settings;
            // PasswordBox.Password is not a dependency property, so it cannot be bound through
            // DataContext. It is copied in here and copied back out in OkButton_Click.
            PassBox.Password = settings.EmailPasswordValue;   // Display the password in the dialog

            BuildProviderOptions();
            UseOAuthCheckBox.IsChecked = _settings.EmailUseOAuth;
            // Called directly because setting IsChecked to a value it already holds raises no
            // change event. Without this call the panels could start in the wrong state.
            UpdatePanelVisibility();
        }

        /// <summary>Build the combo box provider and show the good setting</summary>
        private void BuildProviderOptions()
        {
            var providers = new List<OAuthProviderMetadata.Info>(OAuthProviderMetadata.AllProviders);
            ProviderCombo.ItemsSource = providers;

            // Without the flag, this assignment from code would run ProviderCombo_SelectionChanged
            // and open the setup dialog while the window is still being built. OAuthProvider.None
            // maps to null, so the combo shows no selection.
            _suppressSelectionHandling = true;
            ProviderCombo.SelectedItem = _settings.EmailOAuthProvider == OAuthProvider.None
                ? null : OAuthProviderMetadata.Get(_settings.EmailOAuthProvider);
            _suppressSelectionHandling = false;
            // Must follow the selection, because UpdateSignedInText reads
            // ProviderCombo.SelectedItem.
            UpdateSignedInText();
        }

        /// <summary>Update the panel visibility (log and pwd or OAuth)</summary>
        private void UpdatePanelVisibility()
        {
            // IsChecked is a bool?, so comparing it to true treats the indeterminate null state as
            // unchecked.
            bool useOAuth = UseOAuthCheckBox.IsChecked == true;
            BasicPanel.Visibility  = useOAuth ? Visibility.Collapsed : Visibility.Visible;
            OAuthPanel.Visibility  = useOAuth ? Visibility.Visible   : Visibility.Collapsed;
        }

        #region Event Handler

        /// <summary>Handles the CheckedChanged event of the UseOAuthCheckBox</summary>
        private void UseOAuthCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            _settings.EmailUseOAuth = UseOAuthCheckBox.IsChecked == true;
            UpdatePanelVisibility();
        }

        /// <summary>Handles the SelectionChanged event of the ProviderCombo</summary>
        private void ProviderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionHandling) 
                return;

            var selected = ProviderCombo.SelectedItem as OAuthProviderMetadata.Info;
            // The helper returns the provider it actually kept on the batch. For example, if the
            // user picks a provider and then cancels its setup dialog, it returns None and the
            // combo is cleared below.
            var resulting = OAuthProviderSelectionHelper.HandleProviderSelected(
                _settings, selected?.Provider, this);

            // Re-selecting under the flag keeps this assignment from calling the handler again,
            // which would reopen the setup dialog.
            _suppressSelectionHandling = true;
            ProviderCombo.SelectedItem = resulting == OAuthProvider.None
                ? null : OAuthProviderMetadata.Get(resulting);
            _suppressSelectionHandling = false;

            UpdateSignedInText();
        }

        /// <summary>Update the sign in text</summary>
        private void UpdateSignedInText()
        {
            var selected = ProviderCombo.SelectedItem as OAuthProviderMetadata.Info;
            if (selected == null)
            {
                SignedInText.Text = "No provider selected.";
                SignInButton.IsEnabled  = false;
                ConfigureButton.IsEnabled = false;
                return;
            }

            // All three conditions must hold. A token saved for another provider, or an auth type
            // that is still Basic, shows "Not signed in." for the selected provider.
            bool signedInForThis = _settings.EmailAuthType == EmailAuthenticationType.OAuth
                                   && _settings.EmailOAuthProvider == selected.Provider
                                   && !string.IsNullOrEmpty(_settings.EmailOAuthTokenValue);
            SignedInText.Text = signedInForThis
                ? $"Signed in as: {_settings.EmailOAuthAccount}"
                : "Not signed in.";

            // Signing in needs an app registration for the provider. Configure stays enabled so
            // that one can be entered.
            SignInButton.IsEnabled  = OAuthAppRegistry.IsConfigured(selected.Provider);
            ConfigureButton.IsEnabled = true;   // user always can configure or change service
        }

        /// <summary>Handles the Click event of the ConfigureButton</summary>
        private void ConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = ProviderCombo.SelectedItem as OAuthProviderMetadata.Info;
            if (selected == null)
                return;

            // Refreshed because the dialog may have just registered the provider, which changes
            // whether SignInButton is enabled.
            OAuthProviderSelectionHelper.ShowSetupDialog(selected.Provider, this);
            UpdateSignedInText();
        }

        /// <summary>Handles the Click event of the SignInButton</summary>
        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedProvider = ProviderCombo.SelectedItem as OAuthProviderMetadata.Info;
            if (selectedProvider == null) 
                return;
            // Both buttons are disabled during the await so that a second sign-in or a sign-out
            // cannot start meanwhile.
            SignInButton.IsEnabled  = false;
            SignOutButton.IsEnabled = false;
            BusyIndicator.Visibility = Visibility.Visible;
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                EmailOAuthService.SignInResult signInResult = await EmailOAuthService.SignInAsync(
                        selectedProvider.Provider, _settings.EmailUser, hwnd);
                if (signInResult.Success)
                {
                    // The auth type is set to OAuth at once so that the check in
                    // UpdateSignedInText passes right after sign-in.
                    _settings.EmailAuthType        = EmailAuthenticationType.OAuth;
                    _settings.EmailOAuthProvider   = selectedProvider.Provider;
                    _settings.EmailOAuthTokenValue = signInResult.TokenBlob;
                    _settings.EmailOAuthAccount    = signInResult.AccountEmail;
                    UpdateSignedInText();
                }
                else
                    
                {
                    MessageBox.Show(this, $"Sign-in failed: {signInResult.Error}", "Email Settings",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // Runs after success and after failure alike. Sign-in is re-enabled only if the
                // provider is still registered.
                SignInButton.IsEnabled   = OAuthAppRegistry.IsConfigured(selectedProvider.Provider);
                SignOutButton.IsEnabled  = true;
                BusyIndicator.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>Handles the Click event of the SignOutButton</summary>
        private void SignOutButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the token and account are cleared, and the provider and auth type are kept. The
            // empty token alone is enough to make UpdateSignedInText show "Not signed in." and to
            // make OK refuse to save in OAuth mode.
            _settings.EmailOAuthTokenValue = "";
            _settings.EmailOAuthAccount    = "";
            UpdateSignedInText();
        }

        /// <summary>Handles the Click event of the OkButton</summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (UseOAuthCheckBox.IsChecked != true)
            {
                // keep the basic password path.
                _settings.EmailAuthType        = EmailAuthenticationType.Basic;
                // The password is copied back only on the basic path. When OAuth is chosen, the
                // stored password is left unchanged.
                _settings.EmailPasswordValue = PassBox.Password;
            }
            else
            {
                var selectedProvider = ProviderCombo.SelectedItem as OAuthProviderMetadata.Info;
                // For example, a token obtained for one provider while the combo now shows another
                // gives this warning, and the dialog stays open.
                if (selectedProvider == null
                    || string.IsNullOrEmpty(_settings.EmailOAuthTokenValue)
                    || _settings.EmailOAuthProvider != selectedProvider.Provider)
                {
                    MessageBox.Show(this,
                        "Please select a provider and sign in before saving.",
                        "Email Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _settings.EmailAuthType      = EmailAuthenticationType.OAuth;
                _settings.EmailOAuthProvider = selectedProvider.Provider;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>Handles the Click event of the CancelButton</summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the auth type and password are held back until OK. The token, account, provider
            // and OAuth flag written earlier remain on the batch.
            DialogResult = false;
            Close();
        }

        #endregion
    }
}
