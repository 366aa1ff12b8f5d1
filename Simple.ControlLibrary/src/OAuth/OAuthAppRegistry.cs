using Simple.FileFunctions;

namespace Simple.ControlLibrary.OAuth
{
    /// <summary>
    /// The app registration (client id, tenant, secret) this computer's user entered for each
    /// sign-in service, kept in the user's settings (section OAuth\&lt;provider&gt;); the secret is
    /// stored protected.
    /// </summary>
    public static class OAuthAppRegistry
    {
        /// <summary>The redirect address of the desktop sign-in (the loopback address MSAL and Google use).</summary>
        public const string DefaultRedirectUri = "http://localhost";

        private static string Section(OAuthProvider provider)
        {
            return "OAuth\\" + provider;
        }

        /// <summary>Whether a client id is registered for the service (and a secret, where it needs one).</summary>
        public static bool IsConfigured(OAuthProvider provider)
        {
            OAuthProviderMetadata.Info info = OAuthProviderMetadata.Get(provider);
            if (info == null || string.IsNullOrWhiteSpace(GetClientId(provider))) return false;
            return !info.RequiresClientSecret || !string.IsNullOrWhiteSpace(GetClientSecret(provider));
        }

        /// <summary>The redirect address to register: the one stored for the service, else the default.</summary>
        public static string GetEffectiveRedirectUri(OAuthProvider provider)
        {
            string uri = Reg32.GetVBSetting("RedirectUri", Section(provider), string.Empty);
            return string.IsNullOrWhiteSpace(uri) ? DefaultRedirectUri : uri;
        }

        public static string GetClientId(OAuthProvider provider)
        {
            return Reg32.GetVBSetting("ClientId", Section(provider), string.Empty);
        }

        public static void SetClientId(OAuthProvider provider, string clientId)
        {
            Reg32.SetVBSetting("ClientId", Section(provider), (clientId ?? string.Empty).Trim());
        }

        public static string GetTenantId(OAuthProvider provider)
        {
            return Reg32.GetVBSetting("TenantId", Section(provider), string.Empty);
        }

        /// <summary>Stores the tenant; blank means "common" (any organisation or personal account).</summary>
        public static void SetTenantId(OAuthProvider provider, string tenantId)
        {
            Reg32.SetVBSetting("TenantId", Section(provider), string.IsNullOrWhiteSpace(tenantId) ? "common" : tenantId.Trim());
        }

        public static string GetClientSecret(OAuthProvider provider)
        {
            string stored = Reg32.GetVBSetting("ClientSecret", Section(provider), string.Empty);
            return string.IsNullOrEmpty(stored) ? string.Empty : ApiSecretProtection.Unprotect(stored);
        }

        public static void SetClientSecret(OAuthProvider provider, string clientSecret)
        {
            Reg32.SetVBSetting("ClientSecret", Section(provider), string.IsNullOrEmpty(clientSecret) ? string.Empty : ApiSecretProtection.Protect(clientSecret));
        }
    }
}
