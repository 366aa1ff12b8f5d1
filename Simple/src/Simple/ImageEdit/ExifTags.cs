namespace Simple.ImageEdit
{
	/// <summary>
	/// The EXIF and TIFF tags ExifProperties writes, by name, with their tag numbers.
	/// </summary>
	public enum ExifTagName
	{
		GpsLatitudeRef = 0x0001,
		GpsAltitudeRef = 0x0005,
		GpsAltitude = 0x0006,
		DocumentName = 0x010D,
		ImageTitle = 0x010E,
		EquipMake = 0x010F,
		EquipModel = 0x0110,
		PageName = 0x011D,
		SoftwareUsed = 0x0131,
		DateTime = 0x0132,
		Artist = 0x013B,
		HostComputer = 0x013C,
		InkNames = 0x014D,
		Copyright = 0x8298,
		UserComment = 0x9286
	}

	/// <summary>
	/// The data type of each tag of <see cref="ExifTagName"/>, by the same name:
	/// 1 BYTE, 2 ASCII, 5 RATIONAL, 7 UNDEFINED.
	/// </summary>
	public enum ExifTagData
	{
		GpsLatitudeRef = 2,
		GpsAltitudeRef = 1,
		GpsAltitude = 5,
		DocumentName = 2,
		ImageTitle = 2,
		EquipMake = 2,
		EquipModel = 2,
		PageName = 2,
		SoftwareUsed = 2,
		DateTime = 2,
		Artist = 2,
		HostComputer = 2,
		InkNames = 2,
		Copyright = 2,
		UserComment = 7
	}

	/// <summary>The file facts ReadAllTags can add (see SetTagFlag).</summary>
	public enum FileTagID
	{
		FileSize,
		DateCreated,
		DateModified,
		MajorBrand,
		MimeType
	}

	/// <summary>The format facts ReadAllTags adds.</summary>
	public enum FormatTagID
	{
		ColorSpecMethod,
		ColorSpecPrecedence,
		ColorSpecApproximation,
		ColorSpace,
		Compression,
		PDFImage
	}

	/// <summary>The PDF facts ReadAllTags can add (see SetTagFlag).</summary>
	public enum ExtendedTagID
	{
		PDFVersion,
		PDFErrors,
		PDFDamaged,
		PDFHasForm,
		PDFEncrypted,
		PDFSigned,
		PDFAFormat
	}

	/// <summary>Image size tags.</summary>
	public enum WebpTagID
	{
		ImageHeight,
		ImageWidth
	}

	/// <summary>Image size in megapixels.</summary>
	public enum JpegTagID
	{
		Megapixels
	}

	/// <summary>Pixel and resolution tags.</summary>
	public enum RgbImageTagID
	{
		ColorDepth,
		BitsPerPixel,
		PixelFormat,
		NumberOfComponents,
		BitsPerComponent,
		Resolution,
		XResolution,
		YResolution
	}
}
