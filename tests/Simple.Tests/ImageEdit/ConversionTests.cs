/*
 * Runs format conversions through a FileClient and checks the success flags, then the output by
 * page counts or by files on disk. Each test builds its inputs in a fresh sample folder. The
 * failure tests put a text file where an image or PDF is expected, and expect a false result
 * instead of an exception.
 */
using System.IO;
using Simple.FileEditor;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>Format conversion.</summary>
	public class ConversionTests
	{
		private readonly string _folder = Samples.Folder();
		private readonly FileClient _client = new FileClient();

		[Fact]
		public void ConvertsBetweenTiffPdfAndImages()
		{
			string tif = Samples.Tiff(_folder, "scan.tif", 2);
			string pdf = Path.Combine(_folder, "scan.pdf");
			Assert.True(_client.ConvertMultiPage(tif, pdf));
			Assert.Equal(2, Samples.PdfPages(pdf));

			string back = Path.Combine(_folder, "back.tif");
			// The client's last exception becomes the assertion message, so a failed PDF-to-TIFF
			// conversion shows its cause.
			Assert.True(_client.ConvertMultiPage(pdf, back), _client.LastException?.ToString());
			Assert.Equal(2, _client.GetPageCount(back));

			string png = Samples.Image(_folder, "photo.png");
			string photoPdf = Path.Combine(_folder, "photo.pdf");
			Assert.True(_client.ExportFile(png, photoPdf, true, false));
			Assert.Equal(1, Samples.PdfPages(photoPdf));

			// Exporting a two-page TIFF to page.png writes one file per page. Each is named with a
			// 1-based four-digit counter after the base name, so the files are page_0001.png and
			// page_0002.png.
			Assert.True(_client.ExportFile(tif, Path.Combine(_folder, "page.png"), true, false));
			Assert.True(File.Exists(Path.Combine(_folder, "page_0001.png")));
			Assert.True(File.Exists(Path.Combine(_folder, "page_0002.png")));
		}

		[Fact]
		public void ExportingToASinglePageFormatReportsAFileThatCouldNotBeSaved()
		{
			string png = Samples.Image(_folder, "photo.png");
			string notes = Path.Combine(_folder, "notes.png");
			File.WriteAllText(notes, "not a picture");
			// The second input is text under a .png name, so one file can't be saved and the whole
			// export must report false.
			Assert.False(_client.ExportSelectedFiles(new[] { png, notes }, Path.Combine(_folder, "out.jpg"), true, false));
		}

		[Fact]
		public void ExportingPagesReportsAnAppendThatFailed()
		{
			string pdf = Samples.Pdf(_folder, "doc.pdf", 2);
			string dest = Path.Combine(_folder, "dest.pdf");
			File.WriteAllText(dest, "not a PDF");
			// The destination holds text, not a PDF, so appending the page fails and the result is
			// false, yet ProcessComplete is still set afterwards.
			Assert.False(_client.ExportSelectedFrames(new[] { new FileFramePair(pdf, 0) }, dest, false, false));
			Assert.True(_client.ProcessComplete);
		}

		[Fact]
		public void MovesOnlyFilesNoDecoderCanRead()
		{
			string source = Path.Combine(_folder, "in"), bad = Path.Combine(_folder, "bad");
			Directory.CreateDirectory(source);
			string plain = Path.Combine(source, "README");
			File.WriteAllText(plain, "healthy");
			File.WriteAllText(Path.Combine(source, "broken.tif"), "not a TIFF");
			// README has no extension from the tif,pdf list and stays where it is. broken.tif has
			// a listed extension and fails to decode, so it must end up in the bad folder.
			_client.MoveBadImages(source, bad, "tif,pdf", false);
			Assert.True(File.Exists(plain));
			Assert.True(File.Exists(Path.Combine(bad, "broken.tif")));
		}
	}
}
