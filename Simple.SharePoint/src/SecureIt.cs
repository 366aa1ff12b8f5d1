/*
 * Turns Base64 text protected with DPAPI for the current Windows user into a read-only
 * SecureString, and turns that back into a plain string for callers that need one. Bad Base64 text
 * or data protected for another user comes back as an empty SecureString.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;

namespace Simple.SharePoint
{
    /// <summary>
    /// Passwords kept encrypted for the current Windows user (DPAPI, Base64 text).
    /// </summary>
    public static class SecureIt
    {
        /// <summary>The decrypted password; empty when the text can't be decrypted.</summary>
        public static SecureString DecryptString(string encryptedData)
        {
            var secure = new SecureString();
            try
            {
                foreach (var c in Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), null, DataProtectionScope.CurrentUser)))
                    secure.AppendChar(c);
            }
            catch (Exception)
            {
                // Drops any characters already appended, so no partial password is returned.
                secure.Clear();
            }
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing it, even when the conversion throws.
                Marshal.ZeroFreeBSTR(ptr);
            }
        }
    }
}
