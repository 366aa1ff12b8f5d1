/*
 * Builds a one-page PDF with a single text field using PdfSharp, then sets and reads it through
 * FileClient. A set returns an empty string on success. A read takes a field name, or "all" for
 * every field, and gives an empty string for an unknown name. The second test reads with one
 * client before and after a set, so a value kept from the first read must not come back after the
 * change.
 */
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>PDF form fields.</summary>
	public class PdfFormTests
	{
		private readonly string _folder = Samples.Folder();

		[Fact]
		public void SetsAndReadsTextFields()
		{
			string pdf = Form("form.pdf", "Customer", "old");
			Assert.Equal(string.Empty, new FileClient().SetPDFFormField(pdf, new[] { "Customer" }, new[] { "Contoso" }));

			FileClient reader = new FileClient();
			Assert.Equal("Contoso", reader.GetPDFFormField(pdf, "Customer"));
			// "all" lists each field as name|value followed by a newline.
			Assert.Equal("Customer|Contoso" + System.Environment.NewLine, reader.GetPDFFormField(pdf, "all"));
			Assert.Equal(string.Empty, reader.GetPDFFormField(pdf, "Missing"));
		}

		[Fact]
		public void ReadsTheNewValueAfterSettingAFieldItHadRead()
		{
			string pdf = Form("form.pdf", "Customer", "old");
			FileClient client = new FileClient();
			Assert.Equal("old", client.GetPDFFormField(pdf, "Customer"));
			Assert.Equal(string.Empty, client.SetPDFFormField(pdf, new[] { "Customer" }, new[] { "Contoso" }));
			Assert.Equal("Contoso", client.GetPDFFormField(pdf, "Customer"));
		}

		/// <summary>A one-page PDF with one text field holding <paramref name="value"/>.</summary>
		private string Form(string name, string field, string value)
		{
			string path = Path.Combine(_folder, name);
			using (PdfDocument doc = new PdfDocument())
			{
				PdfPage page = doc.AddPage();
				// The one dictionary serves as both widget annotation and field, carrying the
				// field type, name and value beside the annotation subtype and rectangle.
				PdfDictionary widget = new PdfDictionary(doc);
				widget.Elements["/Type"] = new PdfName("/Annot");
				widget.Elements["/Subtype"] = new PdfName("/Widget");
				widget.Elements["/FT"] = new PdfName("/Tx");
				widget.Elements["/T"] = new PdfString(field);
				widget.Elements["/V"] = new PdfString(value);
				// XRect takes x, y, width and height, so the box spans 72 to 272 across and 600 to
				// 620 up.
				widget.Elements["/Rect"] = new PdfRectangle(new XRect(72, 600, 200, 20));
				// It is registered as an indirect object so the page's /Annots and the form's
				// /Fields can both point at it by reference.
				doc.Internals.AddObject(widget);
				page.Elements["/Annots"] = new PdfArray(doc, widget.Reference);
				PdfDictionary form = new PdfDictionary(doc);
				form.Elements["/Fields"] = new PdfArray(doc, widget.Reference);
				doc.Internals.AddObject(form);
				// The catalog's /AcroForm entry is what ties the field list into the document's
				// form.
				doc.Internals.Catalog.Elements["/AcroForm"] = form.Reference;
				doc.Save(path);
			}
			return path;
		}
	}
}
