// Stand-in for Atalasoft DotImage's annotation stack (Atalasoft.Annotate..., AnnotateViewer): plain
// annotation data (text, shapes and images) and layers. They go into a PDF as FreeText, shape or markup
// annotations and stamps (an embedded image with its data, a referenced one by its file) and come back
// out of one; layers are written to and read from an XML packet stored as an image's XMP. Wang (TIFF
// tag 32932) annotations are not decoded: they read as an empty layer.
// Pens (with line caps), fonts and the PDF markup kinds are the settings the WPF annotations carry.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Atalasoft.Annotate;
using Atalasoft.Annotate.UI;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Metadata;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Annotations;
using PS = PdfSharp.Pdf;

namespace Atalasoft.Annotate
{
	public enum AnnotationUnit { Pixel, Display, Point }

	public class AnnotationData : ICloneable
	{
		public virtual object Clone() { return MemberwiseClone(); }
	}

	public class AnnotationDataCollection : List<AnnotationData> { }

	public class LayerData : AnnotationData
	{
		public AnnotationDataCollection Items { get; private set; } = new AnnotationDataCollection();

		public override object Clone()
		{
			LayerData copy = new LayerData();
			foreach (AnnotationData item in Items) copy.Items.Add((AnnotationData)item.Clone());
			return copy;
		}
	}

	public class AnnotationBrush
	{
		public AnnotationBrush(Color color) { Color = color; }
		public Color Color { get; }
	}

	public class AnnotationPen
	{
		public AnnotationPen(Color color) : this(color, 1) { }
		public AnnotationPen(Color color, float width) { Color = color; Width = width; }
		public Color Color { get; }
		public float Width { get; }
		public AnnotationLineCap StartCap { get; set; }
		public AnnotationLineCap EndCap { get; set; }
	}

	public enum AnnotationLineCapStyle { None, OpenArrow, Diamond, DiamondAnchor }

	/// <summary>The shape drawn at one end of a line, Size big.</summary>
	public class AnnotationLineCap
	{
		public AnnotationLineCap(AnnotationLineCapStyle style, SizeF size) { }
	}

	/// <summary>Whether an annotation shows its grips (resize handles) when selected.</summary>
	public enum AnnotationGripMode { None, Rectangular }

	public class AnnotationFont
	{
		public AnnotationFont(string name, float size) { Name = name; Size = size; }
		public string Name { get; }
		public float Size { get; set; }
	}

	/// <summary>A text annotation; Bounds are in the page's units with the origin at the top left.</summary>
	public class TextData : AnnotationData
	{
		public TextData(RectangleF bounds, string text) { Bounds = bounds; Text = text; Font = new AnnotationFont("Arial", 12); }
		public RectangleF Bounds { get; set; }
		public string Text { get; set; }
		public AnnotationPen Outline { get; set; }
		public AnnotationBrush Shadow { get; set; }
		public AnnotationBrush Fill { get; set; }
		public AnnotationFont Font { get; set; }
	}

	/// <summary>A drawn shape, named by its PDF annotation subtype: Square or Circle inside its first two
	/// points, Line, PolyLine, Polygon or Ink through its points, Highlight, Underline or StrikeOut over
	/// quadrilaterals of four points each; points in the page's units from the top left.</summary>
	public class ShapeData : AnnotationData
	{
		internal static readonly string[] Kinds = { "Square", "Circle", "Line", "PolyLine", "Polygon", "Ink", "Highlight", "Underline", "StrikeOut" };

		public ShapeData(string kind, PointF[] points, AnnotationBrush fill, AnnotationPen outline) { Kind = kind; Points = points; Fill = fill; Outline = outline; }
		public string Kind { get; }
		public PointF[] Points { get; }
		public AnnotationBrush Fill { get; }
		public AnnotationPen Outline { get; }

		/// <summary>The key of a PDF annotation of the kind that holds the points.</summary>
		internal static string PdfKey(string kind)
		{
			return kind == "Square" || kind == "Circle" ? "/Rect" : kind == "Line" ? "/L" : kind == "Ink" ? "/InkList" : kind == "PolyLine" || kind == "Polygon" ? "/Vertices" : "/QuadPoints";
		}
	}

	/// <summary>An annotation's image: embedded, it keeps the image's bytes; referenced, only its file.</summary>
	public class AnnotationImage : IDisposable
	{
		/// <summary>The image embedded: the file is read now and not needed afterwards.</summary>
		public AnnotationImage(string file) : this(file, System.IO.File.ReadAllBytes(file)) { }

		internal AnnotationImage(string file, byte[] data)
		{
			File = file;
			Data = data;
			ImageInfo info = data != null ? RegisteredDecoders.GetImageInfo(new MemoryStream(data)) : RegisteredDecoders.GetImageInfo(file);
			Width = info.Size.Width;
			Height = info.Size.Height;
		}

		/// <summary>The image referenced by its file, which is read whenever the image is.</summary>
		public static AnnotationImage Reference(string file) { return new AnnotationImage(file, null); }

		public string File { get; }
		/// <summary>The embedded image's bytes; null for a referenced image.</summary>
		public byte[] Data { get; }
		public Stream Open() { return Data != null ? new MemoryStream(Data) : (Stream)System.IO.File.OpenRead(File); }
		public int Width { get; }
		public int Height { get; }
		public void Dispose() { }
	}

	public class EmbeddedImageData : AnnotationData, IDisposable
	{
		public EmbeddedImageData(AnnotationImage image, PointF location) { Image = image; Location = location; }
		public AnnotationImage Image { get; }
		public PointF Location { get; }
		public float Rotation { get; set; }
		public SizeF Size { get; set; }
		public void Dispose() { }
	}
}

namespace Atalasoft.Annotate.Pdf
{
	/// <summary>The kinds of PDF text markup an annotation can be.</summary>
	public enum PdfMarkupType { Highlight, Underline, StrikeOut }
}

namespace Atalasoft.Annotate.UI
{
	public abstract class AnnotationUI
	{
		protected AnnotationUI(AnnotationData data) { Data = data; }
		public AnnotationData Data { get; }
	}

	public class TextAnnotation : AnnotationUI
	{
		public TextAnnotation(TextData data) : base(data) { }
		public bool AllowEditing { get; set; }
		public bool AutoSize { get; set; }
		public bool CanMove { get; set; }
		public float Rotation { get; set; }
		public AnnotationFont Font { get { return ((TextData)Data).Font; } set { ((TextData)Data).Font = value; } }
	}

	public class EmbeddedImageAnnotation : AnnotationUI
	{
		public EmbeddedImageAnnotation(EmbeddedImageData data) : base(data) { }
		public float Rotation { get { return ((EmbeddedImageData)Data).Rotation; } set { ((EmbeddedImageData)Data).Rotation = value; } }
	}

	public class AnnotationUICollection : List<AnnotationUI>
	{
		public AnnotationUICollection(AnnotationUI[] annotations) : base(annotations) { }
	}

	/// <summary>A layer of annotations; its Data holds the annotations' data.</summary>
	public class LayerAnnotation : AnnotationUI
	{
		public LayerAnnotation(AnnotationUICollection annotations) : base(new LayerData())
		{
			foreach (AnnotationUI annotation in annotations) ((LayerData)Data).Items.Add(annotation.Data);
		}

		public LayerAnnotation(LayerData data) : base(data) { }
	}

	public class LayerCollection : List<LayerAnnotation> { }

	public class AnnotationController : IDisposable
	{
		public LayerCollection Layers { get; } = new LayerCollection();
		public void Dispose() { }
	}
}

namespace Atalasoft.Annotate.UI
{
	/// <summary>Holds one page of a file with its annotations (read from a PDF's annotations or an
	/// image's XMP); nothing is shown.</summary>
	public class AnnotateViewer : IDisposable
	{
		public AnnotationController Annotations { get; private set; } = new AnnotationController();

		public void Open(string file) { Open(file, 0, true); }

		public void Open(string file, int frame, bool loadAnnotations)
		{
			Annotations = new AnnotationController();
			if (!loadAnnotations) return;
			using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				LayerData layer;
				if (new Imaging.Codec.Pdf.PdfDecoder().IsValidFormat(fs))
				{
					Importers.PdfAnnotationDataImporter importer = new Importers.PdfAnnotationDataImporter(fs);
					importer.Load();
					// In pixels of the page as it is rendered.
					layer = importer.Import(frame, RegisteredDecoders.GetImageInfo(fs, frame).Resolution.X);
				}
				else
				{
					byte[] xmp = new Imaging.Metadata.XmpParser().BytesFromImage(fs, frame);
					layer = xmp == null ? null : new Formatters.XmpFormatter().Deserialize(new MemoryStream(xmp)) as LayerData;
				}
				if (layer != null && layer.Items.Count > 0) Annotations.Layers.Add(new LayerAnnotation(layer));
			}
		}

		public void Dispose() { }
	}
}

namespace Atalasoft.Annotate.Formatters
{
	/// <summary>Layers of text annotations, images (embedded with their data, referenced by their file)
	/// and shapes as an XML packet for an image's XMP.</summary>
	public class XmpFormatter
	{
		private static readonly XNamespace Ns = "urn:simple:annotations";

		public void Serialize(Stream stream, object layers)
		{
			IEnumerable<AnnotationData> items = layers is LayerCollection ? ((LayerCollection)layers).SelectMany(l => ((LayerData)l.Data).Items)
				: layers is LayerData ? ((LayerData)layers).Items : (IEnumerable<AnnotationData>)layers;
			XElement root = new XElement(Ns + "annotations");
			foreach (TextData text in Flatten(items).OfType<TextData>())
				root.Add(new XElement(Ns + "text", new XAttribute("x", text.Bounds.X), new XAttribute("y", text.Bounds.Y),
					new XAttribute("width", text.Bounds.Width), new XAttribute("height", text.Bounds.Height),
					new XAttribute("font", text.Font.Name), new XAttribute("size", text.Font.Size), text.Text));
			foreach (EmbeddedImageData picture in Flatten(items).OfType<EmbeddedImageData>())
				root.Add(new XElement(Ns + "image", new XAttribute("x", picture.Location.X), new XAttribute("y", picture.Location.Y),
					new XAttribute("width", picture.Size.Width), new XAttribute("height", picture.Size.Height),
					picture.Image.Data == null ? null : new XAttribute("data", Convert.ToBase64String(picture.Image.Data)), picture.Image.File));
			foreach (ShapeData shape in Flatten(items).OfType<ShapeData>())
				root.Add(new XElement(Ns + "shape", new XAttribute("kind", shape.Kind), new XAttribute("points", string.Join(" ", shape.Points.Select(p => XmlConvert.ToString(p.X) + "," + XmlConvert.ToString(p.Y)))),
					shape.Fill == null ? null : new XAttribute("fill", shape.Fill.Color.ToArgb()),
					shape.Outline == null ? null : new XAttribute("outline", shape.Outline.Color.ToArgb()), shape.Outline == null ? null : new XAttribute("width", shape.Outline.Width)));
			XNamespace x = "adobe:ns:meta/";
			new XDocument(new XElement(x + "xmpmeta", new XAttribute(XNamespace.Xmlns + "x", x), root)).Save(stream);
		}

		internal static IEnumerable<AnnotationData> Flatten(IEnumerable<AnnotationData> items)
		{
			foreach (AnnotationData item in items)
				if (item is LayerData) foreach (AnnotationData child in Flatten(((LayerData)item).Items)) yield return child;
				else yield return item;
		}

		/// <summary>A LayerData of the packet's text annotations, images and shapes.</summary>
		public object Deserialize(Stream stream)
		{
			LayerData layer = new LayerData();
			XDocument document = XDocument.Load(stream);
			foreach (XElement text in document.Descendants(Ns + "text"))
			{
				Func<string, float> number = name => float.Parse((string)text.Attribute(name), CultureInfo.InvariantCulture);
				layer.Items.Add(new TextData(new RectangleF(number("x"), number("y"), number("width"), number("height")), text.Value)
				{
					Font = new AnnotationFont((string)text.Attribute("font"), number("size"))
				});
			}
			foreach (XElement picture in document.Descendants(Ns + "image"))
				layer.Items.Add(new EmbeddedImageData(new AnnotationImage(picture.Value, picture.Attribute("data") == null ? null : Convert.FromBase64String((string)picture.Attribute("data"))), new PointF((float)picture.Attribute("x"), (float)picture.Attribute("y")))
				{
					Size = new SizeF((float)picture.Attribute("width"), (float)picture.Attribute("height"))
				});
			foreach (XElement shape in document.Descendants(Ns + "shape"))
				layer.Items.Add(new ShapeData((string)shape.Attribute("kind"), ((string)shape.Attribute("points")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(p => new PointF(XmlConvert.ToSingle(p.Split(',')[0]), XmlConvert.ToSingle(p.Split(',')[1]))).ToArray(),
					shape.Attribute("fill") == null ? null : new AnnotationBrush(Color.FromArgb((int)shape.Attribute("fill"))),
					shape.Attribute("outline") == null ? null : new AnnotationPen(Color.FromArgb((int)shape.Attribute("outline")), (float)shape.Attribute("width"))));
			return layer;
		}
	}

	/// <summary>Plain: Wang annotations are not decoded; they read as an empty layer.</summary>
	public class WangFormatter
	{
		public object Deserialize(Stream stream) { return new LayerData(); }
	}
}

namespace Atalasoft.Annotate.Exporters
{
	/// <summary>Adds each page's text annotations to a PDF as FreeText annotations, its shapes as the
	/// annotations of their kind, its images as stamps holding an embedded image's data or naming a
	/// referenced image's file.</summary>
	public class PdfAnnotationDataExporter
	{
		public bool AlwaysEmbedAnnotationData { get; set; }
		public bool OverwriteExistingAnnotations { get; set; }

		/// <summary>Annotation coordinates are in pixels at dpis[i] on a page sizes[i] big as shown (top
		/// left origin, the page turned by its rotation); data[i] holds page i's annotations.</summary>
		public void ExportOver(Stream stream, SizeF[] sizes, AnnotationUnit unit, Dpi[] dpis, AnnotationDataCollection data)
		{
			MemoryStream output = new MemoryStream();
			using (PdfGeneratedDocument doc = new PdfGeneratedDocument(stream))
			{
				for (int i = 0; i < doc.Pages.Count && i < data.Count; i++)
				{
					PdfGeneratedPage page = (PdfGeneratedPage)doc.Pages[i];
					PdfDoc.Geometry.PdfBounds box = page.MediaBox;
					bool turned = page.Rotation == PdfDoc.PdfPageRotation.Rotate90 || page.Rotation == PdfDoc.PdfPageRotation.Rotate270;
					double fx = sizes[i].Width > 0 ? (turned ? box.Height : box.Width) / sizes[i].Width : 72 / Math.Max(1, dpis[i].X);
					double fy = sizes[i].Height > 0 ? (turned ? box.Width : box.Height) / sizes[i].Height : 72 / Math.Max(1, dpis[i].Y);
					if (OverwriteExistingAnnotations) page.Annotations.RemoveAll(a => !(a is BaseWidgetAnnotation));
					foreach (AnnotationData item in Formatters.XmpFormatter.Flatten(new[] { data[i] }).Where(d => d is TextData || d is EmbeddedImageData))
					{
						PS.PdfDictionary annotation = new PS.PdfDictionary(doc.Doc);
						TextData text = item as TextData;
						EmbeddedImageData picture = item as EmbeddedImageData;
						RectangleF b = text != null ? text.Bounds : new RectangleF(picture.Location, picture.Size);
						PdfDoc.Geometry.PdfPoint p1 = page.FromShown(b.Left * fx, b.Top * fy), p2 = page.FromShown(b.Right * fx, b.Bottom * fy);
						annotation.Elements["/Type"] = new PS.PdfName("/Annot");
						annotation.Elements["/Subtype"] = new PS.PdfName(text != null ? "/FreeText" : "/Stamp");
						annotation.Elements["/Rect"] = new PS.PdfArray(doc.Doc, new PS.PdfReal(Math.Min(p1.X, p2.X)), new PS.PdfReal(Math.Min(p1.Y, p2.Y)), new PS.PdfReal(Math.Max(p1.X, p2.X)), new PS.PdfReal(Math.Max(p1.Y, p2.Y)));
						if (picture != null && picture.Image.Data == null) annotation.Elements["/ImageFile"] = new PS.PdfString(picture.Image.File, PS.PdfStringEncoding.Unicode);
						else if (picture != null)
						{
							PS.PdfDictionary image = new PS.PdfDictionary(doc.Doc);
							image.CreateStream(picture.Image.Data);
							doc.Doc.Internals.AddObject(image);
							annotation.Elements["/ImageData"] = image.Reference;
						}
						if (text != null) annotation.Elements["/Contents"] = new PS.PdfString(text.Text ?? "", PS.PdfStringEncoding.Unicode);
						if (text != null) annotation.Elements["/DA"] = new PS.PdfString("/Helv " + (text.Font.Size * fy * 96 / 72).ToString("0.##", CultureInfo.InvariantCulture) + " Tf 0 g");
						page.Annotations.Add(BaseAnnotation.Wrap(annotation));
					}
					foreach (ShapeData shape in Formatters.XmpFormatter.Flatten(new[] { data[i] }).OfType<ShapeData>().Where(d => d.Points.Length > 0))
					{
						double[] xy = shape.Points.Select(p => page.FromShown(p.X * fx, p.Y * fy)).SelectMany(p => new[] { p.X, p.Y }).ToArray();
						Func<IEnumerable<double>, PS.PdfArray> numbers = values => new PS.PdfArray(doc.Doc, values.Select(v => (PS.PdfItem)new PS.PdfReal(v)).ToArray());
						IEnumerable<double> xs = xy.Where((v, k) => k % 2 == 0), ys = xy.Where((v, k) => k % 2 == 1);
						PS.PdfDictionary annotation = new PS.PdfDictionary(doc.Doc);
						annotation.Elements["/Type"] = new PS.PdfName("/Annot");
						annotation.Elements["/Subtype"] = new PS.PdfName("/" + shape.Kind);
						annotation.Elements["/Rect"] = numbers(new[] { xs.Min(), ys.Min(), xs.Max(), ys.Max() });
						string key = ShapeData.PdfKey(shape.Kind);
						if (key != "/Rect") annotation.Elements[key] = shape.Kind == "Ink" ? new PS.PdfArray(doc.Doc, numbers(xy)) : numbers(xy);
						if (shape.Outline != null) annotation.Elements["/C"] = numbers(new[] { shape.Outline.Color.R / 255.0, shape.Outline.Color.G / 255.0, shape.Outline.Color.B / 255.0 });
						if (shape.Outline != null) annotation.Elements["/BS"] = new PS.PdfDictionary(doc.Doc) { Elements = { { "/W", new PS.PdfReal(shape.Outline.Width * fx) } } };
						if (shape.Fill != null) annotation.Elements["/IC"] = numbers(new[] { shape.Fill.Color.R / 255.0, shape.Fill.Color.G / 255.0, shape.Fill.Color.B / 255.0 });
						if (shape.Fill != null) annotation.Elements["/CA"] = new PS.PdfReal(shape.Fill.Color.A / 255.0);
						page.Annotations.Add(BaseAnnotation.Wrap(annotation));
					}
				}
				doc.Save(output);
			}
			stream.SetLength(0);
			stream.Position = 0;
			output.WriteTo(stream);
		}
	}
}

namespace Atalasoft.Annotate.Importers
{
	/// <summary>Reads a PDF's text and FreeText annotations as TextData, its shape and markup
	/// annotations as ShapeData and its image stamps (with their data or file) as EmbeddedImageData, in
	/// pixels at dpi (96 unless given) from the top left of the page as shown (turned by its rotation).</summary>
	public class PdfAnnotationDataImporter
	{
		private readonly byte[] _pdf;
		private PdfGeneratedDocument _doc;

		public PdfAnnotationDataImporter(Stream stream) { _pdf = ImageDecoder.AllBytes(stream); }

		public void Load() { _doc = new PdfGeneratedDocument(new MemoryStream(_pdf)); }

		public LayerData Import(int page) { return Import(page, 96); }

		internal LayerData Import(int page, double dpi)
		{
			LayerData layer = new LayerData();
			PdfGeneratedPage pdfPage = (PdfGeneratedPage)_doc.Pages[page];
			foreach (BaseAnnotation annotation in pdfPage.Annotations)
			{
				string subtype = annotation.Dict.Elements.GetName("/Subtype");
				PS.PdfArray rect = annotation.Dict.Elements.GetArray("/Rect");
				double scale = dpi / 72.0;
				if (ShapeData.Kinds.Contains(subtype.TrimStart('/')))
				{
					PS.PdfArray xy = annotation.Dict.Elements.GetArray(ShapeData.PdfKey(subtype.TrimStart('/')));
					if (subtype == "/Ink" && xy != null) xy = xy.Elements.GetArray(0);
					PS.PdfArray c = annotation.Dict.Elements.GetArray("/C"), ic = annotation.Dict.Elements.GetArray("/IC");
					PS.PdfDictionary bs = annotation.Dict.Elements.GetDictionary("/BS");
					Func<PS.PdfArray, int, Color> colour = (rgb, alpha) => Color.FromArgb(alpha, (int)(rgb.Elements.GetReal(0) * 255), (int)(rgb.Elements.GetReal(1) * 255), (int)(rgb.Elements.GetReal(2) * 255));
					if (xy != null) layer.Items.Add(new ShapeData(subtype.TrimStart('/'), Enumerable.Range(0, xy.Elements.Count / 2)
						.Select(k => pdfPage.ToShown(xy.Elements.GetReal(2 * k), xy.Elements.GetReal(2 * k + 1))).Select(p => new PointF((float)(p.X * scale), (float)(p.Y * scale))).ToArray(),
						ic == null ? null : new AnnotationBrush(colour(ic, (int)((annotation.Dict.Elements.ContainsKey("/CA") ? annotation.Dict.Elements.GetReal("/CA") : 1) * 255))),
						c == null ? null : new AnnotationPen(colour(c, 255), (float)((bs == null || !bs.Elements.ContainsKey("/W") ? 1 : bs.Elements.GetReal("/W")) * scale))));
					continue;
				}
				string picture = PdfItems.Text(annotation.Dict.Elements["/ImageFile"]);
				PS.PdfDictionary data = PdfItems.Dictionary(annotation.Dict.Elements["/ImageData"]);
				if ((subtype != "/FreeText" && subtype != "/Text" && picture == null && data == null) || rect == null || rect.Elements.Count < 4) continue;
				PdfDoc.Geometry.PdfPoint p1 = pdfPage.ToShown(rect.Elements.GetReal(0), rect.Elements.GetReal(1)), p2 = pdfPage.ToShown(rect.Elements.GetReal(2), rect.Elements.GetReal(3));
				RectangleF bounds = new RectangleF((float)(Math.Min(p1.X, p2.X) * scale), (float)(Math.Min(p1.Y, p2.Y) * scale), (float)(Math.Abs(p2.X - p1.X) * scale), (float)(Math.Abs(p2.Y - p1.Y) * scale));
				layer.Items.Add(picture != null || data != null ? new EmbeddedImageData(new AnnotationImage(picture, data?.Stream.UnfilteredValue), bounds.Location) { Size = bounds.Size }
					: (AnnotationData)new TextData(bounds, PdfItems.Text(annotation.Dict.Elements["/Contents"]) ?? ""));
			}
			return layer;
		}
	}
}
