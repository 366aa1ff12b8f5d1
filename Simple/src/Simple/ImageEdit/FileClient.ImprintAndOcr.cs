/*
 * Stamps text or a watermark image onto a range of pages of an image or PDF file, and starts
 * external OCR helper processes and sends them work over named pipes. ImprintImage first tries
 * TryImprintPdfInPlace for plain text on PDFs. Otherwise it splits the file into per-page files
 * and either burns the stamp in through RenderTextToImage, FitFontSizeToPage and ApplyWatermark,
 * or adds it as an annotation saved through SavePdfAnnotations or Save; it then merges the pages
 * and moves the result over the source. The OCR side keeps one helper process, pipe server and
 * writer per channel (zones, full page, rotate, FineReaderLlm) in shared fields. StartOCR, under
 * _startOcrLock, calls EnsureChannelReady, which uses PipeNeedsReset and PipeConnect to restart a
 * dead or unreachable helper, and then writes a "source|dest" line to that channel's pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Drawing;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Simple.FileEditor;
using Simple.ControlLibrary;
using Simple.FileFunctions;
using Atalasoft.Annotate;
using Atalasoft.Annotate.Editors;
using Atalasoft.Annotate.Exporters;
using Atalasoft.Annotate.Formatters;
using Atalasoft.Annotate.UI;
using Atalasoft.Imaging.Drawing;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Transforms;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;

namespace Simple.ImageEdit
{
    public partial class FileClient : FileBase
    {
        /// <summary>
        /// Text does double duty: if it names an existing file, that file is used as a watermark
        /// image, otherwise it is the literal stamp text. Pages are 1-based, and StartPage or
        /// EndPage values of zero or less mean the first or last page. All exceptions end in
        /// HandleErr, and the source file is replaced only at the very end.
        /// </summary>
        public void ImprintImage(string FileName, string Text, int StartPage, int EndPage, System.Drawing.Point Location,
                                 float FontSize, string FontName, bool BottomRight, int PageLength, string Separator, 
                                 bool White, bool UseAnnotation, bool AddPage, bool AddFile, bool AddDate, 
                                 double Opacity, int Rotation)
        {
            string NewText = Text;
            // Decides the per-page annotation save path further down: PDF pages get their
            // annotations exported into the page file itself, other formats get them embedded as
            // XMP.
            bool _isPdf = Simple.FileFunctions.FileTypes.IsPDF(FileName);
            // Shared across all pages, not reset per page; it is set as soon as a page has been
            // written by the raster burn-in, and the text-annotation block runs only while it is
            // still false.
            bool _saved = false;
            try
            {
                //annotations are only supported on some file types
                if (UseAnnotation == true)
                {
                    // Turns annotation mode off for file types outside these lists; such files
                    // fall back to burning the stamp into the pixels.
                    if (!Simple.FileFunctions.FileTypes.IsInType(FileName, new string[] { "tif,pdf,dwg,doc,ppt,xls", "jpg,jpe" }))
                        UseAnnotation = false;
                    // Rotated stamps are only produced by the burn-in path, so any non-zero
                    // rotation forces UseAnnotation off.
                    if (Rotation != 0)
                        UseAnnotation = false;
                }
                // Waits for another process to release the file before it is read or split.
                Files.WaitForFileInUse(FileName, 1000, 50);
                // Files outside these types are left untouched, and no error is reported for them.
                if (Simple.FileFunctions.FileTypes.IsInType(FileName, new string[] { "jpg,jp2,jpe,gif,png,bmp,tif,ico,wbmp,tla,pcd,pcx,tga,heif,heic,emf,raw,raf,dcm,cr2,nef,arw,omr,webp" , "pdf" }))                    
                {
                    // PDFs: try to stamp the text into the page content directly, which avoids
                    // rasterizing the pages.
                    if (_isPdf && !UseAnnotation && !System.IO.File.Exists(Text) && Rotation == 0 && FontSize > 0)
                        if (TryImprintPdfInPlace(FileName, Text, StartPage, EndPage, Location, FontSize, FontName, BottomRight, PageLength, Separator, White, AddPage, AddFile, AddDate, Opacity))
                            return;

                    // Otherwise split the file into pages to burn in or annotate.
                    string ext = FileTypes.GetFileExtension(FileName);
                    string NewFileName = Files.TempFileExt(ext, "Contoso Imaging");
                    // The result is treated as one file per page: its length is used as the page
                    // count for the range clamp.
                    string[] files1 = SplitFile(FileName, NewFileName, "_", 4, 1);

                    // new_files starts as a copy, so pages outside the range are merged back from
                    // their split files unchanged, while processed pages get a new name.
                    string[] new_files = new string[files1.Length];
                    files1.CopyTo(new_files, 0);

                    if (StartPage <= 0) StartPage = 1;
                    // Example: with 10 split pages, StartPage 0 and EndPage 50 become 1 and 10. A
                    // StartPage past the last page skips the whole block, and the file is then
                    // left as it was.
                    if (EndPage <= 0 || EndPage > files1.Length) EndPage = files1.Length;
                    if (StartPage <= files1.Length)
                    {
                        // A single viewer is reused for every page in the range; only the
                        // annotation path opens pages into it.
                        using (AnnotateViewer av = new AnnotateViewer())
                        {
                            for (int i = StartPage - 1; i < EndPage; i++)
                            {
                                // The edited page goes beside its split file, with an underscore
                                // before the name, so the split file can still be read while the
                                // output is written.
                                new_files[i] = System.IO.Path.GetDirectoryName(files1[i]) + "\\_" + System.IO.Path.GetFileName(files1[i]);
                                System.Drawing.Point myLocation = Location;
                                // In bottom-right mode, Location is an offset measured back from
                                // the page's far corner. Example: a 2550-pixel-wide page with
                                // Location.X 300 gives X 2250.
                                if (BottomRight)
                                {
                                    using (AtalaImage img = new AtalaImage(files1[i]))
                                    {
                                        myLocation.X = img.Width - Location.X;
                                        myLocation.Y = img.Height - Location.Y;
                                    }
                                    if (myLocation.X < 1) myLocation.X = 1;  // A PDF can't have a zero X Y
                                    if (myLocation.Y < 1) myLocation.Y = 1;
                                }
                                using (AnnotationController controller2 = new AnnotationController())
                                {
                                    EmbeddedImageAnnotation eia = null;

                                    // The path check decides between the image-watermark branch
                                    // and the text branch.
                                    if (System.IO.File.Exists(Text))
                                    {
                                        if (UseAnnotation == true)
                                        {
                                            // In annotation mode the image is wrapped in an
                                            // embedded-image annotation at the computed location,
                                            // keeping its own width and height, and is added to
                                            // the page further down.
                                            using (AnnotationImage watermark = new AnnotationImage(Text))
                                            {
                                                using (EmbeddedImageData cpDataImage = new EmbeddedImageData(watermark, new System.Drawing.PointF(myLocation.X, myLocation.Y)))
                                                {
                                                    cpDataImage.Rotation = Rotation;
                                                    cpDataImage.Size = new System.Drawing.SizeF(watermark.Width, watermark.Height);
                                                    eia = new EmbeddedImageAnnotation(cpDataImage);
                                                    eia.Rotation = Rotation;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Burn the watermark image into the page
                                            using (FileStream outStream = new FileStream(new_files[i], FileMode.OpenOrCreate, FileAccess.ReadWrite))
                                            {
                                                _saved = true;
                                                // StripOverAlpha is true here, so the watermark is
                                                // flattened to 24 bpp before it is blended at the
                                                // requested opacity and rotation.
                                                using (AtalaImage overlay = ApplyWatermark(new AtalaImage(Text), new AtalaImage(files1[i]), myLocation, Opacity, Rotation, true))
                                                    AtaFunctions.SaveEncodable(overlay, outStream, GetImageEncoder(files1[i]));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The stamp is rebuilt from Text for each page, in this
                                        // order: date, then the source file name, then the 1-based
                                        // page number (i + 1) formatted with PageLength, each
                                        // joined with Separator.
                                        NewText = Text;
                                        if (AddDate)
                                        {
                                            NewText = Strings.Append(NewText, Separator, DateTime.Now.ToString("yyyy-MM-dd"));
                                        }
                                        if (AddFile)
                                        {
                                            NewText = Strings.Append(NewText, Separator, FileName);
                                        }
                                        if (AddPage)
                                        {

                                            NewText = Strings.Append(NewText, Separator, Simple.FileFunctions.Strings.L0Pad((i + 1).ToString(), PageLength));
                                        }
                                        System.Drawing.Color txtcolor = System.Drawing.Color.Black;
                                        if (White)
                                        {
                                            txtcolor = System.Drawing.Color.White;
                                        }

                                        if (UseAnnotation == false)
                                        {
                                            // Raster text path: the page is re-encoded with the
                                            // encoder chosen for that split page's type.
                                            using (FileStream outStream = new FileStream(new_files[i], FileMode.OpenOrCreate, FileAccess.ReadWrite))
                                            {
                                                _saved = true;
                                                // Burn the text into the rasterized source directly.  FontSize 0 = auto fit the page.
                                                using (AtalaImage img = new AtalaImage(files1[i]))
                                                {
                                                    float size = FontSize;
                                                    // Example: a 2550 x 3300 page gets a size that makes
                                                    // the measured text fill about 90% of the page width
                                                    // or height, whichever limit is reached first.
                                                    if (size <= 0)
                                                        size = FitFontSizeToPage(NewText, FontName, img.Width, img.Height, Rotation);
                                                    using (AtalaImage textImage = RenderTextToImage(NewText, FontName, size, txtcolor, Rotation, Opacity))
                                                    {
                                                        // Auto size stays centered; a user font size sits where the criteria said
                                                        System.Drawing.Point position = myLocation;
                                                        // Auto-sized text is centred. Example: a 2550-wide
                                                        // page with a 1000-wide text image gives X = 775;
                                                        // Math.Max keeps text wider than the page at the
                                                        // left or top edge.
                                                        if (FontSize <= 0)
                                                            position = new System.Drawing.Point(Math.Max(0, (img.Width - textImage.Width) / 2), Math.Max(0, (img.Height - textImage.Height) / 2));
                                                        // Opacity 1.0 and rotation 0 are passed here because
                                                        // RenderTextToImage has already applied both.
                                                        // StripOverAlpha false keeps the transparent
                                                        // background, so only the glyph pixels cover the
                                                        // page.
                                                        using (AtalaImage overlay = ApplyWatermark(textImage, img, position, 1.0, 0.0, false))
                                                            AtaFunctions.SaveEncodable(overlay, outStream, GetImageEncoder(files1[i]));
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // In annotation mode this block builds the text annotation;
                                    // eia, if set, replaces it when the annotation is added.
                                    if (!_saved)
                                    {
                                        float annSize = FontSize;
                                        if (annSize <= 0)
                                            using (AtalaImage img = new AtalaImage(files1[i]))
                                                annSize = FitFontSizeToPage(NewText, FontName, (int)(img.Width * 96.0 / PDFXResolution), (int)(img.Height * 96.0 / PDFXResolution), Rotation);
                                        // Measured at 96 dpi and then scaled by ratio, which is
                                        // PDFXResolution / 96. Example: at 300 dpi the ratio is
                                        // 3.125, so text measuring 200 x 20 becomes 625 x 62.5
                                        // page units.
                                        var sz = Canvas.CalculateTextSize(NewText, new System.Drawing.Font(FontName, annSize));
                                        TextAnnotation tAnn = null;
                                        //Make compatible on 300 and 600dpi images                                
                                        double ratio = PDFXResolution / 96.0;
                                        // Get the visual extents of the text, using the font characteristics to normalized 96Dpi or?
                                        // The visual extents is the length and height of the text in page coordinates
                                        // add adjusment from 96dpi to resolution of the image, can be 96,150,200,300,600
                                        float textLength = ((float)sz.Width) * ((float)(ratio));
                                        float textHeight = ((float)sz.Height) * ((float)(ratio));
                                        double radians = Rotation * Math.PI / 180.0;
                                        // These are the width and height of the rotated text's
                                        // bounding box. At 90 degrees, 625 x 62.5 turns into 62.5
                                        // x 625.
                                        float g_length = (float)(Math.Abs(textLength * Math.Cos(radians)) + Math.Abs(textHeight * Math.Sin(radians)));
                                        float g_height = (float)(Math.Abs(textLength * Math.Sin(radians)) + Math.Abs(textHeight * Math.Cos(radians)));
                                        // Points are the top left corner rectangle extents where the text is placed
                                        float x = ((float)myLocation.X) + g_length / 2 - (textLength / 2);
                                        float y = ((float)myLocation.Y) + g_height / 2 - (textHeight / 2);
                                        // With no outline, no shadow and a transparent fill, only
                                        // the glyphs are drawn.
                                        tAnn = new TextAnnotation(new Atalasoft.Annotate.TextData(new System.Drawing.RectangleF(x, y, textLength, textHeight), NewText) { Outline = null, Shadow = null, Fill = new AnnotationBrush(Color.Transparent) });
                                        
                                        tAnn.Rotation = (float)Rotation;
                                        // Locks the annotation so the stamp can't be edited or
                                        // moved once it is on the page.
                                        tAnn.AllowEditing = false;  
                                        tAnn.AutoSize = true;
                                        tAnn.CanMove = false;
                                        tAnn.Font = new AnnotationFont(FontName, annSize);

                                        if (UseAnnotation == false)
                                        {
                                            // The page is rendered together with the chosen
                                            // annotation. Its first acquired image is encoded with
                                            // the encoder picked from the original FileName, not
                                            // from the split page.
                                            using (var src = new BurnedFileImageSource(files1[i], controller2.Layers))
                                            {
                                                if (eia != null)
                                                    src.AddAnnotation = eia;
                                                else
                                                    src.AddAnnotation = tAnn;
                                                ImageEncoder ie = null;

                                                ie = GetImageEncoder(FileName);
                                                using (var outStream = System.IO.File.Open(new_files[i], FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                                {
                                                    AtaFunctions.SaveEncodable(src.AcquireNext(), outStream, ie);
                                                }
                                            }
                                            // The split page is deleted because new_files[i] now
                                            // points to the underscore-prefixed output.
                                            System.IO.File.Delete(files1[i]);

                                        }
                                        else
                                        {
                                            if (eia != null)
                                            {
                                                // The annotation goes into a new layer on the page
                                                // that is opened into the shared viewer.
                                                LayerAnnotation la = new LayerAnnotation(new AnnotationUICollection(new AnnotationUI[] { eia }));
                                                // open the image into the Viewer
                                                av.Open((string)files1[i], 0, true);
                                                // Add the annotation to the one layer in the Viewer
                                                av.Annotations.Layers.Add(la);
                                            }
                                            else
                                            {
                                                LayerAnnotation la = new LayerAnnotation(new AnnotationUICollection(new AnnotationUI[] { tAnn }));
                                                // open the image into the Viewer
                                                av.Open((string)files1[i], 0, true);
                                                // Add the annotation to the one layer in the Viewer
                                                av.Annotations.Layers.Add(la);
                                            }

                                            if (_isPdf)
                                            {
                                                // PDF pages are annotated where they sit, so the
                                                // merge uses the split file itself rather than an
                                                // underscore copy.
                                                new_files[i] = files1[i];
                                                SavePdfAnnotations(new_files[i], 0, av);
                                            }                                       
                                            else
                                            {
                                                // Get an image and annotation layer source chain going
                                                using (var ias = new ProcessImageSource(files1[i], null, null, 300, 300, null))
                                                {
                                                    ImageEncoder ie = null;

                                                    ie = GetImageEncoder(FileName);

                                                    using (var outStream = System.IO.File.Open(new_files[i], FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                                    {
                                                        Save(outStream, (AtalaImage)ias.AcquireNext(), av.Annotations.Layers, ie);
                                                    }
                                                }
                                                System.IO.File.Delete(files1[i]);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The pages are merged into a temp file first, and the source is replaced
                        // only after the merge has succeeded.
                        string mergedFile = Files.TempFileExt(ext, "Contoso Imaging");
                        // The merge reads new_files in page order. The source is replaced only if
                        // MergeFile returns true; otherwise it keeps its original content.
                        if (MergeFile(new_files, mergedFile, true, false))
                            Files.Move(mergedFile, FileName, true);
                    }
                }
            }
            catch (Exception ex)
            {
                
                // Every failure, in either the in-place PDF path or the split path, is reported
                // here rather than thrown to the caller.
                HandleErr(ex, true, "Imprint Image");
            }
        }

        /// <summary>
        /// Stamps Text onto the PDF pages directly as PDF text content, instead of rasterizing the pages.
        /// Returns false - so the caller can fall back to the rasterized burn-in - when a page has a
        /// rotation, isn't a generated page, or stamping fails.
        /// </summary>
        private bool TryImprintPdfInPlace(string fileName, string text, int startPage, int endPage, System.Drawing.Point location,
                                 float fontSize, string fontName, bool bottomRight, int pageLength, string separator,
                                 bool white, bool addPage, bool addFile, bool addDate, double opacity)
        {
            // The stamped document is saved to this temp file and then copied over the source; the
            // finally block deletes it on every exit path.
            string tempFile = Files.TempFileExt("pdf", "Contoso Imaging");
            try
            {
                // Falls back to 300 dpi if PDFXResolution is zero or negative. Example: 300 dpi
                // gives 0.24 points per pixel, and a dialog size of 24 becomes 7.68 points.
                double dpi = PDFXResolution > 0 ? PDFXResolution : 300;
                double ptsPerPixel = 72.0 / dpi;
                double textPts = fontSize * 96.0 / dpi;                   // the dialog's size is drawn at 96 dpi
                double ascent = 0.9;                                      // fallback ascent/em ratio
                using (System.Drawing.Font ratioFont = new System.Drawing.Font(fontName, fontSize))
                {
                    var fam = ratioFont.FontFamily;
                    // The ascent ratio is the font's cell ascent divided by its em height, so that
                    // the baseline can be put one ascent below the requested top. Example: an
                    // ascent of 1800 in a 2000 em gives 0.9.
                    int emHeight = fam.GetEmHeight(ratioFont.Style);
                    if (emHeight > 0)
                        ascent = (double)fam.GetCellAscent(ratioFont.Style) / emHeight;
                }
                // opacity is Photoshop style: 1 = opaque black, 0 = invisible, so darken the render with it
                double op = Math.Max(0, Math.Min(1, opacity));
                // White text ignores opacity. Otherwise opacity sets the gray level: 1 gives 0
                // (black), 0.25 gives 191, and 0 gives 255.
                int gray = white ? 255 : (int)Math.Round(255 * (1 - op));

                using (System.IO.FileStream inStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                using (PdfGeneratedDocument doc = new PdfGeneratedDocument(inStream))
                {
                    int pageCount = doc.Pages.Count;
                    if (startPage <= 0) startPage = 1;
                    if (endPage <= 0 || endPage > pageCount) endPage = pageCount;
                    // Returns true without saving anything, which tells the caller that nothing is
                    // left to stamp.
                    if (startPage > pageCount)
                        return true;   // nothing on those pages

                    // No page rotation (those fall back to the raster burn-in) - per-page generated pages
                    for (int pi = startPage - 1; pi < endPage; pi++)
                        if (!(doc.Pages[pi] is PdfGeneratedPage gp) || gp.Rotation != Atalasoft.PdfDoc.PdfPageRotation.Normal)
                            return false;

                    // The font goes onto the document's resources
                    string fontId = doc.Resources.Fonts.AddFromFontName(fontName);

                    for (int pi = startPage - 1; pi < endPage; pi++)
                    {
                        PdfGeneratedPage page = (PdfGeneratedPage)doc.Pages[pi];
                        PdfBounds box = page.MediaBox;

                        // Builds the same per-page stamp as the raster path: date, file name, then
                        // the 1-based page number, each joined with separator.
                        string stamp = text;
                        if (addDate) stamp = Strings.Append(stamp, separator, DateTime.Now.ToString("yyyy-MM-dd"));
                        if (addFile) stamp = Strings.Append(stamp, separator, fileName);
                        if (addPage) stamp = Strings.Append(stamp, separator, Strings.L0Pad((pi + 1).ToString(), pageLength));

                        // The pixel offsets from the caller are converted to points. Example: at
                        // 300 dpi, Location (100, 200) becomes 24 and 48 points.
                        double offX = location.X * ptsPerPixel;
                        double offY = location.Y * ptsPerPixel;
                        if (bottomRight)
                        {
                            // Measures back from the right and bottom edges of the media box, with
                            // a floor of one pixel's worth of points. Example: a 612-point-wide
                            // page with offX 24 gives 588.
                            offX = Math.Max(ptsPerPixel, box.Width - offX);
                            offY = Math.Max(ptsPerPixel, box.Height - offY);
                        }
                        // PDF y runs upward from the bottom, so the top-down offset is subtracted
                        // from the top edge, and the ascent is subtracted again to get the
                        // baseline. Example: 792 - 48 - 7.68 × 0.9 ≈ 737.09.
                        var line = new PdfTextLine(fontId, textPts, stamp, new PdfPoint(box.Left + offX, box.Bottom + box.Height - offY - textPts * ascent));
                        line.FillColor = PdfColorFactory.FromColor(System.Drawing.Color.FromArgb(gray, gray, gray));
                        line.RenderMode = Atalasoft.PdfDoc.Generating.ResourceHandling.Fonts.PdfTextRenderMode.Fill;
                        page.DrawingList.Add(line);
                    }

                    // The source stream is still open for reading here, which is why the result
                    // goes to the temp file rather than straight to fileName.
                    using (System.IO.FileStream fs = new System.IO.FileStream(tempFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
                        doc.Save(fs);
                }

                // In place, same name
                System.IO.File.Copy(tempFile, fileName, true);
                return true;
            }
            catch (Exception ex)
            {
                Simple.FileFunctions.Diag.Warn("Imprint: could not stamp " + fileName + " in place, burning it in instead: " + ex.Message);
                // A false return makes ImprintImage go on to the split-and-burn path for the same
                // request.
                return false;
            }
            finally
            {
                // Cleanup errors are swallowed so that they can't replace the method's own result.
                try { if (System.IO.File.Exists(tempFile)) System.IO.File.Delete(tempFile); } catch { }
            }
        }

        /// <summary>
        /// Writes the viewer's annotation layers into the PDF at fileName, in place, through one
        /// read/write stream.
        /// </summary>
        public void SavePdfAnnotations(string fileName, int page, AnnotateViewer av)
        {
            using (System.IO.FileStream outStream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite))
            {
                outStream.Position = 0;
                // Each info read moves the stream, so Position is put back to 0 before every later
                // read and before the export.
                int frames = Atalasoft.Imaging.Codec.RegisteredDecoders.GetImageInfo(outStream).FrameCount;
                outStream.Position = 0;
                var sizes = new System.Drawing.SizeF[frames];
                var dpis = new Atalasoft.Imaging.Dpi[frames];
                for (int f = 0; f < frames; f++)
                {
                    // The per-frame size and resolution let the exporter map display-unit
                    // annotation coordinates onto each PDF page.
                    ImageInfo info = RegisteredDecoders.GetImageInfo(outStream, f);
                    sizes[f] = info.Size;
                    dpis[f] = info.Resolution;
                    outStream.Position = 0;
                }
                var dataCol = new AnnotationDataCollection();
                // Every layer in the viewer is exported, not only the one added for the current
                // page.
                foreach (LayerAnnotation la in av.Annotations.Layers)
                {
                    dataCol.Add(la.Data);
                }
                PdfAnnotationDataExporter exporter = new PdfAnnotationDataExporter();
                // The annotation data is also embedded in the PDF, alongside the exported
                // annotations.
                exporter.AlwaysEmbedAnnotationData = true;
                exporter.ExportOver(outStream, sizes, AnnotationUnit.Display, dpis, dataCol);
            }
        }

        /// <summary>
        /// Stores the layers in the encoder before encoding, so the order of these two calls
        /// matters.
        /// </summary>
        public void Save(System.IO.Stream s, AtalaImage image, LayerCollection layers, ImageEncoder myImageEncoder)
        {
            SetXmp(layers, myImageEncoder);
            AtaFunctions.SaveEncodable(image, s, myImageEncoder);
        }
        /// <summary>
        /// Serializes the annotation layers to XMP bytes for the encoder.
        /// </summary>
        private void SetXmp(LayerCollection layers, ImageEncoder myImageEncoder)
        {
            XmpFormatter formatter = new XmpFormatter();

            System.IO.MemoryStream ms = new MemoryStream();
            formatter.Serialize(ms, layers);
            ms.Seek(0, SeekOrigin.Begin);
            SetEncoderXmp(ms.ToArray(), myImageEncoder);
        }
        private void SetEncoderXmp(byte[] p, ImageEncoder myImageEncoder)
        {
            // Only TIFF and JPEG encoders take the XMP; with other encoders the image is saved
            // without the annotation data.
            if (myImageEncoder as TiffEncoder != null)
            {
                ((TiffEncoder)myImageEncoder).Xmp = p;
            }

            if (myImageEncoder as JpegEncoder != null)
            {
                ((JpegEncoder)myImageEncoder).Xmp = p;
            }
        }


        /// <summary>
        /// Returns a new 24 bpp BGR image with Over blended onto a copy of Source at Position;
        /// Source itself is left as it was.
        /// </summary>
        public AtalaImage ApplyWatermark(AtalaImage Over, AtalaImage Source, System.Drawing.Point Position, Double Opacity = 0.5, Double Rotation = 0, Boolean StripOverAlpha = true)
        {
            // Photoshop style 0 to 1 against the engine's native 0 to 255 image pixel scale
            if (Opacity > 1) Opacity = Opacity / 255;
            // Both branches produce a separate image in the same pixel format, so the overlay
            // always works on one known format.
            AtalaImage result;
            if (Source.PixelFormat == PixelFormat.Pixel24bppBgr)
                result = (AtalaImage)Source.Clone();
            else
                result = Source.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr);

            // Flatten the overlay's own alpha channel unless the caller wants it kept
            if (StripOverAlpha && Over.PixelFormat != PixelFormat.Pixel24bppBgr)
                Over = Over.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr);

            // The overlay is rotated before it is placed, so Position is the top-left corner of
            // the rotated image.
            if (Rotation != 0d)
                Over = new RotateCommand(Rotation).Apply(Over).Image;

            // ApplyToAnyPixelFormat lets an overlay that still has its alpha channel
            // (StripOverAlpha false) blend onto the 24 bpp result.
            result = new OverlayCommand(Over, Position)
            {
                ApplyToAnyPixelFormat = true,
                Opacity = Opacity
            }.Apply(result).Image;

            return result;
        }

        /// <summary>
        /// Burned in text auto sizing: returns the font size (in points) at which the text, measured
        /// at 96 dpi the same way the dialog's Size field does, fills roughly 90% of the page,
        /// accounting for the text rotation.
        /// </summary>
        private float FitFontSizeToPage(string text, string fontName, int pageWidth, int pageHeight, double rotationDegrees)
        {
            // Empty text, or a page with no width or height, falls back to 12 points.
            if (string.IsNullOrEmpty(text) || pageWidth <= 0 || pageHeight <= 0)
                return 12f;
            System.Drawing.Size measured;
            // Measures at 72 points, so the final size is simply 72 times the scale factor.
            using (System.Drawing.Font measureFont = new System.Drawing.Font(fontName, 72f))
            {
                measured = Atalasoft.Imaging.Drawing.Canvas.CalculateTextSize(text, measureFont);
            }
            if (measured.Width <= 0 || measured.Height <= 0)
                return 12f;
            double radians = rotationDegrees * Math.PI / 180.0;
            double cos = Math.Abs(Math.Cos(radians));
            double sin = Math.Abs(Math.Sin(radians));
            // The rotated text's bounding box, computed the same way as for the annotation
            // placement.
            double boxW = measured.Width * cos + measured.Height * sin;
            double boxH = measured.Width * sin + measured.Height * cos;
            // Example: text measuring 400 x 100 at 72 points on a 2550 x 3300 page gives min(2295
            // / 400, 2970 / 100) = 5.7375, which is 413.1 points.
            double scale = Math.Min(pageWidth * 0.9 / boxW, pageHeight * 0.9 / boxH);
            // The result is clamped to the range 6 to 1000 points.
            return (float)Math.Max(6, Math.Min(72 * scale, 1000));
        }

        /// <summary>
        /// Text wrapper - renders the text to its own image (transparent background, optionally
        /// rotated) so it can be burned into a page.
        /// </summary>
        private AtalaImage RenderTextToImage(string text, string fontName, float fontSize, System.Drawing.Color color,
                                             double rotationDegrees, double opacity)
        {
            System.Drawing.Size textSize = Atalasoft.Imaging.Drawing.Canvas.CalculateTextSize(text, new System.Drawing.Font(fontName, fontSize));
            // The padding is 5% of the font size but at least 4 pixels: size 24 gives 4 and size
            // 100 gives 5. It keeps the glyph edges from being clipped by the measured size.
            int pad = Math.Max(4, (int)Math.Ceiling(fontSize * 0.05));
            using (System.Drawing.Bitmap textMap = new System.Drawing.Bitmap(Math.Max(1, textSize.Width + pad), Math.Max(1, textSize.Height + pad), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                // Text drawn as a Graphics overlay on a transparent bitmap
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(textMap))
                {
                    graphics.Clear(System.Drawing.Color.Transparent);
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    using (System.Drawing.Font renderFont = new System.Drawing.Font(fontName, fontSize))
                    using (System.Drawing.Brush textBrush = new System.Drawing.SolidBrush(color))
                    {
                        // GenericTypographic drawing at (0, 0) matches the tight measurement
                        // above.
                        graphics.DrawString(text, renderFont, textBrush, 0, 0, System.Drawing.StringFormat.GenericTypographic);
                    }
                }
                // Rotating after rendering grows the image so that the rotated text fits.
                AtalaImage textImage = AtalaImage.FromBitmap(textMap, true);
                if (rotationDegrees != 0d)
                    textImage = new RotateCommand(rotationDegrees).Apply(textImage).Image;

                // Scale the alpha of the drawn pixels by the opacity
                using (System.Drawing.Bitmap result = textImage.ToBitmap())
                {
                    // Scales every non-transparent pixel's alpha by opacity. Example: alpha 255 at
                    // opacity 0.5 is 127.5, which rounds to 128; fully transparent pixels are
                    // skipped.
                    for (int py = 0; py < result.Height; py++)
                        for (int px = 0; px < result.Width; px++)
                        {
                            System.Drawing.Color c = result.GetPixel(px, py);
                            if (c.A == 0)
                                continue;
                            int alpha = (int)Math.Round(c.A * opacity);
                            result.SetPixel(px, py, System.Drawing.Color.FromArgb(alpha, c.R, c.G, c.B));
                        }
                    // The rotated or original image is replaced by a copy built from a clone of
                    // the edited bitmap, which stays valid after that bitmap is disposed.
                    textImage.Dispose();
                    textImage = AtalaImage.FromBitmap((System.Drawing.Bitmap)result.Clone(), true);
                }
                return textImage;
            }
        }

        /// <summary>
        /// Auto-rotates the pages of the file with the OCR helper and waits for the result.
        /// </summary>
        public void AutoRotate(string SourceFile)
        {
            // The temp name is built from SourceFile; the helper writes its rotated output to this
            // name.
            string tempFileName = Files.TempFileExt(SourceFile, "Contoso Imaging");
            // With ConfigFile empty, GetOCRArgs returns only " -m", because its flag branches need
            // a config file.
            string _OCRArgs = GetOCRArgs(true, false, true,
                                    false, false, false,
                                    false, false, false,
                                    false, false, false,
                                    false, false, "", "TXT");
            StartOCR(SourceFile, tempFileName, false, true, _OCRArgs, false);
            int _pageCount = GetPageCount(SourceFile);
            // Polls every 100 ms, for up to OCRTimeout × page count milliseconds. Example: a
            // timeout of 5000 on 3 pages waits at most 15 seconds.
            for (int _i = 0; !System.IO.File.Exists(tempFileName) && _i < OCRTimeout * _pageCount; _i += 100)
                System.Threading.Thread.Sleep(100);
            // If the output never appears, the source is left as it was and no error is raised.
            if (System.IO.File.Exists(tempFileName))
                Files.Move(tempFileName, SourceFile, true);
        }

        /// <summary>
        /// Passes the source and destination to one helper channel, chosen by FineReaderLlm, then
        /// FullPage, then RotateOnly, with zones as the default. The helper is started or restarted
        /// first if needed.
        /// </summary>
        public void StartOCR(string SourceFile, string DestFile, Boolean FullPage = false, Boolean RotateOnly = false, string Arguments = "", bool fr = false,
            bool FineReaderLlm = false)
        {
            // FineReader for LLM extraction first writes a searchable temp PDF.
            string frTemp = FineReaderLlm ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString() + ".pdf") : null;
            try
            {
                // The lock serializes channel setup and pipe writes, so concurrent callers can't
                // start two helpers for one channel or interleave their lines.
                lock (_startOcrLock)
                {
                // Flush the queued text files before the OCR process reads them.
                TextFiles.Flush();
                // Each channel has its own process, pipe and PID slot.
                if (FineReaderLlm)
                {
                    // This channel's output is the searchable temp PDF frTemp. It always uses the
                    // abbyy start info and adds " -p" to the arguments.
                    EnsureChannelReady(ref _pidFineReaderLlm, ref _pipeFineReaderLlmServer, ref _pipeFineReaderLlmWriter,
                        "SimpleFineReaderLlm", SourceFile, frTemp, true, " -p", "Starting FineReader OCR for LLM Extraction.");
                    SendPipe(_pipeFineReaderLlmServer, _pipeFineReaderLlmWriter, "" + SourceFile + @"|" + frTemp + @"");
                }
                else if (FullPage)
                {
                    EnsureChannelReady(ref _pidFullPage, ref _pipeFullPageServer, ref _pipeFullPageWriter,
                        "SimpleFullPage", SourceFile, DestFile, fr, Arguments, "Starting Full Page OCR.");
                    SendPipe(_pipeFullPageServer, _pipeFullPageWriter, "" + SourceFile + @"|" + DestFile + @"");
                }
                else if (RotateOnly)
                {
                    EnsureChannelReady(ref _pidRotate, ref _pipeRotateServer, ref _pipeRotateWriter,
                        "SimpleRotate", SourceFile, DestFile, fr, Arguments, "Starting Autorotate.");
                    // Like the full page channel, each call sends its own files, so a helper that
                    // is still running from an earlier call takes the new file as well.
                    SendPipe(_pipeRotateServer, _pipeRotateWriter, "" + SourceFile + @"|" + DestFile + @"");
                }
                else
                {
                    EnsureChannelReady(ref _pidZones, ref _pipeZonesServer, ref _pipeZonesWriter,
                        "SimpleZones", SourceFile, DestFile, fr, Arguments, "Starting OCR.");
                    SendPipe(_pipeZonesServer, _pipeZonesWriter, "" + SourceFile + @"|" + DestFile + @"");
                }
                }
            }
            catch (Exception ex)
            {
                // A setup failure is logged and the method returns, so the FineReaderLlm follow-up
                // thread is not started.
                ProcLog.Append("Error starting OCR process: " + Strings.ExMessage(ex, " - "), "OCR", DiagLevel.Error);
                return;
            }

            if (FineReaderLlm)
            {
                // Wait for the searchable PDF on a background thread, then run the full page OCR on it,
                // so this caller returns right away.
                var step = new System.Threading.Thread(() =>
                {
                    try
                    {
                        // Uses the same per-page polling as AutoRotate, with at least one page's
                        // worth of FineReaderPreOcrTimeout.
                        int preOcrPages = Math.Max(1, GetPageCount(SourceFile));
                        for (int waited = 0; !System.IO.File.Exists(frTemp) && waited < FineReaderPreOcrTimeout * preOcrPages; waited += 100)
                            System.Threading.Thread.Sleep(100);
                        string ocrSource = SourceFile;
                        string finalArgs = Arguments;
                        if (System.IO.File.Exists(frTemp))
                            ocrSource = frTemp;
                        else
                        {
                            // No searchable PDF in time: use the original source without the FineReader flag.
                            ProcLog.Append("FineReader OCR did not produce a searchable PDF in time; falling back to the original source file for LLM extraction", "OCR", DiagLevel.Error);
                            // Only the option part before the first quote is stripped of "a", so a
                            // quoted config path is kept. Example: ` -zma "c.xml"` becomes ` -zm
                            // "c.xml"`.
                            int zonesIndex = Arguments.IndexOf('\"');
                            string optionString = zonesIndex >= 0 ? Arguments.Substring(0, zonesIndex) : Arguments;
                            string zonesString = zonesIndex >= 0 ? Arguments.Substring(zonesIndex) : string.Empty;
                            finalArgs = optionString.Replace("a", "") + zonesString;
                        }
                        // The recursive call sends the job to the full-page channel. Its fr
                        // defaults to false, so that channel is started without the abbyy flag if
                        // it is not yet running.
                        StartOCR(ocrSource, DestFile, true, false, finalArgs);
                    }
                    catch (Exception ex)
                    {
                        ProcLog.Append("Error in FineReader-then-LLM background thread: " + Strings.ExMessage(ex, " - "), "OCR", DiagLevel.Error);
                    }
                });
                // Runs as a background thread so that it does not keep the process alive on exit.
                step.IsBackground = true;
                step.Start();
            }
        }

        /// <summary>
        /// The ref parameters let each channel's PID, pipe server and writer fields be replaced in
        /// place when the helper is restarted.
        /// </summary>
        private void EnsureChannelReady(ref int pid, ref NamedPipeServerStream pipeServer, ref StreamWriter pipeWriter,
            string pipeNamePrefix, string sourceFile, string destFile, bool abbyy, string arguments, string startLogMessage)
        {
            // A live helper with a working pipe is kept, and its original start arguments stay in
            // force.
            if (!PipeNeedsReset(pipeWriter, pid))
                return;
            SetLicenseKeys();
            ProcessStartInfo pi = GetOCRProcess(sourceFile, destFile, abbyy);
            pi.Arguments += arguments;
            // Example: prefix "SimpleZones" in process 4321 gives the pipe "SimpleZones4321". Each
            // client process and channel gets its own pipe name.
            string pipeName = pipeNamePrefix + Process.GetCurrentProcess().Id.ToString();
            // -1 asks for the maximum number of server instances the platform allows for this pipe
            // name.
            pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, -1);
            pipeWriter = new StreamWriter(pipeServer);
            // The pipe name goes first in the helper's arguments so that the helper can connect
            // back to it.
            pi.Arguments = pipeName + " " + pi.Arguments;
            ProcLog.Append(startLogMessage + " Flags: " + pi.Arguments, "OCR", DiagLevel.Error);
            Process p = Process.Start(pi);
            pid = p.Id;
            // Blocks until the new helper connects, or until PipeConnect gives up.
            PipeConnect(pipeServer);
        }

        /// <summary>
        /// The else-if order matters. Example: with RotateOnly true, FullPage false and the rotate
        /// helper dead, the zones check still runs and can return true.
        /// </summary>
        public bool ProcessStarted(Boolean FullPage = false, Boolean RotateOnly = false, bool FineReaderLlm = false)
        {
            // TRUE if the selected OCR program is running
            Boolean OCRStarted = false;
            if (FineReaderLlm)
            {
                OCRStarted = ProcessExists(_pidFineReaderLlm);
            }
            else if (RotateOnly && ProcessExists(_pidRotate))
            {
                OCRStarted = true;
            }
            else if (!FullPage && ProcessExists(_pidZones))
            {
                OCRStarted = true;
            }
            else if (FullPage && ProcessExists(_pidFullPage))
            {
                OCRStarted = true;
            }
            return OCRStarted;
        }

        /// <summary>
        /// An empty ConfigFile gives only " -m", or " -ma" when FineReader is set, and every other
        /// flag is ignored. A non-empty one selects the AWS, rotate or general branch, in that
        /// order.
        /// </summary>
        internal string GetOCRArgs(Boolean RotateOnly = false, Boolean FullPage = false, Boolean BatchMode = true, Boolean FineReader = false, Boolean SimpleOCR = false,
            Boolean AWSText = false, Boolean AWSForms = false, Boolean AWSInvoice = false, Boolean ZoneMode = false, Boolean AutoRotate = false,
            Boolean EnableMRC = false, Boolean AutoBinarize = false, Boolean FastOCR = false, Boolean DeleteFile = false, String ConfigFile = "", String OutputType = "TXT", 
            String zones = "")
        {
            string Arguments = "";
            if (string.IsNullOrEmpty(ConfigFile))
            {
                Arguments += " -m";
                if (FineReader)
                {
                    Arguments += "a";
                }
            }
            else if (AWSText)
            {
                Arguments += " -awstext";
                FullPage = true;
            }
            else if (AWSForms)
            {
                Arguments += " -awsform";
                FullPage = true;
            }
            else if (AWSInvoice)
            {
                Arguments += " -awsinvoice";
                FullPage = true;
            }
            else if (RotateOnly)
            {
                // Rotate only is a function of FineReaders API
                if (FineReader)
                    Arguments += " -rrfad";
                else
                {
                    // Without FineReader, the rotate branch adds no flags and returns an empty
                    // string.
                    ProcLog.Append("FineReader OCR license is required for auto-rotate", "OCR", DiagLevel.Error);
                }
            }
            else
            {

                // Example: ZoneMode, BatchMode false and FineReader, with config c.xml, give `
                // -zma "c.xml"`. Full page with PDF/A output, AutoRotate and batch mode gives "
                // -pr".
                if (ZoneMode)
                {
                    Arguments += " -z";
                }
                else if (FullPage)
                {
                    Arguments += " -";
                    if (OutputType == "PDF/A")
                    {
                        Arguments += "p";
                    }
                    if (AutoRotate)
                        Arguments += "r";
                    if (EnableMRC)
                    {
                        Arguments += "c";
                    }
                    if (AutoBinarize)
                    {
                        Arguments += "b";
                    }
                }
                else
                {
                    Arguments += " -z";
                }
                if (BatchMode == false)
                {
                    Arguments += "m";
                }
                if (FastOCR)
                {
                    Arguments += "f";
                }
                if (FineReader)
                {
                    Arguments += "a";
                }
                if (SimpleOCR)
                {
                    Arguments += "s";
                }
                // The Contains check keeps "d" from being added a second time.
                if (DeleteFile && !Arguments.Contains("d"))
                {
                    Arguments += "d";
                }
                if (ZoneMode && !string.IsNullOrEmpty(ConfigFile))
                {
                    Arguments = Arguments + " \"" + ConfigFile + "\"";
                }
            }
            return Arguments;
        }

        /// <summary>
        /// Makes up to three attempts. After a failed wait the pipe is disconnected so the next
        /// wait can start, and the loop exits on the first success. If all three attempts fail, it
        /// returns without reporting an error.
        /// </summary>
        private void PipeConnect(NamedPipeServerStream pipe)
        {
            int ii = 0;
            while (ii < 3)
            {
                try
                {
                    ii++;
                    pipe.WaitForConnection();
                }
                catch (Exception)
                {
                    pipe.Disconnect();
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Returns true when the caller must start a fresh helper; when it returns false, the
        /// existing pipe is reused.
        /// </summary>
        private bool PipeNeedsReset(StreamWriter sw, int pid)
        {
            // Null writer = never started; a dead process or a failed keepalive write also needs a restart
            try
            {
                if (sw == null)
                    return true;
                if (!ProcessExists(pid))
                    return true;
                // Probe the pipe with an empty line - success means the pipe is good.
                sw.WriteLine("");
                // Flush forces the write onto the pipe, so a broken pipe throws here rather than
                // on a later send.
                sw.Flush();
                return false;
            }
            catch
            {
                // The write failed, so kill the stale helper before restarting it
                try
                {
                    // Kills the helper before a new one is started, so that it doesn't stay alive
                    // alongside its replacement.
                    if (ProcessExists(pid))
                        System.Diagnostics.Process.GetProcessById(pid).Kill();
                }
                catch { }
                return true;
            }
        }
    }
}
