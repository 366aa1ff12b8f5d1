using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Simple.FileFunctions;

namespace Simple.PDFEdit
{
    /// <summary>
    /// Edits the pages of a PDF as they are, without rendering them: turns pages through their
    /// rotation setting and splits a file into smaller ones. It is the fallback when the imaging
    /// engine cannot open a damaged file, and the way rotations keep vector pages intact.
    /// </summary>
    public class PDFEditor
    {
        /// <summary>
        /// Turns pages of <paramref name="SourceFile"/> by <paramref name="Angle"/> degrees
        /// (clockwise, a multiple of 90) and writes the result to <paramref name="DestFile"/>.
        /// </summary>
        /// <param name="Page">A zero-based page to turn, or -1 for the pages in <paramref name="Pages"/>.</param>
        /// <param name="Pages">Zero-based pages to turn; null for every page.</param>
        public void RotatePages(string SourceFile, string DestFile, int Angle, int Page, int[] Pages)
        {
            using (PdfDocument doc = PdfReader.Open(SourceFile, PdfDocumentOpenMode.Modify))
            {
                for (int i = 0; i < doc.PageCount; i++)
                {
                    bool selected = Page >= 0 ? i == Page : Pages == null || Array.IndexOf(Pages, i) >= 0;
                    if (selected)
                        doc.Pages[i].Rotate = ((doc.Pages[i].Rotate + Angle) % 360 + 360) % 360;
                }
                doc.Save(DestFile);
            }
        }

        /// <summary>
        /// Splits <paramref name="SourceFile"/> into files of <paramref name="FileSize"/> pages,
        /// named from <paramref name="DestFile"/> with a number of <paramref name="PageNumberLength"/>
        /// digits after <paramref name="Separator"/>. Returns the files written, or null when the
        /// file could not be split.
        /// </summary>
        public string[] SplitPages(string SourceFile, string DestFile, string Separator, int PageNumberLength, int FileSize)
        {
            List<string> written = new List<string>();
            try
            {
                using (PdfDocument source = PdfReader.Open(SourceFile, PdfDocumentOpenMode.Import))
                {
                    for (int first = 0; first < source.PageCount; first += Math.Max(1, FileSize))
                    {
                        using (PdfDocument part = new PdfDocument())
                        {
                            for (int i = first; i < Math.Min(first + FileSize, source.PageCount); i++)
                                part.AddPage(source.Pages[i]);
                            string file = Files.UniqueFile(DestFile, PageNumberLength, Separator, true);
                            part.Save(file);
                            written.Add(file);
                        }
                    }
                }
                return written.ToArray();
            }
            catch (Exception ex)
            {
                Diag.Warn(string.Format("Could not split {0}: {1}", SourceFile, ex.Message));
                foreach (string file in written)
                    Files.Delete(file);
                return null;
            }
        }
    }
}
