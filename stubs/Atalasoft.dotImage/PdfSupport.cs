// Shared helpers of the Atalasoft DotImage stand-in's PDF types: PDFsharp font lookup (the TrueType
// files of the machine), passwords, and images handed to PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace Atalasoft.PdfDoc
{
	internal static class PdfSupport
	{
		private class FontFiles : IFontResolver
		{
			private List<string> _files;

			public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
			{
				if (_files == null)
				{
					string[] folders = { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
						Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") };
					_files = folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
						.SelectMany(f => Directory.GetFiles(f, "*.ttf", SearchOption.AllDirectories)).ToList();
				}
				string style = bold && italic ? "bolditalic" : bold ? "bold" : italic ? "italic" : "";
				string family = Key(familyName);
				string file = Find(family + style) ?? Find(family) ?? Find(family + "regular") ?? Find("dejavusans" + style) ?? Find("dejavusans") ?? _files.FirstOrDefault();
				if (file == null) throw new InvalidOperationException("No TrueType font is installed for PDF text.");
				return new FontResolverInfo(file);
			}

			private string Find(string key) { return _files.FirstOrDefault(f => Key(Path.GetFileNameWithoutExtension(f)) == key); }
			private static string Key(string name) { return new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant(); }
			public byte[] GetFont(string faceName) { return File.ReadAllBytes(faceName); }
		}

		private static readonly object _lock = new object();

		internal static void EnsureFonts()
		{
			lock (_lock)
				if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FontFiles();
		}

		internal static string Text(SecureString secure)
		{
			if (secure == null || secure.Length == 0) return null;
			IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(secure);
			try { return Marshal.PtrToStringUni(p); }
			finally { Marshal.ZeroFreeGlobalAllocUnicode(p); }
		}

		internal static byte[] Read(string file)
		{
			using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return ImageDecoder.AllBytes(fs);
		}

		/// <summary>The image encoded for a PDF page: lossless PNG up to 8 bpp, JPEG for colour.</summary>
		internal static byte[] Encode(AtalaImage image)
		{
			ImageEncoder encoder = AtalaImage.GetPixelFormatDepth(image.PixelFormat) <= 8 ? (ImageEncoder)new PngEncoder() : new JpegEncoder();
			MemoryStream ms = new MemoryStream();
			encoder.Save(ms, image, null);
			return ms.ToArray();
		}

		internal static XImage Picture(byte[] encoded) { return XImage.FromStream(new MemoryStream(encoded)); }
	}
}
