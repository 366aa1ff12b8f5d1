namespace Simple.FileFunctions
{
	/// <summary>
	/// Protects the API secrets of the cloud OCR and LLM settings in job files. Protect gives the
	/// same stored value for the same secret (the settings compare stored values to see a change).
	/// </summary>
	public static class ApiSecretProtection
	{
		public static string Protect(string plainText)
		{
			return EncryptionUtility.EncryptString(ref plainText);
		}

		/// <summary>The secret; a value stored unprotected comes back as it is.</summary>
		public static string Unprotect(string storedValue)
		{
			return EncryptionUtility.DecryptString(ref storedValue);
		}
	}
}
