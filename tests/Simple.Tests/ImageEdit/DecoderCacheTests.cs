/*
 * Runs the PDF decoder, the image info cache, the page inspector, the render resolution clamp and
 * two cleanup helpers in one pass. It uses a two-page text PDF and a synthetic dark page. Frame
 * and page indexes are zero-based throughout: the locked-PDF test reads page 0 of a one-page file.
 */
using System.Drawing;
using System.IO;
using Atalasoft.Imaging;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>The PDF decoder, the caches, the memory budget and the cleanup helpers.</summary>
	public class DecoderCacheTests
	{
		private readonly string _folder = Samples.Folder();

		[Fact]
		public void DecodesCachesInspectsAndCleans()
		{
			string pdf = Samples.Pdf(_folder, "doc.pdf", 2, "text");
			// A client registers the shared decoder; one made after it renders on its own.
			new FileClient();
			AdvancedPdfDecoder decoder = new AdvancedPdfDecoder(100);
			using (FileStream fs = File.OpenRead(pdf))
			{
				Assert.Equal(2, decoder.GetFrameCount(fs));
				// GetFrameCount has already read from the stream, so the position goes back to
				// zero before a page is read.
				fs.Position = 0;
				// Frame 1 is the second page of the two.
				using (AtalaImage page = decoder.Read(fs, 1, null))
					Assert.Equal(850, page.Width);
			}

			Assert.Equal(2, ImageInfoCache.Get(pdf).FrameCount);
			long hits = ImageInfoCache.Hits;
			Assert.Equal(2, ImageInfoCache.Get(pdf).FrameCount);
			// The second Get for the same path must be answered from the cache, which raises Hits
			// by exactly one.
			Assert.Equal(hits + 1, ImageInfoCache.Hits);

			Assert.Equal(true, PdfPageInspector.PageHasText(pdf, 1));
			Assert.Equal(false, PdfPageInspector.PageIsScanned(pdf, 1));
			Assert.Equal(2, PdfPageInspector.PageCount(pdf));

			// A 612 by 792 page at 300 must come back unchanged, while a 14400 by 14400 page at
			// 3000 must come back lower.
			Assert.True(ImageMemoryBudget.ClampRenderResolution(300, 612, 792) == 300);
			Assert.True(ImageMemoryBudget.ClampRenderResolution(3000, 14400, 14400) < 3000);

			using (AtalaImage dark = Dark(400, 400))
			{
				Assert.True(DarkBackgroundCleaner.BackgroundLevel(dark) < 128);
				DarkBackgroundCleaner.Assessment assessment;
				// The assessment's text becomes the assertion message if cleaning returns null.
				using (AtalaImage clean = DarkBackgroundCleaner.CleanForRecognition(dark, out assessment))
					Assert.True(clean != null, assessment.ToString());
			}

			// The hole punch command must keep the page size, so a page 400 wide comes back 400
			// wide.
			using (AtalaImage holes = Dark(400, 400))
			using (AtalaImage result = new EdgeHolePunchCommand(0.5, 0.3, 0.05).Apply(holes).Image)
				Assert.Equal(400, result.Width);
		}

		[Fact]
		public void FindsTheTextOfAPasswordProtectedPdfWithItsPassword()
		{
			string locked = Samples.LockedPdf(_folder, "locked.pdf", 1, "text");
			Assert.Equal(true, PdfPageInspector.PageHasText(locked, 0, "secret"));
		}

		/// <summary>A dark halftone page (a dot screen) with a few black strokes, at 200 dpi.</summary>
		private static AtalaImage Dark(int width, int height)
		{
			// Paints a level-50 gray fill, then a DimGray dot screen on every second row: dots sit
			// four pixels apart and shift by y % 4 so the rows stagger. Black strokes 3 pixels
			// thick follow every 40 rows from y 50 up to height - 50, inset 60 pixels on each
			// side. For 400 by 400 that gives eight strokes, at 50, 90, and so on up to 330.
			using (Bitmap bitmap = new Bitmap(width, height))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					g.Clear(Color.FromArgb(50, 50, 50));
					for (int y = 0; y < height; y += 2)
						for (int x = y % 4; x < width; x += 4)
							g.FillRectangle(Brushes.DimGray, x, y, 1, 1);
					for (int y = 50; y < height - 50; y += 40)
						g.FillRectangle(Brushes.Black, 60, y, width - 120, 3);
				}
				bitmap.SetResolution(200, 200);
				return AtalaImage.FromBitmap(bitmap, false);
			}
		}
	}
}
