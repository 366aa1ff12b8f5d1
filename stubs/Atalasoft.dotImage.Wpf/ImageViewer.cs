// Stand-in for Atalasoft DotImage's WPF image viewer (Atalasoft.Imaging.Wpf): a scroll viewer that
// shows its AtalaImage at the zoom asked (or fitted to the view) and keeps the mouse tool it is
// given. The mouse tools are plain: they hold their settings and selection, and the viewer does not
// act on the mouse with them.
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

	public enum ZoomToolMode { None, ZoomIn, ZoomOut }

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
			ZoomStep = zoomStep; AllowZoomIn = allowZoomIn; AllowZoomOut = allowZoomOut; Behavior = behavior;
			Cursor = cursor; SelectionColor = selectionColor; SelectionFill = selectionFill; ShowSelection = showSelection;
		}
		public double ZoomStep { get; }
		public bool AllowZoomIn { get; }
		public bool AllowZoomOut { get; }
		public MouseToolBehavior Behavior { get; }
		public Cursor Cursor { get; }
		public Color SelectionColor { get; }
		public Brush SelectionFill { get; }
		public bool ShowSelection { get; }
		public ZoomToolMode LeftButtonTool { get; set; }
		public bool AutoZoomSelection { get; set; }
	}

	public class SelectionMouseToolChangedEventArgs : EventArgs { }

	public delegate void SelectionMouseToolChangedEventHandler(object sender, SelectionMouseToolChangedEventArgs e);

	/// <summary>A rubber-band selection (plain: no drag draws one, so it stays empty).</summary>
	public class SelectionMouseTool : MouseTool
	{
		public event SelectionMouseToolChangedEventHandler SelectionChanged;

		public bool IsEmpty { get { return Bounds.IsEmpty || Bounds.Width <= 0 || Bounds.Height <= 0; } }
	}

	public class AtalaImageViewer : ScrollViewer
	{
		private readonly Image _picture = new Image { Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
		private AtalaImage _image;
		private double _zoom = 1;
		private AutoZoomMode _autoZoom;

		public AtalaImageViewer()
		{
			Content = _picture;
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			SizeChanged += (s, e) => ShowZoom();
		}

		public MouseTool MouseTool { get; set; }

		public AtalaImage Image
		{
			get { return _image; }
			set
			{
				_image = value;
				_picture.Source = value == null ? null : ToBitmapSource(value);
				ShowZoom();
			}
		}

		/// <summary>Display pixels per image pixel; under an AutoZoom it is the fitted zoom. Setting it
		/// turns AutoZoom off.</summary>
		public double Zoom
		{
			get
			{
				if (_autoZoom == AutoZoomMode.None || _image == null || ViewportWidth <= 0) return _zoom;
				double width = ViewportWidth / _image.Width;
				return _autoZoom == AutoZoomMode.FitToWidth || ViewportHeight <= 0 ? width : Math.Min(width, ViewportHeight / _image.Height);
			}
			set
			{
				if (!(value > 0)) throw new ArgumentOutOfRangeException("value", "The zoom must be above 0.");
				_zoom = value;
				_autoZoom = AutoZoomMode.None;
				ShowZoom();
			}
		}

		public AutoZoomMode AutoZoom
		{
			get { return _autoZoom; }
			set
			{
				_zoom = Zoom;
				_autoZoom = value;
				ShowZoom();
			}
		}

		/// <summary>The scroll offset in display pixels.</summary>
		public Point ScrollPosition { get { return new Point(HorizontalOffset, VerticalOffset); } }

		/// <summary>Scrolls the rectangle (in image pixels) to the middle of the view.</summary>
		public void CenterInViewer(Rect bounds, bool animate)
		{
			double zoom = Zoom;
			ScrollToHorizontalOffset((bounds.X + bounds.Width / 2) * zoom - ViewportWidth / 2);
			ScrollToVerticalOffset((bounds.Y + bounds.Height / 2) * zoom - ViewportHeight / 2);
		}

		private void ShowZoom()
		{
			if (_image == null) return;
			_picture.Width = _image.Width * Zoom;
			_picture.Height = _image.Height * Zoom;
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
