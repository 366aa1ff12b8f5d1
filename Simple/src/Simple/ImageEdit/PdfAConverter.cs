using System;
using System.IO;

using Atalasoft.dotImage.PdfDoc.Bridge;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Rendering;

namespace Simple.ImageEdit
{
    /// <summary>
    /// Converts an already-generated PDF to PDF/A.
    ///
    /// The document is rendered through PdfARenderer, with unsupported
    /// annotations and actions ignored and incompatible pages converted to
    /// images; an AtalaImageExtractor decodes the embedded images for that.
    /// </summary>
    public static class PdfAConverter
    {
        public static void Convert(string sourcePdf, string destPdf)
        {
            using (FileStream input = new FileStream(sourcePdf, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (PdfGeneratedDocument doc = new PdfGeneratedDocument(input))
            using (FileStream output = new FileStream(destPdf, FileMode.Create, FileAccess.ReadWrite))
            {
                // The renderer writes straight into the destination stream.
                PdfARenderer renderer = new PdfARenderer(output, true);
                renderer.IgnoreUnsupportedAnnotsAndActions = true;
                renderer.ImageExtractor = new AtalaImageExtractor(new PdfDecoder());
                // Pages that cannot meet PDF/A are rasterised rather than failing the conversion,
                // which needs the image extractor set above to decode embedded images.
                renderer.ConvertIncompatiblePagesToImages = true;
                renderer.Render(doc);
            }
        }
    }
}
