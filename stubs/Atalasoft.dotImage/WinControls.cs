// Stand-in for Atalasoft DotImage's Windows Forms controls (Atalasoft.Imaging.WinControls): the
// thumbnail views keep their thumbnails and which of them are selected (a folder view lists the
// folder's files that match its extension filter), and the print document prints an image
// collection. A view shows each thumbnail as a cell with its text (no picture), one under the other,
// and a click selects (Ctrl adds or takes away, Shift selects from the last one clicked); ScrollTo
// scrolls a thumbnail's cell into view.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Atalasoft.Imaging.WinControls
{
	public enum ThumbLoadMethod { Simple, OnDemand, AutomaticSynchronous }

	/// <summary>One page (frame) of a file in a thumbnail view.</summary>
	public class Thumbnail
	{
		public Thumbnail(string filePath, int frameIndex, string text, string toolTipText)
		{
			FilePath = filePath; FrameIndex = frameIndex; Text = text;
		}
		public string FilePath { get; }
		public int FrameIndex { get; }
		public string Text { get; set; }
		public bool Selected { get; set; }
	}

	public class ThumbnailCollection : Collection<Thumbnail>
	{
		private readonly ThumbnailView _view;
		internal ThumbnailCollection(ThumbnailView view) { _view = view; }

		/// <summary>Lists the view's thumbnails again (a folder view re-reads its folder).</summary>
		public void Reload() { _view.Reload(); }

		/// <summary>Plain: thumbnails are not drawn, so there is no picture to replace.</summary>
		public void Update(Thumbnail thumbnail, AtalaImage image) { }

		protected override void InsertItem(int index, Thumbnail item)
		{
			base.InsertItem(index, item);
			_view.Arrange();
		}

		protected override void RemoveItem(int index)
		{
			this[index].Selected = false;
			base.RemoveItem(index);
			_view.Arrange();
		}

		protected override void ClearItems()
		{
			foreach (Thumbnail thumbnail in this) thumbnail.Selected = false;
			base.ClearItems();
			_view.Arrange();
		}
	}

	/// <summary>The selected thumbnails of a view, in the view's order.</summary>
	public class SelectedThumbnailCollection : IEnumerable<Thumbnail>
	{
		private readonly ThumbnailView _view;
		internal SelectedThumbnailCollection(ThumbnailView view) { _view = view; }

		private List<Thumbnail> Current { get { return _view.Items.Where(t => t.Selected).ToList(); } }
		public int Count { get { return Current.Count; } }
		public Thumbnail this[int index] { get { return Current[index]; } }

		public void Add(Thumbnail thumbnail)
		{
			if (_view.Items.Contains(thumbnail)) thumbnail.Selected = true;
		}

		public void Clear()
		{
			foreach (Thumbnail thumbnail in _view.Items) thumbnail.Selected = false;
		}

		public IEnumerator<Thumbnail> GetEnumerator() { return Current.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	/// <summary>A strip of thumbnails, each a cell ThumbSize high showing its text.</summary>
	public class ThumbnailView : ScrollableControl
	{
		private int _anchor;

		public ThumbnailView()
		{
			Items = new ThumbnailCollection(this);
			SelectedItems = new SelectedThumbnailCollection(this);
			AutoScroll = true;
			DoubleBuffered = true;
		}

		internal void Arrange()
		{
			AutoScrollMinSize = new Size(0, Items.Count * ThumbSize.Height);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			for (int i = 0; i < Items.Count; i++)
			{
				Rectangle cell = new Rectangle(0, AutoScrollPosition.Y + i * ThumbSize.Height, ClientSize.Width, ThumbSize.Height);
				if (Items[i].Selected) e.Graphics.FillRectangle(SystemBrushes.Highlight, cell);
				TextRenderer.DrawText(e.Graphics, Items[i].Text, Font, cell, Items[i].Selected ? SystemColors.HighlightText : ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			}
		}

		/// <summary>A left button press (WM_LBUTTONDOWN, keys in wParam, place in lParam) selects the
		/// thumbnail under it.</summary>
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == 0x201)
			{
				int index = ((short)((long)m.LParam >> 16) - AutoScrollPosition.Y) / ThumbSize.Height;
				long keys = (long)m.WParam;
				if (index >= 0 && index < Items.Count)
				{
					if ((keys & 0x8) == 0) SelectedItems.Clear();
					if ((keys & 0x4) != 0)
						for (int i = Math.Min(_anchor, index); i <= Math.Max(_anchor, index) && i < Items.Count; i++) Items[i].Selected = true;
					else
					{
						Items[index].Selected = !Items[index].Selected || (keys & 0x8) == 0;
						_anchor = index;
					}
					Invalidate();
				}
			}
			base.WndProc(ref m);
		}

		public ThumbnailCollection Items { get; }
		public SelectedThumbnailCollection SelectedItems { get; }

		/// <summary>The indexes in Items of the selected thumbnails, in order.</summary>
		public ReadOnlyCollection<int> SelectedIndices
		{
			get { return Enumerable.Range(0, Items.Count).Where(i => Items[i].Selected).ToList().AsReadOnly(); }
		}

		public ThumbLoadMethod LoadMethod { get; set; }
		public bool Asynchronous { get; set; }
		public Size ThumbSize
		{
			get { return _thumbSize; }
			set
			{
				_thumbSize = value;
				Arrange();
			}
		}
		private Size _thumbSize = new Size(200, 200);

		/// <summary>Scrolls the thumbnail's cell into view.</summary>
		public void ScrollTo(Thumbnail thumbnail)
		{
			int top = Items.IndexOf(thumbnail) * ThumbSize.Height, shown = -AutoScrollPosition.Y;
			if (top < 0) return;
			if (top < shown) AutoScrollPosition = new Point(0, top);
			else if (top + ThumbSize.Height > shown + ClientSize.Height) AutoScrollPosition = new Point(0, top + ThumbSize.Height - ClientSize.Height);
		}

		internal virtual void Reload() { }
	}

	/// <summary>Thumbnails of the files in ImageFolder whose extension is in ExtensionFilter
	/// ("*.tif;*.pdf"; empty takes every file), in name order.</summary>
	public class FolderThumbnailView : ThumbnailView
	{
		private string _imageFolder = "";

		public string ExtensionFilter { get; set; } = "";

		public string ImageFolder
		{
			get { return _imageFolder; }
			set
			{
				_imageFolder = value ?? "";
				Reload();
			}
		}

		internal override void Reload()
		{
			Items.Clear();
			if (!Directory.Exists(_imageFolder)) return;
			HashSet<string> extensions = new HashSet<string>(ExtensionFilter.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(e => e.Trim().TrimStart('*').ToLowerInvariant()));
			foreach (string file in Directory.GetFiles(_imageFolder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
				if (extensions.Count == 0 || extensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
					Items.Add(new Thumbnail(file, 0, Path.GetFileName(file), file));
		}
	}

	public enum PrintScaleMode { None, FitToMargins }

	/// <summary>Prints the collection's images, one a page; FitToMargins scales each to fit inside the
	/// margins, keeping its aspect, else it is printed at its own resolution from the top left margin.</summary>
	public class ImagePrintDocument : PrintDocument
	{
		private readonly ImageCollection _images;
		private int _next;

		public ImagePrintDocument(ImageCollection images) { _images = images; }

		public PrintScaleMode ScaleMode { get; set; }

		protected override void OnBeginPrint(PrintEventArgs e)
		{
			_next = 0;
			base.OnBeginPrint(e);
		}

		protected override void OnPrintPage(PrintPageEventArgs e)
		{
			base.OnPrintPage(e);
			if (_next >= _images.Count) return;
			AtalaImage image = _images[_next++];
			Rectangle margins = e.MarginBounds;
			// Page units are hundredths of an inch.
			double width = image.Width * 100.0 / Math.Max(1, image.Resolution.X), height = image.Height * 100.0 / Math.Max(1, image.Resolution.Y);
			if (ScaleMode == PrintScaleMode.FitToMargins)
			{
				double scale = Math.Min(margins.Width / width, margins.Height / height);
				width *= scale;
				height *= scale;
			}
			using (Bitmap bitmap = image.ToBitmap())
				e.Graphics.DrawImage(bitmap, new RectangleF(margins.Left, margins.Top, (float)width, (float)height));
			e.HasMorePages = _next < _images.Count;
		}
	}
}
