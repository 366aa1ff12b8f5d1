// Stand-in for Atalasoft DotImage's PDF generating model (Atalasoft.PdfDoc.Generating and its
// geometry, forms, annotations, shapes and resources): a PDF read and changed through PDFsharp. Pages
// can be added, inserted, removed and imported; annotations moved between pages; text form fields
// read and set; text, rectangles and images drawn onto pages when the document is saved; a page
// image resource replaced in place. The PDF/A renderer marks the document PDF/A through PDFsharp.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.PdfDoc.Generating.Annotations;
using Atalasoft.PdfDoc.Generating.Forms;
using Atalasoft.PdfDoc.Generating.ResourceHandling.Fonts;
using Atalasoft.PdfDoc.Generating.ResourceHandling.Images;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.MergeForms;
using Atalasoft.PdfDoc.Repair;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PS = PdfSharp.Pdf;

namespace Atalasoft.PdfDoc.Geometry
{
	public struct PdfPoint
	{
		public PdfPoint(double x, double y) { X = x; Y = y; }
		public double X { get; }
		public double Y { get; }
	}

	public struct PdfBounds
	{
		public PdfBounds(double left, double bottom, double width, double height) { Left = left; Bottom = bottom; Width = width; Height = height; }
		public double Left { get; }
		public double Bottom { get; }
		public double Width { get; }
		public double Height { get; }
	}
}

namespace Atalasoft.PdfDoc.Generating
{
	public class PdfColor
	{
		internal PdfColor(Color color) { Color = color; }
		internal Color Color { get; }
	}

	public static class PdfColorFactory
	{
		public static PdfColor FromColor(Color color) { return new PdfColor(color); }
	}

	public abstract class BasePage { }

	public class PdfGeneratedPage : BasePage
	{
		private readonly double _width, _height;
		private PdfAnnotationCollection _annotations;

		public PdfGeneratedPage(double width, double height) { _width = width; _height = height; }
		internal PdfGeneratedPage(PS.PdfPage page) { Page = page; }

		internal PS.PdfPage Page { get; private set; }

		internal void Attach(PS.PdfDocument doc)
		{
			if (Page != null) return;
			Page = new PS.PdfPage(doc);
			Page.MediaBox = new PS.PdfRectangle(new XPoint(0, 0), new XPoint(_width, _height));
		}

		public PdfBounds MediaBox
		{
			get
			{
				if (Page == null) return new PdfBounds(0, 0, _width, _height);
				PS.PdfRectangle box = Page.MediaBox;
				return new PdfBounds(box.X1, box.Y1, box.Width, box.Height);
			}
		}

		public PdfPageRotation Rotation { get { return Page == null ? PdfPageRotation.None : (PdfPageRotation)((Page.Rotate % 360 + 360) % 360); } }

		/// <summary>A point in points from the top left of the page as shown (turned by Rotation) in the
		/// page's own space, from the MediaBox's bottom left with y up.</summary>
		internal PdfPoint FromShown(double x, double y)
		{
			PdfBounds b = MediaBox;
			switch (Rotation)
			{
				case PdfPageRotation.Rotate90: return new PdfPoint(b.Left + y, b.Bottom + x);
				case PdfPageRotation.Rotate180: return new PdfPoint(b.Left + b.Width - x, b.Bottom + y);
				case PdfPageRotation.Rotate270: return new PdfPoint(b.Left + b.Width - y, b.Bottom + b.Height - x);
				default: return new PdfPoint(b.Left + x, b.Bottom + b.Height - y);
			}
		}

		/// <summary>A point of the page's own space in points from the top left of the page as shown.</summary>
		internal PdfPoint ToShown(double x, double y)
		{
			PdfBounds b = MediaBox;
			switch (Rotation)
			{
				case PdfPageRotation.Rotate90: return new PdfPoint(y - b.Bottom, x - b.Left);
				case PdfPageRotation.Rotate180: return new PdfPoint(b.Left + b.Width - x, y - b.Bottom);
				case PdfPageRotation.Rotate270: return new PdfPoint(b.Bottom + b.Height - y, b.Left + b.Width - x);
				default: return new PdfPoint(x - b.Left, b.Bottom + b.Height - y);
			}
		}

		public PdfAnnotationCollection Annotations
		{
			get
			{
				if (_annotations == null)
				{
					_annotations = new PdfAnnotationCollection();
					PS.PdfArray annots = Page == null ? null : Page.Elements.GetArray("/Annots");
					if (annots != null)
						foreach (PS.PdfItem item in annots.Elements)
						{
							PS.PdfDictionary dict = PdfItems.Dictionary(item);
							if (dict != null) _annotations.Add(BaseAnnotation.Wrap(dict));
						}
				}
				return _annotations;
			}
		}

		public List<PdfShape> DrawingList { get; } = new List<PdfShape>();

		/// <summary>The page's image XObjects, named after their object numbers.</summary>
		public IEnumerable<string> ImportedImages
		{
			get
			{
				if (Page == null) return new string[0];
				return PdfImageManager.PageImages(Page).Select(r => PdfImageManager.NameOf(r)).ToList();
			}
		}

		internal void Flush(PdfGeneratedDocument doc)
		{
			if (_annotations != null)
			{
				PS.PdfArray annots = new PS.PdfArray(doc.Doc);
				foreach (BaseAnnotation annotation in _annotations)
				{
					if (annotation.Dict.Reference == null) doc.Doc.Internals.AddObject(annotation.Dict);
					annotation.Dict.Elements["/P"] = Page.Reference;
					annots.Elements.Add(annotation.Dict.Reference);
				}
				if (annots.Elements.Count > 0) Page.Elements["/Annots"] = annots;
				else Page.Elements.Remove("/Annots");
			}
			List<PdfShape> invisible = DrawingList.Where(s => s is PdfTextLine && ((PdfTextLine)s).RenderMode == PdfTextRenderMode.Invisible).ToList();
			Draw(doc, DrawingList.Except(invisible).ToList());
			if (invisible.Count > 0)
			{
				// Text render mode 3 (neither fill nor stroke) around the invisible lines.
				Page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes("3 Tr\n"));
				Draw(doc, invisible);
				Page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes("0 Tr\n"));
			}
			DrawingList.Clear();
		}

		private void Draw(PdfGeneratedDocument doc, List<PdfShape> shapes)
		{
			if (shapes.Count == 0) return;
			using (XGraphics g = XGraphics.FromPdfPage(Page, XGraphicsPdfPageOptions.Append))
			{
				PdfBounds box = MediaBox;
				foreach (PdfShape shape in shapes) shape.Draw(g, doc, box);
			}
		}
	}

	public class PdfGeneratedPageCollection : IEnumerable<BasePage>
	{
		private readonly PdfGeneratedDocument _owner;
		private readonly List<PdfGeneratedPage> _pages = new List<PdfGeneratedPage>();

		internal PdfGeneratedPageCollection(PdfGeneratedDocument owner)
		{
			_owner = owner;
			foreach (PS.PdfPage page in owner.Doc.Pages) _pages.Add(new PdfGeneratedPage(page));
		}

		internal List<PdfGeneratedPage> List { get { return _pages; } }
		public int Count { get { return _pages.Count; } }
		public BasePage this[int index] { get { return _pages[index]; } }

		public void Add(BasePage page) { Insert(_pages.Count, page); }

		public void Insert(int index, BasePage page)
		{
			PdfGeneratedPage generated = (PdfGeneratedPage)page;
			generated.Attach(_owner.Doc);
			_owner.Doc.Pages.Insert(index, generated.Page);
			_pages.Insert(index, generated);
		}

		internal void Imported(int index, PS.PdfPage page) { _pages.Insert(index, new PdfGeneratedPage(page)); }

		public void RemoveAt(int index)
		{
			_owner.Doc.Pages.RemoveAt(index);
			_pages.RemoveAt(index);
		}

		public IEnumerator<BasePage> GetEnumerator() { return _pages.Cast<BasePage>().GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class PdfResourceCollection
	{
		internal PdfResourceCollection(PdfGeneratedDocument owner) { Fonts = new PdfFontCollection(); Images = new PdfImageManager(owner); }
		public PdfFontCollection Fonts { get; }
		public PdfImageManager Images { get; }
	}

	public class PdfFontCollection
	{
		private readonly Dictionary<string, PdfFontResource> _fonts = new Dictionary<string, PdfFontResource>();

		/// <summary>Registers a font by family name and returns the id shapes name it by.</summary>
		public string AddFromFontName(string fontName)
		{
			PdfSupport.EnsureFonts();
			string id = "F" + (_fonts.Count + 1);
			_fonts[id] = new PdfFontResource(fontName);
			return id;
		}

		public PdfFontResource Get(string id) { return _fonts[id]; }
	}

	public class PdfGeneratedDocument : IDisposable
	{
		private PdfForm _form;

		public PdfGeneratedDocument() : this(new PS.PdfDocument()) { }
		public PdfGeneratedDocument(Stream stream) : this(stream, null, null) { }
		public PdfGeneratedDocument(Stream stream, SecureString userPassword, SecureString ownerPassword)
			: this(PdfOpen.Open(ImageDecoder.AllBytes(stream), PdfSupport.Text(ownerPassword) ?? PdfSupport.Text(userPassword), PdfDocumentOpenMode.Modify)) { }
		/// <summary>
		/// The repair flag, the progress callback and the repair options are all ignored here, and
		/// the document is opened as by the three-argument constructor; in DotImage they control
		/// repair during loading and report loading progress.
		/// </summary>
		public PdfGeneratedDocument(Stream stream, SecureString userPassword, SecureString ownerPassword, bool repair, PdfDocumentLoadedProgress progress, RepairOptions repairOptions)
			: this(stream, userPassword, ownerPassword) { }

		private PdfGeneratedDocument(PS.PdfDocument doc)
		{
			Doc = doc;
			Pages = new PdfGeneratedPageCollection(this);
			Resources = new PdfResourceCollection(this);
			PS.PdfDictionary acroForm = Doc.Internals.Catalog.Elements.GetDictionary("/AcroForm");
			if (acroForm != null) _form = new PdfForm(acroForm);
		}

		internal PS.PdfDocument Doc { get; }
		public PdfGeneratedPageCollection Pages { get; }
		public PdfResourceCollection Resources { get; }
		/// <summary>
		/// Neither flag is read by this stub. Save writes signed documents and never validates or
		/// repairs first; in DotImage a previously signed document is only saved when
		/// AllowSavingOfPreviouslySignedDocuments is set.
		/// </summary>
		public bool AllowSavingOfPreviouslySignedDocuments { get; set; }
		public bool AutomaticValidateAndRepairBeforeSave { get; set; }

		public PdfForm Form
		{
			get { return _form; }
			set
			{
				_form = value;
				if (value == null) Doc.Internals.Catalog.Elements.Remove("/AcroForm");
				else Doc.Internals.Catalog.Elements["/AcroForm"] = value.Dict;
			}
		}

		/// <summary>Copies all pages of another PDF in at options.InsertIndex (the end when not set),
		/// adding their form fields to this document's form.</summary>
		public void ImportPages(Stream stream, ImportOptions options, SecureString userPassword, SecureString ownerPassword)
		{
			PS.PdfDocument source = PdfOpen.Open(ImageDecoder.AllBytes(stream), PdfSupport.Text(ownerPassword) ?? PdfSupport.Text(userPassword), PdfDocumentOpenMode.Import);
			int at = options != null && options.InsertIndex >= 0 ? Math.Min(options.InsertIndex, Pages.Count) : Pages.Count;
			List<PS.PdfDictionary> fields = new List<PS.PdfDictionary>();
			for (int i = 0; i < source.PageCount; i++)
			{
				PS.PdfPage page = Doc.Pages.Insert(at + i, source.Pages[i]);
				Pages.Imported(at + i, page);
				PS.PdfArray annots = page.Elements.GetArray("/Annots");
				if (annots == null) continue;
				foreach (PS.PdfItem item in annots.Elements)
				{
					PS.PdfDictionary field = PdfItems.Dictionary(item);
					if (field == null || field.Elements.GetName("/Subtype") != "/Widget") continue;
					while (PdfItems.Dictionary(field.Elements["/Parent"]) != null) field = PdfItems.Dictionary(field.Elements["/Parent"]);
					if (!fields.Contains(field)) fields.Add(field);
				}
			}
			if (fields.Count > 0) MergeFields(fields, options);
		}

		private void MergeFields(List<PS.PdfDictionary> imported, ImportOptions options)
		{
			if (_form == null)
			{
				PS.PdfDictionary acroForm = new PS.PdfDictionary(Doc);
				acroForm.Elements["/Fields"] = new PS.PdfArray(Doc);
				Form = new PdfForm(acroForm);
			}
			PS.PdfArray list = _form.Dict.Elements.GetArray("/Fields");
			foreach (PS.PdfDictionary field in imported)
			{
				FormField incoming = new FormField(field);
				FormField existing = _form.Fields.FirstOrDefault(f => f.FieldName == incoming.FieldName);
				if (existing != null)
				{
					FormFieldsConflictEventArgs args = new FormFieldsConflictEventArgs(existing.FieldType == incoming.FieldType, incoming);
					if (options != null && options.FormFieldsConflictHandler != null) options.FormFieldsConflictHandler(this, args);
					if (args.ConflictResolution == FormFieldsConflictResult.UseExistingField) continue;
				}
				if (field.Reference == null) Doc.Internals.AddObject(field);
				list.Elements.Add(field.Reference);
				_form.Fields.Add(incoming);
			}
		}

		public void Save(Stream stream)
		{
			Resources.Images.Flush();
			foreach (PdfGeneratedPage page in Pages.List) page.Flush(this);
			Doc.Save(stream, false);
		}

		public void Save(string file) { using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write)) Save(fs); }

		public void Dispose() { Doc.Dispose(); }
	}

	internal static class PdfItems
	{
		internal static PS.PdfDictionary Dictionary(PS.PdfItem item)
		{
			PdfReference reference = item as PdfReference;
			return (reference != null ? reference.Value : item) as PS.PdfDictionary;
		}

		internal static string Text(PS.PdfItem item)
		{
			PdfReference reference = item as PdfReference;
			PS.PdfItem value = reference != null ? reference.Value : item;
			PS.PdfString s = value as PS.PdfString;
			return s != null ? s.Value : value is PS.PdfName ? ((PS.PdfName)value).Value.TrimStart('/') : null;
		}
	}
}

namespace Atalasoft.PdfDoc.Generating.Annotations
{
	public class BaseAnnotation
	{
		internal BaseAnnotation(PS.PdfDictionary dict) { Dict = dict; }
		internal PS.PdfDictionary Dict { get; }

		internal static BaseAnnotation Wrap(PS.PdfDictionary dict)
		{
			string subtype = dict.Elements.GetName("/Subtype");
			if (subtype == "/Popup") return new PopupAnnotation(dict);
			if (subtype != "/Widget") return new BaseAnnotation(dict);
			return FormField.Inherited(dict, "/FT") == "Tx" ? new TextWidgetAnnotation(dict) : new BaseWidgetAnnotation(dict);
		}
	}

	public class PdfAnnotationCollection : List<BaseAnnotation> { }

	public class PopupAnnotation : BaseAnnotation
	{
		internal PopupAnnotation(PS.PdfDictionary dict) : base(dict) { }
	}

	/// <summary>A form field's widget; its field is the widget itself or its parent.</summary>
	public class BaseWidgetAnnotation : BaseAnnotation
	{
		internal BaseWidgetAnnotation(PS.PdfDictionary dict) : base(dict) { }

		internal PS.PdfDictionary Field { get { return Dict.Elements.ContainsKey("/T") ? Dict : PdfItems.Dictionary(Dict.Elements["/Parent"]) ?? Dict; } }

		public string FieldName { get { return new FormField(Field).FieldName; } }
	}

	public class TextWidgetAnnotation : BaseWidgetAnnotation
	{
		internal TextWidgetAnnotation(PS.PdfDictionary dict) : base(dict) { }

		public string TextValue
		{
			get { return PdfItems.Text(Field.Elements["/V"]); }
			set
			{
				Field.Elements["/V"] = new PS.PdfString(value ?? "", PS.PdfStringEncoding.Unicode);
				PS.PdfDictionary acroForm = Dict.Owner.Internals.Catalog.Elements.GetDictionary("/AcroForm");
				if (acroForm != null) acroForm.Elements["/NeedAppearances"] = new PS.PdfBoolean(true);
			}
		}

		/// <summary>Setting null drops the widget's drawn appearance, so viewers draw the new value.</summary>
		public object Appearance
		{
			set { if (value == null) Dict.Elements.Remove("/AP"); }
		}
	}
}

namespace Atalasoft.PdfDoc.Generating.Forms
{
	public interface IFormElement
	{
		string FieldName { get; }
	}

	public class FormField : IFormElement
	{
		internal FormField(PS.PdfDictionary dict) { Dict = dict; }
		internal PS.PdfDictionary Dict { get; }
		internal string FieldType { get { return Inherited(Dict, "/FT"); } }

		/// <summary>The fully qualified name: the partial names of the field and its parents, joined by dots.</summary>
		public string FieldName
		{
			get
			{
				List<string> parts = new List<string>();
				for (PS.PdfDictionary d = Dict; d != null; d = PdfItems.Dictionary(d.Elements["/Parent"]))
				{
					string part = PdfItems.Text(d.Elements["/T"]);
					if (!string.IsNullOrEmpty(part)) parts.Insert(0, part);
				}
				return string.Join(".", parts);
			}
			set { Dict.Elements["/T"] = new PS.PdfString(value ?? "", PS.PdfStringEncoding.Unicode); }
		}

		internal static string Inherited(PS.PdfDictionary dict, string key)
		{
			for (PS.PdfDictionary d = dict; d != null; d = PdfItems.Dictionary(d.Elements["/Parent"]))
				if (d.Elements.ContainsKey(key)) return PdfItems.Text(d.Elements[key]);
			return null;
		}
	}

	public class PdfForm
	{
		internal PdfForm(PS.PdfDictionary dict)
		{
			Dict = dict;
			PS.PdfArray fields = dict.Elements.GetArray("/Fields");
			if (fields != null)
				foreach (PS.PdfItem item in fields.Elements)
				{
					PS.PdfDictionary field = PdfItems.Dictionary(item);
					if (field != null) Fields.Add(new FormField(field));
				}
		}

		internal PS.PdfDictionary Dict { get; }
		public List<FormField> Fields { get; } = new List<FormField>();
	}

	public static class FormVisitor
	{
		/// <summary>Every widget of the form, level by level from the top fields down.</summary>
		public static IEnumerable<BaseWidgetAnnotation> WidgetsBreadthFirst(PdfForm form)
		{
			Queue<PS.PdfDictionary> queue = new Queue<PS.PdfDictionary>(form.Fields.Select(f => f.Dict));
			while (queue.Count > 0)
			{
				PS.PdfDictionary node = queue.Dequeue();
				if (node.Elements.GetName("/Subtype") == "/Widget") yield return (BaseWidgetAnnotation)BaseAnnotation.Wrap(node);
				PS.PdfArray kids = node.Elements.GetArray("/Kids");
				if (kids == null) continue;
				foreach (PS.PdfItem kid in kids.Elements)
				{
					PS.PdfDictionary child = PdfItems.Dictionary(kid);
					if (child != null) queue.Enqueue(child);
				}
			}
		}
	}
}

namespace Atalasoft.PdfDoc.Generating.ResourceHandling.Fonts
{
	public enum PdfTextRenderMode { Fill, Invisible }

	public class PdfFontMetrics
	{
		private readonly string _family;
		internal PdfFontMetrics(string family) { _family = family; }

		/// <summary>The width (X) and line height (Y) of the text at the size, in points.</summary>
		public PdfPoint MeasureText(double size, string text)
		{
			using (XGraphics g = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards))
			{
				XSize measured = g.MeasureString(text ?? "", new XFont(_family, size));
				return new PdfPoint(measured.Width, measured.Height);
			}
		}
	}

	public class PdfFontResource
	{
		internal PdfFontResource(string family) { Family = family; Metrics = new PdfFontMetrics(family); }
		internal string Family { get; }
		public PdfFontMetrics Metrics { get; }
	}
}

namespace Atalasoft.PdfDoc.Generating.Shapes
{
	public abstract class PdfShape
	{
		internal abstract void Draw(XGraphics g, PdfGeneratedDocument doc, PdfBounds page);

		internal static XRect Rect(PdfBounds bounds, PdfBounds page)
		{
			return new XRect(bounds.Left - page.Left, page.Bottom + page.Height - bounds.Bottom - bounds.Height, bounds.Width, bounds.Height);
		}
	}

	/// <summary>One line of text whose baseline starts at the location.</summary>
	public class PdfTextLine : PdfShape
	{
		private readonly string _fontId, _text;
		private readonly double _size;
		private readonly PdfPoint _location;

		public PdfTextLine(string fontId, double size, string text, PdfPoint location) { _fontId = fontId; _size = size; _text = text; _location = location; HorizontalScaling = 100; }

		public PdfColor FillColor { get; set; }
		public PdfTextRenderMode RenderMode { get; set; }
		/// <summary>Width of the glyphs in percent.</summary>
		public double HorizontalScaling { get; set; }

		internal override void Draw(XGraphics g, PdfGeneratedDocument doc, PdfBounds page)
		{
			XFont font = new XFont(doc.Resources.Fonts.Get(_fontId).Family, _size);
			Color color = FillColor == null ? Color.Black : FillColor.Color;
			XBrush brush = new XSolidBrush(XColor.FromArgb(color.R, color.G, color.B));
			double x = _location.X - page.Left, y = page.Bottom + page.Height - _location.Y;
			XGraphicsState state = g.Save();
			if (HorizontalScaling > 0 && HorizontalScaling != 100) g.ScaleAtTransform(HorizontalScaling / 100, 1, x, y);
			g.DrawString(_text ?? "", font, brush, x, y, XStringFormats.BaseLineLeft);
			g.Restore(state);
		}
	}

	public class PdfRectangle : PdfShape
	{
		private readonly PdfBounds _bounds;
		private readonly PdfColor _fill;
		public PdfRectangle(PdfBounds bounds, PdfColor fill) { _bounds = bounds; _fill = fill; }

		internal override void Draw(XGraphics g, PdfGeneratedDocument doc, PdfBounds page)
		{
			Color color = _fill == null ? Color.Black : _fill.Color;
			g.DrawRectangle(new XSolidBrush(XColor.FromArgb(color.A, color.R, color.G, color.B)), Rect(_bounds, page));
		}
	}

	/// <summary>A named image resource of the document, drawn into the bounds.</summary>
	public class PdfImageShape : PdfShape
	{
		private readonly string _name;
		private readonly PdfBounds _bounds;
		public PdfImageShape(string imageName, PdfBounds bounds) { _name = imageName; _bounds = bounds; }

		internal override void Draw(XGraphics g, PdfGeneratedDocument doc, PdfBounds page)
		{
			PdfImageResource image = doc.Resources.Images[_name];
			if (image == null) throw new InvalidOperationException("The document has no image named " + _name + ".");
			g.DrawImage(PdfSupport.Picture(image.Picture()), Rect(_bounds, page));
		}
	}
}

namespace Atalasoft.PdfDoc.Generating.Rendering
{
	/// <summary>Render has PDFsharp write the document as PDF/A: identification metadata and output intent.</summary>
	public class PdfARenderer
	{
		private readonly Stream _output;
		public PdfARenderer(Stream output, bool closeOutput) { _output = output; }

		public bool IgnoreUnsupportedAnnotsAndActions { get; set; }
		public bool ConvertIncompatiblePagesToImages { get; set; }
		public object ImageExtractor { get; set; }

		public void Render(PdfGeneratedDocument document) { document.Doc.SetPdfA(); document.Save(_output); }
	}
}

namespace Atalasoft.PdfDoc.MergeForms
{
	public enum FormFieldsConflictResult { UseExistingField, ApplyNewFieldProperties }

	public class FormFieldsConflictEventArgs : EventArgs
	{
		internal FormFieldsConflictEventArgs(bool typesEqual, FormField external) { AreFieldTypesEqual = typesEqual; ExternalField = external; ConflictResolution = FormFieldsConflictResult.UseExistingField; }
		public bool AreFieldTypesEqual { get; }
		public FormField ExternalField { get; }
		public FormFieldsConflictResult ConflictResolution { get; set; }
	}

	public class ImportOptions
	{
		public EventHandler<FormFieldsConflictEventArgs> FormFieldsConflictHandler { get; set; }
		/// <summary>The page index the imported pages go in at; -1 appends them.</summary>
		public int InsertIndex { get; set; } = -1;
	}
}

namespace Atalasoft.dotImage.PdfDoc.Bridge
{
	/// <summary>Names the encoders offered for page images; PDFsharp chooses the compression itself.</summary>
	public class AtalaImageCompressor
	{
		public AtalaImageCompressor() { }
		public AtalaImageCompressor(ImageEncoder jpeg2000Encoder, ImageEncoder jbig2Encoder) { }
	}

	public class AtalaImageExtractor
	{
		public AtalaImageExtractor(PdfDecoder decoder) { }
	}
}
