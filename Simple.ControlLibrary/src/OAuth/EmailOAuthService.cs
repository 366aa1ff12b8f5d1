// Stand-in for the OAuth sign-in service of the e-mail input (Microsoft and Google accounts): the
// interactive sign-in and the token refresh are those services' and are not rebuilt here. A token
// provider hands the token stored in the job on as the access token; SignInAsync signs no one in.
using System;
using System.Threading.Tasks;

namespace Simple.ControlLibrary.OAuth
{
    public static class EmailOAuthService
    {
        /// <summary>The access tokens for an account of <paramref name="provider"/> whose stored token is <paramref name="tokenBlob"/>.</summary>
        public static Func<string> CreateTokenProvider(OAuthProvider provider, string tokenBlob)
        {
            if (provider == OAuthProvider.None) throw new ArgumentException("No OAuth provider is chosen.", "provider");
            if (string.IsNullOrEmpty(tokenBlob)) throw new ArgumentException("The account is not signed in.", "tokenBlob");
            return () => tokenBlob;
        }

        /// <summary>The outcome of an interactive sign-in.</summary>
        public sealed class SignInResult
        {
            public bool Success { get; set; }

            /// <summary>The token to store in the job.</summary>
            public string TokenBlob { get; set; }

            public string AccountEmail { get; set; }

            public string Error { get; set; }
        }

        /// <summary>Signs <paramref name="user"/> in with the service interactively (parented to <paramref name="ownerHandle"/>).</summary>
        public static Task<SignInResult> SignInAsync(OAuthProvider provider, string user, IntPtr ownerHandle)
        {
            string error = !OAuthAppRegistry.IsConfigured(provider)
                ? "No app is registered for this sign-in service."
                : "Interactive sign-in with " + provider + " is not available in this build.";
            return Task.FromResult(new SignInResult { Success = false, Error = error });
        }
    }
}
