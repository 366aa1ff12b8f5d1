/*
 * Checks the page rules jobs depend on: split positions, even-page rotation, same-type conversion
 * that moves the file, and where page text is written.
 */
using System.IO;
using Atalasoft.Imaging;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>The rules the jobs rest on: split positions, even/odd pages, same-type conversion and text files.</summary>
	public class RulesTests
	{
		private readonly string _folder = Samples.Folder();
		private readonly FileClient _client = new FileClient();

		[Theory]
		[InlineData("pdf")]
		[InlineData("tif")]
		public void SplitsAtTheChosenPositions(string type)
		{
			string file = type == "pdf" ? Samples.Pdf(_folder, "scan.pdf", 7) : Samples.Tiff(_folder, "scan.tif", 7);
			// Positions 2 and 5 on seven pages cut after page 2 and after page 5. That gives pages
			// 1–2, 3–5 and 6–7, so parts of 2, 3 and 2 pages, for both PDF and TIFF.
			string[] parts = _client.SplitFile(file, Path.Combine(_folder, "part." + type), false, 1, new[] { 2, 5 });
			Assert.Equal(new[] { 2, 3, 2 }, System.Array.ConvertAll(parts, p => _client.GetPageCount(p)));
		}

		[Fact]
		public void RotatesOnlyTheEvenPages()
		{
			string tif = Samples.Tiff(_folder, "scan.tif", 3);
			// The even pages here are the 1-based page 2, index 1. The expected widths imply page
			// i is 200 + i wide and 300 high, so only index 1 turns 300 wide.
			_client.RotateEvenOdd(tif, true, false, 90);
			int[] widths = new int[3];
			for (int i = 0; i < 3; i++)
				using (AtalaImage page = new AtalaImage(tif, i, null))
					widths[i] = page.Width;
			Assert.Equal(new[] { 200, 300, 202 }, widths);
		}

		[Fact]
		public void SameTypeConversionMovesTheFile()
		{
			string pdf = Samples.Pdf(_folder, "a.pdf", 1);
			string dest = Path.Combine(_folder, "b.pdf");
			// Converting PDF to PDF moves the file: the source must be gone and the destination
			// must hold its one page.
			Assert.True(_client.ConvertMultiPage(pdf, dest));
			Assert.False(File.Exists(pdf));
			Assert.Equal(1, Samples.PdfPages(dest));
		}

		[Fact]
		public void WritesPageTextOnlyToAFullPath()
		{
			string pdf = Samples.Pdf(_folder, "text.pdf", 2, "cafe");
			string txt = Path.Combine(_folder, "text.txt");
			// Asking for page 2 returns only that page's text and writes the same text to the
			// file.
			Assert.Equal("Page 2 cafe", _client.GetPDFText(pdf, txt, false, false, "", 2).Trim());
			Assert.Equal("Page 2 cafe", File.ReadAllText(txt).Trim());

			// A relative output path must write nothing, which is checked in the current
			// directory.
			_client.GetPDFText(pdf, "relative.txt");
			Assert.False(File.Exists("relative.txt"));
		}
	}
}
