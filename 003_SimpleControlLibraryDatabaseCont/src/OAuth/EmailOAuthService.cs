// Stand-in for the OAuth sign-in service of the e-mail input (Microsoft and Google accounts): the
// interactive sign-in and the token refresh are those services' and are not rebuilt here. A token
// provider hands the token stored in the job on as the access token.
using System;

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
    }
}
