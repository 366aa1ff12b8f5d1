using System;
using System.Drawing;
using System.IO;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Simple.Tests.ImageEdit
{
	/// <summary>Files the ImageEdit tests make: pictures, TIFF files and PDFs with text.</summary>
	internal static class Samples
	{
		public static string Folder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "p007-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>A white picture with a black bar across its upper half, at 200 dpi.</summary>
		public static Bitmap Picture(int width, int height)
		{
			Bitmap bitmap = new Bitmap(width, height);
			bitmap.SetResolution(200, 200);
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.Clear(Color.White);
				g.FillRectangle(Brushes.Black, width / 10, height / 4, width * 8 / 10, height / 10);
			}
			return bitmap;
		}

		/// <summary>An image file of the type its extension names.</summary>
		public static string Image(string folder, string name, int width = 200, int height = 300)
		{
			string path = Path.Combine(folder, name);
			using (Bitmap bitmap = Picture(width, height))
				bitmap.Save(path, Path.GetExtension(name) == ".jpg" ? System.Drawing.Imaging.ImageFormat.Jpeg : Path.GetExtension(name) == ".bmp" ? System.Drawing.Imaging.ImageFormat.Bmp : System.Drawing.Imaging.ImageFormat.Png);
			return path;
		}

		/// <summary>A TIFF with <paramref name="pages"/> pages; page n is 200 + n pixels wide.</summary>
		public static string Tiff(string folder, string name, int pages)
		{
			string path = Path.Combine(folder, name);
			ImageCollection images = new ImageCollection();
			for (int i = 0; i < pages; i++)
				using (Bitmap bitmap = Picture(200 + i, 300))
					images.Add(AtalaImage.FromBitmap(bitmap, false));
			using (FileStream fs = new FileStream(path, FileMode.Create))
				new TiffEncoder().Save(fs, images, null);
			return path;
		}

		/// <summary>A letter-size PDF whose page n holds the line "Page n" followed by <paramref name="text"/>.</summary>
		public static string Pdf(string folder, string name, int pages, string text = "")
		{
			string path = Path.Combine(folder, name);
			PdfDocumentBuilder builder = new PdfDocumentBuilder();
			PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
			for (int i = 0; i < pages; i++)
			{
				PdfPageBuilder page = builder.AddPage(PageSize.Letter);
				page.AddText("Page " + (i + 1) + " " + text, 14, new PdfPoint(72, 700), font);
			}
			File.WriteAllBytes(path, builder.Build());
			return path;
		}

		/// <summary>A PDF as <see cref="Pdf"/> makes it, locked with the password "secret".</summary>
		public static string LockedPdf(string folder, string name, int pages, string text = "")
		{
			string plain = Pdf(folder, "plain-" + name, pages, text);
			string locked = Path.Combine(folder, name);
			using (PdfSharp.Pdf.PdfDocument doc = PdfSharp.Pdf.IO.PdfReader.Open(plain, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
			{
				doc.SecuritySettings.UserPassword = "secret";
				doc.SecuritySettings.OwnerPassword = "secret";
				doc.Save(locked);
			}
			return locked;
		}

		/// <summary>The number of pages PdfPig reads from a PDF.</summary>
		public static int PdfPages(string path)
		{
			using (UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(path))
				return doc.NumberOfPages;
		}
	}
}
