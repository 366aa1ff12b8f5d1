// Stand-in for Atalasoft DotImage's image commands (Atalasoft.Imaging.ImageProcessing...). Rotate,
// flip, crop, invert, resample, overlay, pixel-format change, thresholding and colour detection do the pixel
// work; the document-cleanup commands with no served equivalent (deskew, despeckle, border, hole-punch
// and blob removal) are plain and hand the image back unchanged.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Atalasoft.Imaging.ImageProcessing
{
	public class ImageCommandResult { }

	public class ImageResults : ImageCommandResult
	{
		public ImageResults(AtalaImage image, bool isImageSourceImage) { Image = image; IsImageSourceImage = isImageSourceImage; }
		public AtalaImage Image { get; internal set; }
		public bool IsImageSourceImage { get; internal set; }
	}

	public abstract class ImageCommand
	{
		private static readonly PixelFormat[] _all = (PixelFormat[])Enum.GetValues(typeof(PixelFormat));

		/// <summary>Converts an image in an unsupported pixel format first, instead of refusing it.</summary>
		public bool ApplyToAnyPixelFormat { get; set; }
		/// <summary>Plain: commands run on the calling thread whatever this says.</summary>
		public bool AutoThread { get; set; }
		public virtual PixelFormat[] SupportedPixelFormats { get { return _all; } }

		public bool IsPixelFormatSupported(PixelFormat pixelFormat) { return SupportedPixelFormats.Contains(pixelFormat); }

		public ImageResults Apply(AtalaImage image)
		{
			if (image == null) throw new ArgumentNullException("image");
			AtalaImage source = image;
			if (!IsPixelFormatSupported(image.PixelFormat))
			{
				if (!ApplyToAnyPixelFormat) throw new ImageException(GetType().Name + " can't be applied to an image in " + image.PixelFormat + ".");
				PixelFormat[] formats = SupportedPixelFormats;
				source = image.GetChangedPixelFormat(formats.Contains(PixelFormat.Pixel24bppBgr) ? PixelFormat.Pixel24bppBgr : formats[0]);
			}
			VerifyProperties(source);
			AtalaImage dest = ConstructFinalImage(source);
			ImageResults results = null;
			AtalaImage result = PerformActualCommand(source, dest, new Rectangle(0, 0, source.Width, source.Height), ref results) ?? source;
			if (results == null) results = new ImageResults(result, ReferenceEquals(result, image));
			return results;
		}

		protected virtual void VerifyProperties(AtalaImage image) { }
		protected virtual AtalaImage ConstructFinalImage(AtalaImage image) { return null; }
		protected abstract AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results);

		internal static readonly PixelFormat[] Rgb = { PixelFormat.Pixel24bppBgr, PixelFormat.Pixel32bppBgr, PixelFormat.Pixel32bppBgra };
	}

	/// <summary>Runs its commands in order, each on the previous one's result.</summary>
	public class CompositeCommand : ImageCommand
	{
		public List<ImageCommand> Commands { get; } = new List<ImageCommand>();

		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			AtalaImage current = source;
			foreach (ImageCommand command in Commands)
			{
				bool any = command.ApplyToAnyPixelFormat;
				command.ApplyToAnyPixelFormat = any || ApplyToAnyPixelFormat;
				AtalaImage next;
				try { next = command.Apply(current).Image; }
				finally { command.ApplyToAnyPixelFormat = any; }
				if (!ReferenceEquals(next, current) && !ReferenceEquals(current, source)) current.Dispose();
				current = next;
			}
			return current;
		}
	}

	public class ChangePixelFormatCommand : ImageCommand
	{
		private readonly PixelFormat _pixelFormat;
		public ChangePixelFormatCommand(PixelFormat pixelFormat) { _pixelFormat = pixelFormat; }

		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			if (_pixelFormat == PixelFormat.Pixel1bppIndexed) return Document.BinarizeCommand.Threshold(source, Document.BinarizeCommand.Otsu(source));
			return source.PixelFormat == _pixelFormat ? source : source.GetChangedPixelFormat(_pixelFormat);
		}
	}

	/// <summary>Scales the image to a size, or down to fit MaxSize on its longer side.</summary>
	public class ResampleCommand : ImageCommand
	{
		private readonly Size _size;
		public ResampleCommand() { }
		public ResampleCommand(Size size) { _size = size; }

		public int MaxSize { get; set; }

		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			Size size = _size;
			if (size.Width <= 0 || size.Height <= 0)
			{
				int longer = Math.Max(source.Width, source.Height);
				if (MaxSize <= 0 || longer <= MaxSize) return source;
				size = new Size(Math.Max(1, source.Width * MaxSize / longer), Math.Max(1, source.Height * MaxSize / longer));
			}
			if (size == new Size(source.Width, source.Height)) return source;
			bool alpha = source.PixelFormat == PixelFormat.Pixel32bppBgra;
			using (Bitmap from = source.ToBitmap())
			using (Bitmap to = new Bitmap(size.Width, size.Height, alpha ? System.Drawing.Imaging.PixelFormat.Format32bppArgb : System.Drawing.Imaging.PixelFormat.Format24bppRgb))
			{
				using (Graphics g = Graphics.FromImage(to))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.PixelOffsetMode = PixelOffsetMode.HighQuality;
					using (System.Drawing.Imaging.ImageAttributes tiles = new System.Drawing.Imaging.ImageAttributes())
					{
						tiles.SetWrapMode(WrapMode.TileFlipXY);
						g.DrawImage(from, new Rectangle(0, 0, size.Width, size.Height), 0, 0, from.Width, from.Height, GraphicsUnit.Pixel, tiles);
					}
				}
				AtalaImage result = AtalaImage.FromBitmap(to, true);
				result.Resolution = new Dpi(source.Resolution.X * size.Width / source.Width, source.Resolution.Y * size.Height / source.Height, source.Resolution.Units);
				if (source.PixelFormat == PixelFormat.Pixel1bppIndexed || source.PixelFormat == PixelFormat.Pixel8bppGrayscale)
				{
					AtalaImage kept = source.PixelFormat == PixelFormat.Pixel1bppIndexed ? Document.BinarizeCommand.Threshold(result, 128) : result.GetChangedPixelFormat(source.PixelFormat);
					result.Dispose();
					return kept;
				}
				return result;
			}
		}
	}

	/// <summary>Blends an image over the source at a position, with the overlay's alpha times Opacity.</summary>
	public class OverlayCommand : ImageCommand
	{
		private readonly AtalaImage _overlay;
		private readonly Point _position;

		public OverlayCommand(AtalaImage overlay, Point position) { _overlay = overlay; _position = position; Opacity = 1; }

		public double Opacity { get; set; }
		public override PixelFormat[] SupportedPixelFormats { get { return Rgb; } }

		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			AtalaImage result = (AtalaImage)source.Clone();
			for (int y = Math.Max(0, -_position.Y); y < _overlay.Height && y + _position.Y < result.Height; y++)
				for (int x = Math.Max(0, -_position.X); x < _overlay.Width && x + _position.X < result.Width; x++)
				{
					System.Drawing.Color over = _overlay.GetColor(x, y);
					double a = over.A / 255.0 * Opacity;
					if (a <= 0) continue;
					System.Drawing.Color under = result.GetColor(x + _position.X, y + _position.Y);
					result.SetColor(x + _position.X, y + _position.Y, System.Drawing.Color.FromArgb(under.A,
						(int)Math.Round(under.R * (1 - a) + over.R * a), (int)Math.Round(under.G * (1 - a) + over.G * a), (int)Math.Round(under.B * (1 - a) + over.B * a)));
				}
			return result;
		}
	}

	public class CropCommand : ImageCommand
	{
		private readonly Rectangle _area;
		public CropCommand(Rectangle area) { _area = area; }

		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			Rectangle area = Rectangle.Intersect(_area, imageArea);
			if (area.Width <= 0 || area.Height <= 0) throw new ArgumentException("The crop area lies outside the image.");
			AtalaImage result = new AtalaImage(area.Width, area.Height, source.PixelFormat) { Resolution = source.Resolution };
			if (source.Palette != null) result.Palette = (System.Drawing.Color[])source.Palette.Clone();
			int bits = AtalaImage.GetPixelFormatDepth(source.PixelFormat);
			for (int y = 0; y < area.Height; y++)
				for (int x = 0; x < area.Width; x++)
					Transforms.Transfer.Copy(source, area.X + x, area.Y + y, result, x, y, bits);
			return result;
		}
	}
}

namespace Atalasoft.Imaging.ImageProcessing.Channels
{
	public class InvertCommand : ImageCommand
	{
		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			AtalaImage result = (AtalaImage)source.Clone();
			if (result.Palette != null)
			{
				for (int i = 0; i < result.Palette.Length; i++)
				{
					System.Drawing.Color c = result.Palette[i];
					result.Palette[i] = System.Drawing.Color.FromArgb(c.A, 255 - c.R, 255 - c.G, 255 - c.B);
				}
				return result;
			}
			bool alpha = result.PixelFormat == PixelFormat.Pixel32bppBgra;
			for (int i = 0; i < result.Bits.Length; i++)
				if (!alpha || i % result.RowStride % 4 != 3) result.Bits[i] = (byte)~result.Bits[i];
			return result;
		}
	}
}

namespace Atalasoft.Imaging.ImageProcessing.Transforms
{
	/// <summary>Turns the image clockwise by the angle; right angles move pixels exactly, other angles
	/// enlarge the canvas and fill the corners with white (transparent for images with alpha).</summary>
	public class RotateCommand : ImageCommand
	{
		public RotateCommand(double angle) { Angle = angle; }
		public double Angle { get; }

		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			double angle = ((Angle % 360) + 360) % 360;
			if (angle == 0) return (AtalaImage)source.Clone();
			if (angle % 90 == 0) return RightAngle(source, (int)angle);
			bool alpha = source.PixelFormat == PixelFormat.Pixel32bppBgra;
			double radians = angle * Math.PI / 180;
			int width = (int)Math.Ceiling(Math.Abs(source.Width * Math.Cos(radians)) + Math.Abs(source.Height * Math.Sin(radians)));
			int height = (int)Math.Ceiling(Math.Abs(source.Width * Math.Sin(radians)) + Math.Abs(source.Height * Math.Cos(radians)));
			using (Bitmap from = source.ToBitmap())
			using (Bitmap to = new Bitmap(width, height, alpha ? System.Drawing.Imaging.PixelFormat.Format32bppArgb : System.Drawing.Imaging.PixelFormat.Format24bppRgb))
			{
				using (Graphics g = Graphics.FromImage(to))
				{
					g.Clear(alpha ? System.Drawing.Color.Transparent : System.Drawing.Color.White);
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.TranslateTransform(width / 2f, height / 2f);
					g.RotateTransform((float)angle);
					g.DrawImage(from, -source.Width / 2f, -source.Height / 2f, source.Width, source.Height);
				}
				AtalaImage result = AtalaImage.FromBitmap(to, true);
				result.Resolution = source.Resolution;
				if (source.PixelFormat == PixelFormat.Pixel1bppIndexed || source.PixelFormat == PixelFormat.Pixel8bppGrayscale)
				{
					AtalaImage kept = source.PixelFormat == PixelFormat.Pixel1bppIndexed ? Document.BinarizeCommand.Threshold(result, 128) : result.GetChangedPixelFormat(source.PixelFormat);
					result.Dispose();
					return kept;
				}
				return result;
			}
		}

		private static AtalaImage RightAngle(AtalaImage source, int angle)
		{
			bool turn = angle != 180;
			int width = turn ? source.Height : source.Width, height = turn ? source.Width : source.Height;
			AtalaImage result = new AtalaImage(width, height, source.PixelFormat);
			result.Resolution = turn ? new Dpi(source.Resolution.Y, source.Resolution.X, source.Resolution.Units) : source.Resolution;
			if (source.Palette != null) result.Palette = (System.Drawing.Color[])source.Palette.Clone();
			int bits = AtalaImage.GetPixelFormatDepth(source.PixelFormat);
			for (int y = 0; y < source.Height; y++)
				for (int x = 0; x < source.Width; x++)
				{
					int tx = angle == 90 ? source.Height - 1 - y : angle == 180 ? source.Width - 1 - x : y;
					int ty = angle == 90 ? x : angle == 180 ? source.Height - 1 - y : source.Width - 1 - x;
					Transfer.Copy(source, x, y, result, tx, ty, bits);
				}
			return result;
		}
	}

	public enum FlipDirection { Horizontal, Vertical }

	/// <summary>Mirrors the image left to right (Horizontal) or top to bottom (Vertical).</summary>
	public class FlipCommand : ImageCommand
	{
		public FlipCommand(FlipDirection direction) { Direction = direction; }
		public FlipDirection Direction { get; }

		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			AtalaImage result = new AtalaImage(source.Width, source.Height, source.PixelFormat) { Resolution = source.Resolution };
			if (source.Palette != null) result.Palette = (System.Drawing.Color[])source.Palette.Clone();
			int bits = AtalaImage.GetPixelFormatDepth(source.PixelFormat);
			bool horizontal = Direction == FlipDirection.Horizontal;
			for (int y = 0; y < source.Height; y++)
				for (int x = 0; x < source.Width; x++)
					Transfer.Copy(source, x, y, result, horizontal ? source.Width - 1 - x : x, horizontal ? y : source.Height - 1 - y, bits);
			return result;
		}
	}

	internal static class Transfer
	{
		/// <summary>Copies one pixel's stored value between images of the same pixel format.</summary>
		internal static void Copy(AtalaImage from, int fx, int fy, AtalaImage to, int tx, int ty, int bits)
		{
			if (bits >= 8)
			{
				int bytes = bits / 8;
				Buffer.BlockCopy(from.Bits, fy * from.RowStride + fx * bytes, to.Bits, ty * to.RowStride + tx * bytes, bytes);
				return;
			}
			int perByte = 8 / bits, mask = (1 << bits) - 1;
			int fromShift = (perByte - 1 - fx % perByte) * bits, toShift = (perByte - 1 - tx % perByte) * bits;
			int value = (from.Bits[fy * from.RowStride + fx / perByte] >> fromShift) & mask;
			int at = ty * to.RowStride + tx / perByte;
			to.Bits[at] = (byte)((to.Bits[at] & ~(mask << toShift)) | (value << toShift));
		}
	}
}

namespace Atalasoft.Imaging.ImageProcessing.Filters
{
	/// <summary>Plain: the speckle filter is not rebuilt; the image comes back unchanged.</summary>
	public class DespeckleCommand : ImageCommand
	{
		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results) { return source; }
	}
}

namespace Atalasoft.Imaging.ImageProcessing.Document
{
	public enum BinarizeMethod { Threshold, FixedThreshold, Adaptive }

	/// <summary>Makes a 1 bpp image: FixedThreshold splits at mid grey, Threshold at the image's Otsu
	/// level, Adaptive against the mean of each pixel's neighbourhood.</summary>
	public class BinarizeCommand : ImageCommand
	{
		private readonly BinarizeMethod _method;
		public BinarizeCommand() : this(BinarizeMethod.Threshold) { }
		public BinarizeCommand(BinarizeMethod method) { _method = method; }

		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			if (_method == BinarizeMethod.Adaptive) return Adaptive(source);
			return Threshold(source, _method == BinarizeMethod.FixedThreshold ? 128 : Otsu(source));
		}

		internal static byte[] Gray(AtalaImage image)
		{
			byte[] gray = new byte[image.Width * image.Height];
			for (int y = 0; y < image.Height; y++)
				for (int x = 0; x < image.Width; x++)
					gray[y * image.Width + x] = AtalaImage.Luma(image.GetColor(x, y));
			return gray;
		}

		internal static int Otsu(AtalaImage image)
		{
			long[] histogram = new long[256];
			foreach (byte v in Gray(image)) histogram[v]++;
			long total = image.Width * (long)image.Height, weightB = 0;
			double sum = 0, sumB = 0, best = -1;
			for (int i = 0; i < 256; i++) sum += (double)i * histogram[i];
			int threshold = 128;
			for (int t = 0; t < 256; t++)
			{
				weightB += histogram[t];
				if (weightB == 0) continue;
				long weightF = total - weightB;
				if (weightF == 0) break;
				sumB += (double)t * histogram[t];
				double between = (double)weightB * weightF * Math.Pow(sumB / weightB - (sum - sumB) / weightF, 2);
				if (between > best) { best = between; threshold = t + 1; }
			}
			return threshold;
		}

		/// <summary>Pixels darker than the level become black.</summary>
		internal static AtalaImage Threshold(AtalaImage source, int level)
		{
			byte[] gray = Gray(source);
			return Bitonal(source, i => gray[i] < level);
		}

		internal static AtalaImage Adaptive(AtalaImage source)
		{
			int w = source.Width, h = source.Height, r = Math.Max(7, Math.Min(w, h) / 40);
			byte[] gray = Gray(source);
			long[] integral = new long[(w + 1) * (h + 1)];
			for (int y = 0; y < h; y++)
			{
				long row = 0;
				for (int x = 0; x < w; x++)
				{
					row += gray[y * w + x];
					integral[(y + 1) * (w + 1) + x + 1] = integral[y * (w + 1) + x + 1] + row;
				}
			}
			return Bitonal(source, i =>
			{
				int x = i % w, y = i / w;
				int x0 = Math.Max(0, x - r), x1 = Math.Min(w, x + r + 1), y0 = Math.Max(0, y - r), y1 = Math.Min(h, y + r + 1);
				long sum = integral[y1 * (w + 1) + x1] - integral[y0 * (w + 1) + x1] - integral[y1 * (w + 1) + x0] + integral[y0 * (w + 1) + x0];
				double mean = (double)sum / ((x1 - x0) * (y1 - y0));
				return gray[i] < mean - 10;
			});
		}

		private static AtalaImage Bitonal(AtalaImage source, Func<int, bool> black)
		{
			AtalaImage result = new AtalaImage(source.Width, source.Height, PixelFormat.Pixel1bppIndexed) { Resolution = source.Resolution };
			for (int y = 0; y < source.Height; y++)
				for (int x = 0; x < source.Width; x++)
					if (!black(y * source.Width + x)) result.Bits[y * result.RowStride + (x >> 3)] |= (byte)(0x80 >> (x & 7));
			return result;
		}
	}

	/// <summary>Binarizes against each pixel's neighbourhood mean.</summary>
	public class DynamicThresholdCommand : ImageCommand
	{
		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results) { return BinarizeCommand.Adaptive(source); }
	}

	public class ColorExtractionResults : ImageResults
	{
		internal ColorExtractionResults(AtalaImage image, bool hasColor) : base(image, true) { HasColor = hasColor; }
		public bool HasColor { get; }
	}

	/// <summary>Tells whether any pixel is visibly coloured (its channels more than 24 levels apart).</summary>
	public class ColorExtractionCommand : ImageCommand
	{
		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
		{
			bool color = false;
			if (source.PixelFormat != PixelFormat.Pixel1bppIndexed && source.PixelFormat != PixelFormat.Pixel8bppGrayscale && source.PixelFormat != PixelFormat.Pixel16bppGrayscale)
				for (int y = 0; y < source.Height && !color; y++)
					for (int x = 0; x < source.Width && !color; x++)
					{
						System.Drawing.Color c = source.GetColor(x, y);
						color = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) > 24;
					}
			results = new ColorExtractionResults(source, color);
			return source;
		}
	}

	public enum AutoDeskewCropMode { Off, None }

	/// <summary>Plain: skew is not measured; the image comes back unchanged.</summary>
	public class AutoDeskewCommand : ImageCommand
	{
		/// <summary>
		/// LimitAngle and CropMode are stored but never read, because the command hands the source
		/// back untouched; in DotImage these settings steer the deskew that the command performs.
		/// </summary>
		public double LimitAngle { get; set; }
		public AutoDeskewCropMode CropMode { get; set; }
		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results) { return source; }
	}

	/// <summary>Plain: the image comes back unchanged.</summary>
	public class DocumentDespeckleCommand : ImageCommand
	{
		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results) { return source; }
	}

	[Flags]
	public enum BorderRemovalEdges { None = 0, All = 15 }

	/// <summary>Plain: borders are not found; the image comes back unchanged.</summary>
	public class BorderRemovalCommand : ImageCommand
	{
		/// <summary>
		/// Edges is stored but ignored in this stub, whereas DotImage's border removal uses it to
		/// choose which edges to clean.
		/// </summary>
		public BorderRemovalEdges Edges { get; set; }
		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results) { return source; }
	}

	/// <summary>Plain: holes are not found; the image comes back unchanged.</summary>
	public class HolePunchRemovalCommand : ImageCommand
	{
		/// <summary>
		/// This setting is stored and never read here, since nothing is detected; in DotImage the
		/// command's settings govern how holes are found and removed.
		/// </summary>
		public bool AutoPropertyConfigurationEnabled { get; set; }
		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results) { return source; }
	}

	/// <summary>Plain: blobs are not found; the image comes back unchanged.</summary>
	public class BlobRemovalCommand : ImageCommand
	{
		/// <summary>
		/// The size limits and the region are stored but ignored in this stub, whereas DotImage's
		/// blob removal uses them to pick which blobs to erase and where.
		/// </summary>
		public Size MaxObjectSize { get; set; }
		public Size MinObjectSize { get; set; }
		public RegionOfInterest RegionOfInterest { get; set; }
		protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results) { return source; }
	}
}
