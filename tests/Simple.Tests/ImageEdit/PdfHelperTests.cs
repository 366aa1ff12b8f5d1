/*
 * Runs the PDF helpers end to end on generated files: redaction by pattern, an invisible text
 * layer, a translated PDF written from edited line geometry, PDF/A conversion, page cleanup with
 * an image command, and repair. Results are checked through FileClient text extraction, pixel
 * colour, page counts, and PdfPig reads of the catalog and metadata. The scan PDF made in the
 * middle of the first test is reused for the cleanup step.
 */
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.Imaging.ImageProcessing.Channels;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>
	/// Redaction, invisible text layer, translated PDF, PDF/A, in-place page cleanup and
	/// repair, each run to its result on the stand-in.
	/// </summary>
	public class PdfHelperTests
	{
		private readonly string _folder = Samples.Folder();
		private readonly FileClient _client = new FileClient();

		[Fact]
		public void RedactsLayersTranslatesConvertsCleansAndRepairs()
		{
			string pdf = Samples.Pdf(_folder, "account.pdf", 1, "Account 12345");
			// The five-digit pattern matches the 12345 in the sample line.
			var areas = PdfRedactor.FindMatches(pdf, new[] { new Regex(@"\d{5}") });
			Assert.NotEmpty(areas);
			// Apply reports 1 for this one page with one match. Afterwards the digits must be gone
			// from the text while the words before them remain.
			Assert.Equal(1, PdfRedactor.Apply(pdf, areas));
			string redacted = _client.GetPDFText(pdf);
			Assert.Contains("Page 1 Account", redacted);
			Assert.DoesNotContain("12345", redacted);
			// Rendering at 72 lets the test use each area's Left and Top directly as pixel
			// positions, where it expects solid black.
			using (FileStream stream = File.OpenRead(pdf))
			using (Bitmap page = new PdfDecoder { Resolution = 72 }.Read(stream, 0, null).ToBitmap())
				foreach (PdfRedactor.Area area in areas)
					Assert.Equal(Color.Black.ToArgb(), page.GetPixel((int)area.Box.Left, (int)area.Box.Top).ToArgb());

			string scan = Path.Combine(_folder, "scan.pdf");
			Assert.True(_client.ConvertMultiPage(Samples.Tiff(_folder, "scan.tif", 1), scan));
			Assert.True(PlainTextPdfLayer.Add(scan, "hidden words"));
			Assert.Contains("hidden words", _client.GetPDFText(scan));

			string source = Samples.Pdf(_folder, "english.pdf", 1, "Good morning");
			// The geometry JSON carries each line's text. Swapping the English line for German
			// before writing leaves the rest of the geometry as it was.
			string json = _client.GetPdfLineGeometryJson(source).Replace("Page 1 Good morning", "Seite 1 Guten Morgen");
			string translated = Path.Combine(_folder, "german.pdf");
			string reason;
			// reason explains a false result and serves as the assertion message.
			Assert.True(TranslatedPdfWriter.Write(source, translated, json, "Arial", null, false, out reason), reason);
			Assert.Contains("Seite 1 Guten Morgen", _client.GetPDFText(translated));

			string pdfa = Path.Combine(_folder, "archive.pdf");
			PdfAConverter.Convert(source, pdfa);
			using (UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(pdfa))
			{
				Assert.Equal(1, doc.NumberOfPages);
				// The PDF/A output must carry XMP metadata with a pdfaid:part entry and an
				// OutputIntents entry in its catalog.
				Assert.True(doc.TryGetXmpMetadata(out UglyToad.PdfPig.Content.XmpMetadata xmp) && xmp.GetXDocument().ToString().Contains("pdfaid:part"));
				Assert.True(doc.Structure.Catalog.CatalogDictionary.Data.ContainsKey("OutputIntents"));
			}

			string cleaned = Path.Combine(_folder, "cleaned.pdf");
			// The cancel callback always returns false, so processing is never stopped and the
			// single page is processed.
			var result = PdfPageCleanup.Process(scan, cleaned, new InvertCommand(), null, null, null, () => false, null);
			Assert.Equal(1, result.Processed);
			Assert.Equal(1, Samples.PdfPages(cleaned));

			string repaired = Path.Combine(_folder, "repaired.pdf");
			// FixPDF reports as text. Success here means no FAILED in that text and a one-page
			// result.
			Assert.DoesNotContain("FAILED", _client.FixPDF(source, repaired));
			Assert.Equal(1, Samples.PdfPages(repaired));
		}

		[Fact]
		public void WritesEveryLineOfATextLayerWhenAPageIsTooShortForTheMargins()
		{
			string pdf = Path.Combine(_folder, "strip.pdf");
			UglyToad.PdfPig.Writer.PdfDocumentBuilder builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
			// The first page is only 40 high, too short for the margins. All three lines must
			// still be written, which the check on the last one shows.
			builder.AddPage(612, 40);
			builder.AddPage(612, 792);
			File.WriteAllBytes(pdf, builder.Build());
			Assert.True(PlainTextPdfLayer.Add(pdf, "first\nsecond\nthird"));
			Assert.Contains("third", _client.GetPDFText(pdf));
		}
	}
}
