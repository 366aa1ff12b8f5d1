/*
 * Exports, converts and reads documents for FileClient. It copies single PDF pages or chosen TIFF
 * or PDF page subsets into new files, saves pages as image files, splits page images into halves
 * or quadrants, and converts many file types to PDF. PDF text comes from the Atalasoft text
 * extractor. Office text comes from Document Filters, or from a registered docs2text COM object
 * when Document Filters cannot start. The public save overrides ask the base class first and stop
 * when it returns false, and most failures are reported through HandleErr or Diag and become false
 * or an empty string. Shared state is a lazily built PDF host and email converter, two once-only
 * availability checks held under locks, and a per-file cache of form field values that
 * SetPDFFormField clears after rewriting a file.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows;

using Simple.ControlLibrary;
using Simple.ControlLibrary.Controls;
using Simple.FileEditor;
using Simple.FileFunctions;

using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Gif;
using Atalasoft.Imaging.Codec.Jpeg;
using Atalasoft.Imaging.Codec.Metafile;
using Atalasoft.Imaging.Codec.Png;
using Atalasoft.Imaging.Codec.Tiff;
using Atalasoft.Imaging.Drawing;
using Atalasoft.Imaging.Filtering;
using Atalasoft.Imaging.ImageProcessing.Color;
using Atalasoft.Imaging.ImageProcessing.Colors;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.Imaging.ImageProcessing.Effects;
using Atalasoft.Imaging.ImageProcessing.Filters;
using Atalasoft.Imaging.ImageProcessing.Morphology;
using Atalasoft.Imaging.ImageProcessing.Transforms;
using Atalasoft.Imaging.WinControls;
using Atalasoft.Imaging.ImageProcessing.Document.Skew;
using System.Linq;
using Atalasoft.Utils;
using Atalasoft.Utils.Geometry;
using System.Windows.Documents;
using Atalasoft.Annotate;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Dtp;
using Atalasoft.Imaging.Dcme;
using Atalasoft.Imaging.Dicom;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.Imaging.Codec.Office;
using System.Windows.Interop;
using Atalasoft.Imaging.Codec.Internal;
using Rectangle = System.Drawing.Rectangle;

using PDFDoc = Atalasoft.PdfDoc;
using PDFDocDrawing = Atalasoft.PdfDoc.Drawing;
using DocFilters = Perceptive.DocumentFilters;

#endregion

#region FileClient
namespace Simple.ImageEdit
{
    public partial class FileClient : FileBase
    {
        /// <summary>
        /// Can resample the image to a new resolution, then either binarizes it or turns a 32-bit
        /// image into 24-bit. The result may be the instance passed in or a new image. On the
        /// binarize path it is a new image, and the image in hand has been disposed, so callers
        /// should use only the returned image afterwards.
        /// </summary>
        public Atalasoft.Imaging.AtalaImage ResampleImage(Atalasoft.Imaging.AtalaImage ai, int NewDPIX = 0, int NewDPIY = 0,ConvertOption ColorConvert=ConvertOption.AsIs)
        {

            // Resampling runs only when both target resolutions are positive. The zero defaults
            // skip it and keep the current size and resolution.
            if (NewDPIX > 0 && NewDPIY > 0)
            {
                // Each scale factor is the target resolution over the current one, per axis; a 150
                // dpi image asked for 300 dpi gives a factor of 2.
                float rx = (float)(NewDPIX / ai.Resolution.X);
                float ry = (float)(NewDPIY / ai.Resolution.Y);
               // When both factors are exactly 1 the image already has the target resolution, and
               // it is left untouched.
               if (!(rx == 1 && ry == 1))
                {
                    // Sizes are truncated to whole pixels; with a factor of 2 on both axes, a 1000
                    // x 800 image becomes 2000 x 1600.
                    System.Drawing.Size newSize = new System.Drawing.Size((int)(ai.Width * rx), (int)(ai.Height * ry));  // ex. 300 x 300
                    Atalasoft.Imaging.Dpi dpi = new Atalasoft.Imaging.Dpi(NewDPIX, NewDPIY,ai.Resolution.Units);
                    var resampleCommand = new Atalasoft.Imaging.ImageProcessing.ResampleCommand(newSize);
                    var result = resampleCommand.Apply(ai);
                    ai =  result.Image;
                    // The new resolution is set after the resample and keeps the image's original
                    // resolution units.
                    ai.Resolution = dpi;
                }

            }
            // The depth from AtaFunctions.ActualColorDepth, not the ColorDepth property, decides
            // the automatic binarize case.
            int depth = AtaFunctions.ActualColorDepth(ai,false);
            // Thresholding runs when the caller forces ConvertToBinary, or when the depth is 1,
            // AutoBinarize is set and the option is AsIs. Any other combination goes to the else
            // branch.
            if (ColorConvert == ConvertOption.ConvertToBinary || ((depth == 1 ) && AutoBinarize && ColorConvert ==ConvertOption.AsIs))
            {             
                Atalasoft.Imaging.ImageProcessing.ImageCommand cmd = new Atalasoft.Imaging.ImageProcessing.Document.DynamicThresholdCommand();
                cmd.ApplyToAnyPixelFormat = true;
                var processingResult = cmd.Apply(ai);
                Atalasoft.Imaging.AtalaImage img = processingResult.Image;
                // The source image is disposed here, and that is the caller's own image when no
                // resample took place.
                ai.Dispose();
                return img;
            }
            else
            {
                // Other images are returned as they are, except 32-bit ones, which become 24bpp
                // BGR and lose their fourth channel.
                if (ai.ColorDepth == 32)
                {
                    ai = ai.GetChangedPixelFormat(Atalasoft.Imaging.PixelFormat.Pixel24bppBgr);
                  
                }
                return ai;
            }
        }

        #region ExportImage

        /// <summary>
        /// Copies one page, numbered from 1, out of a PDF into a new single-page PDF at DestFile.
        /// The configured PDF password is passed for both password arguments, and
        /// GetPDFRepairOptions(false) supplies the load options.
        /// </summary>
        public override bool SavePDFPage(string SourceFile, string DestFile, int PageNumber)
        {
            // The base class check runs first; when it returns false, nothing is opened or
            // written.
            if (base.SavePDFPage(SourceFile, DestFile, PageNumber) == false) { return false; }
            try
            {
                PDFDoc.PdfDocument orgPDF = new PDFDoc.PdfDocument(SourceFile, _PdfSecPassword,
                    _PdfSecPassword, GetPDFRepairOptions(false));
                PDFDoc.PdfDocument newPDF = new PDFDoc.PdfDocument();
                // PageNumber is 1-based here, so page 1 is index 0 of the source page collection.
                newPDF.Pages.Add(orgPDF.Pages[PageNumber-1]);
                newPDF.Save(DestFile);
                orgPDF.Close();
                newPDF.Close();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as one from an out-of-range page number, is reported through
                // HandleErr and returns false instead of throwing.
                HandleErr.Invoke(ex, false, "");
                return false;
            }
        }
        /// <summary>
        /// Saves one page of SourceFile as an image whose format GetImageEncoder picks from
        /// DestFile's name. PageNumber is 1-based and has no effect when the source has a single
        /// page.
        /// </summary>
        public override bool SaveImageAs(string SourceFile, string DestFile, int PageNumber)
        {
            bool success = false;
            if (base.SaveImageAs(SourceFile, DestFile, PageNumber) == false) { return false; }
            // One read-only stream serves both the page count and the image load, so each private
            // overload seeks back to the start before decoding.
            using (FileStream afs = new System.IO.FileStream(SourceFile, FileMode.Open, FileAccess.Read))
            {
                if (GetPageCount(afs) == 1)
                {
                    success = SaveImageAs(afs, DestFile);
                }
                else
                {
                    success = SaveImageAs(afs, DestFile,PageNumber);
                }
            }
            return success;
        }

        private bool SaveImageAs(FileStream afs, string DestFile)
        {
            try
            {
                // GetPageCount has already read from the stream, so it is rewound before the image
                // is decoded.
                afs.Seek(0, SeekOrigin.Begin);
                using (Atalasoft.Imaging.AtalaImage ai = new Atalasoft.Imaging.AtalaImage(afs))
                {
                    AtaFunctions.SaveEncodable(ai, DestFile, GetImageEncoder(DestFile));
                }               
                return true;
            }
            catch (Exception ex)
            {

                HandleErr.Invoke(ex, false, "");
                return false;
            }

        }
        private bool SaveImageAs(FileStream afs, string DestFile,int PageNumber)
        {
            try
            {
                afs.Seek(0, SeekOrigin.Begin);
                // The frame index is PageNumber - 1, so page 3 of a TIFF is frame index 2.
                using (Atalasoft.Imaging.AtalaImage ai = new Atalasoft.Imaging.AtalaImage(afs, PageNumber - 1))
                {
                    AtaFunctions.SaveEncodable(ai, DestFile, GetImageEncoder(DestFile));
                }                       
                return true;
            }
            catch (Exception ex)
            {

                HandleErr.Invoke(ex, false, "");
                return false;
            }

        }


        /// <summary>
        /// Copies the pages listed in PageNumbers, which are 0-based indexes here, from SourceFile
        /// to DestFile. When both files share a multi-page type, the pages go into one new
        /// document. Otherwise each page is exported on its own as an image.
        /// </summary>
        public override bool SavePagesAs(string SourceFile, string DestFile, int[] PageNumbers)
        {
            bool success = false;
            if (base.SavePagesAs(SourceFile,DestFile,PageNumbers)==false) { return false; }
            try
            {
                // The types come from FileTypes.GetFileType on each path and decide which branch
                // runs.
                FileTypes.DocFileTypes ft1 = FileTypes.GetFileType(SourceFile);
                FileTypes.DocFileTypes ft2 = FileTypes.GetFileType(DestFile);

                bool allSaved = true;
                // Page copying is used only when source and destination types match and that type
                // is multi-page. A PDF to TIFF request, for example, takes the per-page branch.
                if (ft1 == ft2 && FileTypes.IsMultiPage(ft1))
                {
                    if (ft1 == FileTypes.DocFileTypes.TIFF)
                    {
                        using (FileStream afs = new System.IO.FileStream(SourceFile, FileMode.Open, FileAccess.Read))
                        {
                            TiffDocument orgTiff = new TiffDocument(afs);
                            TiffDocument newTiff = new TiffDocument();
                            // Pages are added in the order PageNumbers lists them, so {2, 0}
                            // writes the third page before the first.
                            foreach (int pgnum in PageNumbers)
                            {
                                newTiff.Pages.Add(orgTiff.Pages[pgnum]);
                            }
                            using (FileStream dfs = new System.IO.FileStream(DestFile, FileMode.Create, FileAccess.Write))
                            {
                                newTiff.Save(dfs);
                            }
                        }
                    
                    }
                    else
                    {
                        // Any matching multi-page type other than TIFF reaches this branch and is
                        // read as a PDF. It uses the configured password for both password
                        // arguments and GetPDFRepairOptions(false).
                        using (FileStream afs = new System.IO.FileStream(SourceFile, FileMode.Open, FileAccess.Read))
                        {
                            PDFDoc.PdfDocument orgPDF = new PDFDoc.PdfDocument(afs, _PdfSecPassword,
                            _PdfSecPassword, (PDFDoc.PdfDocumentLoadedProgress)null, GetPDFRepairOptions(false));
                            PDFDoc.PdfDocument newPDF = new PDFDoc.PdfDocument();
                            foreach (int pgnum in PageNumbers)
                            {
                                newPDF.Pages.Add(orgPDF.Pages[pgnum]);
                            }
                            // FileMode.Create makes a new DestFile or truncates an existing one,
                            // so an earlier file at that path is replaced.
                            using (FileStream dfs = new System.IO.FileStream(DestFile, FileMode.Create, FileAccess.Write))
                            {
                                newPDF.Save(dfs);
                            }
                        }                            
                    }
                }
                else
                {
                    foreach (int pgnum in PageNumbers)
                    {
                        // Converts to the 1-based number SaveImageAs expects. Several pages each
                        // get their own numbered file, as SaveToSinglePages names them. Each
                        // per-page save reports its own errors through HandleErr and returns false
                        // without throwing; a failed page makes the result false.
                        string pageFile = PageNumbers.Length > 1 ? FileFunctions.Files.UniqueFile(DestFile, FileNumberLength, FileSeparator, true) : DestFile;
                        if (!SaveImageAs(SourceFile, pageFile, pgnum + 1))
                            allSaved = false;
                    }
                }
                // allSaved changes only in the per-page branch. The page-copy branches leave it
                // true and report failure by throwing.
                success = allSaved;
            }
            catch (Exception ex)
            {
                // Errors from any branch are reported through HandleErr and leave the result
                // false.
                HandleErr.Invoke(ex, false, "");
            }
            return success;
        }

        /// <summary>
        /// Splits every page of SourceFile with the overload below, loading each page from the same
        /// read-only stream. The pieces of every page get their own names from UniqueFile based on
        /// SourceFile.
        /// </summary>
        public void SplitPages(string SourceFile, bool Horizontal, bool Vertical,bool Magazine)
        {
            string DestFile = FileFunctions.Files.GetFilePathNoExt(SourceFile);
            string Ext = FileTypes.GetFileExtension(SourceFile);
            using (FileStream afs = new System.IO.FileStream(SourceFile, FileMode.Open, FileAccess.Read))
            {
                // A single-page file is loaded without a page index; otherwise pages are loaded in
                // order by 0-based index.
                int PageCount = GetPageCount(afs);
                if(PageCount==1)
                {
                    afs.Seek(0, SeekOrigin.Begin);
                    AtalaImage ai = new AtalaImage(afs);
                    SplitPages(ai, SourceFile, Horizontal, Vertical,Magazine);
                }
                else
                {
                    for (int pg = 0; pg < PageCount; pg++)
                    {
                        // GetPageCount and each earlier page load move the stream position, so it
                        // is rewound before every page.
                        afs.Seek(0, SeekOrigin.Begin);
                        AtalaImage ai = new AtalaImage(afs, pg);
                        SplitPages(ai, SourceFile, Horizontal, Vertical,Magazine);
                    }
                }
            }
        }

        /// <summary>
        /// Crops one image into halves or quadrants and saves each piece with the encoder chosen
        /// from SourceFile's name, so the pieces keep the source format. Returns the file name used
        /// for the first piece.
        /// </summary>
        public string SplitPages(AtalaImage image, string SourceFile,bool Horizontal,bool Vertical,bool Magazine)
        {
            // This name is taken before any piece is saved and goes to the first piece. Each later
            // piece calls UniqueFile again, after the previous piece has been written.
            string UniqueName = FileFunctions.Files.UniqueFile(SourceFile, FileNumberLength, FileSeparator, true);
            // Magazine takes priority over the other flags: when it is set, the image is always
            // cut into top and bottom halves. When Horizontal, Vertical and Magazine are all
            // false, nothing is saved, but a name is still returned.
            if ((Horizontal && !Vertical) || Magazine)  // very oldd splitting to two half pages
            {
                AtaFunctions.SaveEncodable(new CropCommand(new Rectangle(0, 0, image.Width, image.Height / 2)).Apply(image).Image, UniqueName, GetImageEncoder(SourceFile));
                // Halves use integer division. For a height of 1001, both halves are 500 rows tall
                // and start at rows 0 and 500, so row 1000 is in neither piece.
                AtalaImage img = new CropCommand(new Rectangle(0, image.Height / 2, image.Width, image.Height / 2)).Apply(image).Image; 
                // In magazine mode the bottom half is turned 180 degrees before saving; the top
                // half is saved as cropped.
                if(Magazine) { img = new RotateCommand(180).Apply(img).Image; }
                AtaFunctions.SaveEncodable(img, FileFunctions.Files.UniqueFile(SourceFile, FileNumberLength, FileSeparator, true), GetImageEncoder(SourceFile));
            }
            else if (!Horizontal && Vertical)
            {
                // Vertical alone cuts the image into left and right halves, left piece first.
                AtaFunctions.SaveEncodable(new CropCommand(new Rectangle(0, 0, image.Width / 2, image.Height)).Apply(image).Image, UniqueName, GetImageEncoder(SourceFile));
                AtaFunctions.SaveEncodable(new CropCommand(new Rectangle(image.Width / 2, 0, image.Width / 2, image.Height)).Apply(image).Image, FileFunctions.Files.UniqueFile(SourceFile, FileNumberLength, FileSeparator, true), GetImageEncoder(SourceFile));
 
            }
            else if (Horizontal && Vertical)
            {

                // Both flags give four quadrants, saved in the order top-left, top-right,
                // bottom-left, bottom-right.
                AtaFunctions.SaveEncodable(new CropCommand(new Rectangle(0, 0, image.Width / 2, image.Height / 2)).Apply(image).Image, UniqueName, GetImageEncoder(SourceFile));
                AtaFunctions.SaveEncodable(new CropCommand(new Rectangle(image.Width / 2, 0, image.Width / 2, image.Height / 2)).Apply(image).Image, FileFunctions.Files.UniqueFile(SourceFile, FileNumberLength, FileSeparator, true), GetImageEncoder(SourceFile));
                AtaFunctions.SaveEncodable(new CropCommand(new Rectangle(0, image.Height / 2, image.Width / 2, image.Height / 2)).Apply(image).Image, FileFunctions.Files.UniqueFile(SourceFile, FileNumberLength, FileSeparator, true), GetImageEncoder(SourceFile));
                AtaFunctions.SaveEncodable(new CropCommand(new Rectangle(image.Width / 2, image.Height / 2, image.Width / 2, image.Height / 2)).Apply(image).Image, FileFunctions.Files.UniqueFile(SourceFile, FileNumberLength, FileSeparator, true), GetImageEncoder(SourceFile));

            }
            return UniqueName;
        }

        #endregion

        #region "Convert to PDF"

        /// <summary>
        /// Created on first read and reused after that; assigning a value replaces the instance
        /// that ConvertToPdfWebView prints with.
        /// </summary>
        public HtmlToPdfHost Host
        {
            get { if (_host == null) { _host = new HtmlToPdfHost(); } return _host; }
            set { _host = value; }
        }
       
        /// <summary>
        /// Converts each non-PDF file in the list to a PDF at the same path with a pdf type,
        /// picking the converter by type. doc, xls and ppt go through an image source, msg and eml
        /// through the email converter, and image types through ExportFile. The other listed types,
        /// such as htm, txt and rtf, go through the web view, and PDFs and unlisted types are
        /// skipped.
        /// </summary>
        public void ConvertFilesToPDF(string[] files, bool delete)
        {
            // The email converter is built once, on first use, and is handed ConvertToPdfWebView.
            if (_eml == null) { _eml = new ControlLibrary.EML.EmailToPdf(ConvertToPdfWebView); }
            foreach (string fl in files)
            {
                if (FileTypes.IsPDF(fl) == false)
                {
                    if (FileTypes.IsInType(fl, new string[] { "doc,xls,ppt,htm,txt,mht,rtf,xml,eml,msg,jpg,jp2,jpe,gif,png,bmp,tif,ico,wbmp,tla,pcd,pcx,tga,heif,heic,emf,raw,raf,dcm,cr2,nef,arw,omr,webp" }))
                    {
                        if (FileTypes.IsInType(fl, new string[] { "doc,xls,ppt,mpp,vsd,dwg" }))
                        {
                            using (ImageSource imgSource = new FileSystemImageSource(fl, true))
                            {
                                SaveToPdf(imgSource, FileTypes.SetType(fl, "pdf"));
                            }
                        }
                        else if (FileTypes.IsInType(fl, new string[] { "msg,eml" }))
                        {
                            _eml.ConvertEmailToPDF(fl, FileTypes.SetType(fl, "pdf"));
                        }
                        else if (FileTypes.IsInType(fl, new string[] { "jpg,jp2,jpe,gif,png,bmp,tif,ico,wbmp,tla,pcd,pcx,tga,heif,heic,emf,raw,raf,dcm,cr2,nef,arw,omr,webp" }))
                        {
                            // delete is also passed to ExportFile, and Files.Delete is still
                            // called on the source below when delete is set.
                            ExportFile(fl, FileTypes.SetType(fl, "pdf"), true, delete);                            
                        }
                        else
                        {
                            ConvertToPdfWebView(fl, FileTypes.SetType(fl, "pdf"));
                        }
                        // The source is deleted only after its conversion has returned. There is
                        // no catch here, so a converter that throws stops the loop, keeps that
                        // file, and leaves the later files unconverted.
                        if (delete)
                        {
                            Files.Delete(fl, false, false, 2000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blocks on the host's asynchronous print and turns an unsuccessful result into an
        /// exception that carries the host's message.
        /// </summary>
        private void ConvertToPdfWebView(string source, string dest)
        {
            PdfPrintResult f;
            // Reading .Result waits for the task, and a fault inside the task surfaces as an
            // AggregateException that wraps the original error.
            f = Host.PrintToPdfAsync(source, dest).Result;
            if (!f.IsSuccess)
            {
                throw new System.Exception(f.Message);
            }
        }
        #endregion


        #region TEXT

        /// <summary>
        /// Extracts text from a PDF and can write it to DestFile. With PageNumber from 1 it reads
        /// one page; with 0 it reads all pages joined by PageBreak lines. Any error is reported
        /// through HandleErr, and the text gathered so far is returned.
        /// </summary>
        public string GetPDFText(string SourceFile, string DestFile = "", bool UseUnicode = false, bool KeepPDFDoc = false, string PageBreak = "", int PageNumber = 0)
        {
            string PDFText = string.Empty;
            try
            {
                // A missing file gives an empty string without any error report.
                if (!File.Exists(SourceFile)) { return string.Empty; }
                // An empty PageBreak falls back to PageSeparator after it passes through
                // Strings.ReplaceAscii.
                if (string.IsNullOrEmpty(PageBreak)) { PageBreak = Strings.ReplaceAscii(PageSeparator); }
                Atalasoft.Pdf.TextExtract.PdfTextPage pdfTextPage = null;
                using (var pdfTextDocument = new Atalasoft.Pdf.TextExtract.PdfTextDocument(SourceFile, PdfPassword))
                {
                    pdfTextDocument.OutputLineEnd = false;
                    // Single Page
                    if (PageNumber > 0)
                    {
                        // PageNumber 1 reads page index 0.
                        pdfTextPage = pdfTextDocument.GetPage(PageNumber - 1);
                        PDFText = pdfTextPage.GetText(0, pdfTextPage.CharCount);
                    }
                    else
                    {  
                        for (var i = 0; i < pdfTextDocument.PageCount; i++)
                        {
                            pdfTextPage = pdfTextDocument.GetPage(i);
                            // Pages are joined with a newline, PageBreak and another newline
                            // between them, so three pages read page1, break, page2, break, page3,
                            // with no break before the first page or after the last.
                            if (i > 0) { PDFText = PDFText + Environment.NewLine + PageBreak + Environment.NewLine; }
                            PDFText = PDFText + pdfTextPage.GetText(0, pdfTextPage.CharCount);
                        }
                    }
                              
                    // The file is written only when some non-whitespace text was found and
                    // DestFile is a full path, so the default empty DestFile writes nothing.
                    if (string.IsNullOrWhiteSpace(PDFText) == false && Files.IsFullPath(DestFile))
                    {
                        // Without UseUnicode the text is written as ASCII, and any character
                        // outside ASCII becomes a question mark.
                        System.Text.Encoding encoding = UseUnicode ? System.Text.Encoding.Unicode : System.Text.Encoding.ASCII;
                        int retries = 0;
                        // i found retries needed for some docs that are being updated immediately after new page
                        // was added.
                        while (true)
                        {
                            try
                            {
                                using (StreamWriter tw = new StreamWriter(DestFile, false, encoding))
                                {
                                    tw.Write(PDFText);
                                }
                                break;
                            }
                            catch (IOException) when (retries < 5)
                            {
                                Thread.Sleep(100);
                            }
                            // retries grows only after a failed write. An IOException at retries 0
                            // through 4 sleeps 100 ms and tries again, so there are at most six
                            // attempts. The sixth IOException is not caught here and goes to the
                            // outer catch, which reports it while the extracted text is still
                            // returned.
                            retries++;
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                HandleErr.Invoke(ex, false, "");
            }
            return PDFText;
        }


        /// <summary>
        /// Extracts text from an office-type file and can write it to DestFile as UTF-8, or as
        /// UTF-16 with UseUnicode. Document Filters is tried first, and docs2text only when
        /// Document Filters is unavailable. Failures are logged as warnings and give an empty
        /// string.
        /// </summary>
        public string GetOfficeText(string SourceFile, string DestFile = "", bool UseUnicode = false, string PageBreak = "")
        {
            string OfficeText = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(SourceFile) || !File.Exists(SourceFile)) { return string.Empty; }
                if (String.IsNullOrEmpty(PageBreak)) { PageBreak = Strings.ReplaceAscii(PageSeparator); }

                // The ?? operator falls through only on null, which means Document Filters could
                // not start. An empty string from a failed Document Filters extraction is returned
                // as it is, and docs2text is not tried.
                OfficeText = GetDocumentFiltersText(SourceFile, PageBreak) ?? GetDocs2TextText(SourceFile);

                if (string.IsNullOrWhiteSpace(OfficeText) == false && Files.IsFullPath(DestFile))
                {
                    using (StreamWriter tw = new StreamWriter(DestFile, false, UseUnicode ? Encoding.Unicode : Encoding.UTF8))
                    {
                        tw.Write(OfficeText);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection calls wrap the real error in a TargetInvocationException, so the
                // inner exception is logged when there is one.
                Exception cause = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Diag.Warn(string.Format("Office text from {0}: {1}: {2}", SourceFile, cause.GetType().Name, cause.Message));
                OfficeText = string.Empty;
            }            
            return OfficeText;
        }

        /// <summary>
        /// Extracts the text with Document Filters. Returns null when Document Filters is not available.
        /// </summary>
        private string GetDocumentFiltersText(string SourceFile, string PageBreak)
        {
            // Null here means the one-time startup check failed, and passing null on lets
            // GetOfficeText fall back to docs2text.
            DocFilters.DocumentFilters filters = GetDocumentFilters();
            if (filters == null) { return null; }
            try
            {
                // Paged extraction is tried first. If it gives only whitespace or fails, the file
                // is opened again for a plain text stream.
                string pagedText = GetPagedText(filters, SourceFile, PageBreak);
                if (!string.IsNullOrWhiteSpace(pagedText)) { return pagedText; }

                using (DocFilters.Extractor extractor = filters.GetExtractor(SourceFile))
                {
                    // This second pass reads body text 4096 characters at a time until the
                    // extractor reports end of file, and it has no page breaks.
                    extractor.Open(DocFilters.isys_docfilters.IGR_FORMAT_TEXT | DocFilters.isys_docfilters.IGR_BODY_ONLY, string.Empty);
                    StringBuilder SB = new StringBuilder();
                    while (!extractor.getEOF())
                    {
                        SB.Append(extractor.GetText(4096));
                    }
                    return NormalizeLineEnds(SB.ToString());
                }
            }
            catch (Exception ex)
            {
                Diag.Warn(string.Format("Document Filters text from {0}: {1}", SourceFile, ex.Message));
                // Returning an empty string instead of null keeps GetOfficeText from falling back
                // to docs2text after a Document Filters failure.
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads text page by page so that PageBreak sits between pages, as in GetPDFText. A
        /// failure is logged at verbose level and gives an empty string, which makes the caller run
        /// the plain text pass.
        /// </summary>
        private string GetPagedText(DocFilters.DocumentFilters filters, string SourceFile, string PageBreak)
        {
            try
            {
                using (DocFilters.Extractor extractor = filters.GetExtractor(SourceFile))
                {
                    extractor.Open(DocFilters.isys_docfilters.IGR_FORMAT_IMAGE | DocFilters.isys_docfilters.IGR_BODY_ONLY, string.Empty);
                    int pageCount = extractor.GetPageCount();
                    // The extractor is opened with IGR_FORMAT_IMAGE so that pages can be read. A
                    // page count below 1 returns an empty string, and the caller then uses the
                    // plain text pass.
                    if (pageCount < 1) { return string.Empty; }
                    StringBuilder SB = new StringBuilder();
                    for (int pgnum = 0; pgnum < pageCount; pgnum++)
                    {
                        if (pgnum > 0) { SB.Append(Environment.NewLine).Append(PageBreak).Append(Environment.NewLine); }
                        using (DocFilters.Page page = extractor.GetPage(pgnum))
                        {
                            SB.Append(page.GetText());
                        }
                    }
                    return NormalizeLineEnds(SB.ToString());
                }
            }
            catch (Exception ex)
            {
                Diag.Verbose(string.Format("Paged text from {0}: {1}", SourceFile, ex.Message));
                return string.Empty;
            }
        }

        /// <summary>
        /// Makes every line ending Environment.NewLine, and returns null or empty input unchanged.
        /// Windows pairs are collapsed first so they count once: "a\r\nb\rc\nd" becomes
        /// "a\nb\nc\nd", then "a\r\nb\r\nc\r\nd" on Windows. Replacing lone \r first would turn
        /// each pair into two line breaks.
        /// </summary>
        private static string NormalizeLineEnds(string text)
        {
            if (string.IsNullOrEmpty(text)) { return text; }
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Starts Document Filters at most once under _documentFiltersLock and caches the result,
        /// including null. A failed start is not retried, so every later caller gets the same
        /// instance or null.
        /// </summary>
        private DocFilters.DocumentFilters GetDocumentFilters()
        {
            lock (_documentFiltersLock)
            {
                if (!_documentFiltersChecked)
                {
                    // The flag is set before the attempt, so a throwing Initialize still counts as
                    // checked.
                    _documentFiltersChecked = true;
                    try
                    {
                        DocFilters.DocumentFilters filters = new DocFilters.DocumentFilters();
                        // Initialize gets an empty first argument and the application's base
                        // directory as its second.
                        filters.Initialize(string.Empty, AppDomain.CurrentDomain.BaseDirectory);
                        _documentFilters = filters;
                    }
                    catch (Exception ex)
                    {
                        Diag.Info(string.Format("Document Filters not available here ({0}) - office text will come from {1}", ex.Message, Docs2TextProgId));
                        _documentFilters = null;
                    }
                }
                return _documentFilters;
            }
        }

        /// <summary>
        /// Late-binds to the COM object behind Docs2TextProgId, calls its GetASPText with the file
        /// path, and returns the text. An unregistered object, a status code or an exception each
        /// give an empty string.
        /// </summary>
        private string GetDocs2TextText(string SourceFile)
        {
            Type docs2TextType = GetDocs2TextType();
            if (docs2TextType == null) { return string.Empty; }
            object docs2Text = null;
            try
            {
                docs2Text = Activator.CreateInstance(docs2TextType);
                // A null result becomes an empty string before it is checked.
                string text = Convert.ToString(docs2TextType.InvokeMember("GetASPText", System.Reflection.BindingFlags.InvokeMethod, null, docs2Text, new object[] { SourceFile })) ?? string.Empty;
                int code;
                // A result that is only an integer of 0 or less is read as a status code, not as
                // text. " -1 " gives an empty string, while "42" is returned as the text.
                if (int.TryParse(text.Trim(), out code) && code <= 0)
                {
                    Diag.Verbose(string.Format("No text from {0}: docs2text returned {1}", SourceFile, code));
                    return string.Empty;
                }
                return text;
            }
            catch (Exception ex)
            {
                Exception cause = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Diag.Warn(string.Format("docs2text text from {0}: {1}: {2}", SourceFile, cause.GetType().Name, cause.Message));
                return string.Empty;
            }
            finally
            {
                // The object is released in finally, so it is freed on both success and failure,
                // and only real COM wrappers are released.
                if (docs2Text != null && Marshal.IsComObject(docs2Text))
                {
                    Marshal.ReleaseComObject(docs2Text);
                }
            }
        }

        /// <summary>
        /// Looks up the ProgID once and caches the result, including null, under a static lock.
        /// throwOnError is false, so an unregistered object gives null instead of an exception.
        /// </summary>
        private static Type GetDocs2TextType()
        {
            lock (_docs2TextLock)
            {
                if (!_docs2TextChecked)
                {
                    _docs2TextChecked = true;
                    _docs2Text = Type.GetTypeFromProgID(Docs2TextProgId, false);
                    if (_docs2Text == null)
                    {
                        Diag.Info(string.Format("{0} is not registered - office documents will show no text", Docs2TextProgId));
                    }
                }
                return _docs2Text;
            }
        }

        /// <summary>
        /// Uses Document Filters to convert a file into text version
        /// easier to call this because you don't need to include other properties like passwords.
        /// </summary>
        /// <param name="SourceFile">Source File to Convert From</param>
        /// <param name="DestFile">Optional file path to export TXT file, blank means don't export</param>
        /// <param name="UseUnicode">Specifies whether to export DestFile using Unicode format</param>
        /// <param name="PageBreak">Indicates the text which will be inserted before a new page</param>
        /// <param name="PageNumber">Used only for Source Files of Type PDF. 0 indicates all pages.</param>
        public string GetDocumentText(string SourceFile, string DestFile = "", bool UseUnicode = false, string PageBreak = "", int PageNumber = 0)
        {
            // Picks the extractor by file type. PDFs go to GetPDFText with PageNumber, types in
            // TypeExtractableText go to GetOfficeText where PageNumber has no effect, and anything
            // else gives an empty string.
            if (string.IsNullOrEmpty(SourceFile)) { return string.Empty; }

            if (FileTypes.IsPDF(SourceFile))
            {
                return GetPDFText(SourceFile, DestFile, UseUnicode, false, PageBreak, PageNumber);
            }
            else if (FileTypes.IsInType(SourceFile, new string[] { TypeExtractableText }))
            {
                return GetOfficeText(SourceFile, DestFile, UseUnicode, PageBreak);
            }
            else
            {
                return string.Empty;
            }
        }

        #endregion

        #region TextLayer

        /// <summary>
        /// Returns a PDF's whole text layer through the extractor's text reader. Unlike GetPDFText,
        /// it passes no password and lets exceptions reach the caller.
        /// </summary>
        public static string GetPdfTextLayer(string source)
        {
            using (FileStream stream = File.OpenRead(source))
            using (var pdfTextDocument = new Atalasoft.Pdf.TextExtract.PdfTextDocument(stream))
            using (StreamReader ss = pdfTextDocument.GetPdfTextReader())
            {
                return ss.ReadToEnd();
            }
        }

        /// <summary>
        /// Finds the bounding boxes of all text segments that contain the search text,
        /// ignoring capitalization, close to the start of the segment.
        /// </summary>
        /// <param name="SourceFile">Path to the PDF.</param>
        /// <param name="searchText">Text to search for.</param>
        public List<RectangleF> FindAllTextBoundingBoxes(string SourceFile, string searchText)
        {
            if (string.IsNullOrEmpty(searchText))  {  return new List<RectangleF>(); }
            // A segment matches when the first case-insensitive occurrence of searchText starts
            // before twice the search length. "total" (5 characters) matches "Total: 12" at index
            // 0 and "Sub total" at 4, but not "Grand sum total", where it starts at 10.
            return FindAllTextBoundingBoxes(SourceFile, text => text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < searchText.Length * 2 ? true : false);
        }

        /// <summary>
        /// Finds the bounding boxes of all text segments in the internal text layer
        /// against a user-specific condition by invoking the provided function to determine matches.
        /// </summary>
        public List<RectangleF> FindAllTextBoundingBoxes(string SourceFile, Func<string, bool> isMatch)
        {
            // Each page is scanned, and one rectangle is added for each text segment whose text
            // passes isMatch; a null predicate gives an empty list.
            var bounds = new List<RectangleF>();
            if (isMatch == null) { return bounds; }

            using (var pdfTextDocument = new Atalasoft.Pdf.TextExtract.PdfTextDocument(SourceFile, this.PdfPassword))
            {
                for (int pageCount = 0; pageCount < pdfTextDocument.PageCount; pageCount++)
                {
                    Atalasoft.Pdf.TextExtract.PdfTextPage pdfTextPage = pdfTextDocument.GetPage(pageCount);
                    // The rectangle covers the whole page, so every segment on the page is a
                    // candidate.
                    RectangleF rect = new RectangleF(0, 0, pdfTextPage.Width, pdfTextPage.Height);
                    
                    foreach (var item in pdfTextPage.GetBoundedTextSegments(rect))
                    {
                        string text = pdfTextPage.GetText(item.Index, item.Count);
                        if (isMatch(text))
                        {
                            // Only the box of the segment's first character is used, converted by
                            // AtaFunctions.GetPDFRect at PDFXResolution by PDFYResolution, so the
                            // rectangle marks where the segment starts and does not cover all of
                            // it.
                            Rect rectField = AtaFunctions.GetPDFRect(pdfTextPage, pdfTextPage.CharBox(item.Index), new Atalasoft.Imaging.Dpi(PDFXResolution, PDFYResolution));
                            bounds.Add(new RectangleF((float)rectField.Left, (float)rectField.Top,
                                (float)rectField.Width, (float)rectField.Height));
                        }
                    }
                }
            }

            return bounds;
        }



        /// <summary>
        /// Gets the bounding rectangles from `rectangles` that intersect with the `target` rectangle.
        /// It takes two parameters:
        /// 1. `rectangles`: A list of `RectangleF` objects representing all the rectangles.
        /// 2. `target`: A `RectangleF` object representing the rectangle to check for intersections.
        /// The method iterates through each rectangle in the list and checks if it intersects with the target rectangle.
        /// If it does, the rectangle is added to a new list of rectangles that represent the intersections.
        /// Finally, the method returns this list of intersecting rectangles.
        /// </summary>
        public List<RectangleF> GetIntersectingRectangles( List<RectangleF> rectangles, RectangleF target)
        {
            List<RectangleF> intersectingRectangles = new List<RectangleF>();

            foreach (var rectangle in rectangles)
            {
                // RectangleF.IntersectsWith uses strict comparisons, so rectangles that only share
                // an edge do not count. The result keeps the input order and any duplicates.
                if (rectangle.IntersectsWith(target))
                {
                    intersectingRectangles.Add(rectangle);
                }
            }

            return intersectingRectangles;
        }



        /// <summary>
        /// Convert a quadrilateral to its bounding rectangle.
        /// </summary>
        static RectangleF QuadrilateralToRectangle(QuadrilateralF quad)
        {
            // Takes the smallest and largest X and Y over the four corners, so a rotated or skewed
            // quadrilateral gets the axis-aligned box that encloses it.
            float minX = System.Math.Min(
                System.Math.Min(quad.Point1.X, quad.Point2.X),
                System.Math.Min(quad.Point3.X, quad.Point4.X));
            float maxX = System.Math.Max(
                System.Math.Max(quad.Point1.X, quad.Point2.X),
                System.Math.Max(quad.Point3.X, quad.Point4.X));
            float minY = System.Math.Min(
                System.Math.Min(quad.Point1.Y, quad.Point2.Y),
                System.Math.Min(quad.Point3.Y, quad.Point4.Y));
            float maxY = System.Math.Max(
                System.Math.Max(quad.Point1.Y, quad.Point2.Y),
                System.Math.Max(quad.Point3.Y, quad.Point4.Y));
            // For corners (0,0), (4,1), (3,5) and (-1,4) this gives X -1, Y 0, width 5 and height
            // 5.
            return new RectangleF(minX, minY, maxX - minX, maxY - minY);
        }

        private RectangleF AdjustDPI(RectangleF rectangle)
        {
            // I am not sure how or why this is happening, by it definately is
            // bounding boxes are all too small to nothing is intersecting
            // this is a work around, not sure what is going on.
            float xFactor = 5;
            float yFactor = 5;

            RectangleF bounds = rectangle;
            // Position and size are all multiplied, so the box moves as well as grows: (10, 20, 3,
            // 4) becomes (50, 100, 15, 20).
            bounds.X = bounds.X * xFactor;
            bounds.Y = bounds.Y * yFactor;
            bounds.Width = bounds.Width * xFactor;
            bounds.Height = bounds.Height * yFactor;
            return bounds;
        }

        #endregion
       
        #region Forms and Fields

        /// <summary>
        /// Returns the value of a named text field in a PDF form, or every text field as name|value
        /// lines when the name is ALL in any case. A missing field or any error gives an empty
        /// string.
        /// </summary>
        public string GetPDFFormField(string FileName, string FieldName)
        {
            try
            {
                // Values are cached per file name. A later call for the same name returns the
                // cached values without reading the file again, until SetPDFFormField rewrites
                // a file.
                if (FileName != curPdfFormFile)
                {
                    curPdfFormFile = FileName;
                    FieldValues = new Dictionary<string, string>();
                    // The file is only read, so a read-only file or one held open for reading
                    // by another process can be read too.
                    using (var input = new System.IO.FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var doc = new PDFDoc.Generating.PdfGeneratedDocument(input))
                    {                        
                        if(doc.Form !=null)
                        {
                            foreach (PDFDoc.Generating.Annotations.BaseWidgetAnnotation field in PDFDoc.Generating.Forms.FormVisitor.WidgetsBreadthFirst(doc.Form))
                            {
                                // Only text widgets are collected, so other widget kinds never
                                // enter the cache.
                                if (field is PDFDoc.Generating.Annotations.TextWidgetAnnotation)
                                {
                                    var TextField = field as PDFDoc.Generating.Annotations.TextWidgetAnnotation;
                                    // When several widgets share a field name, the first one
                                    // reached in the breadth-first walk supplies the value.
                                    if (!FieldValues.ContainsKey(field.FieldName))
                                    {
                                        FieldValues.Add(field.FieldName, TextField.TextValue);
                                    }
                                }
                            }
                        }                       
                    }
                }
                // Lookup is case-sensitive, and a real field named exactly ALL is returned as that
                // field instead of the listing.
                if (FieldValues.ContainsKey(FieldName))
                {
                    return FieldValues[FieldName];
                }
                else
                {
                    if (FieldName.ToUpper()=="ALL")
                    {
                        StringBuilder SB = new StringBuilder();
                        foreach (KeyValuePair<string, string> kvp in FieldValues)
                        {
                            // Each line holds the name, a vertical bar and the value, followed by
                            // Environment.NewLine.
                            SB.AppendLine(kvp.Key + "|" + kvp.Value);
                        }
                        return SB.ToString();
                    }
                    else
                    {
                        return string.Empty;
                    }                 
                }
            }
            catch (Exception)
            {
                return string.Empty;
                
            }


        }

        /// <summary>
        /// Returns the first top-level form field whose name matches exactly, or null. It looks
        /// only at frm.Fields, not at the widget tree walked elsewhere in this region.
        /// </summary>
        private PDFDoc.Generating.Forms.IFormElement GetPDFField(PDFDoc.Generating.Forms.PdfForm frm, string FieldName)
        {
            for (int fld = 0; fld < frm.Fields.Count; fld++)
            {
                if(frm.Fields[fld].FieldName==FieldName)
                {
                    return frm.Fields[fld];
                }
            }
            return null;
        }

        /// <summary>
        /// Sets text field values in a PDF form and returns an empty string on success or the
        /// exception message on failure. Names and values are paired by index, and every text
        /// widget with a given name gets its value. Names with no text widget are skipped without
        /// notice.
        /// </summary>
        public string SetPDFFormField(string FileName, string[] FieldNames, string[] NewFieldValues)
        {
            try
            {
                if (!File.Exists(FileName))
                {
                    throw (new Exception("PDF Form File not Found: " + FileName));
                }
                // Mismatched lengths or an empty list fail here, before the file is opened.
                if (FieldNames.Length != NewFieldValues.Length || FieldNames.Length == 0)
                {
                    throw (new Exception("Field names and values must have same number or elements."));
                }
                // Changes are saved to a temporary file first and moved over the original only
                // after the save has finished, so a failed save leaves the original as it was.
                string tmpfile = Files.TempFileExt("pdf", "Contoso Apps");
                
                // A FileStream opened with only a mode asks for read and write access, so a
                // read-only source fails here and its message is returned.
                using (var input = new System.IO.FileStream(FileName, FileMode.Open))
                {
                    using (var doc = new PDFDoc.Generating.PdfGeneratedDocument(input))
                    {                        
                        if (doc.Form != null)
                        {
                            for (int fld = 0; fld < FieldNames.Length; fld++)
                            {
                                // The full breadth-first widget walk runs again for each name.
                                foreach (PDFDoc.Generating.Annotations.BaseWidgetAnnotation field in PDFDoc.Generating.Forms.FormVisitor.WidgetsBreadthFirst(doc.Form))
                                {
                                    // Clearing Appearance together with setting TextValue keeps
                                    // the old stored appearance from being saved with the new
                                    // value.
                                    if (field is PDFDoc.Generating.Annotations.TextWidgetAnnotation && field.FieldName == FieldNames[fld])
                                    {
                                        (field as PDFDoc.Generating.Annotations.TextWidgetAnnotation).TextValue = NewFieldValues[fld];
                                        (field as PDFDoc.Generating.Annotations.TextWidgetAnnotation).Appearance = null;
                                    }
                                }
                            }

                        }
                        using (var output = new FileStream(tmpfile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
                        {
                            doc.Save(output);
                        }
                    }
                }
                // The move comes after the using blocks have closed the source stream, since the
                // original cannot be replaced while it is still open.
                Files.Move(tmpfile, FileName, true, true);
                // Clearing the cached name makes the next GetPDFFormField call read a file again
                // instead of returning old values, whichever file was cached.
                curPdfFormFile = null;
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #endregion  

    }

}
#endregion
