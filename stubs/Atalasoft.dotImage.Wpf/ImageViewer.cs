// Stand-in for Atalasoft DotImage's WPF image viewer (Atalasoft.Imaging.Wpf): an element that draws
// its AtalaImage at the zoom asked (or fitted to the view) and keeps the mouse tool it is given. The
// mouse tools hold their settings; a selection tool keeps the rectangle dragged with it (not drawn),
// and the viewer does not act on the mouse with the other tools.
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Atalasoft.Imaging.Wpf
{
	public enum AutoZoomMode { None, BestFit, FitToWidth }

	public enum MouseToolBehavior { None }

	public enum ZoomToolMode { None, ZoomIn }

	public abstract class MouseTool
	{
		/// <summary>The tool's rectangle in image pixels; empty when it has none.</summary>
		public Rect Bounds { get; protected set; } = Rect.Empty;
	}

	public class PanningMouseTool : MouseTool { }

	public class ZoomMouseTool : MouseTool
	{
		public ZoomMouseTool(double zoomStep, bool allowZoomIn, bool allowZoomOut, MouseToolBehavior behavior, Cursor cursor, Color selectionColor, Brush selectionFill, bool showSelection)
		{
		}
		public ZoomToolMode LeftButtonTool { get; set; }
		public bool AutoZoomSelection { get; set; }
	}

	public class SelectionMouseToolChangedEventArgs : EventArgs { }

	public delegate void SelectionMouseToolChangedEventHandler(object sender, SelectionMouseToolChangedEventArgs e);

	/// <summary>A rubber-band selection: the rectangle dragged with the left button, reported when
	/// the button is released.</summary>
	public class SelectionMouseTool : MouseTool
	{
		public event SelectionMouseToolChangedEventHandler SelectionChanged;

		internal void Drag(Rect bounds, bool released)
		{
			Bounds = bounds;
			if (released && SelectionChanged != null) SelectionChanged(this, new SelectionMouseToolChangedEventArgs());
		}

		public bool IsEmpty { get { return Bounds.IsEmpty || Bounds.Width <= 0 || Bounds.Height <= 0; } }
	}

	/// <summary>Draws its image at Zoom, moved by ScrollPosition; there are no scroll bars.</summary>
	public class AtalaImageViewer : FrameworkElement
	{
		private AtalaImage _image;
		private BitmapSource _bitmap;
		private double _zoom = 1;
		private AutoZoomMode _autoZoom;

		public AtalaImageViewer() { ClipToBounds = true; }

		public MouseTool MouseTool { get; set; }
		public bool CanContentScroll { get; set; }
		public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
		public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }

		/// <summary>The offset of the view into the zoomed image, in display pixels.</summary>
		public Point ScrollPosition { get; private set; }

		public AtalaImage Image
		{
			get { return _image; }
			set
			{
				_image = value;
				_bitmap = value == null ? null : ToBitmapSource(value);
				ScrollPosition = new Point();
				InvalidateVisual();
			}
		}

		/// <summary>Display pixels per image pixel; under an AutoZoom it is the fitted zoom. Setting it
		/// turns AutoZoom off.</summary>
		public double Zoom
		{
			get
			{
				if (_autoZoom == AutoZoomMode.None || _image == null || ActualWidth <= 0) return _zoom;
				double width = ActualWidth / _image.Width;
				return _autoZoom == AutoZoomMode.FitToWidth || ActualHeight <= 0 ? width : Math.Min(width, ActualHeight / _image.Height);
			}
			set
			{
				if (!(value > 0)) throw new ArgumentOutOfRangeException("value", "The zoom must be above 0.");
				_zoom = value;
				_autoZoom = AutoZoomMode.None;
				InvalidateVisual();
			}
		}

		public AutoZoomMode AutoZoom
		{
			get { return _autoZoom; }
			set
			{
				_zoom = Zoom;
				_autoZoom = value;
				InvalidateVisual();
			}
		}

		public void InvalidateScrollInfo() { InvalidateVisual(); }

		/// <summary>Scrolls so the rectangle (in image pixels) is in the middle of the view; with fit it is
		/// first zoomed to fill the view.</summary>
		public void CenterInViewer(Rect bounds, bool fit)
		{
			if (fit && bounds.Width > 0 && bounds.Height > 0)
				Zoom = Math.Min(ActualWidth / bounds.Width, ActualHeight / bounds.Height);
			double zoom = Zoom;
			ScrollPosition = new Point(Math.Max(0, (bounds.X + bounds.Width / 2) * zoom - ActualWidth / 2), Math.Max(0, (bounds.Y + bounds.Height / 2) * zoom - ActualHeight / 2));
			InvalidateVisual();
		}

		private Point _dragStart;

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			if (!(MouseTool is SelectionMouseTool) || _image == null) return;
			_dragStart = ToImage(e.GetPosition(this));
			CaptureMouse();
			Drag(e, false);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (IsMouseCaptured) Drag(e, false);
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			if (!IsMouseCaptured) return;
			ReleaseMouseCapture();
			Drag(e, true);
		}

		/// <summary>Sets the selection tool's rectangle from the drag's start to the mouse, inside the image.</summary>
		private void Drag(MouseEventArgs e, bool released)
		{
			SelectionMouseTool tool = MouseTool as SelectionMouseTool;
			if (tool != null) tool.Drag(Rect.Intersect(new Rect(_dragStart, ToImage(e.GetPosition(this))), new Rect(0, 0, _image.Width, _image.Height)), released);
		}

		private Point ToImage(Point display)
		{
			return new Point((display.X + ScrollPosition.X) / Zoom, (display.Y + ScrollPosition.Y) / Zoom);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			// The transparent ground makes the viewer itself the element under the mouse.
			drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
			if (_bitmap != null)
				drawingContext.DrawImage(_bitmap, new Rect(-ScrollPosition.X, -ScrollPosition.Y, _image.Width * Zoom, _image.Height * Zoom));
		}

		private static BitmapSource ToBitmapSource(AtalaImage image)
		{
			MemoryStream png = new MemoryStream();
			using (System.Drawing.Bitmap bitmap = image.ToBitmap()) bitmap.Save(png, ImageFormat.Png);
			png.Position = 0;
			BitmapImage source = new BitmapImage();
			source.BeginInit();
			source.CacheOption = BitmapCacheOption.OnLoad;
			source.StreamSource = png;
			source.EndInit();
			source.Freeze();
			return source;
		}
	}
}
