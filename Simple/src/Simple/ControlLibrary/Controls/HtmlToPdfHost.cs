// Plain stand-in for the browser control that prints web pages and text documents to PDF: the
// document's text (tags removed) is laid out line by line on letter-size pages; no HTML layout,
// styles or pictures are rendered.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;

namespace Simple.ControlLibrary.Controls
{
    /// <summary>The outcome of printing a document to PDF.</summary>
    public class PdfPrintResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Prints an HTML or text document to a PDF file.</summary>
    public class HtmlToPdfHost
    {
        /// <summary>
        /// Page size follows from this: 96 * 17 / 2 = 816 by 96 * 11 = 1056 pixels, which is 8.5 by
        /// 11 inches. The margin is PageDpi / 2 = 48 pixels.
        /// </summary>
        private const int PageDpi = 96;
        /// <summary>
        /// With 16-pixel line spacing, the last of 60 lines starts at 48 + 59 * 16 = 992, which
        /// stays inside the 1056-pixel page.
        /// </summary>
        private const int LinesPerPage = 60;
        private const int CharsPerLine = 95;

        /// <summary>
        /// Any exception during reading or saving is returned as a failed result, so the task
        /// itself does not fault.
        /// </summary>
        public Task<PdfPrintResult> PrintToPdfAsync(string source, string dest)
        {
            return Task.Run(() =>
            {
                try
                {
                    ImageCollection pages = new ImageCollection();
                    List<string> lines = Lines(source);
                    // The first == 0 test always makes at least one page. For example, 130 lines
                    // make pages starting at 0, 60 and 120, holding 60, 60 and 10 lines.
                    for (int first = 0; first == 0 || first < lines.Count; first += LinesPerPage)
                        pages.Add(Page(lines.GetRange(first, Math.Min(LinesPerPage, lines.Count - first))));
                    using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
                        new PdfEncoder().Save(fs, pages, null);
                    foreach (AtalaImage page in pages)
                        page.Dispose();
                    return new PdfPrintResult { IsSuccess = true, Message = string.Empty };
                }
                catch (Exception ex)
                {
                    return new PdfPrintResult { IsSuccess = false, Message = "Could not print " + source + " to PDF: " + ex.Message };
                }
            });
        }

        /// <summary>The document's text, markup removed, wrapped to the page width.</summary>
        private static List<string> Lines(string source)
        {
            string text = File.ReadAllText(source);
            // Markup is removed only for these extensions. Any other file is laid out as plain
            // text.
            if (Regex.IsMatch(Path.GetExtension(source), @"^\.(htm|html|mht|xml)$", RegexOptions.IgnoreCase))
            {
                // Script and style blocks are dropped with their contents before the general tag
                // removal. Otherwise their code would remain as text. The \1 matches the same
                // closing tag.
                text = Regex.Replace(text, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                // Tags that end a block become line breaks before all tags are stripped, so
                // paragraphs and rows keep their own lines.
                text = Regex.Replace(text, @"<(br|/p|/div|/tr|/h\d)[^>]*>", "\n", RegexOptions.IgnoreCase);
                text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            }
            List<string> lines = new List<string>();
            // A 200-character line wraps into 95, 95 and 10 characters. The i == 0 test keeps an
            // empty line as one blank line.
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
                for (int i = 0; i == 0 || i < line.Length; i += CharsPerLine)
                    lines.Add(line.Length > i ? line.Substring(i, Math.Min(CharsPerLine, line.Length - i)) : string.Empty);
            return lines;
        }

        private static AtalaImage Page(List<string> lines)
        {
            using (Bitmap bitmap = new Bitmap(PageDpi * 17 / 2, PageDpi * 11))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                using (Font font = new Font(FontFamily.GenericMonospace, 10f))
                {
                    g.Clear(Color.White);
                    for (int i = 0; i < lines.Count; i++)
                        g.DrawString(lines[i], font, Brushes.Black, PageDpi / 2, PageDpi / 2 + i * 16);
                }
                AtalaImage image = AtalaImage.FromBitmap(bitmap, false);
                // Setting 96 dpi makes the encoded PDF page 8.5 by 11 inches.
                image.Resolution = new Dpi(PageDpi, PageDpi);
                return image;
            }
        }
    }
}
