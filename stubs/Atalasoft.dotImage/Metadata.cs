// Stand-in for Atalasoft DotImage's metadata readers (Atalasoft.Imaging.Metadata): EXIF, IPTC, JPEG
// comment and XMP read with MetadataExtractor; TIFF tags read from the file's directories.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Atalasoft.Imaging.Codec;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Iptc;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Xmp;
using MetaDirectory = MetadataExtractor.Directory;

namespace Atalasoft.Imaging.Metadata
{
	/// <summary>Standard EXIF tag numbers.</summary>
	public enum ExifTagID
	{
		ImageDescription = 0x010E, Make = 0x010F, Model = 0x0110, Orientation = 0x0112, XResolution = 0x011A,
		YResolution = 0x011B, ResolutionUnit = 0x0128, Software = 0x0131, DateTime = 0x0132, Artist = 0x013B,
		Copyright = 0x8298, ExposureTime = 0x829A, FNumber = 0x829D, ISOSpeedRatings = 0x8827,
		DateTimeOriginal = 0x9003, DateTimeDigitized = 0x9004, Flash = 0x9209, FocalLength = 0x920A,
		UserComment = 0x9286, PixelXDimension = 0xA002, PixelYDimension = 0xA003,
		GpsLatitudeRef = 0x0001, GpsLatitude = 0x0002, GpsLongitudeRef = 0x0003, GpsLongitude = 0x0004,
		GpsAltitudeRef = 0x0005, GpsAltitude = 0x0006
	}

	/// <summary>The directory an EXIF tag was found in.</summary>
	public enum ExifTagIfd { PrimaryIfdTag, ExifIfdTag, GpsIfdTag, Ifd1ThumbnailTag }

	/// <summary>Baseline TIFF tag numbers.</summary>
	public enum TiffTagID
	{
		NewSubfileType = 254, ImageWidth = 256, ImageLength = 257, BitsPerSample = 258, Compression = 259,
		PhotometricInterpretation = 262, DocumentName = 269, ImageDescription = 270, Make = 271, Model = 272,
		StripOffsets = 273, Orientation = 274, SamplesPerPixel = 277, RowsPerStrip = 278, StripByteCounts = 279,
		XResolution = 282, YResolution = 283, PlanarConfiguration = 284, PageName = 285, ResolutionUnit = 296,
		PageNumber = 297, Software = 305, DateTime = 306, Artist = 315, HostComputer = 316, XmlPacket = 700,
		Copyright = 33432
	}

	/// <summary>GDI+ property tag numbers.</summary>
	public enum PropertyTagID
	{
		ImageTitle = 0x0320, EquipMake = 0x010F, EquipModel = 0x0110, SoftwareUsed = 0x0131, DateTime = 0x0132,
		Artist = 0x013B, Copyright = 0x8298, ImageDescription = 0x010E, Orientation = 0x0112
	}

	public class TiffTag
	{
		public TiffTag(int id, object data) { ID = id; Data = data; }
		public int ID { get; }
		/// <summary>A single SHORT is a ushort, a single LONG a uint, ASCII a string, BYTE/UNDEFINED a byte[].</summary>
		public object Data { get; }
	}

	public class TiffTagCollection : List<TiffTag> { }

	public class TiffDirectory
	{
		internal TiffDirectory(TiffTagCollection tags, ExifCollection exif) { Tags = tags; ExifTags = exif; }
		public TiffTagCollection Tags { get; }
		public ExifCollection ExifTags { get; }
	}

	public class TiffFile
	{
		public List<TiffDirectory> Images { get; } = new List<TiffDirectory>();

		public void Read(Stream stream)
		{
			byte[] bytes = ImageDecoder.AllBytes(stream);
			ExifCollection exif = new ExifParser().ParseFromImage(new MemoryStream(bytes));
			Images.Clear();
			for (int frame = 0; ; frame++)
			{
				List<TiffTag> tags = TiffDirectoryReader.Read(bytes, frame);
				if (tags == null) break;
				TiffTagCollection collection = new TiffTagCollection();
				collection.AddRange(tags);
				Images.Add(new TiffDirectory(collection, frame == 0 ? exif : null));
			}
			if (Images.Count == 0) throw new ImageException("The file holds no TIFF directory.");
		}
	}

	public class ExifTag
	{
		internal ExifTag(int id, string name, object data, ExifTagIfd ifd) { ID = id; Name = name; Data = data; Ifd = ifd; }
		public int ID { get; }
		public string Name { get; }
		public object Data { get; }
		public ExifTagIfd Ifd { get; }
		public override string ToString() { return Name; }
	}

	public class ExifCollection : List<ExifTag>
	{
		public ExifTag LookupTag(ExifTagID id, ExifTagIfd ifd)
		{
			return Find(t => t.ID == (int)id && t.Ifd == ifd);
		}
	}

	internal static class MetadataReader
	{
		internal static IReadOnlyList<MetaDirectory> Read(Stream stream)
		{
			return MetadataExtractor.ImageMetadataReader.ReadMetadata(new MemoryStream(ImageDecoder.AllBytes(stream)));
		}
	}

	public class ExifParser
	{
		public ExifCollection ParseFromImage(Stream stream)
		{
			ExifCollection tags = new ExifCollection();
			foreach (MetaDirectory directory in MetadataReader.Read(stream))
			{
				ExifTagIfd ifd;
				if (directory is ExifThumbnailDirectory) ifd = ExifTagIfd.Ifd1ThumbnailTag;
				else if (directory is ExifIfd0Directory) ifd = ExifTagIfd.PrimaryIfdTag;
				else if (directory is ExifSubIfdDirectory) ifd = ExifTagIfd.ExifIfdTag;
				else if (directory is GpsDirectory) ifd = ExifTagIfd.GpsIfdTag;
				else continue;
				foreach (MetadataExtractor.Tag tag in directory.Tags)
					tags.Add(new ExifTag(tag.Type, tag.Name, directory.GetObject(tag.Type), ifd));
			}
			return tags;
		}
	}

	public class IptcTag
	{
		internal IptcTag(string name, string value) { Name = name; Value = value; }
		public string Name { get; }
		public string Value { get; }
		public override string ToString() { return Name + ": " + Value; }
	}

	public class IptcCollection : List<IptcTag> { }

	public class IptcParser
	{
		public IptcCollection ParseFromImage(Stream stream)
		{
			IptcCollection tags = new IptcCollection();
			foreach (IptcDirectory directory in MetadataReader.Read(stream).OfType<IptcDirectory>())
				foreach (MetadataExtractor.Tag tag in directory.Tags)
					tags.Add(new IptcTag(tag.Name, tag.Description));
			return tags;
		}
	}

	public class ComTextTag
	{
		internal ComTextTag(string key, string text) { Key = key; Text = text; }
		public string Key { get; }
		public string Text { get; }
	}

	public class ComTextCollection : List<ComTextTag> { }

	/// <summary>The comment (COM) segments of a JPEG file.</summary>
	public class ComTextParser
	{
		public ComTextCollection ParseFromImage(Stream stream)
		{
			ComTextCollection tags = new ComTextCollection();
			foreach (JpegCommentDirectory directory in MetadataReader.Read(stream).OfType<JpegCommentDirectory>())
				foreach (MetadataExtractor.Tag tag in directory.Tags)
					tags.Add(new ComTextTag(tag.Name, tag.Description));
			return tags;
		}
	}

	public class XmpParser
	{
		/// <summary>The file's XMP packet as an XmlDocument, or null when it has none.</summary>
		public object ParseFromImage(Stream stream)
		{
			byte[] packet = BytesFromImage(stream, 0);
			if (packet == null) return null;
			XmlDocument document = new XmlDocument();
			using (MemoryStream ms = new MemoryStream(packet)) document.Load(ms);
			return document;
		}

		/// <summary>The raw XMP packet of a frame (TIFF tag 700), or of the file for other formats.</summary>
		public byte[] BytesFromImage(Stream stream, int frame)
		{
			if (new TiffDecoder().IsValidFormat(stream))
			{
				TiffTag tag = TiffDecoder.GetTiffTag((int)TiffTagID.XmlPacket, stream, frame);
				return tag == null ? null : tag.Data as byte[];
			}
			XmpDirectory xmp = MetadataReader.Read(stream).OfType<XmpDirectory>().FirstOrDefault();
			if (xmp == null || xmp.XmpMeta == null) return null;
			return XmpCore.XmpMetaFactory.SerializeToBuffer(xmp.XmpMeta, new XmpCore.Options.SerializeOptions());
		}
	}
}
