/*
 * Reads text, line geometry and zone matches from a two-page text PDF, then checks that a PDF
 * converted from a TIFF counts as image-only with no text layer.
 */
using System;
using System.IO;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>PDF text and line geometry.</summary>
	public class PdfTextTests
	{
		private readonly string _folder = Samples.Folder();
		private readonly FileClient _client = new FileClient();

		[Fact]
		public void ReadsTextLinesAndZonesOfATextPdf()
		{
			string pdf = Samples.Pdf(_folder, "text.pdf", 2, "Hello World");
			// The "|" argument separates pages: it stands on its own line between the text of page
			// 1 and page 2.
			string text = _client.GetPDFText(pdf, "", false, false, "|");
			Assert.Equal("Page 1 Hello World" + Environment.NewLine + "|" + Environment.NewLine + "Page 2 Hello World", text.Trim());

			Assert.Contains("\"Text\":\"Page 2 Hello World\"", _client.GetPdfLineGeometryJson(pdf));
			Assert.True(_client.HasTextLayer(pdf));
			Assert.False(_client.IsImagePDF(pdf));
			// At 100 dpi the line's top is about 108 pixels down and it starts 100 pixels in.
			Assert.Equal("Page 1 Hello World", _client.MatchZoneToText(pdf, 1, 90, 90, 500, 60, 100, 100));
			// The same zone moved down to y 400 covers no text line, so the match is empty.
			Assert.Equal(string.Empty, _client.MatchZoneToText(pdf, 1, 90, 400, 500, 60, 100, 100));

			string scan = Path.Combine(_folder, "scan.pdf");
			Assert.True(_client.ConvertMultiPage(Samples.Tiff(_folder, "scan.tif", 1), scan));
			Assert.True(_client.IsImagePDF(scan));
			Assert.False(_client.HasTextLayer(scan));
		}
	}
}
