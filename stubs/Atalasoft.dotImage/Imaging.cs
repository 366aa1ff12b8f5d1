// Stand-in for Atalasoft DotImage's core imaging types (Atalasoft.Imaging): AtalaImage with its pixel
// formats, resolution and pixel memory, image collections and image sources. Pixels live in a plain
// byte buffer; decoding and encoding go through the codecs in Codec.cs (System.Drawing, LibTiff.NET).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ColorManagement;
using Atalasoft.Imaging.Memory;

namespace Atalasoft.Imaging
{
	public enum PixelFormat
	{
		Pixel1bppIndexed, Pixel1bppBlackIsOne, Pixel4bppIndexed, Pixel8bppIndexed, Pixel8bppGrayscale,
		Pixel16bppGrayscale, Pixel16bppGrayscaleAlpha, Pixel24bppBgr, Pixel32bppBgr, Pixel32bppBgra,
		Pixel32bppCmyk, Pixel48bppBgr, Pixel64bppBgra
	}

	public enum ResolutionUnit { Undefined, DotsPerInch }

	public struct Dpi
	{
		public Dpi(double x, double y, ResolutionUnit units) { X = x; Y = y; Units = units; }
		public Dpi(int x, int y) : this(x, y, ResolutionUnit.DotsPerInch) { }
		public double X { get; }
		public double Y { get; }
		public ResolutionUnit Units { get; }
	}

	public delegate void ProgressEventHandler(object sender, EventArgs e);

	public class RegionOfInterest
	{
		/// <summary>
		/// This stub keeps nothing of the bounds it is given, whereas the real RegionOfInterest
		/// holds on to them as the region it describes.
		/// </summary>
		public RegionOfInterest(Rectangle bounds) { }
	}

	/// <summary>An image held as rows of packed pixels (Bgr byte order, 1 bpp most significant bit first).</summary>
	public class AtalaImage : IDisposable, ICloneable
	{
		private byte[] _bits;
		internal Color[] Palette;
		private Bitmap _drawing;

		/// <summary>The packed pixels; what GetGraphics drew comes back into them on the first read after.</summary>
		internal byte[] Bits
		{
			get
			{
				if (_drawing != null)
				{
					Bitmap drawing = _drawing;
					_drawing = null;
					using (AtalaImage drawn = FromBitmap(drawing, true))
						for (int y = 0; y < Height; y++)
							for (int x = 0; x < Width; x++) SetColor(x, y, drawn.GetColor(x, y));
					drawing.Dispose();
				}
				return _bits;
			}
			set { _bits = value; }
		}

		public AtalaImage(int width, int height, PixelFormat pixelFormat)
		{
			if (width <= 0 || height <= 0) throw new ArgumentException("An image needs a positive width and height.");
			Width = width;
			Height = height;
			PixelFormat = pixelFormat;
			RowStride = (width * GetPixelFormatDepth(pixelFormat) + 31) / 32 * 4;
			Bits = new byte[RowStride * height];
			Resolution = new Dpi(96, 96, ResolutionUnit.DotsPerInch);
			if (pixelFormat == PixelFormat.Pixel1bppIndexed) Palette = new[] { Color.Black, Color.White };
			else if (pixelFormat == PixelFormat.Pixel1bppBlackIsOne) Palette = new[] { Color.White, Color.Black };
			else if (pixelFormat == PixelFormat.Pixel4bppIndexed || pixelFormat == PixelFormat.Pixel8bppIndexed) Palette = GrayPalette(pixelFormat == PixelFormat.Pixel4bppIndexed ? 16 : 256);
		}

		/// <summary>An image of one colour.</summary>
		public AtalaImage(int width, int height, PixelFormat pixelFormat, Color fill) : this(width, height, pixelFormat)
		{
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					SetColor(x, y, fill);
		}

		public AtalaImage(string file) : this(file, 0, null) { }
		/// <summary>
		/// The frame index is honoured, but the progress handler is never called in this stub,
		/// unlike the real library, which raises progress events while it decodes.
		/// </summary>
		public AtalaImage(string file, int frame, ProgressEventHandler progress)
		{
			using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				CopyFrom(RegisteredDecoders.Read(fs, frame));
		}
		public AtalaImage(Stream s) : this(s, 0, null) { }
		public AtalaImage(Stream s, int frame) : this(s, frame, null) { }
		public AtalaImage(Stream s, int frame, ProgressEventHandler progress) { CopyFrom(RegisteredDecoders.Read(s, frame)); }
		public AtalaImage(Stream s, int frame, ImageDecoder decoder, ProgressEventHandler progress)
		{
			MultiFramedImageDecoder multi = decoder as MultiFramedImageDecoder;
			AtalaImage read = multi != null ? multi.Read(s, frame, progress) : decoder.Read(s, progress);
			if (read == null) throw new ImageException("The decoder returned no image.");
			CopyFrom(read);
		}

		private void CopyFrom(AtalaImage other)
		{
			Width = other.Width; Height = other.Height; PixelFormat = other.PixelFormat; RowStride = other.RowStride;
			Bits = other.Bits; Palette = other.Palette; Resolution = other.Resolution;
		}

		public int Width { get; private set; }
		public int Height { get; private set; }
		public PixelFormat PixelFormat { get; private set; }
		public int RowStride { get; private set; }
		public Dpi Resolution { get; set; }
		public int ColorDepth { get { return GetPixelFormatDepth(PixelFormat); } }
		public ColorProfile ColorProfile { get { return null; } }
		public PixelMemory PixelMemory { get { return new PixelMemory(this); } }

		public static int GetPixelFormatDepth(PixelFormat pixelFormat)
		{
			switch (pixelFormat)
			{
				case PixelFormat.Pixel1bppIndexed: case PixelFormat.Pixel1bppBlackIsOne: return 1;
				case PixelFormat.Pixel4bppIndexed: return 4;
				case PixelFormat.Pixel8bppIndexed: case PixelFormat.Pixel8bppGrayscale: return 8;
				case PixelFormat.Pixel16bppGrayscale: case PixelFormat.Pixel16bppGrayscaleAlpha: return 16;
				case PixelFormat.Pixel24bppBgr: return 24;
				case PixelFormat.Pixel48bppBgr: return 48;
				case PixelFormat.Pixel64bppBgra: return 64;
				default: return 32;
			}
		}

		internal static Color[] GrayPalette(int count)
		{
			Color[] palette = new Color[count];
			for (int i = 0; i < count; i++)
			{
				int v = i * 255 / (count - 1);
				palette[i] = Color.FromArgb(v, v, v);
			}
			return palette;
		}

		internal Color GetColor(int x, int y)
		{
			int row = y * RowStride;
			switch (PixelFormat)
			{
				case PixelFormat.Pixel1bppIndexed: case PixelFormat.Pixel1bppBlackIsOne:
					return Palette[(Bits[row + (x >> 3)] >> (7 - (x & 7))) & 1];
				case PixelFormat.Pixel4bppIndexed:
					return Palette[(Bits[row + (x >> 1)] >> ((x & 1) == 0 ? 4 : 0)) & 15];
				case PixelFormat.Pixel8bppIndexed: return Palette[Bits[row + x]];
				case PixelFormat.Pixel8bppGrayscale: { int v = Bits[row + x]; return Color.FromArgb(v, v, v); }
				case PixelFormat.Pixel16bppGrayscale: { int v = Bits[row + x * 2 + 1]; return Color.FromArgb(v, v, v); }
				case PixelFormat.Pixel16bppGrayscaleAlpha: { int v = Bits[row + x * 2]; return Color.FromArgb(Bits[row + x * 2 + 1], v, v, v); }
				case PixelFormat.Pixel24bppBgr: { int i = row + x * 3; return Color.FromArgb(Bits[i + 2], Bits[i + 1], Bits[i]); }
				case PixelFormat.Pixel32bppBgr: { int i = row + x * 4; return Color.FromArgb(Bits[i + 2], Bits[i + 1], Bits[i]); }
				case PixelFormat.Pixel32bppBgra: { int i = row + x * 4; return Color.FromArgb(Bits[i + 3], Bits[i + 2], Bits[i + 1], Bits[i]); }
				case PixelFormat.Pixel32bppCmyk:
				{
					int i = row + x * 4;
					int k = 255 - Bits[i + 3];
					return Color.FromArgb((255 - Bits[i]) * k / 255, (255 - Bits[i + 1]) * k / 255, (255 - Bits[i + 2]) * k / 255);
				}
				case PixelFormat.Pixel48bppBgr: { int i = row + x * 6; return Color.FromArgb(Bits[i + 5], Bits[i + 3], Bits[i + 1]); }
				default: { int i = row + x * 8; return Color.FromArgb(Bits[i + 7], Bits[i + 5], Bits[i + 3], Bits[i + 1]); }
			}
		}

		internal void SetColor(int x, int y, Color c)
		{
			int row = y * RowStride;
			switch (PixelFormat)
			{
				case PixelFormat.Pixel1bppIndexed: case PixelFormat.Pixel1bppBlackIsOne:
				{
					bool white = c.R * 299 + c.G * 587 + c.B * 114 >= 128000;
					bool set = white == (Palette[1].GetBrightness() > Palette[0].GetBrightness());
					int i = row + (x >> 3), mask = 0x80 >> (x & 7);
					Bits[i] = (byte)(set ? Bits[i] | mask : Bits[i] & ~mask);
					break;
				}
				case PixelFormat.Pixel8bppGrayscale: Bits[row + x] = Luma(c); break;
				case PixelFormat.Pixel24bppBgr: { int i = row + x * 3; Bits[i] = c.B; Bits[i + 1] = c.G; Bits[i + 2] = c.R; break; }
				case PixelFormat.Pixel32bppBgr: case PixelFormat.Pixel32bppBgra:
				{
					int i = row + x * 4; Bits[i] = c.B; Bits[i + 1] = c.G; Bits[i + 2] = c.R;
					Bits[i + 3] = PixelFormat == PixelFormat.Pixel32bppBgra ? c.A : (byte)255;
					break;
				}
				default: throw new NotSupportedException("Pixels can't be written in " + PixelFormat + ".");
			}
		}

		internal static byte Luma(Color c) { return (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000); }

		/// <summary>
		/// In this stub, conversion to 4 bpp, 8 bpp indexed, 16 bpp, 48 bpp, 64 bpp or CMYK reaches
		/// the default branch of SetColor and throws NotSupportedException, whereas the real
		/// library converts to those formats. A 1 bpp target is a luma threshold at 128, with no
		/// dithering.
		/// </summary>
		public AtalaImage GetChangedPixelFormat(PixelFormat pixelFormat)
		{
			if (pixelFormat == PixelFormat) return (AtalaImage)Clone();
			AtalaImage result = new AtalaImage(Width, Height, pixelFormat) { Resolution = Resolution };
			for (int y = 0; y < Height; y++)
				for (int x = 0; x < Width; x++)
					result.SetColor(x, y, GetColor(x, y));
			return result;
		}

		public object Clone()
		{
			AtalaImage copy = new AtalaImage(Width, Height, PixelFormat) { Resolution = Resolution };
			Buffer.BlockCopy(Bits, 0, copy.Bits, 0, Bits.Length);
			if (Palette != null) copy.Palette = (Color[])Palette.Clone();
			return copy;
		}

		private static System.Drawing.Imaging.PixelFormat GdiFormat(PixelFormat pixelFormat)
		{
			switch (pixelFormat)
			{
				case PixelFormat.Pixel1bppIndexed: case PixelFormat.Pixel1bppBlackIsOne: return System.Drawing.Imaging.PixelFormat.Format1bppIndexed;
				case PixelFormat.Pixel4bppIndexed: return System.Drawing.Imaging.PixelFormat.Format4bppIndexed;
				case PixelFormat.Pixel8bppIndexed: case PixelFormat.Pixel8bppGrayscale: return System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
				case PixelFormat.Pixel24bppBgr: return System.Drawing.Imaging.PixelFormat.Format24bppRgb;
				case PixelFormat.Pixel32bppBgr: return System.Drawing.Imaging.PixelFormat.Format32bppRgb;
				case PixelFormat.Pixel32bppBgra: return System.Drawing.Imaging.PixelFormat.Format32bppArgb;
				default: return System.Drawing.Imaging.PixelFormat.Undefined;
			}
		}

		/// <summary>Puts the image on the clipboard; the owner window is not needed here.</summary>
		public void CopyToClipboard(IntPtr owner)
		{
			using (Bitmap bitmap = ToBitmap()) System.Windows.Forms.Clipboard.SetImage(bitmap);
		}

		public Bitmap ToBitmap()
		{
			System.Drawing.Imaging.PixelFormat format = GdiFormat(PixelFormat);
			if (format == System.Drawing.Imaging.PixelFormat.Undefined)
			{
				using (AtalaImage converted = GetChangedPixelFormat(PixelFormat.Pixel32bppBgra))
					return converted.ToBitmap();
			}
			Bitmap bitmap = new Bitmap(Width, Height, format);
			if (Palette != null || PixelFormat == PixelFormat.Pixel8bppGrayscale)
			{
				ColorPalette palette = bitmap.Palette;
				Color[] colors = Palette ?? GrayPalette(256);
				for (int i = 0; i < colors.Length && i < palette.Entries.Length; i++) palette.Entries[i] = colors[i];
				bitmap.Palette = palette;
			}
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, format);
			try
			{
				int length = Math.Min(RowStride, Math.Abs(data.Stride));
				for (int y = 0; y < Height; y++)
					Marshal.Copy(Bits, y * RowStride, data.Scan0 + y * data.Stride, length);
			}
			finally { bitmap.UnlockBits(data); }
			if (Resolution.X > 0 && Resolution.Y > 0) bitmap.SetResolution((float)Resolution.X, (float)Resolution.Y);
			return bitmap;
		}

		public static AtalaImage FromBitmap(Bitmap bitmap, bool keepPixelFormat)
		{
			PixelFormat pixelFormat;
			switch (bitmap.PixelFormat)
			{
				case System.Drawing.Imaging.PixelFormat.Format1bppIndexed: pixelFormat = PixelFormat.Pixel1bppIndexed; break;
				case System.Drawing.Imaging.PixelFormat.Format4bppIndexed: pixelFormat = PixelFormat.Pixel4bppIndexed; break;
				case System.Drawing.Imaging.PixelFormat.Format8bppIndexed: pixelFormat = IsGray(bitmap.Palette.Entries) ? PixelFormat.Pixel8bppGrayscale : PixelFormat.Pixel8bppIndexed; break;
				case System.Drawing.Imaging.PixelFormat.Format24bppRgb: pixelFormat = PixelFormat.Pixel24bppBgr; break;
				case System.Drawing.Imaging.PixelFormat.Format32bppRgb: pixelFormat = PixelFormat.Pixel32bppBgr; break;
				case System.Drawing.Imaging.PixelFormat.Format32bppArgb: pixelFormat = PixelFormat.Pixel32bppBgra; break;
				default:
					using (Bitmap argb = new Bitmap(bitmap.Width, bitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
					{
						using (Graphics g = Graphics.FromImage(argb)) g.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
						argb.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
						return FromBitmap(argb, keepPixelFormat);
					}
			}
			AtalaImage image = new AtalaImage(bitmap.Width, bitmap.Height, pixelFormat);
			if (pixelFormat == PixelFormat.Pixel1bppIndexed || pixelFormat == PixelFormat.Pixel4bppIndexed || pixelFormat == PixelFormat.Pixel8bppIndexed)
			{
				Color[] entries = bitmap.Palette.Entries;
				for (int i = 0; i < image.Palette.Length && i < entries.Length; i++) image.Palette[i] = entries[i];
			}
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
			try
			{
				int length = Math.Min(image.RowStride, Math.Abs(data.Stride));
				for (int y = 0; y < image.Height; y++)
					Marshal.Copy(data.Scan0 + y * data.Stride, image.Bits, y * image.RowStride, length);
			}
			finally { bitmap.UnlockBits(data); }
			if (bitmap.HorizontalResolution > 0 && bitmap.VerticalResolution > 0)
				image.Resolution = new Dpi(bitmap.HorizontalResolution, bitmap.VerticalResolution, ResolutionUnit.DotsPerInch);
			return image;
		}

		private static bool IsGray(Color[] entries)
		{
			if (entries.Length != 256) return false;
			for (int i = 0; i < entries.Length; i++)
				if (entries[i].R != i || entries[i].G != i || entries[i].B != i) return false;
			return true;
		}

		/// <summary>A Graphics that draws on a 32 bpp copy of this image (libgdiplus draws on no 24 bpp or
		/// indexed memory); the drawing is written back in the image's own format when its pixels are next read.</summary>
		public Graphics GetGraphics()
		{
			if (_drawing == null)
			{
				new AtalaImage(1, 1, PixelFormat).SetColor(0, 0, Color.Black);   // refuses formats the drawing can't come back into
				using (AtalaImage copy = GetChangedPixelFormat(PixelFormat.Pixel32bppBgra)) _drawing = copy.ToBitmap();
			}
			return Graphics.FromImage(_drawing);
		}

		/// <summary>
		/// This only releases the pending drawing surface made by GetGraphics. The pixel buffer
		/// stays reachable, and the image stays usable after Dispose in this stub.
		/// </summary>
		public void Dispose()
		{
			if (_drawing != null) { _drawing.Dispose(); _drawing = null; }
		}
	}

	public class ImageException : Exception
	{
		public ImageException(string message) : base(message) { }
	}

	public class ImageCollection : List<AtalaImage>, IDisposable
	{
		public ImageCollection() { }
		public ImageCollection(Stream s, ProgressEventHandler progress)
		{
			ImageDecoder decoder = RegisteredDecoders.GetDecoder(s);
			if (decoder == null) throw new ImageException("The image format is unrecognized.");
			int frames = RegisteredDecoders.FrameCount(decoder, s);
			for (int i = 0; i < frames; i++) base.Add(new AtalaImage(s, i, decoder, progress));
		}
		public new int Add(AtalaImage image) { base.Add(image); return Count - 1; }

		/// <summary>Disposes the images it holds.</summary>
		public void Dispose() { foreach (AtalaImage image in this) image.Dispose(); }
	}

	public class ImageSourceNode
	{
		public ImageSourceNode(AtalaImage image) { Image = image; }
		public AtalaImage Image { get; }
	}

	/// <summary>A sequence of images read one at a time; subclasses say how each is acquired.</summary>
	public abstract class ImageSource : IDisposable
	{
		private int _next;
		private readonly Dictionary<AtalaImage, int> _references = new Dictionary<AtalaImage, int>();

		public int TotalImages { get { return LowLevelTotalImages(); } }
		public bool HasMoreImages() { return LowLevelHasMoreImages(); }

		public AtalaImage AcquireNext()
		{
			ImageSourceNode node = LowLevelAcquire(_next++);
			if (node == null || node.Image == null) return null;
			_references[node.Image] = 1;
			return node.Image;
		}

		public void ReAcquire(AtalaImage image)
		{
			int count;
			_references.TryGetValue(image, out count);
			_references[image] = count + 1;
		}

		/// <summary>Hands an image back; it is disposed when the last holder releases it.</summary>
		public void Release(AtalaImage image)
		{
			int count;
			if (image == null || !_references.TryGetValue(image, out count)) return;
			if (count > 1) { _references[image] = count - 1; return; }
			_references.Remove(image);
			image.Dispose();
		}

		public void Reset()
		{
			_next = 0;
			LowLevelReset();
		}

		public void Flush()
		{
			foreach (AtalaImage image in _references.Keys) image.Dispose();
			_references.Clear();
		}

		protected abstract ImageSourceNode LowLevelAcquire(int index);
		protected abstract bool LowLevelHasMoreImages();
		protected abstract void LowLevelReset();
		protected abstract int LowLevelTotalImages();

		public virtual void Dispose() { Flush(); }
	}

	/// <summary>The frames of one or more image files, in file order.</summary>
	public class FileSystemImageSource : ImageSource
	{
		private readonly List<KeyValuePair<string, int>> _frames = new List<KeyValuePair<string, int>>();
		private int _acquired;

		public FileSystemImageSource(string file, bool allFrames) : this(new[] { file }, allFrames) { }
		public FileSystemImageSource(string[] files, bool allFrames)
		{
			foreach (string file in files)
			{
				int frames = allFrames ? RegisteredDecoders.GetImageInfo(file).FrameCount : 1;
				for (int i = 0; i < frames; i++) _frames.Add(new KeyValuePair<string, int>(file, i));
			}
		}

		public bool ImmediateUnload { get; set; }

		protected override ImageSourceNode LowLevelAcquire(int index)
		{
			_acquired++;
			if (index < 0 || index >= _frames.Count) return null;
			return new ImageSourceNode(new AtalaImage(_frames[index].Key, _frames[index].Value, null));
		}

		protected override bool LowLevelHasMoreImages() { return _acquired < _frames.Count; }
		protected override void LowLevelReset() { _acquired = 0; }
		protected override int LowLevelTotalImages() { return _frames.Count; }
	}
}

namespace Atalasoft.Imaging.ColorManagement
{
	public enum ColorSpace { Gray }

	public class ColorProfile
	{
		public ColorSpace ColorSpace { get; set; }
	}
}

namespace Atalasoft.Imaging.Memory
{
	public class PixelMemory
	{
		private readonly AtalaImage _image;
		internal PixelMemory(AtalaImage image) { _image = image; }
		public PixelAccessor AcquirePixelAccessor() { return new PixelAccessor(_image); }
	}

	/// <summary>Row access to an image's pixels: copies out, or a row buffer written back on release.</summary>
	public class PixelAccessor : IDisposable
	{
		private readonly AtalaImage _image;
		private byte[] _line;
		private int _lineY = -1;

		internal PixelAccessor(AtalaImage image) { _image = image; }

		public void GetReadOnlyScanline(int y, byte[] buffer)
		{
			Buffer.BlockCopy(_image.Bits, y * _image.RowStride, buffer, 0, Math.Min(buffer.Length, _image.RowStride));
		}

		public byte[] AcquireScanline(int y)
		{
			_line = new byte[_image.RowStride];
			_lineY = y;
			GetReadOnlyScanline(y, _line);
			return _line;
		}

		public void ReleaseScanline()
		{
			if (_lineY < 0) return;
			Buffer.BlockCopy(_line, 0, _image.Bits, _lineY * _image.RowStride, _image.RowStride);
			_lineY = -1;
		}

		public void Dispose() { ReleaseScanline(); }
	}
}

namespace Atalasoft.Imaging.Drawing
{
	public static class Canvas
	{
		/// <summary>The pixel size the text takes when drawn in the font at 96 dpi.</summary>
		public static Size CalculateTextSize(string text, Font font)
		{
			using (Bitmap bitmap = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				SizeF size = g.MeasureString(text ?? "", font, PointF.Empty, StringFormat.GenericTypographic);
				return new Size((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
			}
		}
	}
}
