/*
 * Checks imprinting, watermarking and the burned demo notice. It measures dark pixels on rendered
 * pages, reads PDF text back, samples blended pixels and reads annotation rectangles with PdfPig.
 * Fill makes solid bitmaps as inputs, and Ink counts pixels below a brightness threshold inside an
 * area of one page.
 */
using System.Drawing;
using System.IO;
using Atalasoft.Imaging;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>Imprint, watermark and the burned demo stamp.</summary>
	public class ImprintTests
	{
		private readonly string _folder = Samples.Folder();
		private readonly FileClient _client = new FileClient();

		[Fact]
		public void ImprintsWatermarksAndStampsTheDemoNotice()
		{
			string tif = Samples.Tiff(_folder, "scan.tif", 2);
			// The page range is 2 to 2. So the top-left 60 by 30 area of page index 0 must stay
			// blank, while the same area of index 1 gets ink.
			_client.ImprintImage(tif, "STAMP", 2, 2, new Point(5, 5), 20, "DejaVu Sans", false, 0, "-", false, false, false, false, false, 1.0, 0);
			Assert.Equal(2, _client.GetPageCount(tif));
			Assert.Equal(0, Ink(tif, 0, new Rectangle(0, 0, 60, 30)));
			Assert.True(Ink(tif, 1, new Rectangle(0, 0, 60, 30)) > 20);

			string pdf = Samples.Pdf(_folder, "letter.pdf", 1, "Dear reader");
			// With 4 and "-" the imprint carries a counter, and the first stamped page's text
			// reads back as RECEIVED-0001.
			_client.ImprintImage(pdf, "RECEIVED", 1, 1, new Point(100, 100), 24, "DejaVu Sans", false, 4, "-", false, false, true, false, false, 1.0, 0);
			Assert.Contains("RECEIVED-0001", _client.GetPDFText(pdf));

			using (Bitmap black = Fill(10, 10, Color.Black))
			using (Bitmap page = Fill(40, 40, Color.White))
			{
				// A black 10 by 10 tile goes at (5,5) over white at 0.5 opacity. Pixel (8,8) lies
				// inside the tile and should land near half of 255, within 100 to 160. Pixel
				// (30,30) lies outside it and stays 255.
				using (AtalaImage blended = _client.ApplyWatermark(AtalaImage.FromBitmap(black, false), AtalaImage.FromBitmap(page, false), new Point(5, 5), 0.5, 0, true))
				using (Bitmap result = blended.ToBitmap())
				{
					Assert.InRange(result.GetPixel(8, 8).R, 100, 160);
					Assert.Equal(255, result.GetPixel(30, 30).R);
				}
			}

			string demo = Samples.Tiff(_folder, "demo.tif", 1);
			// The notice is faint, so it is looked for with a brightness threshold of 0.95 instead
			// of Ink's default of 0.5.
			_client.BurnAnnotations(demo, true);
			// The notice is burned at 35% opacity across the middle of the page.
			Assert.True(Ink(demo, 0, new Rectangle(50, 150, 100, 100), 0.95f) > 0);
		}

		[Fact]
		public void StampsAnAutoSizedTextAnnotationThatFitsOnThePdfPage()
		{
			string pdf = Samples.Pdf(_folder, "letter.pdf", 1, "Dear reader");
			// The size argument is 0 and a flag is set for auto sizing. The test requires exactly
			// one annotation whose content is APPROVED, with a rectangle that lies inside the page
			// bounds.
			_client.ImprintImage(pdf, "APPROVED", 1, 1, new Point(5, 5), 0, "DejaVu Sans", false, 0, "-", false, true, false, false, false, 1.0, 0);
			using (UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
			{
				UglyToad.PdfPig.Content.Page page = doc.GetPage(1);
				var stamp = Assert.Single(page.ExperimentalAccess.GetAnnotations(), a => a.Content == "APPROVED").Rectangle;
				Assert.True(stamp.Left >= 0 && stamp.Bottom >= 0 && stamp.Right <= page.Width && stamp.Top <= page.Height, stamp.ToString());
			}
		}

		private static Bitmap Fill(int width, int height, Color color)
		{
			// The caller owns the returned bitmap and disposes it.
			Bitmap bitmap = new Bitmap(width, height);
			using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(color);
			return bitmap;
		}

		/// <summary>The number of dark pixels of a page inside an area.</summary>
		private static int Ink(string file, int frame, Rectangle area, float brightness = 0.5f)
		{
			// Rows run from Top to Bottom - 1 and columns from Left to Right - 1. The area must
			// lie inside the page, or GetPixel throws.
			int ink = 0;
			using (AtalaImage image = new AtalaImage(file, frame, null))
			using (Bitmap bitmap = image.ToBitmap())
				for (int y = area.Top; y < area.Bottom; y++)
					for (int x = area.Left; x < area.Right; x++)
						if (bitmap.GetPixel(x, y).GetBrightness() < brightness)
							ink++;
			return ink;
		}
	}
}
