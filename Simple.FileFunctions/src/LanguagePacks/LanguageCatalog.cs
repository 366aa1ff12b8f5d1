using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Simple.FileFunctions.LanguagePacks
{
	/// <summary>
	/// The language packs an engine can have: for Tesseract those the program comes with and
	/// those installed; for the other engines what their data folder holds.
	/// </summary>
	public class LanguageCatalog
	{
		public readonly List<LanguagePack> Packs = new List<LanguagePack>();

		/// <summary>The Tesseract catalogue.</summary>
		public static LanguageCatalog Current
		{
			get { return CurrentFor(LanguagePackEngine.Tesseract); }
		}

		public static LanguageCatalog CurrentFor(LanguagePackEngine engine)
		{
			LanguageCatalog catalog = new LanguageCatalog();
			IEnumerable<string> entries;
			if (engine == LanguagePackEngine.Tesseract)
				entries = LanguagePackStore.SeedFolders().Concat(new[] { LanguagePackStore.Root }).Where(Directory.Exists)
					.SelectMany(f => Directory.GetFiles(f, "*" + LanguagePackStore.TesseractExtension));
			else
			{
				string folder = LanguagePackStore.DataFolderFor(engine);
				entries = Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder) : new string[0];
			}
			foreach (string entry in entries)
			{
				string code = engine == LanguagePackEngine.Tesseract ? Path.GetFileNameWithoutExtension(entry) : Path.GetFileName(entry);
				if (catalog.ByCode(code) == null)
					catalog.Packs.Add(new LanguagePack(engine, code, NameOf(code), File.Exists(entry) ? new FileInfo(entry).Length : 0L));
			}
			return catalog;
		}

		/// <summary>The packs that are languages (not Tesseract's orientation or equation data).</summary>
		public IEnumerable<LanguagePack> SelectablePacks
		{
			get { return Packs.Where(p => !LanguagePackStore.NotLanguages.Contains(p.Code)); }
		}

		public LanguagePack ByCode(string code)
		{
			return Packs.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// A pack's language name: the English name of the language its ISO 639 code names,
		/// with any variant after '_' in brackets (<c>deu</c> German, <c>ita_old</c> Italian (old)).
		/// </summary>
		internal static string NameOf(string code)
		{
			string[] parts = code.Split(new[] { '_' }, 2);
			CultureInfo culture = CultureOf(parts[0]);
			if (culture == null)
				return code;
			return parts.Length > 1 ? culture.EnglishName + " (" + parts[1] + ")" : culture.EnglishName;
		}

		internal static CultureInfo CultureOf(string iso)
		{
			return CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.Name.Length > 0 &&
				(string.Equals(c.ThreeLetterISOLanguageName, iso, StringComparison.OrdinalIgnoreCase) ||
				 string.Equals(c.TwoLetterISOLanguageName, iso, StringComparison.OrdinalIgnoreCase)));
		}
	}
}
