using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Atalasoft.Annotate;
using Atalasoft.Annotate.Pdf;
using Atalasoft.Annotate.UI;
using Atalasoft.Annotate.Wpf;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.WinControls;
using Atalasoft.Pdf.TextExtract;
using Atalasoft.Utils.Geometry;
using Simple.FileEditor;
using Simple.FileFunctions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Simple.ImageEdit
{
    /// <summary>
    /// The viewer's editor: the FileClient operations plus what works on the annotation viewer and
    /// the thumbnail views it is given: text search in PDFs (showing, marking up or redacting the
    /// matches), saving the page shown with its annotations, deleting and finding annotations,
    /// finding blank pages, and the PDF repair of the Fix PDF command.
    /// </summary>
    public class AnnoEditor : FileClient
    {
        // Held untyped, so the file work loads where WPF can't (Mono); only ShowMatch uses it.
        private readonly object _viewer;

        private Regex _search;
        private PdfMarkupType _markup;
        private Color _markColor;
        private int _searchPage;
        private int _searchIndex;
        private string _searchFile;
        private PdfTextDocument _searchDoc;

        /// <summary>
        /// <paramref name="viewer"/> shows the matches of a search; errors go to <paramref name="handleErr"/>.
        /// </summary>
        public AnnoEditor(AtalaAnnotationViewer viewer, ThumbnailView pages, FolderThumbnailView folder, ErrorHandler handleErr)
        {
            _viewer = viewer;
            if (handleErr != null)
                HandleErr = handleErr;
        }

        #region Search

        /// <summary>True until a search is started, and again once a search has passed its last match.</summary>
        public bool NewSearch { get; private set; } = true;

        /// <summary>The page (1-based) of the last match found.</summary>
        public int SearchPageNumber { get; private set; }

        /// <summary>
        /// Starts a search for <paramref name="term"/> (a regular expression when
        /// <paramref name="regEx"/>, else plain text, either without regard to case) from page
        /// <paramref name="pageNumber"/> (1-based); matches are marked with the markup type and colour.
        /// </summary>
        public void StartSearch(string term, int pageNumber, bool regEx, PdfMarkupType markup, System.Windows.Media.Color color)
        {
            BeginSearch(term, pageNumber, regEx, markup, Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        /// <summary>StartSearch with the colour given as a System.Drawing colour.</summary>
        public void BeginSearch(string term, int pageNumber, bool regEx, PdfMarkupType markup, Color color)
        {
            ClosePDF();
            _search = new Regex(regEx ? term : Regex.Escape(term), RegexOptions.IgnoreCase, TimeSpan.FromSeconds(5));
            _markup = markup;
            _markColor = color;
            _searchPage = Math.Max(pageNumber, 1) - 1;
            _searchIndex = 0;
            SearchPageNumber = 0;
            NewSearch = false;
        }

        /// <summary>
        /// Without <paramref name="markUp"/>: finds the next match in the PDF, shows its page in the
        /// viewer with the match marked, and returns its text; empty after the last match (the search
        /// is then over). With <paramref name="markUp"/>: marks every match from the start page on in
        /// the file itself with the search's markup, or, with <paramref name="redact"/>, erases them;
        /// returns the first match's text.
        /// </summary>
        public string SearchNextText(bool markUp, string fileName, bool redact = false)
        {
            if (_search == null || !FileTypes.IsPDF(fileName))
                return string.Empty;
            try
            {
                if (markUp)
                    return MarkMatches(fileName, redact);
                if (_searchDoc == null || !string.Equals(_searchFile, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    ClosePDF();
                    _searchDoc = new PdfTextDocument(fileName, PdfPassword);
                    _searchFile = fileName;
                }
                for (; _searchPage < _searchDoc.PageCount; _searchPage++, _searchIndex = 0)
                {
                    PdfTextPage page = _searchDoc.GetPage(_searchPage);
                    Match match = _search.Match(page.GetText(0, page.CharCount), _searchIndex);
                    if (match.Success && match.Length > 0)
                    {
                        _searchIndex = match.Index + match.Length;
                        SearchPageNumber = _searchPage + 1;
                        if (_viewer != null)
                            ShowMatch(fileName, page, match);
                        return match.Value;
                    }
                }
                NewSearch = true;
                ClosePDF();
            }
            catch (Exception ex)
            {
                HandleErr(ex, false, "Search");
            }
            return string.Empty;
        }

        /// <summary>
        /// Marks up (or redacts) the search's matches in each PDF of <paramref name="files"/>, from
        /// the first page on.
        /// </summary>
        public void SearchSelectedFiles(string[] files, bool redact)
        {
            bool progress = StartProgress(files.Length, files);
            try
            {
                for (int i = 0; i < files.Length && !CancelCurrentOp; i++)
                {
                    if (progress)
                        UpdateFileProgress(i);
                    _searchPage = 0;
                    SearchNextText(true, files[i], redact);
                }
            }
            finally
            {
                if (progress)
                    EndProgress();
            }
        }

        /// <summary>Closes the PDF the search keeps open between matches.</summary>
        public void ClosePDF()
        {
            if (_searchDoc != null)
                _searchDoc.Dispose();
            _searchDoc = null;
            _searchFile = null;
        }

        private string MarkMatches(string fileName, bool redact)
        {
            List<PdfRedactor.Area> areas = PdfRedactor.FindMatches(fileName, new[] { _search }).Where(a => a.Page >= _searchPage).ToList();
            string first = string.Empty;
            using (PdfTextDocument doc = new PdfTextDocument(fileName, PdfPassword))
                for (int p = _searchPage; p < doc.PageCount && first.Length == 0; p++)
                {
                    PdfTextPage page = doc.GetPage(p);
                    Match match = _search.Match(page.GetText(0, page.CharCount));
                    if (match.Success)
                        first = match.Value;
                }
            if (areas.Count == 0)
                return first;
            ClosePDF();
            if (redact)
            {
                PdfRedactor.Apply(fileName, areas);
                return first;
            }
            PdfDocument pdf = PdfReader.Open(fileName, PdfDocumentOpenMode.Modify);
            foreach (PdfRedactor.Area area in areas)
            {
                PdfPage page = pdf.Pages[area.Page];
                double top = page.Height.Point - area.Box.Top, bottom = top - area.Box.Height, left = area.Box.Left, right = area.Box.Right;
                PdfDictionary annotation = new PdfDictionary(pdf);
                annotation.Elements["/Type"] = new PdfName("/Annot");
                annotation.Elements["/Subtype"] = new PdfName("/" + _markup);
                annotation.Elements["/Rect"] = new PdfArray(pdf, new PdfReal(left), new PdfReal(bottom), new PdfReal(right), new PdfReal(top));
                annotation.Elements["/QuadPoints"] = new PdfArray(pdf, new PdfReal(left), new PdfReal(top), new PdfReal(right), new PdfReal(top), new PdfReal(left), new PdfReal(bottom), new PdfReal(right), new PdfReal(bottom));
                annotation.Elements["/C"] = new PdfArray(pdf, new PdfReal(_markColor.R / 255.0), new PdfReal(_markColor.G / 255.0), new PdfReal(_markColor.B / 255.0));
                annotation.Elements["/T"] = new PdfString(Environment.UserName);
                pdf.Internals.AddObject(annotation);
                if (page.Elements.GetArray("/Annots") == null)
                    page.Elements["/Annots"] = new PdfArray(pdf);
                page.Elements.GetArray("/Annots").Elements.Add(annotation.Reference);
            }
            pdf.Save(fileName);
            pdf.Close();
            return first;
        }

        /// <summary>Opens the match's page in the viewer and marks the match on its search layer (layer 0).</summary>
        private void ShowMatch(string fileName, PdfTextPage page, Match match)
        {
            AtalaAnnotationViewer viewer = (AtalaAnnotationViewer)_viewer;
            int frame = _searchPage;
            QuadrilateralF[] boxes = page.GetBoxes(match.Index, match.Length);
            viewer.Dispatcher.Invoke(new Action(() =>
            {
                viewer.Open(fileName, frame);
                Dpi dpi = viewer.ImageViewer.Image == null ? new Dpi(PDFXResolution, PDFYResolution) : viewer.ImageViewer.Image.Resolution;
                WpfLayerAnnotation layer = new WpfLayerAnnotation();
                foreach (QuadrilateralF box in boxes)
                {
                    System.Windows.Rect place = AtaFunctions.GetPDFRect(page, box, dpi);
                    layer.Items.Add(new WpfRectangleAnnotation(place, new AnnotationBrush(Color.FromArgb(120, _markColor.R, _markColor.G, _markColor.B)), null));
                }
                viewer.Annotations.Layers.Insert(0, layer);
            }));
        }

        #endregion

        #region Annotations

        /// <summary>Burns the file's annotations into its pages; true when the file is there afterwards.</summary>
        public bool BurnAnnotations(string fileName)
        {
            BurnAnnotations(fileName, false);
            return File.Exists(fileName);
        }

        /// <summary>True when the page (0-based) carries an annotation.</summary>
        public bool PageHasAnnotation(string fileName, int page)
        {
            using (AnnotateViewer v = new AnnotateViewer())
            {
                v.Open(fileName, page, true);
                return v.Annotations.Layers.Any(l => ((LayerData)l.Data).Items.Count > 0);
            }
        }

        /// <summary>The pages (0-based) of the file that carry annotations.</summary>
        public int[] PagesWithAnnotations(string fileName)
        {
            return Enumerable.Range(0, GetPageCount(fileName)).Where(p => PageHasAnnotation(fileName, p)).ToArray();
        }

        /// <summary>
        /// Removes every annotation from the file: a PDF's page annotations (form fields stay), an
        /// image's annotation data.
        /// </summary>
        public void DeleteAnnotations(string fileName)
        {
            try
            {
                ProcLog.Append("Deleting Annotations in " + fileName, "", DiagLevel.Debug);
                Files.WaitForFileInUse(fileName, 1000, 50);
                if (FileTypes.IsPDF(fileName))
                {
                    PdfDocument pdf = PdfReader.Open(fileName, PdfDocumentOpenMode.Modify);
                    foreach (PdfPage page in pdf.Pages)
                    {
                        PdfArray annots = page.Elements.GetArray("/Annots");
                        if (annots == null)
                            continue;
                        for (int i = annots.Elements.Count - 1; i >= 0; i--)
                        {
                            PdfDictionary annotation = annots.Elements.GetDictionary(i);
                            if (annotation == null || annotation.Elements.GetName("/Subtype") != "/Widget")
                                annots.Elements.RemoveAt(i);
                        }
                    }
                    pdf.Save(fileName);
                    pdf.Close();
                }
                else
                {
                    // Images are encoded again without their annotation data.
                    string temp = Files.TempFileExt(fileName);
                    using (FileSystemImageSource source = new FileSystemImageSource(fileName, true))
                    {
                        if (FileTypes.IsTIFF(fileName))
                            SaveToTiff(source, temp);
                        else
                            AtaFunctions.SaveEncodable(source.AcquireNext(), temp, GetImageEncoder(fileName));
                    }
                    Files.Move(temp, fileName, true, true);
                }
            }
            catch (Exception ex)
            {
                HandleErr(ex, true, "Delete Annotations");
            }
        }

        /// <summary>
        /// Writes the viewer's image and annotations as page <paramref name="pageNumber"/> (1-based)
        /// of the file. A PDF page keeps its own content and gets the annotations, unless the image
        /// was changed in size (cropped), when the image takes the page's place.
        /// </summary>
        public void SaveImage(string fileName, int pageNumber, AtalaAnnotationViewer viewer)
        {
            SaveImage(fileName, pageNumber, viewer.ImageViewer.Image, viewer.Annotations.Layers.SelectMany(l => l.Items));
        }

        /// <summary>The work of SaveImage on the viewer's image and annotations.</summary>
        public void SaveImage(string fileName, int pageNumber, AtalaImage image, IEnumerable<WpfAnnotationUI> annotations)
        {
            try
            {
                LayerData data = new LayerData();
                data.Items.AddRange(annotations.Select(ToData).Where(d => d != null));
                int frame = pageNumber - 1;
                if (FileTypes.IsPDF(fileName))
                {
                    ImageInfo info = RegisteredDecoders.GetImageInfo(fileName, frame);
                    if (image != null && (info.Size.Width != image.Width || info.Size.Height != image.Height))
                        ReplacePage(fileName, frame, image, new LayerCollection());
                    SavePdfPageAnnotations(fileName, frame, data, image == null ? info.Resolution : image.Resolution);
                }
                else
                {
                    LayerCollection layers = new LayerCollection();
                    layers.Add(new LayerAnnotation(data));
                    ReplacePage(fileName, frame, image, layers);
                }
            }
            catch (Exception ex)
            {
                HandleErr(ex, true, "Save Image");
            }
        }

        /// <summary>The annotation's data in the image's pixels: text, a shape, markup or an image.</summary>
        private static AnnotationData ToData(WpfAnnotationUI annotation)
        {
            RectangleF place = new RectangleF((float)annotation.Location.X, (float)annotation.Location.Y, (float)annotation.Size.Width, (float)annotation.Size.Height);
            Func<System.Windows.Point[], PointF[]> points = p => (p ?? new System.Windows.Point[0]).Select(q => new PointF((float)q.X, (float)q.Y)).ToArray();
            if (annotation is WpfTextAnnotationBase text)
                return new TextData(place, text.Text) { Font = text.Font };
            if (annotation is WpfRectangleAnnotation || annotation is WpfEllipseAnnotation)
                return new ShapeData(annotation is WpfRectangleAnnotation ? "Square" : "Circle", new[] { place.Location, new PointF(place.Right, place.Bottom) }, annotation.Fill, annotation.Outline);
            if (annotation is WpfLineAnnotation line)
                return new ShapeData("Line", points(new[] { line.StartPoint, line.EndPoint }), null, line.Outline);
            if (annotation is Atalasoft.Annotate.Wpf.Pdf.WpfPdfLineAnnotation pdfLine)
                return new ShapeData("Line", points(new[] { pdfLine.StartPoint, pdfLine.EndPoint }), null, pdfLine.Outline);
            if (annotation is WpfLinesAnnotation lines)
                return new ShapeData("PolyLine", points(lines.Points), null, lines.Outline);
            if (annotation is WpfPolygonAnnotation polygon)
                return new ShapeData("Polygon", points(polygon.Points), polygon.Fill, polygon.Outline);
            if (annotation is WpfFreehandAnnotation freehand)
                return new ShapeData("Ink", points(freehand.Points), null, freehand.Outline);
            if (annotation is Atalasoft.Annotate.Wpf.Pdf.WpfPdfMarkupAnnotation markup)
                return new ShapeData(markup.MarkupType.ToString(), (markup.Quadrilaterals ?? new QuadrilateralF[0]).SelectMany(q => new[] { q.Point1, q.Point2, q.Point3, q.Point4 }).ToArray(), markup.Fill, markup.Outline);
            if (annotation is WpfEmbeddedImageAnnotation || annotation is WpfReferencedImageAnnotation)
            {
                AnnotationImage picture = annotation is WpfEmbeddedImageAnnotation embedded ? embedded.Image : AnnotationImage.Reference(((WpfReferencedImageAnnotation)annotation).FileName);
                return new EmbeddedImageData(picture, place.Location) { Size = place.Size.IsEmpty ? new SizeF(picture.Width, picture.Height) : place.Size };
            }
            return null;
        }

        private void ReplacePage(string fileName, int frame, AtalaImage image, LayerCollection layers)
        {
            string temp = Files.TempFileExt(fileName);
            using (Stream s = File.Create(temp))
                Save(s, image, layers, GetImageEncoder(fileName));
            if (GetPageCount(fileName) > 1)
            {
                ReplacePages(temp, fileName, new int[] { frame });
                Files.Delete(temp);
            }
            else
                Files.Move(temp, fileName, true, true);
        }

        private void SavePdfPageAnnotations(string fileName, int frame, LayerData page, Dpi resolution)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite))
            {
                Atalasoft.Annotate.Importers.PdfAnnotationDataImporter importer = new Atalasoft.Annotate.Importers.PdfAnnotationDataImporter(fs);
                importer.Load();
                fs.Position = 0;
                AnnotationDataCollection data = new AnnotationDataCollection();
                SizeF[] sizes = new SizeF[frame + 1];
                Dpi[] dpis = new Dpi[frame + 1];
                for (int f = 0; f <= frame; f++)
                {
                    // The other pages keep the annotations they have (read in 96 dpi pixels).
                    data.Add(f == frame ? page : importer.Import(f));
                    ImageInfo info = RegisteredDecoders.GetImageInfo(fs, f);
                    fs.Position = 0;
                    dpis[f] = f == frame ? resolution : new Dpi(96, 96);
                    sizes[f] = new SizeF((float)(info.Size.Width * dpis[f].X / info.Resolution.X), (float)(info.Size.Height * dpis[f].Y / info.Resolution.Y));
                }
                Atalasoft.Annotate.Exporters.PdfAnnotationDataExporter exporter = new Atalasoft.Annotate.Exporters.PdfAnnotationDataExporter();
                exporter.AlwaysEmbedAnnotationData = true;
                exporter.OverwriteExistingAnnotations = true;
                exporter.ExportOver(fs, sizes, AnnotationUnit.Display, dpis, data);
            }
        }

        #endregion

        #region Blank pages and PDF repair

        /// <summary>
        /// True when the page (0-based) is blank: fewer than 1 in 200 of its pixels are dark.
        /// </summary>
        public bool PageIsBlank(string fileName, int page)
        {
            using (AtalaImage image = new AtalaImage(fileName, page, null))
            using (AtalaImage gray = image.GetChangedPixelFormat(PixelFormat.Pixel8bppGrayscale))
            {
                byte[] row = new byte[gray.RowStride];
                var pixels = gray.PixelMemory.AcquirePixelAccessor();
                long dark = 0;
                for (int y = 0; y < gray.Height; y++)
                {
                    pixels.GetReadOnlyScanline(y, row);
                    for (int x = 0; x < gray.Width; x++)
                        if (row[x] < 128)
                            dark++;
                }
                return dark * 200 < (long)gray.Width * gray.Height;
            }
        }

        /// <summary>The blank pages (0-based) of the file.</summary>
        public int[] PagesThatAreBlank(string fileName)
        {
            return Enumerable.Range(0, GetPageCount(fileName)).Where(p => PageIsBlank(fileName, p)).ToArray();
        }

        /// <summary>Repairs a PDF in place (other files are left alone); true when it was a PDF.</summary>
        public bool Clean(string fileName)
        {
            return FileTypes.IsPDF(fileName) && FixPDF(fileName);
        }

        /// <summary>
        /// The PDF text inside a rectangle of page <paramref name="page"/> (0-based), the rectangle
        /// in pixels of the page rendered at <paramref name="resolution"/>.
        /// </summary>
        public string GetPDFTextRect(string fileName, int page, System.Windows.Rect rect, Dpi resolution)
        {
            return MatchZoneToText(fileName, page + 1, (int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height, (int)resolution.X, (int)resolution.Y);
        }

        #endregion
    }
}
