using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Atalasoft.Imaging.Metadata;

namespace Simple.ImageEdit
{
	/// <summary>
	/// An EXIF tag with its value as text, named by the tag's name.
	/// </summary>
	public class ExifTagExtended
	{
		public ExifTagExtended(ExifTag tag)
		{
			Tag = tag;
		}

		public ExifTag Tag { get; }

		public string DataString => TagText.Of(Tag.Data);

		public override string ToString() => Tag.Name;
	}

	/// <summary>
	/// The tags of an EXIF block, each with its value as text.
	/// </summary>
	public class ExifTagExtendedCollection : List<ExifTagExtended>
	{
		public ExifTagExtendedCollection(ExifCollection tags)
		{
			AddRange(tags.Select(t => new ExifTagExtended(t)));
		}
	}

	/// <summary>
	/// A TIFF tag with its name (or "Tag" and its number for a tag without one) and its value as text.
	/// </summary>
	public class TiffTagExtended
	{
		public TiffTagExtended(TiffTag tag)
		{
			Tag = tag;
		}

		public TiffTag Tag { get; }

		public string TagDescription => Enum.IsDefined(typeof(TiffTagID), Tag.ID) ? ((TiffTagID)Tag.ID).ToString() : "Tag" + Tag.ID;

		public string DataString => TagText.Of(Tag.Data);
	}

	/// <summary>
	/// The tags of a TIFF directory, each with its name and value as text.
	/// </summary>
	public class TiffTagExtendedCollection : List<TiffTagExtended>
	{
		public TiffTagExtendedCollection(TiffTagCollection tags)
		{
			AddRange(tags.Select(t => new TiffTagExtended(t)));
		}
	}

	internal static class TagText
	{
		/// <summary>
		/// A tag value as text: strings without their closing NULs, printable bytes as text, other
		/// bytes and arrays as numbers separated by spaces.
		/// </summary>
		internal static string Of(object data)
		{
			if (data == null)
				return string.Empty;
			if (data is string s)
				return s.TrimEnd('\0');
			if (data is byte[] bytes)
			{
				string text = Encoding.ASCII.GetString(bytes).TrimEnd('\0');
				if (text.All(c => c >= ' ' && c < 127))
					return text;
			}
			if (data is IEnumerable list)
				return string.Join(" ", list.Cast<object>());
			return data.ToString();
		}
	}
}
