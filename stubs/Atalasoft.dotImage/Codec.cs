// Stand-in for Atalasoft DotImage's codecs (Atalasoft.Imaging.Codec): the decoder registry, image info,
// and the BMP/GIF/JPEG/PNG codecs on System.Drawing (GDI+, libgdiplus under Mono). TIFF is in Tiff.cs,
// PDF in Pdf.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Atalasoft.Imaging.Codec.Pdf;

namespace Atalasoft.Imaging.Codec
{
	public class CodecException : Exception
	{
		public CodecException(string message) : base(message) { }
	}

	public class ImageInfo
	{
		public ImageInfo(Size size, int colorDepth, Dpi resolution, int frameCount)
		{
			Size = size; ColorDepth = colorDepth; Resolution = resolution; FrameCount = frameCount;
		}
		public Size Size { get; }
		public int ColorDepth { get; }
		public Dpi Resolution { get; }
		public int FrameCount { get; }
	}

	public abstract class ImageDecoder
	{
		/// <summary>Reads from the stream's current position and puts it back.</summary>
		public abstract bool IsValidFormat(Stream stream);
		public abstract AtalaImage Read(Stream stream, ProgressEventHandler progress);
		public abstract ImageInfo GetImageInfo(Stream stream);

		internal static byte[] Head(Stream stream, int count)
		{
			long position = stream.Position;
			byte[] head = new byte[count];
			int read = 0, n;
			while (read < count && (n = stream.Read(head, read, count - read)) > 0) read += n;
			stream.Position = position;
			Array.Resize(ref head, read);
			return head;
		}

		internal static bool StartsWith(byte[] head, params byte[] signature)
		{
			if (head.Length < signature.Length) return false;
			for (int i = 0; i < signature.Length; i++)
				if (head[i] != signature[i]) return false;
			return true;
		}

		/// <summary>The whole stream from its start, leaving the stream where it was.</summary>
		internal static byte[] AllBytes(Stream stream)
		{
			long position = stream.CanSeek ? stream.Position : 0;
			if (stream.CanSeek) stream.Position = 0;
			MemoryStream ms = new MemoryStream();
			stream.CopyTo(ms);
			if (stream.CanSeek) stream.Position = position;
			return ms.ToArray();
		}
	}

	public abstract class MultiFramedImageDecoder : ImageDecoder
	{
		protected MultiFramedImageDecoder() { }
		public abstract AtalaImage Read(Stream stream, int frameIndex, ProgressEventHandler progress);
		public abstract int GetFrameCount(Stream stream);
		public abstract ImageInfo GetImageInfo(Stream stream, int frameIndex);
	}

	/// <summary>Decoders for the single-frame formats System.Drawing reads.</summary>
	public abstract class GdiDecoder : ImageDecoder
	{
		/// <summary>
		/// The progress handler is never called in this stub, so reading raises no progress events,
		/// whereas DotImage decoders report reading progress through it.
		/// </summary>
		public override AtalaImage Read(Stream stream, ProgressEventHandler progress)
		{
			using (MemoryStream ms = new MemoryStream(AllBytes(stream)))
			using (Bitmap bitmap = new Bitmap(ms))
				return AtalaImage.FromBitmap(bitmap, true);
		}

		public override ImageInfo GetImageInfo(Stream stream)
		{
			using (MemoryStream ms = new MemoryStream(AllBytes(stream)))
			using (Image image = Image.FromStream(ms, false, false))
				return new ImageInfo(image.Size, Image.GetPixelFormatSize(image.PixelFormat),
					new Dpi(image.HorizontalResolution, image.VerticalResolution, ResolutionUnit.DotsPerInch), 1);
		}
	}

	public class BmpDecoder : GdiDecoder
	{
		public override bool IsValidFormat(Stream stream) { return StartsWith(Head(stream, 2), 0x42, 0x4D); }
	}

	public class GifDecoder : GdiDecoder
	{
		public override bool IsValidFormat(Stream stream) { return StartsWith(Head(stream, 4), 0x47, 0x49, 0x46, 0x38); }
	}

	public class JpegDecoder : GdiDecoder
	{
		public override bool IsValidFormat(Stream stream) { return StartsWith(Head(stream, 3), 0xFF, 0xD8, 0xFF); }
	}

	public class PngDecoder : GdiDecoder
	{
		public override bool IsValidFormat(Stream stream) { return StartsWith(Head(stream, 8), 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A); }
	}

	public class DecoderCollection : List<ImageDecoder> { }

	public static class RegisteredDecoders
	{
		private static readonly DecoderCollection _decoders = new DecoderCollection
		{
			new TiffDecoder(), new PdfDecoder(), new JpegDecoder(), new PngDecoder(), new GifDecoder(), new BmpDecoder()
		};

		public static DecoderCollection Decoders { get { return _decoders; } }

		/// <summary>The first registered decoder that knows the stream's format, or null.</summary>
		public static ImageDecoder GetDecoder(Stream stream)
		{
			long position = stream.Position;
			try
			{
				foreach (ImageDecoder decoder in _decoders.ToArray())
				{
					stream.Position = position;
					if (decoder.IsValidFormat(stream)) return decoder;
				}
				return null;
			}
			finally { stream.Position = position; }
		}

		public static ImageDecoder GetDecoderFromType(Type type)
		{
			return _decoders.FirstOrDefault(d => d.GetType() == type);
		}

		private static ImageDecoder DecoderFor(Stream stream)
		{
			ImageDecoder decoder = GetDecoder(stream);
			if (decoder == null) throw new ImageException("The image format is unrecognized.");
			return decoder;
		}

		public static ImageInfo GetImageInfo(Stream stream) { return DecoderFor(stream).GetImageInfo(stream); }

		public static ImageInfo GetImageInfo(Stream stream, int frame)
		{
			ImageDecoder decoder = DecoderFor(stream);
			MultiFramedImageDecoder multi = decoder as MultiFramedImageDecoder;
			return multi != null ? multi.GetImageInfo(stream, frame) : decoder.GetImageInfo(stream);
		}

		public static ImageInfo GetImageInfo(string path) { return GetImageInfo(path, 0); }

		public static ImageInfo GetImageInfo(string path, int frame)
		{
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return GetImageInfo(fs, frame);
		}

		internal static AtalaImage Read(Stream stream, int frame)
		{
			ImageDecoder decoder = DecoderFor(stream);
			MultiFramedImageDecoder multi = decoder as MultiFramedImageDecoder;
			AtalaImage image = multi != null ? multi.Read(stream, frame, null) : decoder.Read(stream, null);
			if (image == null) throw new ImageException("The image could not be read.");
			return image;
		}

		internal static int FrameCount(ImageDecoder decoder, Stream stream)
		{
			MultiFramedImageDecoder multi = decoder as MultiFramedImageDecoder;
			return multi != null ? multi.GetFrameCount(stream) : 1;
		}
	}

	public abstract class ImageEncoder
	{
		public abstract void Save(Stream stream, AtalaImage image, ProgressEventHandler progress);
	}

	public abstract class MultiFramedImageEncoder : ImageEncoder
	{
		public abstract void Save(Stream stream, ImageCollection images, ProgressEventHandler progress);
		public abstract void Save(Stream stream, ImageSource images, ProgressEventHandler progress);

		/// <summary>Each image of the source in turn, released once the caller is done with it.</summary>
		internal static IEnumerable<AtalaImage> Each(ImageSource images)
		{
			while (images.HasMoreImages())
			{
				AtalaImage image = images.AcquireNext();
				if (image == null) yield break;
				try { yield return image; }
				finally { images.Release(image); }
			}
		}
	}

	/// <summary>Encoders for the single-frame formats System.Drawing writes.</summary>
	public abstract class GdiEncoder : ImageEncoder
	{
		private readonly ImageFormat _format;
		protected GdiEncoder(ImageFormat format) { _format = format; }

		/// <summary>The format the pixels are handed to GDI+ in.</summary>
		protected virtual AtalaImage Prepare(AtalaImage image) { return image; }

		/// <summary>
		/// The progress handler is ignored in this stub, whereas DotImage encoders report saving
		/// progress through it.
		/// </summary>
		public override void Save(Stream stream, AtalaImage image, ProgressEventHandler progress)
		{
			AtalaImage prepared = Prepare(image);
			try
			{
				using (Bitmap bitmap = prepared.ToBitmap())
				{
					MemoryStream ms = new MemoryStream();
					bitmap.Save(ms, _format);
					byte[] bytes = Finish(ms.ToArray());
					stream.Write(bytes, 0, bytes.Length);
				}
			}
			finally { if (prepared != image) prepared.Dispose(); }
		}

		protected virtual byte[] Finish(byte[] encoded) { return encoded; }
	}

	public class BmpEncoder : GdiEncoder { public BmpEncoder() : base(ImageFormat.Bmp) { } }
	public class GifEncoder : GdiEncoder { public GifEncoder() : base(ImageFormat.Gif) { } }
	public class PngEncoder : GdiEncoder { public PngEncoder() : base(ImageFormat.Png) { } }

	public class JpegEncoder : GdiEncoder
	{
		public JpegEncoder() : base(ImageFormat.Jpeg) { }

		/// <summary>An XMP packet written into the file as an APP1 segment.</summary>
		public byte[] Xmp { get; set; }

		protected override AtalaImage Prepare(AtalaImage image)
		{
			return image.PixelFormat == PixelFormat.Pixel24bppBgr ? image : image.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr);
		}

		protected override byte[] Finish(byte[] encoded)
		{
			if (Xmp == null || Xmp.Length == 0 || encoded.Length < 2) return encoded;
			byte[] header = System.Text.Encoding.ASCII.GetBytes("http://ns.adobe.com/xap/1.0/\0");
			int length = 2 + header.Length + Xmp.Length;
			if (length > 0xFFFF) return encoded;
			MemoryStream ms = new MemoryStream();
			ms.Write(encoded, 0, 2);
			ms.WriteByte(0xFF); ms.WriteByte(0xE1);
			ms.WriteByte((byte)(length >> 8)); ms.WriteByte((byte)length);
			ms.Write(header, 0, header.Length);
			ms.Write(Xmp, 0, Xmp.Length);
			ms.Write(encoded, 2, encoded.Length - 2);
			return ms.ToArray();
		}
	}
}

namespace Atalasoft.Imaging.Codec.Jpeg2000
{
	/// <summary>JPEG 2000 is not read here; the type names the format where decoders are compared.</summary>
	public class Jp2Decoder : ImageDecoder
	{
		public override bool IsValidFormat(Stream stream) { return StartsWith(Head(stream, 6), 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50); }
		public override AtalaImage Read(Stream stream, ProgressEventHandler progress) { throw new NotSupportedException("JPEG 2000 images can't be decoded here."); }
		public override ImageInfo GetImageInfo(Stream stream) { throw new NotSupportedException("JPEG 2000 images can't be decoded here."); }
	}

	public class Jpeg2000Encoder : ImageEncoder
	{
		/// <summary>
		/// Saving always throws NotSupportedException in this stub, unlike DotImage's
		/// Jpeg2000Encoder, which writes JPEG 2000 data.
		/// </summary>
		public override void Save(Stream stream, AtalaImage image, ProgressEventHandler progress)
		{
			throw new NotSupportedException("JPEG 2000 images can't be encoded here.");
		}
	}
}
