using System;

namespace Simple.ControlLibrary.OAuth
{
    /// <summary>
    /// The app registration, scopes and token cache an <see cref="MsalTokenSource"/> signs in with.
    /// </summary>
    public sealed class MsalTokenSourceOptions
    {
        public string ClientId { get; set; }

        /// <summary>Tenant id or domain; "organizations" for any work or school account.</summary>
        public string TenantId { get; set; } = "organizations";

        /// <summary>When set, tokens are app-only (client credentials) and no user signs in.</summary>
        public string ClientSecret { get; set; }

        public string[] Scopes { get; set; }

        public MsalCacheStrategy Cache { get; set; }

        /// <summary>True when no user can complete an interactive sign-in.</summary>
        public Func<bool> IsUnattended { get; set; }

        public Action<string> Log { get; set; }

        /// <summary>The error an unattended run gets when the cached sign-in can't be renewed.</summary>
        public string UnattendedFailureMessage { get; set; }

        /// <summary>The sign-in host the authority is built on.</summary>
        public string Instance { get; set; } = "https://login.microsoftonline.com";
    }
}
