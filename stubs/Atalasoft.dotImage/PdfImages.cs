// Stand-in for Atalasoft DotImage's PDF image resources (Atalasoft.PdfDoc.Generating.ResourceHandling.
// Images): the image XObjects of a PDF read through PDFsharp (size, channels, codec, decoded pixels for
// the formats System.Drawing and LibTiff.NET read) and written back when a page image is replaced.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using BitMiracle.LibTiff.Classic;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Filters;
using LibTiff = BitMiracle.LibTiff.Classic.Tiff;
using PS = PdfSharp.Pdf;

namespace Atalasoft.PdfDoc.Generating.ResourceHandling.Images
{
	public enum PdfImageCodec { Uncompressed, Flate, Lzw, RunLength, Dct, CCITTFaxGroup4, Jbig2, Jpx }

	public abstract class PdfImageCompression
	{
		protected PdfImageCompression(PdfImageCodec codec) { Codec = codec; }
		public PdfImageCodec Codec { get; }
	}

	public class PdfNoneImageCompression : PdfImageCompression { public PdfNoneImageCompression() : base(PdfImageCodec.Uncompressed) { } }
	public class PdfFlateImageCompression : PdfImageCompression { public PdfFlateImageCompression() : base(PdfImageCodec.Flate) { } }
	public class PdfLzwImageCompression : PdfImageCompression { public PdfLzwImageCompression() : base(PdfImageCodec.Lzw) { } }
	public class PdfRunLengthImageCompression : PdfImageCompression { public PdfRunLengthImageCompression() : base(PdfImageCodec.RunLength) { } }
	public class PdfDctImageCompression : PdfImageCompression { public PdfDctImageCompression() : base(PdfImageCodec.Dct) { } }
	public class PdfCCITTGroup4ImageCompression : PdfImageCompression { public PdfCCITTGroup4ImageCompression() : base(PdfImageCodec.CCITTFaxGroup4) { } }
	public class PdfJbig2ImageCompression : PdfImageCompression { public PdfJbig2ImageCompression() : base(PdfImageCodec.Jbig2) { } }
	public class PdfJpxImageCompression : PdfImageCompression { public PdfJpxImageCompression() : base(PdfImageCodec.Jpx) { } }

	public delegate PdfImageCompression PdfImageCompressionSelector(IList<PdfImageCodec> codecs, PdfImageInformation info);

	public class PdfImageInformation
	{
		internal PdfImageInformation(int width, int height, int channels, int bitsPerChannel, PdfImageCompression compression)
		{
			Width = width; Height = height; Channels = channels; BitsPerChannel = bitsPerChannel; Compression = compression;
		}
		public int Width { get; }
		public int Height { get; }
		public int Channels { get; }
		public int BitsPerChannel { get; }
		public PdfImageCompression Compression { get; }
	}

	public class PdfImageProvider
	{
		internal PdfImageProvider(bool hasMask) { HasMask = hasMask; }
		public bool HasMask { get; }
	}

	/// <summary>An image of a PDF (an image XObject) or one made from an AtalaImage.</summary>
	public class PdfImageResource
	{
		private readonly PS.PdfDictionary _xobject;
		private readonly AtalaImage _image;

		internal PdfImageResource(PS.PdfDictionary xobject)
		{
			_xobject = xobject;
			PS.PdfDictionary.DictionaryElements e = xobject.Elements;
			bool mask = e.GetBoolean("/ImageMask");
			ImageInfo = new PdfImageInformation(e.GetInteger("/Width"), e.GetInteger("/Height"), mask ? 1 : Channels(e["/ColorSpace"]), mask ? 1 : e.GetInteger("/BitsPerComponent"), Compression(Filter));
			ImageProvider = new PdfImageProvider(e.ContainsKey("/SMask") || e.ContainsKey("/Mask"));
		}

		internal PdfImageResource(AtalaImage image)
		{
			_image = (AtalaImage)image.Clone();
			int bits = AtalaImage.GetPixelFormatDepth(image.PixelFormat);
			ImageInfo = new PdfImageInformation(image.Width, image.Height, bits <= 8 ? 1 : 3, bits == 1 ? 1 : 8, bits <= 8 ? (PdfImageCompression)new PdfFlateImageCompression() : new PdfDctImageCompression());
			ImageProvider = new PdfImageProvider(false);
		}

		public PdfImageInformation ImageInfo { get; }
		public PdfImageProvider ImageProvider { get; }

		private string Filter
		{
			get
			{
				PS.PdfItem filter = _xobject.Elements["/Filter"];
				PS.PdfArray filters = filter as PS.PdfArray;
				if (filters != null) filter = filters.Elements.Count > 0 ? filters.Elements[filters.Elements.Count - 1] : null;
				return filter == null ? null : filter.ToString();
			}
		}

		private static int Channels(PS.PdfItem colorSpace)
		{
			PdfReference reference = colorSpace as PdfReference;
			if (reference != null) colorSpace = reference.Value;
			PS.PdfArray array = colorSpace as PS.PdfArray;
			string name = array != null ? array.Elements[0].ToString() : colorSpace == null ? "/DeviceGray" : colorSpace.ToString();
			if (name == "/ICCBased" && array != null) { PS.PdfDictionary icc = Generating.PdfItems.Dictionary(array.Elements[1]); return icc == null ? 3 : icc.Elements.GetInteger("/N"); }
			return name == "/DeviceRGB" || name == "/CalRGB" || name == "/Lab" ? 3 : name == "/DeviceCMYK" ? 4 : 1;
		}

		private static PdfImageCompression Compression(string filter)
		{
			switch (filter)
			{
				case "/DCTDecode": return new PdfDctImageCompression();
				case "/FlateDecode": return new PdfFlateImageCompression();
				case "/LZWDecode": return new PdfLzwImageCompression();
				case "/RunLengthDecode": return new PdfRunLengthImageCompression();
				case "/CCITTFaxDecode": return new PdfCCITTGroup4ImageCompression();
				case "/JBIG2Decode": return new PdfJbig2ImageCompression();
				case "/JPXDecode": return new PdfJpxImageCompression();
				default: return new PdfNoneImageCompression();
			}
		}

		/// <summary>The image encoded for drawing on a page (JPEG streams as they are, the rest as PNG).</summary>
		internal byte[] Picture()
		{
			if (_xobject != null && Filter == "/DCTDecode") return _xobject.Stream.Value;
			using (AtalaImage image = Decode()) return PdfSupport.Encode(image);
		}

		internal AtalaImage Decode()
		{
			if (_image != null) return (AtalaImage)_image.Clone();
			PdfImageInformation info = ImageInfo;
			string filter = Filter;
			if (filter == "/DCTDecode")
				using (Bitmap bitmap = new Bitmap(new MemoryStream(_xobject.Stream.Value))) return AtalaImage.FromBitmap(bitmap, true);
			if (filter == "/CCITTFaxDecode") return Ccitt();
			if (filter == "/JBIG2Decode" || filter == "/JPXDecode") throw new NotSupportedException("Images stored as " + filter.TrimStart('/') + " can't be decoded here.");
			byte[] samples = _xobject.Stream.UnfilteredValue;
			PS.PdfItem space = _xobject.Elements["/ColorSpace"];
			PdfReference reference = space as PdfReference;
			PS.PdfArray indexed = (reference != null ? reference.Value : space) as PS.PdfArray;
			bool palette = indexed != null && indexed.Elements[0].ToString() == "/Indexed";
			int bits = info.BitsPerChannel, channels = info.Channels;
			PixelFormat format = bits == 1 && channels == 1 ? PixelFormat.Pixel1bppIndexed : palette && bits == 4 ? PixelFormat.Pixel4bppIndexed : palette && bits == 8 ? PixelFormat.Pixel8bppIndexed
				: bits == 8 && channels == 1 ? PixelFormat.Pixel8bppGrayscale : bits == 8 && channels == 3 ? PixelFormat.Pixel24bppBgr : bits == 8 && channels == 4 ? PixelFormat.Pixel32bppCmyk : (PixelFormat)(-1);
			if ((int)format < 0) throw new NotSupportedException("Images of " + channels + " channel(s) at " + bits + " bits can't be decoded here.");
			AtalaImage image = new AtalaImage(info.Width, info.Height, format);
			int rowBytes = (info.Width * bits * channels + 7) / 8;
			for (int y = 0; y < info.Height && (y + 1) * rowBytes <= samples.Length; y++)
			{
				Buffer.BlockCopy(samples, y * rowBytes, image.Bits, y * image.RowStride, rowBytes);
				if (format == PixelFormat.Pixel24bppBgr)
					for (int x = 0, at = y * image.RowStride; x < info.Width; x++)
					{
						byte red = image.Bits[at + x * 3];
						image.Bits[at + x * 3] = image.Bits[at + x * 3 + 2];
						image.Bits[at + x * 3 + 2] = red;
					}
			}
			if (palette)
			{
				PS.PdfItem table = indexed.Elements[3];
				PdfReference tableReference = table as PdfReference;
				PS.PdfDictionary tableStream = (tableReference != null ? tableReference.Value : table) as PS.PdfDictionary;
				byte[] lookup = tableStream != null ? tableStream.Stream.UnfilteredValue : ((PS.PdfString)table).Value.Select(c => (byte)c).ToArray();
				for (int i = 0; i < image.Palette.Length && i * 3 + 2 < lookup.Length; i++) image.Palette[i] = Color.FromArgb(lookup[i * 3], lookup[i * 3 + 1], lookup[i * 3 + 2]);
			}
			else if (format == PixelFormat.Pixel1bppIndexed && (_xobject.Elements.GetBoolean("/ImageMask") || Decoded(_xobject)))
				image.Palette = new[] { Color.White, Color.Black };
			return image;
		}

		private static bool Decoded(PS.PdfDictionary xobject)
		{
			PS.PdfArray decode = xobject.Elements.GetArray("/Decode");
			return decode != null && decode.Elements.Count > 0 && decode.Elements.GetReal(0) == 1;
		}

		/// <summary>CCITT fax data handed to LibTiff.NET as the strip of a one-page TIFF.</summary>
		private AtalaImage Ccitt()
		{
			PS.PdfDictionary parameters = _xobject.Elements.GetDictionary("/DecodeParms");
			int k = parameters == null ? 0 : parameters.Elements.GetInteger("/K");
			bool blackIs1 = parameters != null && parameters.Elements.GetBoolean("/BlackIs1");
			byte[] data = _xobject.Stream.Value;
			MemoryStream ms = new MemoryStream();
			using (LibTiff tif = LibTiff.ClientOpen("ccitt", "w", ms, new TiffStream()))
			{
				tif.SetField(TiffTag.IMAGEWIDTH, ImageInfo.Width);
				tif.SetField(TiffTag.IMAGELENGTH, ImageInfo.Height);
				tif.SetField(TiffTag.BITSPERSAMPLE, 1);
				tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
				tif.SetField(TiffTag.ROWSPERSTRIP, ImageInfo.Height);
				tif.SetField(TiffTag.COMPRESSION, k < 0 ? BitMiracle.LibTiff.Classic.Compression.CCITTFAX4 : BitMiracle.LibTiff.Classic.Compression.CCITTFAX3);
				if (k > 0) tif.SetField(TiffTag.T4OPTIONS, Group3Opt.ENCODING2D);
				tif.SetField(TiffTag.PHOTOMETRIC, blackIs1 ? Photometric.MINISBLACK : Photometric.MINISWHITE);
				tif.WriteRawStrip(0, data, data.Length);
				tif.WriteDirectory();
			}
			return new TiffDecoder().Read(new MemoryStream(ms.ToArray()), 0, null);
		}

		/// <summary>Writes the image into an XObject: JPEG when the codec chosen is DCT, else Flate samples.</summary>
		internal void WriteInto(PS.PdfDictionary xobject, PdfImageCodec codec)
		{
			using (AtalaImage decoded = Decode())
			{
				int bits = AtalaImage.GetPixelFormatDepth(decoded.PixelFormat);
				AtalaImage image = bits == 1 || decoded.PixelFormat == PixelFormat.Pixel8bppGrayscale || decoded.PixelFormat == PixelFormat.Pixel24bppBgr
					? decoded : decoded.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr);
				bits = AtalaImage.GetPixelFormatDepth(image.PixelFormat);
				PS.PdfDictionary.DictionaryElements e = xobject.Elements;
				foreach (string key in new[] { "/DecodeParms", "/Decode", "/SMask", "/Mask", "/ImageMask", "/Filter" }) e.Remove(key);
				e["/Width"] = new PS.PdfInteger(image.Width);
				e["/Height"] = new PS.PdfInteger(image.Height);
				e["/ColorSpace"] = new PS.PdfName(bits == 24 ? "/DeviceRGB" : "/DeviceGray");
				e["/BitsPerComponent"] = new PS.PdfInteger(bits == 1 ? 1 : 8);
				byte[] data;
				if (codec == PdfImageCodec.Dct && bits > 1)
				{
					MemoryStream ms = new MemoryStream();
					new JpegEncoder().Save(ms, image, null);
					data = ms.ToArray();
					e["/ColorSpace"] = new PS.PdfName("/DeviceRGB");
					e["/Filter"] = new PS.PdfName("/DCTDecode");
				}
				else
				{
					int rowBytes = (image.Width * bits + 7) / 8;
					byte[] samples = new byte[rowBytes * image.Height];
					for (int y = 0; y < image.Height; y++)
					{
						Buffer.BlockCopy(image.Bits, y * image.RowStride, samples, y * rowBytes, rowBytes);
						if (bits == 24)
							for (int x = 0; x < image.Width; x++)
							{
								byte blue = samples[y * rowBytes + x * 3];
								samples[y * rowBytes + x * 3] = samples[y * rowBytes + x * 3 + 2];
								samples[y * rowBytes + x * 3 + 2] = blue;
							}
					}
					if (bits == 1 && image.Palette[0].GetBrightness() > image.Palette[1].GetBrightness())
						e["/Decode"] = new PS.PdfArray(xobject.Owner, new PS.PdfInteger(1), new PS.PdfInteger(0));
					data = Filtering.FlateDecode.Encode(samples, PS.PdfFlateEncodeMode.Default);
					e["/Filter"] = new PS.PdfName("/FlateDecode");
				}
				if (xobject.Stream == null) xobject.CreateStream(data);
				else xobject.Stream.Value = data;
				e["/Length"] = new PS.PdfInteger(data.Length);
				if (image != decoded) image.Dispose();
			}
		}
	}

	/// <summary>The document's images by name: image XObjects are named "Img" + object number, others
	/// by the name they are added under.</summary>
	public class PdfImageManager
	{
		private readonly PdfGeneratedDocument _owner;
		private readonly Dictionary<string, PdfImageResource> _added = new Dictionary<string, PdfImageResource>();
		private readonly Dictionary<string, PdfImageResource> _replaced = new Dictionary<string, PdfImageResource>();

		internal PdfImageManager(PdfGeneratedDocument owner) { _owner = owner; }

		/// <summary>
		/// Nothing in this stub reads this list: Flush offers the selector only Flate and DCT and
		/// encodes replaced images with its own code, whereas in DotImage the compressors added
		/// here are the ones used to encode images and whose codecs are offered for selection.
		/// </summary>
		public List<object> Compressors { get; } = new List<object>();
		public PdfImageCompressionSelector CompressionSelector { get; set; }

		internal static IEnumerable<PdfReference> PageImages(PS.PdfPage page)
		{
			PS.PdfDictionary resources = page.Elements.GetDictionary("/Resources");
			PS.PdfDictionary xobjects = resources == null ? null : resources.Elements.GetDictionary("/XObject");
			if (xobjects == null) yield break;
			foreach (string key in xobjects.Elements.Keys)
			{
				PdfReference reference = xobjects.Elements[key] as PdfReference;
				PS.PdfDictionary image = reference == null ? null : reference.Value as PS.PdfDictionary;
				if (image != null && image.Elements.GetName("/Subtype") == "/Image") yield return reference;
			}
		}

		internal static string NameOf(PdfReference reference) { return "Img" + reference.ObjectNumber + "_" + reference.GenerationNumber; }

		private PS.PdfDictionary Find(string name)
		{
			foreach (PdfGeneratedPage page in _owner.Pages.List)
				if (page.Page != null)
					foreach (PdfReference reference in PageImages(page.Page))
						if (NameOf(reference) == name) return (PS.PdfDictionary)reference.Value;
			return null;
		}

		public PdfImageResource this[string name]
		{
			get
			{
				PdfImageResource resource;
				if (_added.TryGetValue(name, out resource)) return resource;
				PS.PdfDictionary xobject = Find(name);
				return xobject == null ? null : new PdfImageResource(xobject);
			}
		}

		/// <summary>Adds an image under a name; a name of one of the document's images replaces that image.</summary>
		public void Add(string name, PdfImageResource resource)
		{
			_added[name] = resource;
			if (Find(name) != null) _replaced[name] = resource;
		}

		public void Remove(string name)
		{
			_added.Remove(name);
			_replaced.Remove(name);
		}

		public PdfImageResource FromImage(AtalaImage image) { return new PdfImageResource(image); }

		/// <summary>Writes replaced images into their XObjects, in the codec the selector picks.</summary>
		internal void Flush()
		{
			foreach (KeyValuePair<string, PdfImageResource> replaced in _replaced)
			{
				PS.PdfDictionary xobject = Find(replaced.Key);
				if (xobject == null) continue;
				PdfImageInformation info = replaced.Value.ImageInfo;
				PdfImageCodec codec = info.Channels == 1 && info.BitsPerChannel == 1 ? PdfImageCodec.Flate : PdfImageCodec.Dct;
				PdfImageCompression chosen = CompressionSelector == null ? null : CompressionSelector(new List<PdfImageCodec> { PdfImageCodec.Flate, PdfImageCodec.Dct }, info);
				if (chosen != null) codec = chosen.Codec;
				replaced.Value.WriteInto(xobject, codec);
			}
			_replaced.Clear();
		}
	}
}
