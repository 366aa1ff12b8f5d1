/*
 * Writes plain text into a PDF as invisible text lines, so the text can be searched while the
 * pages look the same. Add splits the text into trimmed, non-empty lines with SplitLines. It
 * counts the pages tall enough to hold lines inside the margins and spreads the lines evenly over
 * those pages. It saves the result to a temp file and moves that over the original only after the
 * save succeeds. Any exception is logged and gives false, and the finally block removes a leftover
 * temp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using Simple.FileFunctions;

namespace Simple.ImageEdit
{
    /* Plain text laid over a PDF as an invisible (render mode 3) layer, the lines
     * spread evenly over the pages in one font. */
    public static class PlainTextPdfLayer
    {
        private const string LayerFont = "Arial";
        private const double LayerFontSize = 9;
        private const double LayerMargin = 24;

        /* Adds the text as an invisible layer to the PDF, rewriting the file in
         * place and keeping everything it already had. False when nothing was
         * written. */
        public static bool Add(string pdfFile, string text, Action<string> log = null)
        {
            // A do-nothing logger means the later log calls need no null checks.
            if (log == null) log = _ => { };
            if (String.IsNullOrWhiteSpace(text) || String.IsNullOrEmpty(pdfFile) || !File.Exists(pdfFile)) return false;
            if (!FileTypes.IsInType(pdfFile, "pdf"))
            {
                log("Text layer not added: " + pdfFile + " is not a PDF path.");
                return false;
            }
            string temp = Files.TempFileExt("pdf", "Sample Vendor");
            try
            {
                List<string> lines = SplitLines(text);
                if (lines.Count == 0) return false;
                using (FileStream stream = new FileStream(pdfFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (PdfGeneratedDocument doc = new PdfGeneratedDocument(stream))
                {
                    doc.AutomaticValidateAndRepairBeforeSave = true;
                    if (doc.Pages.Count == 0) return false;
                    string font = doc.Resources.Fonts.AddFromFontName(LayerFont);
                    int usablePages = 0;
                    for (int p = 0; p < doc.Pages.Count; p++)
                    {
                        PdfGeneratedPage candidate = doc.Pages[p] as PdfGeneratedPage;
                        // A page counts as usable only if it has height left after the top and
                        // bottom margins; the placement loop skips the same pages.
                        if (candidate != null && candidate.MediaBox.Height - (LayerMargin * 2) > 0) usablePages++;
                    }
                    // This is ceiling division. For example, 10 lines over 3 usable pages gives
                    // (10 + 2) / 3 = 4 per page, so the pages get 4, 4 and 2 lines. With no usable
                    // pages the divisor is held at 1, and the loop below then places nothing.
                    int perPage = (lines.Count + usablePages - 1) / Math.Max(usablePages, 1);
                    if (perPage < 1) perPage = 1;
                    int written = 0;
                    // li only advances past lines actually placed. Pages that are skipped put no
                    // lines down and are not counted in perPage.
                    for (int pageIndex = 0, li = 0; pageIndex < doc.Pages.Count && li < lines.Count; pageIndex++)
                    {
                        PdfGeneratedPage page = doc.Pages[pageIndex] as PdfGeneratedPage;
                        if (page == null) continue;
                        double usable = page.MediaBox.Height - (LayerMargin * 2);
                        if (usable <= 0) continue;
                        // The usable height is shared equally among the page's lines. A single
                        // line gets half the usable height, so on a 792-point page it lands at 792
                        // - 24 - 372 = 396, mid-page.
                        double spacing = perPage > 1 ? usable / perPage : usable / 2.0;
                        int n = Math.Min(li + perPage, lines.Count);
                        for (int i = li; i < n; i++)
                        {
                            // PDF y grows upward, so subtracting from the page height moves each
                            // later line further down. With 4 lines on a 792-point page the
                            // spacing is 186, so the first line sits at 582.
                            double top = page.MediaBox.Height - LayerMargin - ((i - li + 1) * spacing);
                            if (top < 0) top = 0;
                            PdfTextLine line = new PdfTextLine(font, LayerFontSize, lines[i], new PdfPoint(LayerMargin, top));
                            line.RenderMode = Atalasoft.PdfDoc.Generating.ResourceHandling.Fonts.PdfTextRenderMode.Invisible;
                            page.DrawingList.Add(line);
                            written++;
                        }
                        li = n;
                    }
                    // When no line was placed, nothing is saved and the finally block removes the
                    // temp path.
                    if (written == 0) return false;
                    log("Text layer: " + written + " lines written into " + pdfFile);
                    doc.Save(temp);
                }
                Files.Move(temp, pdfFile, true, true, false);
                // Clearing temp tells the finally block that the file has already been moved into
                // place.
                temp = null;
                return true;
            }
            catch (Exception ex)
            {
                log("Text layer could not be added to " + pdfFile + ": " + Strings.ExMessage(ex, " - "));
                return false;
            }
            finally { Files.Delete(temp, true, false, 2000); }
        }

        private static List<string> SplitLines(string text)
        {
            List<string> lines = new List<string>();
            // CRLF and lone CR are both turned into LF before splitting. Blank and whitespace-only
            // lines are dropped, so they take no slot on any page.
            foreach (string raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                string trimmed = raw.Trim();
                if (trimmed.Length > 0) lines.Add(trimmed);
            }
            return lines;
        }
    }
}
