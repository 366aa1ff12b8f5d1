using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Simple.FileFunctions.LanguagePacks
{
	/// <summary>
	/// Where the OCR language data lives: Tesseract's <c>*.traineddata</c> in <see cref="Root"/>,
	/// each other engine's packs in a folder beside it.
	/// </summary>
	public static class LanguagePackStore
	{
		internal const string TesseractExtension = ".traineddata";
		// Tesseract data that is no language: orientation and script detection, equations.
		internal static readonly string[] NotLanguages = { "osd", "equ" };

		private static string DataFolder
		{
			get { return Folders.GetWritableAppDataPath("JalnoNix"); }
		}

		/// <summary>Tesseract's data folder.</summary>
		public static string Root
		{
			get { return Path.Combine(DataFolder, "tessdata"); }
		}

		public static string DataFolderFor(LanguagePackEngine engine)
		{
			return engine == LanguagePackEngine.Tesseract ? Root : Path.Combine(DataFolder, engine.ToString());
		}

		/// <summary>
		/// The folders the program's own Tesseract data comes from: <c>tessdata</c> beside the
		/// program, and what the system's Tesseract packages installed.
		/// </summary>
		internal static IEnumerable<string> SeedFolders()
		{
			List<string> folders = new List<string> { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tessdata") };
			const string system = "/usr/share/tesseract-ocr";
			if (Directory.Exists(system))
				folders.AddRange(Directory.GetDirectories(system).Select(v => Path.Combine(v, "tessdata")));
			return folders.Where(Directory.Exists);
		}

		/// <summary>Copies the data the program comes with into <see cref="Root"/> where it is missing.</summary>
		public static void EnsureSeeded()
		{
			Directory.CreateDirectory(Root);
			foreach (string folder in SeedFolders())
				foreach (string file in Directory.GetFiles(folder, "*" + TesseractExtension))
				{
					string target = Path.Combine(Root, Path.GetFileName(file));
					if (!File.Exists(target))
						File.Copy(file, target);
				}
		}

		/// <summary>The codes of the Tesseract languages in <see cref="Root"/>.</summary>
		public static List<string> InstalledCodes()
		{
			if (!Directory.Exists(Root))
				return new List<string>();
			return Directory.GetFiles(Root, "*" + TesseractExtension).Select(Path.GetFileNameWithoutExtension)
				.Where(c => !NotLanguages.Contains(c)).ToList();
		}

		public static bool IsInstalled(string code)
		{
			return File.Exists(Path.Combine(Root, code + TesseractExtension));
		}

		public static bool IsInstalled(LanguagePack pack)
		{
			if (pack.Engine == LanguagePackEngine.Tesseract)
				return IsInstalled(pack.Code);
			string path = Path.Combine(DataFolderFor(pack.Engine), pack.Code);
			return Directory.Exists(path) || File.Exists(path);
		}
	}
}
