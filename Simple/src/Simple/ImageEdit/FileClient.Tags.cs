/*
 * Collects metadata for one file into the case-insensitive TagData dictionary and substitutes it
 * into %Name% placeholders. SetTagFlag must run first, because the flags it sets decide which
 * readers ReadAllTags uses. ReadAllTags opens one read-only stream and rewinds it before each
 * reader. IPTC, COM, XMP and the color placeholders are always read; TIFF, EXIF, file-system and
 * extended PDF/image data are read only when flagged. ReplaceTags rereads only when the file name
 * differs from curFile. BurnAnnotations either imprints a demo watermark or burns each page's
 * annotation layers, merges the pages and replaces the original.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.WinControls;
using Atalasoft.Imaging.Metadata;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Jpeg2000;
using Atalasoft.Imaging.Codec.Tiff;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Examiner;
using Atalasoft.Annotate.UI;
using Simple.FileFunctions;
using Simple.FileEditor;

using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Drawing;
using System.Security;


namespace Simple.ImageEdit
{
  public partial class FileClient : FileBase
    {
    /// <summary>
    /// Converted from PdfPassword on every access and passed by GetCompression when it examines a
    /// PDF.
    /// </summary>
    private SecureString _PdfSecPassword => PdfPassword.ToSecureString();
    private string OEMName;
    private ExifCollection curTags;
    /// <summary>
    /// Path of the file whose tags TagData holds; ReplaceTags compares against it to skip rereading
    /// the same file.
    /// </summary>
    private string curFile;
    private ExifTagExtendedCollection _exifTags;
    private IptcCollection _iptcTags;
    private ComTextCollection _comTags;
    private TiffTagExtendedCollection _tiffTags;
    public Dictionary<string, string> TagData;

    /// <summary>
    /// Set by SetTagFlag from the requested tag names; ReadAllTags and ReplaceTags read them to
    /// decide what work to do.
    /// </summary>
    private bool _hasExifTag = false;
    private bool _hasExifIfdTag = false;
    private bool _hasTiffTag = false;
    private bool _hasPropTag = false;
    private bool _hasIPTCTag = false;
    private bool _hasExtendedTag = false;
    private bool _hasFileTag = false;

    public void ReadAllTags(string fileName)
      {
      if (_exifTags != null)
        _exifTags.Clear();
      if (_iptcTags != null)
        _iptcTags.Clear();
      if (_comTags != null)
        _comTags.Clear();
      if (_tiffTags != null)
        _tiffTags.Clear();

      // A fresh dictionary is created on each call, so stale tags from an earlier file never
      // remain; the comparer makes "filesize" and "FileSize" the same key.
      TagData = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
      Type curType = null;
      AtalaImage myImage = null; 

      using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
        curFile = fileName;

        //---- read generic image tags (non-exif)

        try
          {
          // Only the decoder type is kept; later blocks compare it against TiffDecoder and the PDF
          // decoders.
          curType = RegisteredDecoders.GetDecoder(fs).GetType();
          }
        catch (Exception ex)
          {
          // Detection failures are classified by message text; an unrecognized stream is marked as
          // damaged and erroneous, and a password message marks it encrypted.
          if (ex.Message.ToLower().Contains("unrecognized"))
            {
            Strings.TryAdd(ref TagData, "PDFDamaged", "True", true);
            Strings.TryAdd(ref TagData, "PDFErrors", "True", true);
            }

          if (ex.Message.ToLower().Contains("password"))
            Strings.TryAdd(ref TagData, "PDFEncrypted", "True", true);
          }

        //---- IPTC
        try
          {
          IptcParser parser = new IptcParser();
          // Every reader starts by rewinding, because the previous reader or the decoder detection
          // left the position somewhere inside the stream.
          fs.Seek(0, SeekOrigin.Begin);
          _iptcTags = parser.ParseFromImage(fs);
          if (_iptcTags != null && _iptcTags.Count > 0)
            {
            // IPTC entries are keyed by the string of each tag's hash code, not by a tag name.
            foreach (Object Tag in _iptcTags)
              Strings.TryAdd(ref TagData, Tag.GetHashCode().ToString(), Tag.ToString(), false);
            }
          }
        catch { }

        //---- COM
        try
          {
          ComTextParser parser = new ComTextParser();
          fs.Seek(0, SeekOrigin.Begin);
          _comTags = parser.ParseFromImage(fs);

          if (_comTags != null && _comTags.Count > 0)
            {
            foreach (ComTextTag Tag in _comTags)
              Strings.TryAdd(ref TagData, Tag.Key, Tag.Text, false);
            }
          }
        catch { }

        //---- XMP
        try
          {
          XmpParser parser = new XmpParser();
          fs.Seek(0, SeekOrigin.Begin);
          // The complete packet is stored under "XMP" as indented XML text, and each top-level
          // child element is also added by element name with its inner text.
          XmlDocument XMP = (XmlDocument)parser.ParseFromImage(fs);
          if (XMP != null)
            {
            StringWriter sw = new StringWriter();
            XmlTextWriter x = new XmlTextWriter(sw);
            x.Formatting = Formatting.Indented;
            XMP.WriteContentTo(x);
            x.Flush();
            TagData.Add("XMP", sw.ToString());
            foreach (XmlElement Tag in XMP.ChildNodes)
              Strings.TryAdd(ref TagData, Tag.Name, Tag.InnerText, false);
            }
          }
        catch { }

        // Shared by the TIFF and EXIF blocks. The TIFF block runs first, so EXIF data found in a
        // TIFF's first directory is reused instead of being parsed again.
        ExifCollection tags = null;

        //---- TIFF
        if (_hasTiffTag)
          {
          try
            {
            // Runs only when detection found a TIFF. Only the first directory (Images[0]) is read,
            // so later pages contribute no tags.
            if (curType == typeof(TiffDecoder))
              {
              TiffFile tiffFile = new TiffFile();
              fs.Seek(0, SeekOrigin.Begin);
              tiffFile.Read(fs);
              TiffDirectory tag = tiffFile.Images[0];
              _tiffTags = new TiffTagExtendedCollection(tag.Tags);
              if (tags == null)
                tags = tag.ExifTags;

              foreach (TiffTagExtended Tag in _tiffTags)
                {
                Strings.TryAdd(ref TagData, Tag.TagDescription, Tag.DataString, false);
                }
              }
            }
          catch (Exception ex)
            {
            HandleErr.Invoke(ex, true, "Read TIFF Tags");
            }
          }

        //---- EXIF
        if (_hasExifTag || _hasExifIfdTag)
          {
          try
            {
            ExifParser parser = new ExifParser();
            // Parses the stream only when the TIFF block supplied no EXIF collection.
            if (tags == null)
              {
              fs.Seek(0, SeekOrigin.Begin);
              tags = parser.ParseFromImage(fs);
              }
            if (tags != null && tags.Count > 0)
              {
              _exifTags = new ExifTagExtendedCollection(tags);
              foreach (ExifTagExtended Tag in _exifTags)
                {
                Strings.TryAdd(ref TagData, $"{Tag}", Tag.DataString, false);
                }
              }
            }
          catch (Exception ex)
            {
            HandleErr.Invoke(ex, true, "Read EXIF Tags");
            }
          }

        //---- File Tags
        if (_hasFileTag)
          {
          // Dates use yyyy-MM-dd. MajorBrand and MimeType both receive the extension including its
          // dot, such as ".pdf".
          FileInfo fi = new FileInfo(fileName);
          Strings.TryAdd(ref TagData, nameof(FileTagID.FileSize), fi.Length.ToString(), false);
          Strings.TryAdd(ref TagData, nameof(FileTagID.DateCreated), fi.CreationTime.ToString("yyyy-MM-dd"), false);
          Strings.TryAdd(ref TagData, nameof(FileTagID.DateModified), fi.LastWriteTime.ToString("yyyy-MM-dd"), false);
          Strings.TryAdd(ref TagData, nameof(FileTagID.MajorBrand), System.IO.Path.GetExtension(fileName), false);
          Strings.TryAdd(ref TagData, nameof(FileTagID.MimeType), System.IO.Path.GetExtension(fileName), false);
          }

        #region Color Tags

        // These three entries are added on every call, whatever flags are set.
        Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpecMethod), "Not Applicable", false);
        Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpecPrecedence), "Not Applicable", false);
        Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpecApproximation), "Not Applicable", false);
        #endregion

        //---- Extended Tags
        if (_hasExtendedTag)
          {
          if (TagData == null)
            {
            TagData = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            }
          try
            {
            fs.Seek(0, SeekOrigin.Begin);
            // If examining the stream throws, for example on a password-protected PDF, the
            // image-data and PDF regions below are skipped entirely and the outer catch runs.
            ExaminerResults pdfInfo = ExaminerResults.FromStream(fs);
            Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFVersion), pdfInfo.DocumentVersion.ToString(), false);
            Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFErrors), (pdfInfo.ErrorsEncountered.Count > 0).ToString(), false);
            Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFDamaged), pdfInfo.IsBadlyDamaged.ToString(), false);
            Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFHasForm), pdfInfo.HasForm.ToString(), false);
            Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFEncrypted), pdfInfo.IsEncrypted.ToString(), false);
            Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFSigned), pdfInfo.HasSignatures.ToString(), false);

            #region Image Data

            // Nested so that a failure to decode pixels still lets the compression and resolution
            // tags below be written.
            try
              {
              fs.Seek(0, SeekOrigin.Begin);
              myImage = new AtalaImage(fs);

              if (myImage.ColorProfile != null)
                Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), myImage.ColorProfile.ColorSpace.ToString(), false);
              Strings.TryAdd(ref TagData, nameof(WebpTagID.ImageHeight), myImage.Height.ToString(), false);
              Strings.TryAdd(ref TagData, nameof(WebpTagID.ImageWidth), myImage.Width.ToString(), false);
              // For example, a 4000 x 3000 image gives 12,000,000 / 1,000,000, written as "12.00".
              Strings.TryAdd(ref TagData, nameof(JpegTagID.Megapixels), (myImage.Width * (double)myImage.Height / 1000000).ToString("0.00"), false);
              Strings.TryAdd(ref TagData, "ImageSize", myImage.Width + "x" + myImage.Height, false);
              Strings.TryAdd(ref TagData, nameof(RgbImageTagID.ColorDepth), myImage.ColorDepth.ToString(), false);
              // BitsPerPixel receives the same ColorDepth value as ColorDepth.
              Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerPixel), myImage.ColorDepth.ToString(), false);
              Strings.TryAdd(ref TagData, nameof(RgbImageTagID.PixelFormat), myImage.PixelFormat.ToString(), false);

              // Adds component count, bits per component and a color-space label for the listed
              // formats; any other pixel format adds none of these three.
              switch (myImage.PixelFormat)
                {
                case PixelFormat.Pixel1bppIndexed:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "1", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "1", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "Indexed", false);
                  break;
                case PixelFormat.Pixel4bppIndexed:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "1", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "4", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "Indexed", false);
                  break;
                case PixelFormat.Pixel8bppIndexed:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "1", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "8", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "Indexed", false);
                  break;
                case PixelFormat.Pixel24bppBgr:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "3", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "8", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "RGB", false);
                  break;
                case PixelFormat.Pixel32bppBgra:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "4", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "8", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "RGBA", false);
                  break;
                case PixelFormat.Pixel32bppBgr:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "3", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "8", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "RGB", false);
                  break;
                case PixelFormat.Pixel8bppGrayscale:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "1", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "8", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "Grayscale", false);
                  break;
                case PixelFormat.Pixel16bppGrayscaleAlpha:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "2", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "8", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "RGB", false);
                  break;
                case PixelFormat.Pixel32bppCmyk:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "4", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "8", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "CMYK", false);
                  break;
                case PixelFormat.Pixel16bppGrayscale:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "1", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "16", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "Grayscale", false);
                  break;
                case PixelFormat.Pixel48bppBgr:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "3", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "16", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "RGB", false);
                  break;
                case PixelFormat.Pixel64bppBgra:
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.NumberOfComponents), "4", false);
                  Strings.TryAdd(ref TagData, nameof(RgbImageTagID.BitsPerComponent), "16", false);
                  Strings.TryAdd(ref TagData, nameof(FormatTagID.ColorSpace), "RGBA", false);
                  break;
                }

              }
            catch (Exception ex)
              {
              HandleErr.Invoke(ex, true, "Read Image Data Tags");
              }

            #endregion

            #region PDF Tags

            try
              {
              // GetCompression rewinds the stream itself and returns "PDF/A" for PDF/A documents,
              // which is why the prefix test below decides the PDFAFormat value.
              string myComp = GetCompression(fs);
              if (curType == typeof(PdfDecoder) || curType == typeof(AdvancedPdfDecoder))
                {
                if (myComp.StartsWith("PDF/A"))
                  {
                  Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFAFormat), pdfInfo.IsPdfA.ToString(), false);
                  }
                else
                  {
                  Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFAFormat), false.ToString(), false);
                  }
                }
              Strings.TryAdd(ref TagData, nameof(FormatTagID.Compression), myComp, false);
              // myImage remains null when decoding failed above, so resolution is written only for
              // images that were decoded.
              if (myImage != null)
                {
                Strings.TryAdd(ref TagData, nameof(RgbImageTagID.Resolution), myImage.Resolution.X + "x" + myImage.Resolution.Y, false);
                Strings.TryAdd(ref TagData, nameof(RgbImageTagID.XResolution), myImage.Resolution.X.ToString(), false);
                Strings.TryAdd(ref TagData, nameof(RgbImageTagID.YResolution), myImage.Resolution.Y.ToString(), false);
                }
              }
            catch (Exception ex)
              {
              HandleErr.Invoke(ex, true, "Read PDF Tags");
              }

            #endregion
            }

          catch (Exception ex)
            {
            HandleErr.Invoke(ex, true, "Read Extended Tags");
            // On a password error the four PDF status tags are filled with fixed values so that
            // placeholders for them still resolve.
            if (ex.Message.ToLower().Contains("password"))
              {
              Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFEncrypted), "True", false);
              Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFErrors), "False", false);
              Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFDamaged), "False", false);
              Strings.TryAdd(ref TagData, nameof(ExtendedTagID.PDFSigned), "False", false);
              }
            }
          // Released here because the image is created inside the nested try and outlives it.
          if (myImage != null)
            myImage.Dispose();
          }
        }
    }

    public string TagValue(string TagName)
      {
      if (curTags != null)
        {
        ExifTagID TagType;
        // Names that do not parse leave TagType at the enum's default value. The thumbnail IFD is
        // searched before the primary IFD, and an empty string is returned when neither holds the
        // tag or curTags is null.
        Enum.TryParse(TagName, true, out TagType);
        ExifTag Tag = curTags.LookupTag(TagType, ExifTagIfd.Ifd1ThumbnailTag);
        if (Tag == null)
          Tag = curTags.LookupTag(TagType, ExifTagIfd.PrimaryIfdTag);
        if (Tag != null)
          return Tag.Data.ToString();
        }
      return string.Empty;
      }

    public string GetCompression(string fileName)
      {
      // Opens the file on its own read stream, which is closed once the label is returned.
      using (FileStream afs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
        return GetCompression(afs);
      }

    public string GetCompression(FileStream afs, int Page = 1)
      {
      // Rewinds first, so callers may pass a stream at any position.
      afs.Seek(0, SeekOrigin.Begin);
      string retVal = "Unknown";
      ImageDecoder curDecoder = RegisteredDecoders.GetDecoder(afs);
      curDecoder.GetType();

      if (curDecoder.GetType() == typeof(TiffDecoder))
        {
        ushort myVal = 0;
        TiffTag curComp = null;
        // 259 is the TIFF Compression tag, read from directory 0. A missing tag leaves myVal at 0,
        // which falls to "Unknown".
        curComp = TiffDecoder.GetTiffTag(259, afs, 0);
        if (curComp == null)
          myVal = 0;
        else
          myVal = (ushort)curComp.Data;
        switch (myVal)
          {
          case 1:
            retVal = "None";
            break;
          case 2:
            retVal = "RLE";
            break;
          case 3:
            retVal = "Group 3";
            break;
          case 4:
            retVal = "Group 4";
            break;
          case 5:
            retVal = "LZW";
            break;
          case 6:
            retVal = "JPEG 6.0";
            break;
          case 7:
            retVal = "JPEG";
            break;
          case 32773:
            retVal = "MAC RLE";
            break;
          case 32946:
            retVal = "DEFLATE";
            break;
          default:
            retVal = "Unknown";
            break;
          }
        // TIFF returns at this point. Every other format falls through the chain below and returns
        // at the end, keeping "Unknown" for unlisted decoders.
        return retVal; //--- OK for Tiff
        }

      else if (curDecoder.GetType() == typeof(JpegDecoder))
        {
        retVal = "JPEG";
        }
      else if (curDecoder.GetType() == typeof(GifDecoder))
        {
        retVal = "LZW";
        }
      else if (curDecoder.GetType() == typeof(PngDecoder))
        {
        retVal = "RLE";
        }
      else if (curDecoder.GetType() == typeof(BmpDecoder))
        {
        retVal = "None";
        }
      else if (curDecoder.GetType() == typeof(Jp2Decoder))
        {
        retVal = "JPEG2000";
        }
      else if (curDecoder.GetType() == typeof(PdfDecoder) || curDecoder.GetType() == typeof(AdvancedPdfDecoder))
        {
        try
          {
          // The same SecureString is passed for both password arguments.
          ExaminerResults pdfInfo = ExaminerResults.FromStream(afs, _PdfSecPassword, _PdfSecPassword);
          if (pdfInfo != null)
            {
            // The checks run in order, so a PDF/A portfolio reports "PDF (Portfolio)". Otherwise
            // the result is "PDF " plus the version, for example "PDF 1.7".
            if (!pdfInfo.IsPdf)
              retVal = "PDF (Invalid)";
            else if (pdfInfo.IsPdfPortfolio)
              retVal = "PDF (Portfolio)";
            else if (pdfInfo.IsPdfA)
              retVal = "PDF/A";
            else
              retVal = "PDF " + pdfInfo.DocumentVersion.ToString();
            }
          else
            {
            retVal = "PDF (Unknown)";
            }
          }
        catch (IncorrectPasswordException)
          {
          // A wrong password is reported separately from every other examination failure.
          retVal = "PDF (Wrong Password)";
          }
        catch (Exception)
          {
          retVal = "PDF (Error)";
          }
        }
      return retVal;
      }

    public string GetTag(string TagName)
      {
      // Returns an empty string both before any read and for unknown names, so callers cannot tell
      // a missing tag from an empty value.
      if (TagData == null)
        return String.Empty;
      else if (TagData.ContainsKey(TagName))
        return TagData[TagName];
      else
        return string.Empty;
      }

    public void SetTagFlag(List<string> TagNames)
      {
      // Every call starts from cleared flags, so only the latest list counts.
      _hasExifTag = false;
      _hasExifIfdTag = false;
      _hasTiffTag = false;
      _hasPropTag = false;
      _hasExtendedTag = false;
      _hasFileTag = false;
      ExifTagID etag;
      ExifTagIfd eTag;
      TiffTagID tTag;
      PropertyTagID pTag;
      ExtendedTagID xTag;
      FileTagID fTag;

      // One name can set several flags if it parses in several enums. Enum.TryParse also accepts
      // numeric text, so a name such as "259" parses in every one of these enums.
      foreach (string TagName in TagNames)
        {
        if (Enum.TryParse(TagName, true, out etag))
          _hasExifTag = true;
        if (Enum.TryParse(TagName, true, out eTag))
          _hasExifIfdTag = true;
        if (Enum.TryParse(TagName, true, out tTag))
          _hasTiffTag = true;
        if (Enum.TryParse(TagName, true, out pTag))
          _hasPropTag = true;
        if (Enum.TryParse(TagName, true, out xTag))
          _hasExtendedTag = true;
        if (Enum.TryParse(TagName, true, out fTag))
          _hasFileTag = true;
        }
      }

    public string ReplaceTags(string value, string fileName)
      {
      // When no flag is set the text is returned without reading the file.
      if (!_hasExifTag && !_hasExifIfdTag && !_hasTiffTag && !_hasPropTag && !_hasIPTCTag && !_hasExtendedTag && !_hasFileTag)
        return value; //-- nothing found
      else
        {
        //-- Get Any Tags In the List
        List<string> Tags = value.GetFixedKeywords("%");
        if (Tags.Count > 0)
          {
          // Tags are read only when the file changes. A second call for the same file reuses
          // TagData even if the flags have since changed.
          if (fileName != curFile)
            ReadAllTags(fileName);

          //-- Image is PDF
          if (Tags.Contains(nameof(FormatTagID.PDFImage)))
            Strings.TryAdd(ref TagData, nameof(FormatTagID.PDFImage), IsImagePDF(fileName).ToString(), false);

          // Only names present in TagData are replaced, and placeholders without data stay in the
          // text. For example, "Size %FileSize%" with FileSize = 1024 becomes "Size 1024".
          foreach (string Tag in Tags)
            {
            if (TagData.ContainsKey(Tag))
              value = value.Replace("%" + Tag + "%", TagData[Tag]);
            }
          }
        }
      return value;
      }
    public void BurnAnnotations(string FileName, bool AddDemo)
      {
      try
        {
        // The demo path only imprints the watermark text; the burning steps below are not run.
        if (AddDemo)
          {
          ImprintImage(FileName, "Processed by " + OEMName + " DEMO Version - purchase a license to remove this watermark", 1, 0, Point.Empty, 0, "Arial", false, 0, "-", false, false, false, false, false, 0.35, 45);
          }
        else
          {
          ProcLog.Append($@"Burning Annotations in File {FileName}", "", DiagLevel.Debug);
          //---- Wait for file to finish
          Files.WaitForFileInUse(FileName, 1000, 50);

          using (AnnotateViewer v = new AnnotateViewer())
            {
            if (FileTypes.IsInType(FileName, new string[] { "jpg,jp2,jpe,gif,png,bmp,tif,ico,wbmp,tla,pcd,pcx,tga,heif,heic,emf,raw,raf,dcm,cr2,nef,arw,omr,webp", "pdf" }))
              {
              string tempFile = Files.TempFileExt(FileTypes.GetFileExtension(FileName));
              // Splits the document into per-page files, named from tempFile; each page is burned
              // separately.
              string[] myFiles = SplitFile(FileName, tempFile, "_", 4);

              string[] sourceFiles = new string[myFiles.Length];
              myFiles.CopyTo(sourceFiles, 0);

              for (int i = 0; i < myFiles.Length; i++)
                {
                // Each burned page is written beside its page file under the same name prefixed
                // with "_"; these paths become the input to the merge.
                sourceFiles[i] = Path.GetDirectoryName(myFiles[i]) + @"\_" + Path.GetFileName(myFiles[i]);
                using (new AnnotationController())
                  {
                  v.Open(myFiles[i]);
                  using (BurnedFileImageSource bs = new BurnedFileImageSource(myFiles[i], v.Annotations.Layers))
                    {
                    bs.DemoWatermark = AddDemo;
                    ImageEncoder Encoder = null;
                    // The encoder is chosen from the original file name, so burned pages keep the
                    // source format.
                    Encoder = GetImageEncoder(FileName);
                    using (Stream stream = File.Open(sourceFiles[i], FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                      {
                      AtaFunctions.SaveEncodable(bs.AcquireNext(), stream, Encoder);
                      }
                    }

                  // The unburned page file is removed once its burned copy has been written.
                  File.Delete(myFiles[i]);
                  }
                }

              // The burned pages are merged into a temp file first, and the original is replaced
              // only after the merge has succeeded.
              string mergedFile = Files.TempFileExt(FileName);
              // If the merge fails, the original file is left in place.
              if (MergeFile(sourceFiles, mergedFile, true))
                Files.Move(mergedFile, FileName, true);
              }
            }
          }
        }

      catch (Exception ex)
        {
        // Errors are passed to HandleErr instead of being rethrown, so callers get no failure
        // signal from this method.
        HandleErr.Invoke(ex, true, "Burn Annotations");
        }
      }

    }
}
