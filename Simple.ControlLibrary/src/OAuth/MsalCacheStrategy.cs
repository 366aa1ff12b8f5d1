using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace Simple.ControlLibrary.OAuth
{
    /// <summary>
    /// Where an <see cref="MsalTokenSource"/> keeps the signed-in user's tokens between runs.
    /// </summary>
    public sealed class MsalCacheStrategy
    {
        private static readonly object FileLock = new object();

        private MsalCacheStrategy(string path)
        {
            Path = path;
        }

        /// <summary>The cache file (encrypted for the current Windows user).</summary>
        public string Path { get; }

        /// <summary>A cache file; a bare name is kept in the user's local application data folder.</summary>
        public static MsalCacheStrategy File(string fileName)
        {
            return new MsalCacheStrategy(System.IO.Path.IsPathRooted(fileName) ? fileName
                : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), fileName));
        }

        internal void Bind(ITokenCache cache)
        {
            cache.SetBeforeAccess(args =>
            {
                lock (FileLock)
                    if (System.IO.File.Exists(Path))
                        args.TokenCache.DeserializeMsalV3(ProtectedData.Unprotect(System.IO.File.ReadAllBytes(Path), null, DataProtectionScope.CurrentUser));
            });
            cache.SetAfterAccess(args =>
            {
                if (!args.HasStateChanged)
                    return;
                lock (FileLock)
                    System.IO.File.WriteAllBytes(Path, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
            });
        }
    }
}
