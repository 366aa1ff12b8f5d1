using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Simple.FileFunctions.LanguagePacks
{
	/// <summary>
	/// How FineReader's language names (e.g. <c>GermanNewSpelling</c>, <c>PortugueseBrazilian</c>)
	/// map onto its language packs, coded by ISO 639 like Tesseract's.
	/// </summary>
	public static class FineReaderLanguages
	{
		private static readonly string[] CjkLanguages = { "Chinese", "Japanese", "Korean" };

		/// <summary>The files of the one CJK pack, in FineReader's data folder.</summary>
		public static readonly string[] CjkFiles = CjkLanguages.Select(l => l + ".dat").ToArray();

		public static bool RequiresCjk(string language)
		{
			return CjkLanguages.Any(l => language.StartsWith(l, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The code among <paramref name="codes"/> of the pack holding the language's dictionary:
		/// the language whose English name the FineReader name starts with (the longest such);
		/// null when no pack holds it.
		/// </summary>
		public static string DictionaryFor(string language, List<string> codes)
		{
			CultureInfo culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
				.Where(c => c.Name.Length > 0 && language.StartsWith(c.EnglishName, StringComparison.OrdinalIgnoreCase))
				.OrderByDescending(c => c.EnglishName.Length).FirstOrDefault();
			if (culture == null)
				return null;
			return codes.FirstOrDefault(c => string.Equals(c, culture.ThreeLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));
		}
	}
}
