// Stand-in for Atalasoft DotImage's WPF annotation viewer (Atalasoft.Annotate.Wpf): an image viewer
// with an annotation canvas over it. The canvas keeps the annotations in layers with the current
// layer, the active and the selected annotations, and copies, cuts and pastes them through an
// in-process list that a mark on the system clipboard keeps current. CreateAnnotation adds the
// annotation at once (there is no drawing by mouse), and annotations are not drawn. Open loads a
// file's page with its annotations (read as Atalasoft.Annotate's AnnotateViewer reads them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Atalasoft.Annotate.UI;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Wpf;

namespace Atalasoft.Annotate.Wpf
{
	/// <summary>The base of the annotations: where it lies (image pixels), its pen and brush.</summary>
	public class WpfAnnotationUI
	{
		public static readonly DependencyProperty OutlineProperty = DependencyProperty.Register("Outline", typeof(AnnotationPen), typeof(WpfAnnotationUI));
		public static readonly DependencyProperty FillProperty = DependencyProperty.Register("Fill", typeof(AnnotationBrush), typeof(WpfAnnotationUI));

		internal IList Owner;
		internal bool IsSelected;

		public event EventHandler MouseUp;

		public WpfAnnotationUI() { }

		protected WpfAnnotationUI(Rect bounds, AnnotationBrush fill, AnnotationPen outline)
		{
			Location = bounds.Location; Size = bounds.Size; Fill = fill; Outline = outline;
		}

		public Point Location { get; set; }
		public Size Size { get; set; }
		public AnnotationPen Outline { get; set; }
		public AnnotationBrush Fill { get; set; }
		public string Name { get; set; } = "";
		public object ToolTip { get; set; }
		public bool CanSelect { get; set; } = true;
		public bool IsVisible { get; set; } = true;
		public AnnotationGripMode GripMode { get; set; } = AnnotationGripMode.Rectangular;

		/// <summary>Sets the property the dependency property names (Outline, Fill).</summary>
		public void SetValue(DependencyProperty property, object value)
		{
			GetType().GetProperty(property.Name).SetValue(this, value);
		}

		/// <summary>Takes the annotation out of the layer (or a layer out of the canvas) holding it.</summary>
		public void Remove()
		{
			if (Owner != null) Owner.Remove(this);
		}

		/// <summary>A copy outside any layer, unselected and with no handlers.</summary>
		internal virtual WpfAnnotationUI Copy()
		{
			WpfAnnotationUI copy = (WpfAnnotationUI)MemberwiseClone();
			copy.Owner = null;
			copy.IsSelected = false;
			copy.MouseUp = null;
			return copy;
		}
	}

	/// <summary>A list of annotations that each know the list holding them.</summary>
	public class WpfAnnotationCollection<T> : Collection<T> where T : WpfAnnotationUI
	{
		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, item);
			item.Owner = this;
		}

		protected override void SetItem(int index, T item)
		{
			Release(this[index]);
			base.SetItem(index, item);
			item.Owner = this;
		}

		protected override void RemoveItem(int index)
		{
			Release(this[index]);
			base.RemoveItem(index);
		}

		protected override void ClearItems()
		{
			foreach (T item in this) Release(item);
			base.ClearItems();
		}

		private static void Release(T item)
		{
			item.Owner = null;
			item.IsSelected = false;
		}
	}

	public class WpfLayerAnnotation : WpfAnnotationUI
	{
		public WpfAnnotationCollection<WpfAnnotationUI> Items { get; } = new WpfAnnotationCollection<WpfAnnotationUI>();
	}

	public class WpfAnnotationCanvas : Canvas
	{
		private static List<WpfAnnotationUI> _clipboard = new List<WpfAnnotationUI>();
		// What Copy put on the system clipboard: a later copy of pages or files replaces it there.
		private static DataObject _clipboardData = new DataObject();
		private WpfLayerAnnotation _currentLayer;
		private WpfAnnotationUI _activeAnnotation;

		public WpfAnnotationCollection<WpfLayerAnnotation> Layers { get; } = new WpfAnnotationCollection<WpfLayerAnnotation>();

		/// <summary>The layer new annotations go into; null until set, or once it left Layers.</summary>
		public WpfLayerAnnotation CurrentLayer
		{
			get { return _currentLayer != null && Layers.Contains(_currentLayer) ? _currentLayer : null; }
			set { _currentLayer = value; }
		}

		/// <summary>The annotation last created or pasted, while it is still in a layer.</summary>
		public WpfAnnotationUI ActiveAnnotation
		{
			get { return _activeAnnotation != null && All.Contains(_activeAnnotation) ? _activeAnnotation : null; }
		}

		public ReadOnlyCollection<WpfAnnotationUI> SelectedAnnotations
		{
			get { return All.Where(a => a.IsSelected).ToList().AsReadOnly(); }
		}

		public bool CanPaste { get { return _clipboard.Count > 0 && Clipboard.IsCurrent(_clipboardData); } }

		private IEnumerable<WpfAnnotationUI> All { get { return Layers.SelectMany(l => l.Items); } }

		/// <summary>Adds the annotation to the current layer (the first layer, made if missing, when
		/// none is current) and makes it the one active and selected annotation.</summary>
		public void CreateAnnotation(WpfAnnotationUI annotation)
		{
			if (CurrentLayer == null)
			{
				if (Layers.Count == 0) Layers.Add(new WpfLayerAnnotation());
				CurrentLayer = Layers[0];
			}
			foreach (WpfAnnotationUI other in All) other.IsSelected = false;
			CurrentLayer.Items.Add(annotation);
			annotation.IsSelected = true;
			_activeAnnotation = annotation;
		}

		public void Copy()
		{
			_clipboard = SelectedAnnotations.Select(a => a.Copy()).ToList();
			_clipboardData = new DataObject(typeof(WpfAnnotationUI).FullName, _clipboard.Count);
			Clipboard.SetDataObject(_clipboardData, false);
		}

		public void Cut()
		{
			Copy();
			foreach (WpfAnnotationUI annotation in SelectedAnnotations) annotation.Remove();
		}

		/// <summary>Adds a copy of each copied annotation; the copies end up selected.</summary>
		public void Paste()
		{
			List<WpfAnnotationUI> pasted = new List<WpfAnnotationUI>();
			foreach (WpfAnnotationUI annotation in _clipboard)
			{
				WpfAnnotationUI copy = annotation.Copy();
				CreateAnnotation(copy);
				pasted.Add(copy);
			}
			foreach (WpfAnnotationUI annotation in pasted) annotation.IsSelected = true;
		}
	}

	/// <summary>An image viewer with the annotation canvas over it.</summary>
	public class AtalaAnnotationViewer : UserControl
	{
		public AtalaAnnotationViewer()
		{
			Grid grid = new Grid();
			grid.Children.Add(ImageViewer);
			grid.Children.Add(Annotations);
			Content = grid;
		}

		public AtalaImageViewer ImageViewer { get; } = new AtalaImageViewer();
		public WpfAnnotationCanvas Annotations { get; } = new WpfAnnotationCanvas();

		/// <summary>Shows the frame (from 0) of the file and puts its text annotations, shapes and images
		/// in one layer; the layers shown before are dropped.</summary>
		public void Open(string file, int frame)
		{
			ImageViewer.Image = new AtalaImage(file, frame, null);
			Annotations.Layers.Clear();
			using (AnnotateViewer reader = new AnnotateViewer())
			{
				reader.Open(file, frame, true);
				foreach (LayerAnnotation layer in reader.Annotations.Layers)
				{
					WpfLayerAnnotation loaded = new WpfLayerAnnotation();
					foreach (TextData text in ((LayerData)layer.Data).Items.OfType<TextData>())
						loaded.Items.Add(new WpfTextAnnotation(text.Text, text.Font, new AnnotationBrush(System.Drawing.Color.Black), text.Fill, text.Outline)
						{
							Location = new Point(text.Bounds.X, text.Bounds.Y),
							Size = new Size(text.Bounds.Width, text.Bounds.Height)
						});
					foreach (ShapeData shape in ((LayerData)layer.Data).Items.OfType<ShapeData>().Where(d => d.Points.Length > 0))
						loaded.Items.Add(Shape(shape));
					foreach (EmbeddedImageData picture in ((LayerData)layer.Data).Items.OfType<EmbeddedImageData>())
						loaded.Items.Add(new WpfEmbeddedImageAnnotation(picture.Image, new Point(picture.Location.X, picture.Location.Y), null, new Point()) { Size = new Size(picture.Size.Width, picture.Size.Height) });
					Annotations.Layers.Add(loaded);
				}
			}
		}

		private static WpfAnnotationUI Shape(ShapeData shape)
		{
			Point[] p = shape.Points.Select(q => new Point(q.X, q.Y)).ToArray();
			switch (shape.Kind)
			{
				case "Square": return new WpfRectangleAnnotation(new Rect(p[0], p[p.Length - 1]), shape.Fill, shape.Outline);
				case "Circle": return new WpfEllipseAnnotation(new Rect(p[0], p[p.Length - 1]), shape.Fill, shape.Outline);
				case "Line": return new WpfLineAnnotation(p[0], p[p.Length - 1], shape.Outline);
				case "PolyLine": return new WpfLinesAnnotation(p, shape.Outline);
				case "Polygon": return new WpfPolygonAnnotation(p, shape.Fill, shape.Outline, null, new Point());
				case "Ink": return new WpfFreehandAnnotation(shape.Outline, WpfFreehandLineType.Line, false) { Points = p };
			}
			return new Pdf.WpfPdfMarkupAnnotation(Enumerable.Range(0, shape.Points.Length / 4).Select(i => new Utils.Geometry.QuadrilateralF(shape.Points[4 * i], shape.Points[4 * i + 1], shape.Points[4 * i + 2], shape.Points[4 * i + 3])).ToArray(),
				(Annotate.Pdf.PdfMarkupType)Enum.Parse(typeof(Annotate.Pdf.PdfMarkupType), shape.Kind), shape.Fill, shape.Outline, "", "", DateTime.Now);
		}
	}
}
