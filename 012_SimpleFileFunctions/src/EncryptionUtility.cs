using System;
using System.Security.Cryptography;
using System.Text;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Protects short secrets (passwords, tokens) for the current user with the Windows data
	/// protection API, so only this user on this machine can read them back.
	/// </summary>
	public static class EncryptionUtility
	{
		/// <summary>
		/// The text encrypted for the current user, as Base64; an empty text stays empty.
		/// </summary>
		public static string EncryptString(ref string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return string.Empty;
			}

			byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
			return Convert.ToBase64String(data);
		}

		/// <summary>
		/// The text <see cref="EncryptString"/> encrypted; an empty text stays empty.
		/// </summary>
		public static string DecryptString(ref string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return string.Empty;
			}

			byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(data);
		}
	}
}
