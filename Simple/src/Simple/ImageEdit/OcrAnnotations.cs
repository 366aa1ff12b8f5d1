using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;

using Atalasoft.Annotate;
using Atalasoft.Annotate.Exporters;
using Atalasoft.Annotate.Formatters;
using Atalasoft.Annotate.Importers;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.Imaging.Metadata;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Annotations;
using Atalasoft.PdfDoc.Generating.Forms;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.MergeForms;

using Simple.FileFunctions;

namespace Simple.ImageEdit
{
    /// <summary>
    /// Carries annotations from the files a document was OCR'd from onto the OCR'd PDF, so the markup
    /// is not left behind on the source files.
    /// </summary>
    /// <remarks>
    /// PDF sources hand their page annotations over as PDF annotations where the page geometry matches;
    /// everything else is written into the output as annotation data through the PDF annotation-data
    /// exporter.
    /// </remarks>
    public static class OcrAnnotations
    {
        /// <summary>
        /// One output page's annotation data waiting for the exporter, with the page size and
        /// resolution that place it on that page.
        /// </summary>
        private sealed class PendingPage
        {
            public LayerData Data;
            public SizeF Size;
            public Dpi Resolution;
        }

        // Geometries this close, in points, count as the same page (round-trip rounding of the media box).
        private const float GeometryTolerance = 2.0f;

        /// <summary>
        /// Carries every annotation on <paramref name="sourceFile"/> onto <paramref name="pdfFile"/> and
        /// stores the merged set back onto the file. Returns the number of annotations that now sit on the
        /// OCR output, 0 when there was nothing to carry, or -1 on error.
        /// </summary>
        public static int CarryOver(string sourceFile, string pdfFile)
        {
            return CarryOver(new string[] { sourceFile }, pdfFile);
        }

        /// <summary>
        /// Carries annotations from the source files of one OCR conversion onto its output, as
        /// <see cref="CarryOver(string,string)"/>. The sources are taken in the order OCR received
        /// them, each taking up its own number of pages of the output. Annotations stay on the
        /// page they were drawn on.
        /// </summary>
        public static int CarryOver(IList<string> sourceFiles, string pdfFile)
        {
            try
            {
                if (sourceFiles == null || string.IsNullOrEmpty(pdfFile) || !File.Exists(pdfFile))
                    return 0;
                if (!FileTypes.IsInType(pdfFile, new string[] { "pdf" }))
                    return 0;

                bool anySource = false;
                foreach (string source in sourceFiles)
                {
                    if (string.IsNullOrEmpty(source) || !File.Exists(source))
                        continue;
                    // A source that is the output itself has nothing to carry.
                    if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(pdfFile), StringComparison.OrdinalIgnoreCase))
                        return 0;
                    if (HasAnnotations(source))
                        anySource = true;
                }
                // Nothing on any source means the output is never read or rewritten.
                if (!anySource)
                    return 0;

                // An output that already carries annotations keeps its own set.
                if (HasAnnotations(pdfFile))
                {
                    Diag.Verbose("OCR output already carries its annotations: " + pdfFile);
                    return 0;
                }

                // Read fully into memory so the document is not holding the file open when it is
                // replaced.
                byte[] pdfBytes = File.ReadAllBytes(pdfFile);
                int carried = 0;
                PendingPage[] pending;
                SizeF[] pageSizes;

                // PDF annotations on matching pages are attached to the OCR output in place; the rest
                // become annotation-data entries, which only the PDF exporter writes.
                using (PdfGeneratedDocument doc = new PdfGeneratedDocument(new MemoryStream(pdfBytes)))
                {
                    int outputPages = doc.Pages.Count;
                    pending = new PendingPage[outputPages];

                    // Display-space sizes of the output's pages, for the equal-geometry test.
                    pageSizes = new SizeF[outputPages];
                    for (int i = 0; i < outputPages; i++)
                    {
                        PdfGeneratedPage outPage = (PdfGeneratedPage)doc.Pages[i];
                        pageSizes[i] = DisplaySize(outPage);
                    }

                    int outputPage = 0;
                    foreach (string source in sourceFiles)
                    {
                        // Sources beyond the output's page count have no page to land on.
                        if (outputPage >= outputPages)
                            break; // Stay inside what OCR produced.
                        if (string.IsNullOrEmpty(source) || !File.Exists(source))
                            continue;

                        int sourcePages;
                        if (FileTypes.IsInType(source, new string[] { "pdf" }))
                            carried += CarryPdf(doc, source, outputPage, pending, out sourcePages);
                        else
                            ReadImageAnnotations(source, outputPage, pageSizes, pending, out sourcePages);

                        // A source whose page count cannot be read leaves later sources without a
                        // known offset, so the walk stops rather than misplacing their
                        // annotations.
                        if (sourcePages <= 0)
                            break;
                        outputPage += sourcePages;
                    }

                    // Only a document that took PDF annotations is re-saved; otherwise the
                    // original bytes go on to the exporter.
                    if (carried > 0)
                    {
                        MemoryStream stream = new MemoryStream();
                        doc.Save(stream);
                        pdfBytes = stream.ToArray();
                    }
                }

                // Pages that already carry annotations are left untouched by the exporter.
                int total = carried + ExportPending(ref pdfBytes, pending, pageSizes);

                // A zero total leaves the output file untouched on disk.
                if (total == 0)
                    return 0;

                ReplaceFile(pdfFile, pdfBytes);
                Diag.Info(string.Format("Carried {0} annotation(s) onto OCR output {1}", total, pdfFile));
                return total;
            }
            catch (Exception ex)
            {
                Diag.Warn(string.Format("Could not carry annotations onto OCR output {0}: {1}", pdfFile, ex.Message));
                return -1;
            }
        }

        /// <summary>
        /// True when the file carries at least one annotation: a Wang annotation tag on a TIFF frame,
        /// XMP annotation data in an image frame, or — for PDF — an annotation attached to a page.
        /// </summary>
        public static bool HasAnnotations(string file)
        {
            try
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                    return false;

                if (FileTypes.IsInType(file, new string[] { "pdf" }))
                {
                    // Shared read so a file another part of the editor holds open for writing can
                    // still be inspected.
                    using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (PdfGeneratedDocument doc = new PdfGeneratedDocument(input))
                        foreach (BasePage page in doc.Pages)
                        {
                            PdfGeneratedPage generated = page as PdfGeneratedPage;
                            if (generated == null)
                                continue;
                            foreach (BaseAnnotation annotation in generated.Annotations)
                                if (Carryable(annotation))
                                    return true;
                        }
                    return false;
                }

                // Image files are checked frame by frame and stop at the first frame with any
                // item.
                int frames = FrameCount(file);
                for (int frame = 0; frame < frames; frame++)
                {
                    LayerData layer = ReadImageFrame(file, frame);
                    if (layer != null && layer.Items.Count > 0)
                        return true;
                }
            }
            catch (Exception ex)
            {
                Diag.Verbose(string.Format("Could not read annotations from {0}: {1}", file, ex.Message));
            }

            return false;
        }

        /// <summary>
        /// Carries the annotation-bearing pages of one PDF source onto the document. Annotations on
        /// pages with matching geometry are moved across as PDF annotations; the rest land in
        /// <paramref name="pending"/>.
        /// </summary>
        private static int CarryPdf(PdfGeneratedDocument doc, string source, int offset, PendingPage[] pending, out int sourcePages)
        {
            sourcePages = 0;
            byte[] sourceBytes = File.ReadAllBytes(source);

            List<int> carryable = new List<int>();
            List<int> otherwise = new List<int>();
            using (PdfGeneratedDocument sourceDoc = new PdfGeneratedDocument(new MemoryStream(sourceBytes)))
            {
                sourcePages = sourceDoc.Pages.Count;
                // Pages past the end of the output are not considered, even though sourcePages
                // reports the full source count.
                for (int i = 0; i < sourcePages && offset + i < doc.Pages.Count; i++)
                {
                    PdfGeneratedPage sourcePage = (PdfGeneratedPage)sourceDoc.Pages[i];

                    bool onPage = false;
                    foreach (BaseAnnotation annotation in sourcePage.Annotations)
                        if (Carryable(annotation))
                        {
                            onPage = true;
                            break;
                        }
                    if (!onPage)
                        continue;

                    // Only pages with matching media box and rotation can keep PDF annotation
                    // coordinates unchanged.
                    if (SameGeometry(sourcePage, (PdfGeneratedPage)doc.Pages[offset + i]))
                        carryable.Add(i);
                    else
                        otherwise.Add(i);
                }
            }

            int transferred = 0;

            // PDF annotations ride along as they are: append the source pages to the OCR output,
            // move the annotations onto the matching output pages, then take the extras back off.
            if (carryable.Count > 0)
            {
                // Holds the field count before import, or 0 with no form; only a zero count
                // matters below, where it decides whether an imported form is dropped.
                int originalIndex = doc.Form == null ? 0 : doc.Form.Fields.Count;
                int insertAt = doc.Pages.Count;

                ImportOptions options = new ImportOptions();
                options.InsertIndex = insertAt;
                doc.ImportPages(new MemoryStream(sourceBytes), options, (SecureString)null, (SecureString)null);

                foreach (int i in carryable)
                {
                    // The import may bring fewer pages than the source reported; any carryable
                    // index past the appended run is skipped.
                    if (insertAt + i >= doc.Pages.Count)
                        break;

                    PdfGeneratedPage imported = (PdfGeneratedPage)doc.Pages[insertAt + i];
                    PdfGeneratedPage target = (PdfGeneratedPage)doc.Pages[offset + i];

                    // Iterate a copy: the annotation collection changes while the loop runs.
                    foreach (BaseAnnotation annotation in imported.Annotations.ToArray())
                        if (Carryable(annotation))
                        {
                            imported.Annotations.Remove(annotation);
                            target.Annotations.Add(annotation);

                            // Popups travel with the markup they belong to and are not counted.
                            if (!(annotation is PopupAnnotation))
                                transferred++;
                        }
                }

                // Takes off every appended source page, so the output ends with exactly its
                // original page count, whether or not a page gave up annotations.
                while (doc.Pages.Count > insertAt)
                    doc.Pages.RemoveAt(doc.Pages.Count - 1);

                // An output that had no form fields must not keep the form the import brought with it.
                if (originalIndex == 0 && doc.Form != null && doc.Form.Fields.Count > 0)
                    doc.Form = null;
            }

            // Everything else rides the annotation-data channel, page for page.
            if (otherwise.Count > 0)
            {
                // Reads the source again from its bytes, so it does not depend on the document
                // disposed above.
                PdfAnnotationDataImporter importer = new PdfAnnotationDataImporter(new MemoryStream(sourceBytes));
                importer.Load();

                foreach (int i in otherwise)
                {
                    LayerData layer = importer.Import(i);
                    if (layer == null || layer.Items.Count == 0)
                        continue;

                    SizeF pageSize = DisplaySize((PdfGeneratedPage)doc.Pages[offset + i]);
                    pending[offset + i] = new PendingPage
                    {
                        Data = layer,
                        // The page size in pixels at 96 dpi.
                        Size = new SizeF(pageSize.Width / 72f * 96f, pageSize.Height / 72f * 96f),
                        Resolution = new Dpi(96, 96, ResolutionUnit.DotsPerInch)
                    };
                }
            }

            return transferred;
        }

        /// <summary>
        /// Carries the annotation-bearing frames of one image source, each with the resolution that
        /// maps the frame's pixel size onto its output page.
        /// </summary>
        private static void ReadImageAnnotations(string source, int offset, SizeF[] pageSizes, PendingPage[] pending, out int sourcePages)
        {
            sourcePages = FrameCount(source);

            for (int frame = 0; frame < sourcePages && offset + frame < pending.Length; frame++)
            {
                LayerData layer = ReadImageFrame(source, frame);
                // Frames without annotations leave their pending slot empty, so a PDF source's
                // entry for the same page is never overwritten here.
                if (layer == null || layer.Items.Count == 0)
                    continue;

                // The frame's pixels are spread over the output page, so the resolution is the pixel
                // size over the page size; without a page size the frame's own resolution is used.
                ImageInfo info;
                using (FileStream stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    info = RegisteredDecoders.GetImageInfo(stream, frame);

                SizeF pageSize = pageSizes[offset + frame];
                // Resolution that stretches the frame over the output page: 2550 pixels across a
                // 612 pt (8.5 in) page gives 300 dpi.
                double horizontal = pageSize.Width > 0f ? info.Size.Width / (pageSize.Width / 72.0) : info.Resolution.X;
                double vertical = pageSize.Height > 0f ? info.Size.Height / (pageSize.Height / 72.0) : info.Resolution.Y;

                pending[offset + frame] = new PendingPage
                {
                    Data = layer,
                    Size = new SizeF(info.Size.Width, info.Size.Height),
                    Resolution = new Dpi(horizontal, vertical, ResolutionUnit.DotsPerInch)
                };
            }
        }

        /// <summary>
        /// Reads the annotations of one frame: the Wang annotation tag (TIFF only) and XMP annotation
        /// data; a file with neither simply has nothing here.
        /// </summary>
        private static LayerData ReadImageFrame(string file, int frame)
        {
            LayerData page = new LayerData();

            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (FileTypes.IsInType(file, new string[] { "tif" }))
                {
                    try
                    {
                        // Each reader is positioned from the start, since the previous one may
                        // have moved the stream.
                        stream.Position = 0;
                        // Tag 32932 holds Wang annotations; a missing or non-byte payload just
                        // yields no items.
                        TiffTag tag = TiffDecoder.GetTiffTag(32932, stream, frame);
                        if (tag != null && tag.Data is byte[])
                            Append(page, new WangFormatter().Deserialize(new MemoryStream((byte[])tag.Data)));
                    }
                    catch (Exception ex)
                    {
                        Diag.Verbose(string.Format("No readable Wang annotations on frame {0} of {1}: {2}", frame, file, ex.Message));
                    }
                }

                try
                {
                    stream.Position = 0;
                    byte[] xmp = new XmpParser().BytesFromImage(stream, frame);
                    if (xmp != null && xmp.Length > 0)
                        Append(page, new XmpFormatter().Deserialize(new MemoryStream(xmp)));
                }
                catch (Exception ex)
                {
                    Diag.Verbose(string.Format("No readable XMP annotations on frame {0} of {1}: {2}", frame, file, ex.Message));
                }
            }

            return page;
        }

        /// <summary>Adds one frame's formatter output — a layer or a collection — to a page.</summary>
        private static void Append(LayerData page, object deserialized)
        {
            LayerData layer = deserialized as LayerData;
            if (layer != null)
            {
                foreach (AnnotationData item in layer.Items)
                    page.Items.Add((AnnotationData)item.Clone());
                return;
            }

            AnnotationDataCollection items = deserialized as AnnotationDataCollection;
            if (items != null)
                foreach (AnnotationData item in items)
                {
                    // Nested layers are flattened so the page gets a single layer of items.
                    LayerData group = item as LayerData;
                    if (group != null)
                        foreach (AnnotationData child in group.Items)
                            page.Items.Add((AnnotationData)child.Clone());
                    else
                        page.Items.Add((AnnotationData)item.Clone());
                }
        }

        /// <summary>
        /// Stores the pending layers against their pages as annotation data, leaving any page that
        /// already carries annotations of its own untouched.
        /// </summary>
        private static int ExportPending(ref byte[] output, PendingPage[] pending, SizeF[] pageSizes)
        {
            int count = 0;
            foreach (PendingPage page in pending)
                if (page != null)
                    count += page.Data.Items.Count;
            if (count == 0)
                return 0;

            SizeF[] sizes = new SizeF[pending.Length];
            Dpi[] dpis = new Dpi[pending.Length];
            AnnotationDataCollection data = new AnnotationDataCollection();

            // Every output page gets an entry, an empty layer at 72 dpi when nothing is pending,
            // so the exporter's arrays stay aligned with pages.
            for (int i = 0; i < pending.Length; i++)
            {
                if (pending[i] != null)
                {
                    sizes[i] = pending[i].Size;
                    dpis[i] = pending[i].Resolution;
                    data.Add(pending[i].Data);
                }
                else
                {
                    sizes[i] = pageSizes[i];
                    dpis[i] = new Dpi(72, 72, ResolutionUnit.DotsPerInch);
                    data.Add(new LayerData());
                }
            }

            MemoryStream stream = new MemoryStream();
            stream.Write(output, 0, output.Length);
            stream.Position = 0;

            PdfAnnotationDataExporter exporter = new PdfAnnotationDataExporter();

            exporter.AlwaysEmbedAnnotationData = true;
            // Leaves pages that already have annotations (including those just carried as PDF
            // annotations) as they are.
            exporter.OverwriteExistingAnnotations = false;

            exporter.ExportOver(stream, sizes, AnnotationUnit.Pixel, dpis, data);
            output = stream.ToArray();

            return count;
        }

        /// <summary>
        /// An annotation that can travel with a page: anything but a form widget.
        /// </summary>
        private static bool Carryable(BaseAnnotation annotation)
        {
            // Form widgets belong to the form, not the markup, and are never carried.
            return annotation != null && !(annotation is BaseWidgetAnnotation);
        }

        /// <summary>True when two pages occupy the same space in the same orientation.</summary>
        private static bool SameGeometry(PdfGeneratedPage source, PdfGeneratedPage target)
        {
            if (source.Rotation != target.Rotation)
                return false;

            PdfBounds a = source.MediaBox;
            PdfBounds b = target.MediaBox;

            // Each edge and extent may differ by up to 2 points.
            return Math.Abs(a.Left - b.Left) <= GeometryTolerance &&
                Math.Abs(a.Bottom - b.Bottom) <= GeometryTolerance &&
                Math.Abs(a.Width - b.Width) <= GeometryTolerance &&
                Math.Abs(a.Height - b.Height) <= GeometryTolerance;
        }

        /// <summary>A page's size in its viewing orientation, in points.</summary>
        private static SizeF DisplaySize(PdfGeneratedPage page)
        {
            PdfBounds box = page.MediaBox;
            // A page turned a quarter is viewed with width and height swapped: 612 x 792 becomes
            // 792 x 612.
            if (page.Rotation == PdfPageRotation.Rotate90 || page.Rotation == PdfPageRotation.Rotate270)
                return new SizeF((float)box.Height, (float)box.Width);
            return new SizeF((float)box.Width, (float)box.Height);
        }

        private static int FrameCount(string file)
        {
            ImageInfoCache.FileImageInfo info = ImageInfoCache.Get(file);
            return info == null ? 0 : info.FrameCount;
        }

        private static void ReplaceFile(string path, byte[] bytes)
        {
            // Writing a side file first keeps the output intact if the write fails partway.
            string tempFile = path + ".anno.tmp";
            File.WriteAllBytes(tempFile, bytes);

            // Waits up to 1000 ms, checking every 50 ms, for other holders of the file to let go.
            Files.WaitForFileInUse(path, 1000, 50);
            File.Copy(tempFile, path, true);
            File.Delete(tempFile);
        }
    }
}
