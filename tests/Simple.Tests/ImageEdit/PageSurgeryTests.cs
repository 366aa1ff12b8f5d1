/*
 * Runs FileClient's page operations on generated PDF and TIFF samples, then a crop,
 * password-protected PDFs and saving pages as images. The theory applies one chain of edits to the
 * same two files, so each expected page count follows from the step before. Page indices passed to
 * the client count from zero.
 */
using System.Drawing;
using System.IO;
using Atalasoft.Imaging;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>Page surgery on PDF and TIFF files, page counts checked after each step.</summary>
	public class PageSurgeryTests
	{
		private readonly string _folder = Samples.Folder();
		private readonly FileClient _client = new FileClient();

		[Theory]
		[InlineData("pdf")]
		[InlineData("tif")]
		public void AppendsSplitsDeletesInsertsExtractsAndReplacesPages(string type)
		{
			string a = Make("a." + type, 2), b = Make("b." + type, 3);
			// Appending a (2 pages) to b (3 pages) leaves b with 5.
			Assert.True(_client.AppendFiles(a, b));
			Assert.Equal(5, _client.GetPageCount(b));

			string[] parts = _client.SplitFile(b, Path.Combine(_folder, "part." + type), "_", 4, 2);
			Assert.Equal(3, parts.Length);
			// The 5 pages come back as three part files of 2, 2 and 1 pages.
			Assert.Equal(new[] { 2, 2, 1 }, System.Array.ConvertAll(parts, p => _client.GetPageCount(p)));

			// Indices 0 and 4 are the first and last of the 5 pages, which leaves 3; inserting a's
			// 2 pages at index 2 then brings b back to 5.
			Assert.True(_client.DeletePages(b, new[] { 0, 4 }));
			Assert.Equal(3, _client.GetPageCount(b));

			Assert.True(_client.InsertPages(a, b, 2));
			Assert.Equal(5, _client.GetPageCount(b));

			string extract = Path.Combine(_folder, "extract." + type);
			Assert.True(_client.ExtractPages(b, extract, new[] { 1, 2 }, false));
			Assert.Equal(2, _client.GetPageCount(extract));

			// Replacing b's pages 0 and 1 with the 2 extracted pages keeps b at 5.
			Assert.True(_client.ReplacePages(extract, b, new[] { 0, 1 }));
			Assert.Equal(5, _client.GetPageCount(b));

			string merged = Path.Combine(_folder, "merged." + type);
			Assert.True(_client.MergeFile(new[] { a, extract }, merged, false));
			Assert.Equal(4, _client.GetPageCount(merged));
		}

		[Fact]
		public void CropsAnImage()
		{
			string png = Samples.Image(_folder, "crop.png", 200, 300);
			string dest = Path.Combine(_folder, "cropped.png");
			// The rectangle reaches x 250 on a 200-pixel-wide image, and the expected 50-pixel
			// width shows that the crop is cut off at the image edge.
			_client.CropImage(png, dest, new Rectangle(150, 0, 100, 120), 1, false);
			using (AtalaImage image = new AtalaImage(dest))
				Assert.Equal(new Size(50, 120), new Size(image.Width, image.Height));
		}

		[Fact]
		public void OpensAPasswordProtectedPdfWithTheClientsPassword()
		{
			string locked = Samples.LockedPdf(_folder, "locked.pdf", 3);
			_client.PdfPassword = "secret";
			Assert.True(_client.DeletePages(locked, new[] { 1 }));
			Assert.Equal(2, Samples.PdfPages(locked));
		}

		[Fact]
		public void ExtractsPagesOfAPasswordProtectedPdfToImagesWithTheClientsPassword()
		{
			string locked = Samples.LockedPdf(_folder, "locked.pdf", 2);
			_client.PdfPassword = "secret";
			Assert.True(_client.ExtractPages(locked, Path.Combine(_folder, "page.png"), new[] { 0, 1 }, false), _client.LastException?.ToString());
			// Pages written to an image type become one file each, named after the destination
			// plus _0001, _0002 and so on.
			Assert.True(File.Exists(Path.Combine(_folder, "page_0001.png")));
			Assert.True(File.Exists(Path.Combine(_folder, "page_0002.png")));
		}

		[Fact]
		public void SavesSeveralPagesToAnImageTypeAsOneFileEach()
		{
			string tif = Samples.Tiff(_folder, "pages.tif", 3);
			Assert.True(_client.SavePagesAs(tif, Path.Combine(_folder, "saved.png"), new[] { 0, 2 }));
			// Pages 0 and 2 of the sample are 200 and 202 pixels wide, so the widths show which
			// page went to which file; the suffix counts output files, not page indices.
			using (Bitmap first = new Bitmap(Path.Combine(_folder, "saved_0001.png")))
			using (Bitmap third = new Bitmap(Path.Combine(_folder, "saved_0002.png")))
				Assert.Equal(new[] { 200, 202 }, new[] { first.Width, third.Width });
		}

		private string Make(string name, int pages)
		{
			return name.EndsWith("pdf") ? Samples.Pdf(_folder, name, pages) : Samples.Tiff(_folder, name, pages);
		}
	}
}
