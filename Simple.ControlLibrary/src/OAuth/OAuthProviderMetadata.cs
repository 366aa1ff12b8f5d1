using System.Collections.Generic;
using System.Linq;

namespace Simple.ControlLibrary.OAuth
{
    /// <summary>What the e-mail settings need to know of each OAuth sign-in service.</summary>
    public static class OAuthProviderMetadata
    {
        public sealed class Info
        {
            public OAuthProvider Provider { get; internal set; }

            public string DisplayName { get; internal set; }

            /// <summary>Whether the customer registers the app (client id) with the service themselves.</summary>
            public bool IsSelfService { get; internal set; }

            public bool RequiresClientSecret { get; internal set; }

            public bool RequiresTenantId { get; internal set; }

            /// <summary>Where an app is registered with the service.</summary>
            public string RegistrationUrl { get; internal set; }

            public override string ToString()
            {
                return DisplayName;
            }
        }

        private static readonly List<Info> Providers = new List<Info>
        {
            new Info { Provider = OAuthProvider.Microsoft, DisplayName = "Microsoft 365 / Outlook.com", IsSelfService = true, RequiresClientSecret = false, RequiresTenantId = true, RegistrationUrl = "https://entra.microsoft.com/#view/Microsoft_AAD_RegisteredApps/ApplicationsListBlade" },
            new Info { Provider = OAuthProvider.Google, DisplayName = "Google (Gmail)", IsSelfService = true, RequiresClientSecret = true, RequiresTenantId = false, RegistrationUrl = "https://console.cloud.google.com/apis/credentials" }
        };

        /// <summary>The services an account can sign in with (not None).</summary>
        public static IEnumerable<Info> AllProviders
        {
            get { return Providers; }
        }

        /// <summary>The service's entry; null for None.</summary>
        public static Info Get(OAuthProvider provider)
        {
            return Providers.FirstOrDefault(p => p.Provider == provider);
        }
    }
}
