// Stand-in for Atalasoft DotImage's OCR (Atalasoft.Ocr, Atalasoft.Ocr.Tesseract): the engine hands
// each page to the system's `tesseract` command (Debian tesseract-ocr) and builds pages, regions,
// lines and words from its TSV output; translators write the recognised pages as text or as a
// searchable PDF (PDFsharp: the page image over its text lines). Its orientation detection gives the
// angle that turns a page upright. Deskew and despeckle use the stand-in's plain cleanup commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Channels;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.PdfDoc;
using PdfSharp.Drawing;
using PdfSharp.UniversalAccessibility;
using PS = PdfSharp.Pdf;

namespace Atalasoft.Ocr
{
	/// <summary>
	/// Translate takes each image of the source, recognises it and keeps a clone with its page,
	/// raising DocumentProgress after each one; if a handler sets Cancel, it returns without
	/// writing. Otherwise the last translator that supports the MIME type writes all pages, and the
	/// constructor registers the text translator before any others. Recognize clips and crops to
	/// the region, then runs Prepare: ImageTransformation, the chosen cleanup commands, the flip,
	/// then ImageSendOff. It saves the result as a temporary PNG and reads tesseract's TSV, which
	/// ReadTsv groups into regions by block and into lines by block, paragraph and line, shifting
	/// boxes by the region's corner.
	/// </summary>
	public class OcrException : Exception
	{
		public OcrException(string message) : base(message) { }
	}

	public class OcrPreprocessingOptions
	{
		public bool AutoRotate { get; set; }
		public bool Deskew { get; set; } = true;
		public bool Despeckle { get; set; }
		public bool ToBilevel { get; set; }
		public bool Invert { get; set; }
		public bool FlipLeftRight { get; set; }
	}

	public class OcrImagePreprocessingEventArgs : EventArgs
	{
		public OcrImagePreprocessingEventArgs(AtalaImage imageIn) { ImageIn = imageIn; }
		public AtalaImage ImageIn { get; }
		/// <summary>The image to go on with; left null, the incoming image goes on.</summary>
		public AtalaImage ImageOut { get; set; }
	}

	public delegate void OcrImagePreprocessingEventHandler(object sender, OcrImagePreprocessingEventArgs e);

	public enum OcrDocumentStage { Recognition }

	public class OcrDocumentProgressEventArgs : EventArgs
	{
		public OcrDocumentProgressEventArgs(OcrDocumentStage stage, int progress) { Stage = stage; Progress = progress; }
		public OcrDocumentStage Stage { get; }
		/// <summary>Percent of the document done.</summary>
		public int Progress { get; }
		public bool ProgressIsValid { get { return Progress >= 0; } }
		public bool Cancel { get; set; }
	}

	public delegate void OcrDocumentProgressEventHandler(object sender, OcrDocumentProgressEventArgs e);

	public class OcrWord
	{
		public string Text { get; internal set; }
		public Rectangle Bounds { get; internal set; }
	}

	public class OcrLine
	{
		public List<OcrWord> Words { get; } = new List<OcrWord>();
		public string Text { get { return string.Join(" ", Words.Select(w => w.Text)); } }
		public Rectangle Bounds { get { return Union(Words.Select(w => w.Bounds)); } }

		internal static Rectangle Union(IEnumerable<Rectangle> boxes)
		{
			Rectangle all = Rectangle.Empty;
			foreach (Rectangle box in boxes) all = all.IsEmpty ? box : Rectangle.Union(all, box);
			return all;
		}
	}

	public abstract class OcrRegion
	{
		public abstract Rectangle Bounds { get; }
	}

	public class OcrTextRegion : OcrRegion
	{
		public List<OcrLine> Lines { get; } = new List<OcrLine>();
		public override Rectangle Bounds { get { return OcrLine.Union(Lines.Select(l => l.Bounds)); } }
	}

	/// <summary>A table's cells, each a region; the command-line engine finds no tables.</summary>
	public class OcrTableRegion : OcrRegion
	{
		public OcrRegionCollection Cells { get; } = new OcrRegionCollection();
		public override Rectangle Bounds { get { return OcrLine.Union(Cells.Select(c => c.Bounds)); } }
	}

	public class OcrRegionCollection : List<OcrRegion> { }

	public class OcrPage
	{
		public OcrPage(int width, int height) { }
		public OcrRegionCollection Regions { get; } = new OcrRegionCollection();

		/// <summary>The page's text, a line each; <paramref name="separateRegions"/> puts a blank line between regions.</summary>
		public string GetTextString(bool separateRegions)
		{
			IEnumerable<string> regions = Regions.OfType<OcrTextRegion>().Select(r => string.Join(Environment.NewLine, r.Lines.Select(l => l.Text)));
			return string.Join(separateRegions ? Environment.NewLine + Environment.NewLine : Environment.NewLine, regions);
		}

		internal IEnumerable<OcrLine> Lines
		{
			get { return Regions.OfType<OcrTextRegion>().SelectMany(r => r.Lines); }
		}
	}

	/// <summary>Writes recognised pages in one output format.</summary>
	public abstract class OcrTranslator
	{
		internal abstract bool Supports(string mimeType);
		internal abstract void Write(OcrEngine engine, List<KeyValuePair<AtalaImage, OcrPage>> pages, Stream output);
	}

	public class OcrTranslatorCollection : List<OcrTranslator> { }

	/// <summary>Plain text, pages divided by a form feed.</summary>
	internal class TextTranslator : OcrTranslator
	{
		internal override bool Supports(string mimeType) { return mimeType == "text/plain"; }

		internal override void Write(OcrEngine engine, List<KeyValuePair<AtalaImage, OcrPage>> pages, Stream output)
		{
			byte[] text = Encoding.UTF8.GetBytes(string.Join("\f", pages.Select(p => p.Value.GetTextString(false))));
			output.Write(text, 0, text.Length);
		}
	}

	public enum PdfTranslatorOutputType { Pdf }
	public enum PdfDocumentType { Pdf, Pdfa }
	public enum PdfImageCompressionType { Ccitt4, Jpeg, Flate, Jpeg2000Lossless }
	public delegate PdfImageCompressionType PdfCompressionSelector(PixelFormat pixelFormat);

	/// <summary>A searchable PDF: each page image, with the recognised lines laid under it at their places.</summary>
	public class PdfTranslator : OcrTranslator
	{
		public PdfTranslatorOutputType OutputType { get; set; }
		public PdfDocumentType DocumentType { get; set; }
		public PdfCompressionSelector CompressionSelector { get; set; }
		public bool GenerateDefaultColorProfile { get; set; }
		public bool AutoPageRotation { get; set; }
		public bool UseCompressedObjectStreams { get; set; }

		internal override bool Supports(string mimeType) { return mimeType == "application/pdf"; }

		internal override void Write(OcrEngine engine, List<KeyValuePair<AtalaImage, OcrPage>> pages, Stream output)
		{
			PdfSupport.EnsureFonts();
			using (PS.PdfDocument document = new PS.PdfDocument())
			{
				if (DocumentType == PdfDocumentType.Pdfa) document.SetPdfA();
				document.Options.CompressContentStreams = UseCompressedObjectStreams;
				string fontName = engine.FontMapper != null ? engine.FontMapper.FontName : "Arial";
				foreach (KeyValuePair<AtalaImage, OcrPage> page in pages)
				{
					AtalaImage image = page.Key;
					double xres = image.Resolution.X > 0 ? image.Resolution.X : 96, yres = image.Resolution.Y > 0 ? image.Resolution.Y : 96;
					PS.PdfPage pdfPage = document.AddPage();
					pdfPage.Width = XUnit.FromPoint(image.Width * 72.0 / xres);
					pdfPage.Height = XUnit.FromPoint(image.Height * 72.0 / yres);
					using (XGraphics g = XGraphics.FromPdfPage(pdfPage))
					{
						// PDF/A in PDFsharp is tagged: each page's lines and image are drawn inside one paragraph.
						if (document.IsPdfA) UAManager.ForDocument(document).StructureBuilder.BeginElement(PdfBlockLevelElementTag.Paragraph);
						foreach (OcrLine line in page.Value.Lines)
						{
							Rectangle box = line.Bounds;
							double height = Math.Max(1, box.Height * 72.0 / yres);
							g.DrawString(line.Text, new XFont(fontName, height * 0.8), XBrushes.Black,
								new XRect(box.X * 72.0 / xres, box.Y * 72.0 / yres, box.Width * 72.0 / xres, height), XStringFormats.TopLeft);
						}
						using (XImage picture = PdfSupport.Picture(Encode(image)))
							g.DrawImage(picture, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
						if (document.IsPdfA) UAManager.ForDocument(document).StructureBuilder.End();
					}
				}
				document.Save(output, false);
			}
		}

		private byte[] Encode(AtalaImage image)
		{
			if (CompressionSelector == null || CompressionSelector(image.PixelFormat) != PdfImageCompressionType.Jpeg) return PdfSupport.Encode(image);
			MemoryStream ms = new MemoryStream();
			new JpegEncoder().Save(ms, image, null);
			return ms.ToArray();
		}
	}

	/// <summary>Names the font the text layer of a PDF is written in.</summary>
	public class InternalStaticFontMapper
	{
		public InternalStaticFontMapper(string fontName) { FontName = fontName; }
		public string FontName { get; }
	}

	/// <summary>Recognition through the `tesseract` command.</summary>
	public abstract class OcrEngine : IDisposable
	{
		private readonly string _dataPath;
		private bool _initialized;

		protected OcrEngine(string dataPath)
		{
			_dataPath = dataPath;
			Translators.Add(new TextTranslator());
		}

		public OcrPreprocessingOptions PreprocessingOptions { get; } = new OcrPreprocessingOptions();
		public CultureInfo RecognitionCulture { get; set; } = CultureInfo.GetCultureInfo("en");
		public OcrTranslatorCollection Translators { get; } = new OcrTranslatorCollection();
		public InternalStaticFontMapper FontMapper { get; set; }

		public event OcrDocumentProgressEventHandler DocumentProgress;
		/// <summary>Raised with each page before preprocessing.</summary>
		public event OcrImagePreprocessingEventHandler ImageTransformation;
		/// <summary>Raised with each page just before it goes to recognition.</summary>
		public event OcrImagePreprocessingEventHandler ImageSendOff;

		/// <summary>Checks that the command runs; throws when it is not installed.</summary>
		public void Initialize()
		{
			if (_initialized) return;
			Run("--version");
			_initialized = true;
		}

		public void ShutDown() { _initialized = false; }

		public void Dispose() { ShutDown(); }

		/// <summary>The languages with data in the engine's data folder.</summary>
		public CultureInfo[] GetSupportedRecognitionCultures()
		{
			List<CultureInfo> cultures = new List<CultureInfo>();
			foreach (string line in Run("--list-langs").Split('\n').Skip(1))
			{
				string code = line.Trim();
				CultureInfo culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.Name.Length > 0 && c.ThreeLetterISOLanguageName == code);
				if (culture != null && !cultures.Contains(culture)) cultures.Add(culture);
			}
			return cultures.ToArray();
		}

		public OcrPage Recognize(AtalaImage image) { return Recognize(image, new Rectangle(0, 0, image.Width, image.Height)); }

		/// <summary>Recognises the part of the image in <paramref name="region"/>; boxes are in the image's pixels.</summary>
		public OcrPage Recognize(AtalaImage image, Rectangle region)
		{
			Initialize();
			region = Rectangle.Intersect(region, new Rectangle(0, 0, image.Width, image.Height));
			OcrPage page = new OcrPage(image.Width, image.Height);
			if (region.Width <= 0 || region.Height <= 0) return page;
			AtalaImage part = region.Size == new Size(image.Width, image.Height) ? image : new CropCommand(region).Apply(image).Image;
			AtalaImage prepared = Prepare(part);
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
			try
			{
				using (Bitmap bitmap = prepared.ToBitmap()) bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
				string args = "\"" + file + "\" stdout -l " + LanguageCode() + (PreprocessingOptions.AutoRotate && HasData("osd") ? " --psm 1" : "");
				ReadTsv(Run(args + " -c tessedit_create_tsv=1 -c tessedit_create_txt=0"), page, region.Location);
			}
			finally
			{
				File.Delete(file);
				if (!ReferenceEquals(prepared, part)) prepared.Dispose();
				if (!ReferenceEquals(part, image)) part.Dispose();
			}
			return page;
		}

		/// <summary>The angle (0, 90, 180 or 270) that turns the page upright, from tesseract's orientation and
		/// script detection; 0 where it finds none (no osd data, too little text).</summary>
		public int GetUprightAngle(AtalaImage image)
		{
			Initialize();
			if (!HasData("osd")) return 0;
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
			try
			{
				using (Bitmap bitmap = image.ToBitmap()) bitmap.Save(file, System.Drawing.Imaging.ImageFormat.Png);
				System.Text.RegularExpressions.Match angle = System.Text.RegularExpressions.Regex.Match(Run("\"" + file + "\" stdout --psm 0"), @"Rotate: (\d+)");
				return angle.Success ? int.Parse(angle.Groups[1].Value) : 0;
			}
			catch (OcrException)
			{
				return 0;
			}
			finally
			{
				File.Delete(file);
			}
		}

		/// <summary>Recognises every image of the source and writes them with the translator for <paramref name="mimeType"/>.</summary>
		public void Translate(ImageSource source, string mimeType, Stream output)
		{
			OcrTranslator translator = Translators.LastOrDefault(t => t.Supports(mimeType));
			if (translator == null) throw new OcrException("No translator writes " + mimeType + ".");
			List<KeyValuePair<AtalaImage, OcrPage>> pages = new List<KeyValuePair<AtalaImage, OcrPage>>();
			int total = Math.Max(1, source.TotalImages);
			try
			{
				while (source.HasMoreImages())
				{
					AtalaImage image = source.AcquireNext();
					try { pages.Add(new KeyValuePair<AtalaImage, OcrPage>((AtalaImage)image.Clone(), Recognize(image))); }
					finally { source.Release(image); }
					OcrDocumentProgressEventArgs e = new OcrDocumentProgressEventArgs(OcrDocumentStage.Recognition, pages.Count * 100 / total);
					DocumentProgress?.Invoke(this, e);
					if (e.Cancel) return;
				}
				translator.Write(this, pages, output);
			}
			finally
			{
				foreach (KeyValuePair<AtalaImage, OcrPage> page in pages) page.Key.Dispose();
			}
		}

		private AtalaImage Prepare(AtalaImage image)
		{
			AtalaImage current = Raise(ImageTransformation, image);
			CompositeCommand commands = new CompositeCommand();
			if (PreprocessingOptions.Invert) commands.Commands.Add(new InvertCommand());
			if (PreprocessingOptions.Deskew) commands.Commands.Add(new AutoDeskewCommand());
			if (PreprocessingOptions.Despeckle) commands.Commands.Add(new DocumentDespeckleCommand());
			if (PreprocessingOptions.ToBilevel) commands.Commands.Add(new BinarizeCommand());
			if (commands.Commands.Count > 0) current = commands.Apply(current).Image;
			if (PreprocessingOptions.FlipLeftRight)
				using (Bitmap bitmap = current.ToBitmap())
				{
					bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
					current = AtalaImage.FromBitmap(bitmap, true);
				}
			return Raise(ImageSendOff, current);
		}

		private AtalaImage Raise(OcrImagePreprocessingEventHandler handler, AtalaImage image)
		{
			if (handler == null) return image;
			OcrImagePreprocessingEventArgs e = new OcrImagePreprocessingEventArgs(image);
			handler(this, e);
			return e.ImageOut ?? image;
		}

		private string LanguageCode()
		{
			string code = RecognitionCulture != null ? RecognitionCulture.ThreeLetterISOLanguageName : "eng";
			return HasData(code) ? code : "eng";
		}

		private bool HasData(string code)
		{
			return _dataPath == null ? Run("--list-langs").Split('\n').Any(l => l.Trim() == code) : File.Exists(Path.Combine(_dataPath, code + ".traineddata"));
		}

		// TSV columns: level page block par line word left top width height conf text; level 5 is a word.
		private static void ReadTsv(string tsv, OcrPage page, Point offset)
		{
			Dictionary<string, OcrTextRegion> blocks = new Dictionary<string, OcrTextRegion>();
			Dictionary<string, OcrLine> lines = new Dictionary<string, OcrLine>();
			foreach (string row in tsv.Split('\n').Skip(1))
			{
				string[] c = row.TrimEnd('\r').Split('\t');
				if (c.Length < 12 || c[0] != "5" || string.IsNullOrWhiteSpace(c[11])) continue;
				OcrTextRegion block;
				if (!blocks.TryGetValue(c[2], out block)) { block = new OcrTextRegion(); blocks[c[2]] = block; page.Regions.Add(block); }
				string lineKey = c[2] + "." + c[3] + "." + c[4];
				OcrLine line;
				if (!lines.TryGetValue(lineKey, out line)) { line = new OcrLine(); lines[lineKey] = line; block.Lines.Add(line); }
				line.Words.Add(new OcrWord
				{
					Text = c[11],
					Bounds = new Rectangle(int.Parse(c[6]) + offset.X, int.Parse(c[7]) + offset.Y, int.Parse(c[8]), int.Parse(c[9]))
				});
			}
		}

		private string Run(string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("tesseract", (_dataPath != null ? "--tessdata-dir \"" + _dataPath + "\" " : "") + arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
				StandardOutputEncoding = Encoding.UTF8
			};
			try
			{
				using (Process process = Process.Start(info))
				{
					System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
					string output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					if (process.ExitCode != 0) throw new OcrException("tesseract failed: " + error.Result.Trim());
					return output;
				}
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				throw new OcrException("The tesseract command is not installed: " + ex.Message);
			}
		}
	}
}

namespace Atalasoft.Ocr.Tesseract
{
	/// <summary>Tesseract 5 with the language data in the given folder.</summary>
	public class Tesseract5Engine : OcrEngine
	{
		public Tesseract5Engine(string dataPath) : base(dataPath) { }
	}

	/// <summary>Tesseract with the system's own language data.</summary>
	public class Tesseract3Engine : OcrEngine
	{
		public Tesseract3Engine() : base(null) { }
	}
}
