using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Encrypts the secrets job files and machine settings keep (passwords, data sources, tokens):
	/// AES-256 under the program's key, stored as Base64 of the IV and the cipher text. The IV is
	/// derived from the text, so the same text always gives the same stored value.
	/// </summary>
	public static class EncryptionUtility
	{
		private static readonly byte[] Key = new Rfc2898DeriveBytes("Simple.FileFunctions.EncryptionUtility",
			Encoding.UTF8.GetBytes("JalnoNix.Settings"), 1000).GetBytes(32);

		/// <summary>Encrypts the text; <paramref name="text"/> is set to the stored form, which is also returned.</summary>
		public static string EncryptString(ref string text)
		{
			if (string.IsNullOrEmpty(text)) return text;

			byte[] plain = Encoding.UTF8.GetBytes(text);
			byte[] iv = new byte[16];
			using (HMACSHA256 mac = new HMACSHA256(Key))
			{
				Array.Copy(mac.ComputeHash(plain), iv, iv.Length);
			}

			using (Aes aes = Aes.Create())
			using (MemoryStream stored = new MemoryStream())
			{
				stored.Write(iv, 0, iv.Length);
				using (CryptoStream crypto = new CryptoStream(stored, aes.CreateEncryptor(Key, iv), CryptoStreamMode.Write))
				{
					crypto.Write(plain, 0, plain.Length);
				}
				text = Convert.ToBase64String(stored.ToArray());
			}
			return text;
		}

		/// <summary>
		/// Decrypts a stored value; <paramref name="text"/> is set to the plain text, which is also
		/// returned. A value this class did not encrypt is returned as it is.
		/// </summary>
		public static string DecryptString(ref string text)
		{
			if (string.IsNullOrEmpty(text) || !text.IsBase64String()) return text;

			byte[] stored = Convert.FromBase64String(text);
			if (stored.Length < 32 || stored.Length % 16 != 0) return text;

			try
			{
				byte[] iv = new byte[16];
				Array.Copy(stored, iv, iv.Length);
				using (Aes aes = Aes.Create())
				using (ICryptoTransform decryptor = aes.CreateDecryptor(Key, iv))
				{
					text = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(stored, 16, stored.Length - 16));
				}
			}
			catch (CryptographicException)
			{
				// Base64 that is no cipher text of ours (e.g. a plain password): kept as it is.
			}
			return text;
		}
	}
}
