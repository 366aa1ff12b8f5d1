using System.Windows;
using Simple.ControlLibrary.EML;
using Simple.ControlLibrary.OAuth;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Handles the choice of an OAuth provider for the email settings of a batch.
    /// </summary>
    internal static class OAuthProviderSelectionHelper
    {
        /// <summary>
        /// Applies the provider chosen by the user to the batch. The app registration dialog is
        /// shown for the provider; it is kept only when it is self-service and the dialog was confirmed.
        /// </summary>
        /// <param name="batch">The batch being configured.</param>
        /// <param name="selected">The chosen provider, or null when nothing is selected.</param>
        /// <param name="owner">Owner window of the registration dialog.</param>
        /// <returns>The provider now set on the batch.</returns>
        internal static OAuthProvider HandleProviderSelected(Batch batch, OAuthProvider? selected, Window owner)
        {
            // A null or None selection clears the provider on the batch without showing any
            // dialog.
            if (!selected.HasValue || selected.Value == OAuthProvider.None)
            {
                batch.EmailOAuthProvider = OAuthProvider.None;
                return OAuthProvider.None;
            }

            OAuthProviderMetadata.Info info = OAuthProviderMetadata.Get(selected.Value);
            // The registration dialog is shown even for providers that are not self-service; in
            // that case the entered values are still stored but the provider is not kept.
            bool configured = ShowSetupDialog(selected.Value, owner);
            // The provider is only kept when it is self-service and registration was confirmed;
            // any other outcome resets the batch to None.
            if (info != null && info.IsSelfService && configured)
            {
                batch.EmailOAuthProvider = selected.Value;
                return selected.Value;
            }

            batch.EmailOAuthProvider = OAuthProvider.None;
            return OAuthProvider.None;
        }

        /// <summary>
        /// Shows the app registration dialog for <paramref name="provider"/> and stores the entered values.
        /// </summary>
        /// <returns>True if the dialog was confirmed.</returns>
        internal static bool ShowSetupDialog(OAuthProvider provider, Window owner)
        {
            OAuthProviderMetadata.Info info = OAuthProviderMetadata.Get(provider);
            if (info == null)
                return false;

            // The dialog is seeded with the values already registered for the provider so
            // confirming without edits keeps them.
            var dialog = new AppRegistrationDialog(
                AppRegistrationProfile.ForEmail(info, OAuthAppRegistry.GetEffectiveRedirectUri(provider)),
                false,
                OAuthAppRegistry.GetClientId(provider),
                OAuthAppRegistry.GetTenantId(provider),
                OAuthAppRegistry.GetClientSecret(provider))
            {
                Owner = owner
            };

            if (dialog.ShowDialog() != true)
                return false;

            // Secret and tenant are only written when the provider uses them, so stale values for
            // unused fields stay as they were.
            OAuthAppRegistry.SetClientId(provider, dialog.ClientId);
            if (info.RequiresClientSecret)
                OAuthAppRegistry.SetClientSecret(provider, dialog.ClientSecret);
            if (info.RequiresTenantId)
                OAuthAppRegistry.SetTenantId(provider, dialog.TenantId);
            return true;
        }
    }
}
