/*
 * Wraps one loaded bitmap so its text metadata tags can be read and written through properties,
 * and saves the image back as TIFF or JPEG with those tags carried over. GetImage must run first:
 * it copies the source file to a temp file and loads the bitmap into _image, which the instance
 * members then read and change. Setters borrow the image's first property item, rewrite its id,
 * type and bytes, and store it back, so an image with no property items takes no writes.
 * ApplyIndexFields chains these steps: load, apply each named field, then save over the same path.
 * Dispose releases the bitmap and deletes the temp file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Simple.FileFunctions;
using Encoder = System.Drawing.Imaging.Encoder;

namespace Simple.ImageEdit
{
	public sealed class ExifProperties : IDisposable
	{

		/// <summary>
		/// These five ids are stored as raw UTF-16 bytes through GetPropertyWindows and
		/// SetPropertyWindows, not as null-terminated ASCII.
		/// </summary>
		private const int WindowsTitle = 0x9C9B; // 40091
		private const int WindowsComments = 0x9C9C; // 40092
		private const int WindowsAuthors = 0x9C9D; // 40093
		private const int WindowsKeywords = 0x9C9E; // 40094
		private const int WindowsSubject = 0x9C9F; // 40095

		private Bitmap _image;
		private PropertyItem[] _imageProperties;
		/// <summary>
		/// Path.GetTempFileName creates an empty file as soon as the object is built. GetImage
		/// overwrites it with the source, AppendRemainingPages reads pages from it, and Dispose
		/// deletes it.
		/// </summary>
		private readonly string _tempFile = Path.GetTempFileName();
		private bool _disposed;

		/// <summary>
		/// Returns false on any exception from the copy or the load. The copy runs first, so if it
		/// fails nothing is loaded and _image keeps its earlier value, which may be null.
		/// </summary>
		public bool GetImage(string imagePath)
		{
			try
			{
				File.Copy(imagePath, _tempFile, true);
				// The bitmap is loaded from the caller's path. Later page copying reads the temp
				// copy instead.
				_image = (Bitmap)Image.FromFile(imagePath);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		#region Exif String Properties

		public string Title
		{
			get => GetPropertyWindows(WindowsTitle);
			set => SetPropertyWindows(WindowsTitle, value);
		}

		public string Comments
		{
			get => GetPropertyWindows(WindowsComments);
			set => SetPropertyWindows(WindowsComments, value);
		}

		public string Authors
		{
			get => GetPropertyWindows(WindowsAuthors);
			set => SetPropertyWindows(WindowsAuthors, value);
		}

		public string Keywords
		{
			get => GetPropertyWindows(WindowsKeywords);
			set => SetPropertyWindows(WindowsKeywords, value);
		}

		public string Subject
		{
			get => GetPropertyWindows(WindowsSubject);
			set => SetPropertyWindows(WindowsSubject, value);
		}

		public string Artist
		{
			get => GetProperty(ExifTagName.Artist);
			// The integer value of ExifTagData.GpsLatitudeRef becomes the stored item's Type for
			// every ASCII-style setter in this region.
			set => SetProperty(ExifTagName.Artist, value, ExifTagData.GpsLatitudeRef);
		}

		public string Copyright
		{
			get => GetProperty(ExifTagName.Copyright);
			set => SetProperty(ExifTagName.Copyright, value, ExifTagData.GpsLatitudeRef);
		}

		public string DocumentName
		{
			get => GetProperty(ExifTagName.DocumentName);
			set => SetProperty(ExifTagName.DocumentName, value, ExifTagData.GpsLatitudeRef);
		}

		public string EquipMake
		{
			get => GetProperty(ExifTagName.EquipMake);
			set => SetProperty(ExifTagName.EquipMake, value, ExifTagData.GpsLatitudeRef);
		}

		public string EquipModel
		{
			get => GetProperty(ExifTagName.EquipModel);
			set => SetProperty(ExifTagName.EquipModel, value, ExifTagData.GpsLatitudeRef);
		}

		public string HostComputer
		{
			get => GetProperty(ExifTagName.HostComputer);
			set => SetProperty(ExifTagName.HostComputer, value, ExifTagData.GpsLatitudeRef);
		}

		public string ImageTitle
		{
			get => GetProperty(ExifTagName.ImageTitle);
			set => SetProperty(ExifTagName.ImageTitle, value, ExifTagData.GpsLatitudeRef);
		}

		public string InkNames
		{
			get => GetProperty(ExifTagName.InkNames);
			set => SetProperty(ExifTagName.InkNames, value, ExifTagData.GpsLatitudeRef);
		}

		public string PageName
		{
			get => GetProperty(ExifTagName.PageName);
			set => SetProperty(ExifTagName.PageName, value, ExifTagData.GpsLatitudeRef);
		}

		public string SoftwareUsed
		{
			get => GetProperty(ExifTagName.SoftwareUsed);
			set => SetProperty(ExifTagName.SoftwareUsed, value, ExifTagData.GpsLatitudeRef);
		}

		public string DateTime
		{
			get
			{
				try
				{
					// A stored value such as "YYYY:MM:DD hh:mm:ss" is split at the space, and then
					// its date part is split at the colons.
					var dateTimeStampOnly = GetProperty(ExifTagName.DateTime).Split(' ');
					var datePart = dateTimeStampOnly[0].Split(':');
					// That value comes back as "MM/DD/YYYY hh:mm:ss". Fewer than three date parts
					// gives empty, and a value with no space throws on index 1, which the catch
					// also turns into empty.
					return datePart.Length <= 2 ? string.Empty : $"{datePart[1]}/{datePart[2]}/{datePart[0]} {dateTimeStampOnly[1]}";
				}
				catch (Exception)
				{
					return string.Empty;
				}
			}
			set
			{
				// Input that does not parse leaves the tag as it is. TryParse uses the current
				// culture, so which input formats are accepted depends on the machine.
				if (!System.DateTime.TryParse(value, out var time))
				{
					return;
				}

				// Written in the colon form that the getter splits back apart.
				SetProperty(ExifTagName.DateTime, time.ToString("yyyy:MM:dd HH:mm:ss"), ExifTagData.GpsLatitudeRef);
			}
		}

		#endregion


		#region Exif Numeric Properties

		public int Compression
		{
			get
			{
				var returnValue = 0;
				if (_image == null)
				{
					return returnValue;
				}

				// PropertyIdList and PropertyItems are indexed in step, so i finds the matching
				// item. If the id occurs more than once, the last match wins.
				for (var i = 0; i < _image.PropertyIdList.Length; i++)
				{
					if (_image.PropertyIdList[i] == 259) // 0x0103
					{
						// Only the first byte of the value is read.
						returnValue = Convert.ToInt16(_image.PropertyItems[i].Value[0]);
					}
				}

				return returnValue;
			}
		}

		public string CompressionString
		{
			get
			{
				// Codes not listed here give "Unknown". That includes 0, which Compression returns
				// when no image is loaded or the tag is absent.
				switch (Compression)
				{
					case 1:
						return "None";
					case 2:
						return "CCITT modified Huffman RLE";
					case 3:
						return "CCITT Group 3";
					case 4:
						return "CCITT Group 4";
					case 5:
						return "LZW";
					case 6:
						return "JPEG 6.0";
					case 7:
						return "JPEG";
					case 0x8005:
						return "RLE";
					case 0x80b2:
						return "Deflate";
					default:
						return "Unknown";
				}
			}
		}

		#endregion


		#region Methods

		/// <summary>
		/// Looks up an ExifTagName member name without regard to case, and returns -1 when the
		/// parse fails.
		/// </summary>
		public static int GetExifConstant(string tagName)
		{
			if (!Enum.TryParse<ExifTagName>(tagName, true, out var result))
			{
				// unknown
				return -1;
			}

			return (int)result;
		}

		/// <summary>
		/// Uses the same name against ExifTagData. When it is missing there, the resulting -1
		/// matches no case in SetPropertyRaw and nothing is written.
		/// </summary>
		public static int GetExifDataType(string tagName)
		{
			if (!Enum.TryParse<ExifTagData>(tagName, true, out var result))
			{
				// unknown
				return -1;
			}

			return (int)result;
		}

		/// <summary>
		/// PropertyItem has no public constructor, so the setters reuse an existing item from the
		/// image as a template. This returns null when no image is loaded or the image has no
		/// items, and callers then skip the write.
		/// </summary>
		private PropertyItem BorrowPropertyItem()
		{
			if (_image == null)
			{
				return null;
			}

			var items = _image.PropertyItems;
			return items.Length == 0 ? null : items[0];
		}

		private void SetPropertyWindows(int propertyId, string value)
		{
			var item = BorrowPropertyItem();
			if (item == null)
			{
				return;
			}
			// Null becomes empty. Unicode here is UTF-16 little-endian with no terminator, so "Hi"
			// becomes 4 bytes.
			var bytes = Encoding.Unicode.GetBytes(value ?? string.Empty);
			item.Id = propertyId;
			item.Len = bytes.Length;
			// Type 1 makes the value a plain byte array.
			item.Type = 1; // BYTE
			item.Value = bytes;
			// SetPropertyItem replaces an item with the same id or adds a new one, so repeated
			// sets do not pile up.
			_image.SetPropertyItem(item);
		}

		/// <summary>
		/// If the id occurs more than once, the last match wins. Any exception, including one from
		/// a null _image, returns what was found so far, which is empty if nothing matched.
		/// </summary>
		private string GetPropertyWindows(int propertyId)
		{
			var result = string.Empty;
			try
			{
				foreach (var thisPropertyItem in _image.PropertyItems)
				{
					if (thisPropertyItem.Id == propertyId)
					{
						result = Encoding.Unicode.GetString(thisPropertyItem.Value);
					}
				}
			}
			catch (Exception)
			{
				return result;
			}

			return result;
		}

		private void SetProperty(ExifTagName tagName, string value, ExifTagData tagData)
		{
			var item = BorrowPropertyItem();
			if (item == null)
			{
				return;
			}
			// A NUL is appended, so "Canon" is stored as 6 bytes. Encoding.ASCII turns characters
			// outside ASCII into '?'.
			var bytes = Encoding.ASCII.GetBytes((value ?? string.Empty) + "\0");
			item.Id = (int)tagName;
			item.Len = bytes.Length;
			item.Type = (short)tagData;
			item.Value = bytes;
			_image.SetPropertyItem(item);
		}

		private string GetProperty(ExifTagName tagName)
		{
			var result = string.Empty;
			try
			{
				foreach (var thisPropertyItem in _image.PropertyItems)
				{
					if (thisPropertyItem.Id == (int)tagName)
					{
						result = TrimNull(thisPropertyItem.Value);
					}
				}
			}
			catch (Exception)
			{
				return result;
			}

			return result;
		}

		/// <summary>
		/// Strips one trailing NUL only. Earlier NULs stay in the string.
		/// </summary>
		private static string TrimNull(byte[] bytes)
		{
			var result = Encoding.ASCII.GetString(bytes);
			return result.EndsWith("\0", StringComparison.Ordinal) ? result.Substring(0, result.Length - 1) : result;
		}

		/// <summary>
		/// Set a property, with the byte layout dictated by the tag data type.
		/// For ASCII tags the trailing null terminator is added automatically.
		/// RATIONAL accepts an even count of space-separated numbers;
		/// UNDEFINED gets a fixed 8-byte prefix followed by the value.
		/// </summary>
		public void SetPropertyRaw(ExifTagName tagName, string value, ExifTagData tagData)
		{
			var item = BorrowPropertyItem();
			if (item == null)
			{
				return;
			}

			// Only codes 2, 5 and 7 write anything. Any other type code leaves the image
			// unchanged.
			var dataType = (int)tagData;
			switch (dataType)
			{
				case 2://ASCII
					var bytes = Encoding.ASCII.GetBytes((value ?? string.Empty) + "\0");
					item.Id = (int)tagName;
					item.Len = tagName == ExifTagName.GpsAltitudeRef ? 20 : bytes.Length;
					item.Type = (short)tagData;
					item.Value = bytes;
					_image.SetPropertyItem(item);
					break;
				case 5://RATIONAL
					var trimmed = (value ?? string.Empty).Trim();
					// Spaces are removed only for this numeric check. For example, "72 1" is
					// checked as "721", which passes.
					if (!double.TryParse(trimmed.Replace(" ", string.Empty), out var result))
					{
						// not numeric leave as is
						break;
					}

					var strings = trimmed.Split(' ');
					// An odd count of numbers writes nothing.
					if (strings.Length%2 != 0)
					{
						break;
					}

					// Each number gets a 4-byte slot, (n-1)*4+4 = 4n bytes in total. Each number's
					// byte goes at the start of its slot, so "72 1" becomes {72,0,0,0,1,0,0,0}. A
					// number outside 0–255 fails byte.TryParse and returns without writing.
					var rationalBytes = new byte[((strings.Length - 1) * 4) + 4];
					for (var i = 0; i < strings.Length; i++)
					{
						if (!byte.TryParse(strings[i], out var digit))
						{
							return;
						}

						rationalBytes[i*4] = digit;
					}

					item.Id = (int)tagName;
					item.Len = rationalBytes.Length;
					item.Type = (short)tagData;
					item.Value = rationalBytes;
					_image.SetPropertyItem(item);
					break;
				case 7://UNDEFINED
					var unicodePrefix = Encoding.ASCII.GetBytes((value ?? string.Empty));
					// The value's ASCII bytes are appended after this fixed 8-byte header, "ASCII"
					// and three NULs.
					var undefinedBytes = new byte[] { 0x41, 0x53, 0x43, 0x49, 0x49, 0, 0, 0 };
					// The array grows to hold the value after the 8-byte header, so "ab" gives 10
					// bytes.
					Array.Resize(ref undefinedBytes, undefinedBytes.Length + unicodePrefix.Length);
					Array.Copy(unicodePrefix, 0, undefinedBytes, 8,unicodePrefix.Length);
					item.Id = (int)tagName;
					item.Len = undefinedBytes.Length;
					item.Type = (short)tagData;
					item.Value = undefinedBytes;
					_image.SetPropertyItem(item);
					break;
			}
		}

		/// <summary>
		/// Save image as tiff. keep compression
		/// </summary>
		/// <param name="newFileName"></param>
		public void SaveAsTiff(string newFileName)
		{
			if (_image == null)
			{
				return;
			}

			// Works on a copy so _image can be disposed before the save. Image.FromFile keeps its
			// source file locked, and saving over that same path would otherwise fail.
			var myBitmap = new Bitmap(_image);
			// This snapshot is taken before _image is disposed. It is then applied both to the
			// saved bitmap and to the rebuilt _image.
			_imageProperties = _image.PropertyItems;

			// Slot 0 holds the compression and slot 1 holds the save flag. Both are filled in
			// either branch.
			var myEncoderParameters = new EncoderParameters(2);
			//Get the encoder information
			var myImageCodecInfo = GetEncoderInfo("image/tiff");

			//Set the new page to have the same resolution as the original
			var origVerticalResolution = _image.VerticalResolution;
			var origHorizontalResolution = _image.HorizontalResolution;

			var compressionType = Compression;
			// CCITT codes 3 and 4 need a 1-bit black-and-white image, so this branch thresholds
			// the pixels into a new 1bpp page.
			if (compressionType == 3 || compressionType == 4)
			{
				//Ensure it's 32bppPArgb (force ARGB pixel ordering)
				if (myBitmap.PixelFormat != PixelFormat.Format32bppPArgb)
				{
					//refresh the bitmap object to remove any LUT
					var convertedImage = new Bitmap(myBitmap.Width, myBitmap.Height, PixelFormat.Format32bppPArgb);
					// Redrawing into 32bppPArgb makes every pixel exactly 4 bytes, which the
					// offset arithmetic below relies on.
					using (var g = Graphics.FromImage(convertedImage))
					{
						g.DrawImage(myBitmap, new Rectangle(0, 0, myBitmap.Width, myBitmap.Height), 0, 0,
							myBitmap.Width, myBitmap.Height, GraphicsUnit.Pixel);
					}
					myBitmap.Dispose();
					myBitmap = convertedImage;
				}
                //Lock bitmap bits in read-only mode
                var srcData = myBitmap.LockBits(new Rectangle(0, 0, myBitmap.Width, myBitmap.Height),
					ImageLockMode.ReadOnly, myBitmap.PixelFormat);

				//Open output in read-write mode
				var pageImage = new Bitmap(myBitmap.Width, myBitmap.Height, PixelFormat.Format1bppIndexed);
				// Locked with write access because SetIndexedPixel writes bits straight into this
				// buffer.
				var pageData = pageImage.LockBits(new Rectangle(0, 0, pageImage.Width, pageImage.Height),
					ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);

				//Convert pixel-by-pixel
				for (var y = 0; y < myBitmap.Height; y++)
				{
					for (var x = 0; x < myBitmap.Width; x++)
					{
						//For 1bpp indexed images, set active pixel only if image pixel is bright
						var offset = y * srcData.Stride + x * 4;
						// The 32bpp layout in memory is B, G, R, A, so offset+2 is red, offset+1
						// is green and offset is blue. Alpha is ignored.
						var pixel = Color.FromArgb(Marshal.ReadByte(srcData.Scan0, offset + 2), Marshal.ReadByte(srcData.Scan0, offset + 1), Marshal.ReadByte(srcData.Scan0, offset));
						// GetBrightness is HSL lightness from 0 to 1. Only pixels above 0.5 get
						// their bit set.
						if (pixel.GetBrightness() > 0.5f)
						{
							SetIndexedPixel(x, y, pageData, true);
						}
					}
				}
				//Unlock output bits
				pageImage.UnlockBits(pageData);

				//Unlock source bits
				myBitmap.UnlockBits(srcData);

				//Save first page
				myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Compression, Convert.ToInt64(compressionType == 3 ? EncoderValue.CompressionCCITT3 : EncoderValue.CompressionCCITT4));

				// Uses the snapshot taken earlier, because _image is disposed on the next line.
				foreach (var item in _imageProperties)
				{
					pageImage.SetPropertyItem(item);
				}

				// Disposing here releases the file lock before the save, which matters when
				// newFileName is the source path.
				_image.Dispose();
				_image = null;

				// MultiFrame makes this first save open a multi-page file that the SaveAdd calls
				// in AppendRemainingPages extend.
				myEncoderParameters.Param[1] = new EncoderParameter(Encoder.SaveFlag, Convert.ToInt64(EncoderValue.MultiFrame));

				pageImage.SetResolution(origHorizontalResolution, origVerticalResolution);
				//Save to file
				pageImage.Save(newFileName, myImageCodecInfo, myEncoderParameters);

				// Copies pages from the second onward out of the temp file, then flushes.
				AppendRemainingPages(pageImage);

				//Free resources
				pageImage.Dispose();

			}
			else
			{
				//Compression types not designed for bitonal data
				switch (compressionType)
				{
					// Each of the codes 5 and 6 picks the encoder value named on its line. Any
					// other code is saved uncompressed.
					case 5:
						myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Compression, Convert.ToInt64(EncoderValue.CompressionLZW));
						break;
					case 6:
						myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Compression, Convert.ToInt64(EncoderValue.CompressionRle));
						break;
					default:
						myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Compression, Convert.ToInt64(EncoderValue.CompressionNone));
						break;
				}

				foreach (var item in _imageProperties)
				{
					myBitmap.SetPropertyItem(item);
				}

				_image.Dispose();
				_image = null;

				myEncoderParameters.Param[1] = new EncoderParameter(Encoder.SaveFlag, Convert.ToInt64(EncoderValue.MultiFrame));

                //Set resolution
                myBitmap.SetResolution(origHorizontalResolution, origVerticalResolution);
				//Save to file
				myBitmap.Save(newFileName, myImageCodecInfo, myEncoderParameters);

				AppendRemainingPages(myBitmap);
			}

			// Rebuilds _image so the object stays usable after the save, then reapplies the
			// property snapshot. In the CCITT branch, myBitmap is still the colour copy, so _image
			// becomes that copy and not the 1bpp page.
			_image = new Bitmap(myBitmap);
			foreach (var item in _imageProperties)
			{
				_image.SetPropertyItem(item);
			}

			myBitmap.Dispose();
		}

		/// <summary>
		/// The caller must already have saved target with the MultiFrame flag. Frame 0 is skipped
		/// because that save already wrote it. For a single-page source the loop does not run and
		/// only the flush happens.
		/// </summary>
		private void AppendRemainingPages(Bitmap target)
		{
			//Save remaining pages
			var myEncoderParameters2 = new EncoderParameters(1);
			myEncoderParameters2.Param[0] = new EncoderParameter(Encoder.SaveFlag, Convert.ToInt64(EncoderValue.FrameDimensionPage));
			//Open the source file and copy each page
			using (var src = new Bitmap(_tempFile))
			{
				var frames = src.GetFrameCount(FrameDimension.Page);
				for (var i = 1; i < frames; i++)
				{
					src.SelectActiveFrame(FrameDimension.Page, i);
					//Save this page
					target.SaveAdd(src, myEncoderParameters2);
				}
			}

            //Edits complete, flush to file
            myEncoderParameters2.Param[0] = new EncoderParameter(Encoder.SaveFlag, Convert.ToInt64(EncoderValue.Flush));
			// Flush finalizes the multi-frame file that the MultiFrame save opened.
			target.SaveAdd(myEncoderParameters2);
		}

		/// <summary>
		/// Save image as Jpeg. Keep Compression
		/// </summary>
		/// <param name="newFileName"></param>
		public void SaveAsJpeg(string newFileName)
		{
			if (_image == null)
			{
				return;
			}

			// Same copy-then-dispose order as SaveAsTiff, so the source path can be overwritten.
			var mybitmap = new Bitmap(_image);
			_imageProperties = _image.PropertyItems;

			var origVerticalResolution = _image.VerticalResolution;
			var origHorizontalResolution = _image.HorizontalResolution;

			foreach (var item in _imageProperties)
			{
				mybitmap.SetPropertyItem(item);
			}

			_image.Dispose();
			_image = null;




			//Set resolution
			mybitmap.SetResolution(origHorizontalResolution, origVerticalResolution);

			//Save to file
			mybitmap.Save(newFileName, ImageFormat.Jpeg);
			// No encoder parameters are passed, so the JPEG encoder's defaults apply. Afterwards
			// _image is rebuilt and the tags are reapplied, as in SaveAsTiff.
			_image = new Bitmap(mybitmap);
			foreach (var item in _imageProperties)
			{
				_image.SetPropertyItem(item);
			}

			mybitmap.Dispose();
		}

		/// <summary>
		/// Returns null when no encoder's MIME type equals the argument exactly.
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(string mimeType)
		{
			foreach (var encoder in ImageCodecInfo.GetImageEncoders()) //Scan all available encoders
			{
				if (encoder.MimeType == mimeType)
				{
					return encoder;
				}
			}

			return null;
		}

		/// <summary>
		/// In 1bpp data each byte holds 8 pixels, with the leftmost pixel in the high bit. For x=10
		/// the byte is y*Stride+1 and the mask is 0x80&gt;&gt;2 = 0x20.
		/// </summary>
		private static void SetIndexedPixel(int x, int y, BitmapData bmd, bool pixel)
		{
			var index = y * bmd.Stride + (x >> 3);

			var p = Marshal.ReadByte(bmd.Scan0, index);
			var mask = (byte)(0x80 >> (x & 0x7));
			// Sets the bit with OR, or clears it with AND against the inverted mask. The other 7
			// pixels in the byte are kept.
			p = pixel ? (byte)(p | mask) : (byte)(p & (mask ^ 0xff));

			Marshal.WriteByte(bmd.Scan0, index, p);
		}

        #endregion

        #region Index fields

        /// <summary>
        /// Apply a list of indexing fields to a single image file. Supports the
        /// common named tags (Title, Subject, Author, Comments, Keywords, ...) plus
        /// any other tag whose name is a known EXIF tag name.
        /// </summary>
        /// <returns>Empty string on success, or an error message on failure.</returns>
        public static string ApplyIndexFields(string filePath, string[] fieldNames, string[] fieldValues, string keywordsFallback)
        {
            // Failures are reported as a returned message rather than an exception. An empty
            // string means success or nothing to do.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return "File not found: " + filePath;
            if (fieldNames == null || fieldNames.Length == 0)
                return string.Empty;

            try
            {
                using (var exif = new ExifProperties())
                {
                    // If the image cannot be loaded, this returns empty, the same result as
                    // success.
                    if (!exif.GetImage(filePath))
                        return string.Empty;

                    bool modified = false;
                    for (int i = 0; i < fieldNames.Length; i++)
                    {
                        string name = (fieldNames[i] ?? string.Empty).Trim();
                        if (name.Length == 0) continue;
                        // A name with no matching value, because the array is shorter or null, is
                        // applied as an empty string.
                        string value = fieldValues != null && i < fieldValues.Length ? (fieldValues[i] ?? string.Empty) : string.Empty;

                        // Named fields report true only when the value differed and was written. A
                        // known raw tag name always reports true.
                        if (exif.ApplyField(name, value))
                            modified = true;
                    }
                    // Nothing changed, so the file is not rewritten.
                    if (!modified) return string.Empty;

                    // Keywords fallback when no keywords are set yet
                    if (string.IsNullOrEmpty(exif.Keywords) && !string.IsNullOrEmpty(keywordsFallback))
                        exif.Keywords = keywordsFallback;

                    // TIFF and JPEG files are written in their own format; any other image is
                    // left as it was, since writing it as JPEG under its own name would lose data.
                    if (FileTypes.IsTIFF(filePath))
                        exif.SaveAsTiff(filePath);
                    else if (FileTypes.GetFileType(filePath) == FileTypes.DocFileTypes.Jpeg)
                        exif.SaveAsJpeg(filePath);
                    else
                        return "Index fields are written to TIFF and JPEG images only: " + filePath;
                }
                // Reached after the using block has disposed the object, so the temp file is
                // already deleted.
                return string.Empty;
            }
            catch (Exception ex) { return ex.Message; }
        }

        private bool ApplyField(string name, string value)
        {
            // Matching ignores case. Note that "AUTHOR" maps to the Authors property.
            switch (name.ToUpperInvariant())
            {
                // Each named field is compared with the getter's current value first. For DateTime
                // the getter returns "MM/DD/YYYY hh:mm:ss", so only input in that form compares as
                // equal.
                case "TITLE":        return Assign(Title,       value, v => Title = v);
                case "SUBJECT":      return Assign(Subject,     value, v => Subject = v);
                case "AUTHOR":       return Assign(Authors,     value, v => Authors = v);
                case "COMMENTS":     return Assign(Comments,    value, v => Comments = v);
                case "KEYWORDS":     return Assign(Keywords,    value, v => Keywords = v);
                case "ARTIST":       return Assign(Artist,      value, v => Artist = v);
                case "COPYRIGHT":    return Assign(Copyright,   value, v => Copyright = v);
                case "DATETIME":     return Assign(DateTime,    value, v => DateTime = v);
                case "EQUIPMAKE":    return Assign(EquipMake,   value, v => EquipMake = v);
                case "EQUIPMODEL":   return Assign(EquipModel,  value, v => EquipModel = v);
                case "IMAGETITLE":   return Assign(ImageTitle,  value, v => ImageTitle = v);
                case "PAGENAME":     return Assign(PageName,    value, v => PageName = v);
                case "SOFTWAREUSED": return Assign(SoftwareUsed,value, v => SoftwareUsed = v);
                case "INKNAMES":     return Assign(InkNames,    value, v => InkNames = v);
                case "HOSTCOMPUTER": return Assign(HostComputer,value, v => HostComputer = v);
                case "DOCUMENTNAME": return Assign(DocumentName,value, v => DocumentName = v);
                default:
                {
                    // Names not handled above fall back to an ExifTagName lookup, with the type
                    // taken from ExifTagData under the same name.
                    int tag = GetExifConstant(name);
                    if (tag < 0) return false;   // unknown name - silently skip

                    SetPropertyRaw((ExifTagName)tag, value, (ExifTagData)GetExifDataType(name));
                    return true;
                }
            }
        }

        private static bool Assign(string current, string value, System.Action<string> setter)
        {
            // Comparison is ordinal and case-sensitive, so "abc" against "ABC" counts as a change.
            // An empty current value against an empty input counts as no change.
            if (string.Equals(current, value, StringComparison.Ordinal)) return false;
            setter(value);
            return true;
        }

        #endregion

        #region Disposable

        /// <summary>
        /// Repeated calls do nothing after the first. An IOException from deleting the temp file is
        /// swallowed, so Dispose does not throw when the file is still locked.
        /// </summary>
        public void Dispose()
		{
			if(_disposed)
            {
				return;
            }

			_disposed = true;

			_image?.Dispose();
			_image = null;

			try
            {
				if (File.Exists(_tempFile))
				{
					File.Delete(_tempFile);
				}
			}
			catch (IOException)
            {
				
            }
		}

		#endregion
	}
}
