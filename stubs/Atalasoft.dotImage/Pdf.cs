// Stand-in for Atalasoft DotImage's PDF codec (Atalasoft.Imaging.Codec.Pdf and PdfEncoder). The
// rasterizer is a plain one: a white page at the asked resolution with the page's images (decoded
// by PdfPig) and its text glyphs drawn in place; vector art and annotations are not drawn. The
// encoder writes one image per page with PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.PdfDoc;
using PdfSharp.Drawing;
using PigDocument = UglyToad.PdfPig.PdfDocument;
using PigPage = UglyToad.PdfPig.Content.Page;

namespace Atalasoft.Imaging.Codec.Pdf
{
	public enum AnnotationRenderSettings { None, All }

	public class RenderSettings
	{
		public AnnotationRenderSettings AnnotationSettings { get; set; } = AnnotationRenderSettings.All;
	}

	public class PdfDecoder : MultiFramedImageDecoder
	{
		public int Resolution { get; set; } = 96;
		public string Password { get; set; }
		public RenderSettings RenderSettings { get; set; } = new RenderSettings();

		public override bool IsValidFormat(Stream stream)
		{
			return Encoding.ASCII.GetString(Head(stream, 1024)).Contains("%PDF-");
		}

		public override int GetFrameCount(Stream stream)
		{
			using (PigDocument doc = PdfRasterizer.Open(AllBytes(stream), Password)) return doc.NumberOfPages;
		}

		public override ImageInfo GetImageInfo(Stream stream) { return GetImageInfo(stream, 0); }

		public override ImageInfo GetImageInfo(Stream stream, int frameIndex)
		{
			using (PigDocument doc = PdfRasterizer.Open(AllBytes(stream), Password))
			{
				PigPage page = doc.GetPage(frameIndex + 1);
				Size size = new Size(PdfRasterizer.Pixels(page.Width, Resolution), PdfRasterizer.Pixels(page.Height, Resolution));
				return new ImageInfo(size, 24, new Dpi(Resolution, Resolution, ResolutionUnit.DotsPerInch), doc.NumberOfPages);
			}
		}

		public override AtalaImage Read(Stream stream, ProgressEventHandler progress) { return Read(stream, 0, progress); }

		/// <summary>
		/// The progress handler is never called in this stub, while DotImage's decoders raise it as
		/// a frame is read; the same holds for the Read overload above and for the encoder's Save
		/// overloads.
		/// </summary>
		public override AtalaImage Read(Stream stream, int frameIndex, ProgressEventHandler progress)
		{
			return PdfRasterizer.Render(AllBytes(stream), frameIndex, Resolution, Password);
		}
	}

	internal static class PdfRasterizer
	{
		internal static PigDocument Open(byte[] bytes, string password)
		{
			UglyToad.PdfPig.ParsingOptions options = new UglyToad.PdfPig.ParsingOptions { UseLenientParsing = true };
			if (!string.IsNullOrEmpty(password)) options.Password = password;
			return PigDocument.Open(bytes, options);
		}

		internal static int Pixels(double points, int resolution) { return Math.Max(1, (int)Math.Ceiling(points / 72.0 * resolution)); }

		internal static AtalaImage Render(byte[] bytes, int frame, int resolution, string password)
		{
			if (resolution <= 0) throw new ArgumentOutOfRangeException("resolution");
			using (PigDocument doc = Open(bytes, password))
			{
				PigPage page = doc.GetPage(frame + 1);
				double scale = resolution / 72.0;
				using (Bitmap bitmap = new Bitmap(Pixels(page.Width, resolution), Pixels(page.Height, resolution), System.Drawing.Imaging.PixelFormat.Format24bppRgb))
				{
					using (Graphics g = Graphics.FromImage(bitmap))
					{
						g.Clear(Color.White);
						foreach (UglyToad.PdfPig.Content.IPdfImage picture in page.GetImages())
						{
							Image decoded = Decode(picture);
							if (decoded == null) continue;
							using (decoded)
							{
								UglyToad.PdfPig.Core.PdfRectangle b = picture.Bounds;
								g.DrawImage(decoded, new RectangleF((float)(b.Left * scale), (float)((page.Height - b.Top) * scale), (float)(b.Width * scale), (float)(b.Height * scale)));
							}
						}
						DrawText(g, page, scale);
					}
					AtalaImage image = AtalaImage.FromBitmap(bitmap, true);
					image.Resolution = new Dpi(resolution, resolution, ResolutionUnit.DotsPerInch);
					return image;
				}
			}
		}

		private static Image Decode(UglyToad.PdfPig.Content.IPdfImage picture)
		{
			try
			{
				byte[] png;
				if (picture.TryGetPng(out png)) return Image.FromStream(new MemoryStream(png));
				return Image.FromStream(new MemoryStream(picture.RawBytes.ToArray()));
			}
			catch (Exception) { return null; }
		}

		private static void DrawText(Graphics g, PigPage page, double scale)
		{
			Dictionary<int, Font> fonts = new Dictionary<int, Font>();
			try
			{
				foreach (UglyToad.PdfPig.Content.Letter letter in page.Letters)
				{
					if (string.IsNullOrWhiteSpace(letter.Value) || letter.PointSize <= 0 || letter.RenderingMode == UglyToad.PdfPig.Core.TextRenderingMode.Neither) continue;
					int size = Math.Max(1, (int)Math.Round(letter.PointSize * scale));
					Font font;
					if (!fonts.TryGetValue(size, out font)) fonts[size] = font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel);
					float ascent = size * font.FontFamily.GetCellAscent(FontStyle.Regular) / (float)font.FontFamily.GetEmHeight(FontStyle.Regular);
					float x = (float)(letter.StartBaseLine.X * scale), y = (float)((page.Height - letter.StartBaseLine.Y) * scale) - ascent;
					g.DrawString(letter.Value, font, Brushes.Black, x, y, StringFormat.GenericTypographic);
				}
			}
			finally { foreach (Font font in fonts.Values) font.Dispose(); }
		}
	}

	public class Page
	{
		internal Page(double width, double height) { Width = width; Height = height; }
		public double Width { get; }
		public double Height { get; }
	}

	public class PageCollection : List<Page> { }

	/// <summary>A PDF file's page sizes, in points.</summary>
	public class Document : IDisposable
	{
		public Document(Stream stream) : this(stream, null) { }

		public Document(Stream stream, string password)
		{
			using (PigDocument doc = PdfRasterizer.Open(ImageDecoder.AllBytes(stream), password))
				foreach (PigPage page in doc.GetPages()) Pages.Add(new Page(page.Width, page.Height));
		}

		public PageCollection Pages { get; } = new PageCollection();
		public void Dispose() { }
	}
}

namespace Atalasoft.Imaging.Codec
{
	/// <summary>Writes each image as one page of a PDF, sized by the image's resolution.</summary>
	public class PdfEncoder : MultiFramedImageEncoder
	{
		/// <summary>
		/// This stub never reads the flag, so PDFsharp picks each page image's compression itself;
		/// in DotImage, setting it lets the encoder use its advanced image compression.
		/// </summary>
		public bool UseAdvancedImageCompression { get; set; }

		public override void Save(Stream stream, AtalaImage image, ProgressEventHandler progress) { Write(stream, new[] { image }); }
		public override void Save(Stream stream, ImageCollection images, ProgressEventHandler progress) { Write(stream, images); }
		public override void Save(Stream stream, ImageSource images, ProgressEventHandler progress) { Write(stream, Each(images)); }

		private static void Write(Stream stream, IEnumerable<AtalaImage> images)
		{
			using (PdfSharp.Pdf.PdfDocument doc = new PdfSharp.Pdf.PdfDocument())
			{
				foreach (AtalaImage image in images)
				{
					double dpiX = image.Resolution.X > 0 ? image.Resolution.X : 96, dpiY = image.Resolution.Y > 0 ? image.Resolution.Y : 96;
					PdfSharp.Pdf.PdfPage page = doc.AddPage();
					page.Width = XUnit.FromPoint(image.Width * 72.0 / dpiX);
					page.Height = XUnit.FromPoint(image.Height * 72.0 / dpiY);
					using (XGraphics g = XGraphics.FromPdfPage(page))
						g.DrawImage(PdfSupport.Picture(PdfSupport.Encode(image)), 0, 0, page.Width.Point, page.Height.Point);
				}
				if (doc.PageCount == 0) throw new ImageException("A PDF file needs at least one page.");
				doc.Save(stream, false);
			}
		}
	}
}
