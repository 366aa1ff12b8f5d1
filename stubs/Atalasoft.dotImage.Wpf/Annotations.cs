// Stand-in for Atalasoft DotImage's WPF annotation kinds (Atalasoft.Annotate.Wpf, .Wpf.Pdf): each
// keeps what it is made with (place, points, line ends, quadrilaterals, image, text, font, pens and
// brushes) for the canvas and its readers; none is drawn.
using System;
using System.Windows;
using Atalasoft.Annotate.Pdf;
using Atalasoft.Utils.Geometry;

namespace Atalasoft.Annotate.Wpf
{
	/// <summary>
	/// Annotation kinds here only keep what they are made with, such as place, points, text, pens
	/// and brushes, and nothing in them draws anything.
	/// </summary>
	public enum WpfFreehandLineType { Line }

	public class WpfRectangleAnnotation : WpfAnnotationUI
	{
		public WpfRectangleAnnotation(Rect bounds, AnnotationBrush fill, AnnotationPen outline) : base(bounds, fill, outline) { }
	}

	public class WpfEllipseAnnotation : WpfAnnotationUI
	{
		public WpfEllipseAnnotation(Rect bounds, AnnotationBrush fill, AnnotationPen outline) : base(bounds, fill, outline) { }
	}

	/// <summary>What the annotations that show text have in common.</summary>
	public abstract class WpfTextAnnotationBase : WpfAnnotationUI
	{
		protected WpfTextAnnotationBase(string text, AnnotationFont font, AnnotationBrush fontBrush, AnnotationBrush fill, AnnotationPen outline)
		{
			Text = text; Font = font; FontBrush = fontBrush; Fill = fill; Outline = outline;
		}
		public string Text { get; set; }
		public AnnotationFont Font { get; set; }
		public AnnotationBrush FontBrush { get; set; }
		public bool CanEditMirrored { get; set; }
		public bool CanEditRotated { get; set; }

		internal override WpfAnnotationUI Copy()
		{
			WpfTextAnnotationBase copy = (WpfTextAnnotationBase)base.Copy();
			if (Font != null) copy.Font = new AnnotationFont(Font.Name, Font.Size);
			return copy;
		}
	}

	public class WpfTextAnnotation : WpfTextAnnotationBase
	{
		public WpfTextAnnotation(string text, AnnotationFont font, AnnotationBrush fontBrush, AnnotationBrush fill, AnnotationPen outline)
			: base(text, font, fontBrush, fill, outline) { }
		public AnnotationBrush Shadow { get; set; }
		public Point ShadowOffset { get; set; }
	}

	/// <summary>Text in a box with a leader line pointing away from it.</summary>
	public class WpfCalloutAnnotation : WpfTextAnnotationBase
	{
		public WpfCalloutAnnotation(string text, AnnotationFont font, AnnotationBrush fontBrush, AnnotationPen textOutline, double padding, AnnotationBrush fill, AnnotationPen leader)
			: base(text, font, fontBrush, fill, textOutline)
		{
			Leader = leader;
		}
		public AnnotationPen Leader { get; }
	}

	public class WpfRubberStampAnnotation : WpfTextAnnotationBase
	{
		/// <summary>
		/// The corner radius and padding are ignored in this stub, while DotImage's rubber stamp
		/// keeps them for its rounded frame.
		/// </summary>
		public WpfRubberStampAnnotation(string text, AnnotationFont font, AnnotationBrush fontBrush, AnnotationBrush fill, AnnotationPen outline, double cornerRadius, double padding)
			: base(text, font, fontBrush, fill, outline)
		{
		}
	}

	public class WpfLineAnnotation : WpfAnnotationUI
	{
		public WpfLineAnnotation(Point start, Point end, AnnotationPen outline)
		{
			StartPoint = start; EndPoint = end; Outline = outline;
		}
		public Point StartPoint { get; set; }
		public Point EndPoint { get; set; }
	}

	/// <summary>Connected line segments through the points.</summary>
	public class WpfLinesAnnotation : WpfAnnotationUI
	{
		public WpfLinesAnnotation(Point[] points, AnnotationPen outline)
		{
			Points = points; Outline = outline;
		}
		public Point[] Points { get; set; }
	}

	public class WpfPolygonAnnotation : WpfAnnotationUI
	{
		/// <summary>
		/// The shadow and its offset are dropped here, unlike DotImage's polygon, which keeps them
		/// as Shadow and ShadowOffset.
		/// </summary>
		public WpfPolygonAnnotation(Point[] points, AnnotationBrush fill, AnnotationPen outline, AnnotationBrush shadow, Point shadowOffset)
		{
			Points = points; Fill = fill; Outline = outline;
		}
		public Point[] Points { get; set; }
	}

	public class WpfFreehandAnnotation : WpfAnnotationUI
	{
		/// <summary>
		/// The line type and closed flag are ignored in this stub; DotImage's freehand annotation
		/// keeps both.
		/// </summary>
		public WpfFreehandAnnotation(AnnotationPen outline, WpfFreehandLineType lineType, bool closed)
		{
			Outline = outline;
		}
		public Point[] Points { get; set; }
	}

	/// <summary>An image kept inside the annotation.</summary>
	public class WpfEmbeddedImageAnnotation : WpfAnnotationUI
	{
		public WpfEmbeddedImageAnnotation(AnnotationImage image, Point location, AnnotationPen outline, Point origin)
		{
			Image = image; Location = location; Outline = outline;
		}
		public AnnotationImage Image { get; }
	}

	/// <summary>An image the annotation names by its file.</summary>
	public class WpfReferencedImageAnnotation : WpfAnnotationUI
	{
		public WpfReferencedImageAnnotation(string fileName, Point location, AnnotationPen outline, Point origin)
		{
			FileName = fileName; Location = location; Outline = outline;
		}
		public string FileName { get; }
	}
}

namespace Atalasoft.Annotate.Wpf.Pdf
{
	/// <summary>PDF text markup (highlight, underline, strike-out) over the quadrilaterals.</summary>
	public class WpfPdfMarkupAnnotation : WpfAnnotationUI
	{
		public WpfPdfMarkupAnnotation(QuadrilateralF[] quadrilaterals, PdfMarkupType markupType, AnnotationBrush fill, AnnotationPen outline, string text, string author, DateTime created)
		{
			Quadrilaterals = quadrilaterals; MarkupType = markupType; Fill = fill; Outline = outline;
		}
		public QuadrilateralF[] Quadrilaterals { get; set; }
		public PdfMarkupType MarkupType { get; }
	}

	public class WpfPdfLineAnnotation : WpfAnnotationUI
	{
		public WpfPdfLineAnnotation(Point start, Point end, bool showCaption, AnnotationBrush fill, AnnotationPen outline, string text, string author, DateTime created)
		{
			StartPoint = start; EndPoint = end; Fill = fill; Outline = outline;
		}
		public Point StartPoint { get; set; }
		public Point EndPoint { get; set; }
	}
}
