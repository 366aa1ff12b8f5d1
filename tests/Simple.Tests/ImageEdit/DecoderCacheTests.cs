using System.Drawing;
using System.IO;
using Atalasoft.Imaging;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>Job 9: the PDF decoder, the caches, the memory budget and the cleanup helpers.</summary>
	public class DecoderCacheTests
	{
		private readonly string _folder = Samples.Folder();

		[Fact]
		public void DecodesCachesInspectsAndCleans()
		{
			string pdf = Samples.Pdf(_folder, "doc.pdf", 2, "text");
			AdvancedPdfDecoder decoder = new AdvancedPdfDecoder(100);
			using (FileStream fs = File.OpenRead(pdf))
			{
				Assert.Equal(2, decoder.GetFrameCount(fs));
				fs.Position = 0;
				using (AtalaImage page = decoder.Read(fs, 1, null))
					Assert.Equal(850, page.Width);
			}

			Assert.Equal(2, ImageInfoCache.Get(pdf).FrameCount);
			long hits = ImageInfoCache.Hits;
			Assert.Equal(2, ImageInfoCache.Get(pdf).FrameCount);
			Assert.Equal(hits + 1, ImageInfoCache.Hits);

			Assert.Equal(true, PdfPageInspector.PageHasText(pdf, 1));
			Assert.Equal(false, PdfPageInspector.PageIsScanned(pdf, 1));
			Assert.Equal(2, PdfPageInspector.PageCount(pdf));

			Assert.True(ImageMemoryBudget.ClampRenderResolution(300, 612, 792) == 300);
			Assert.True(ImageMemoryBudget.ClampRenderResolution(3000, 14400, 14400) < 3000);

			using (AtalaImage dark = Dark(400, 400))
			{
				Assert.True(DarkBackgroundCleaner.BackgroundLevel(dark) < 128);
				using (AtalaImage clean = DarkBackgroundCleaner.CleanForRecognition(dark))
					Assert.NotNull(clean);
			}

			using (AtalaImage holes = Dark(400, 400))
			using (AtalaImage result = new EdgeHolePunchCommand(0.5, 0.3, 0.05).Apply(holes).Image)
				Assert.Equal(400, result.Width);
		}

		/// <summary>A dark gray page with a few light strokes, at 200 dpi.</summary>
		private static AtalaImage Dark(int width, int height)
		{
			using (Bitmap bitmap = new Bitmap(width, height))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					g.Clear(Color.FromArgb(60, 60, 60));
					for (int y = 50; y < height - 50; y += 40)
						g.FillRectangle(Brushes.White, 60, y, width - 120, 6);
				}
				bitmap.SetResolution(200, 200);
				return AtalaImage.FromBitmap(bitmap, false);
			}
		}
	}
}
