/*
 * Rasterizes PDF pages at 300 dpi with PDF annotations left unrendered. Each read also returns a
 * matrix that scales annotation coordinates by the ratio of this resolution to the registered
 * PdfDecoder's. The constructor needs that decoder registered and fixes the ratio once.
 */
using System.Drawing.Drawing2D;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Pdf;

public class ReadPdfStrategy : IReadFileStrategy
{
    private PdfDecoder _pdf;
    private float _pdfRatio;

    public ReadPdfStrategy()
    {
        _pdf = new PdfDecoder();
        _pdf.Resolution = 300;
        _pdf.RenderSettings = new RenderSettings()
        {
            AnnotationSettings = AnnotationRenderSettings.None
        };
        var decoder = RegisteredDecoders.GetDecoderFromType(typeof(PdfDecoder)) as PdfDecoder;
        if (decoder == null)
        {
            throw new CodecException("PdfDecoder must be registered.");
        }
        // For example, with the registered decoder at 150 dpi this is 300 / 150 = 2.
        _pdfRatio = (float)_pdf.Resolution / decoder.Resolution;
    }

    public bool CanRead(System.IO.Stream s)
    {
        // Probing always starts from the beginning, wherever the caller left the stream.
        s.Position = 0;
        return _pdf.IsValidFormat(s);
    }

    public AtalaImage GetFrameFromFile(System.IO.Stream s, int i, ref Matrix transformForAnnotations)
    {
        return RenderPdfPage(s, i, ref transformForAnnotations);
    }

    private AtalaImage RenderPdfPage(System.IO.Stream s, int i, ref Matrix transformForAnnotations)
    {
        transformForAnnotations = new Matrix();
        transformForAnnotations.Scale(_pdfRatio, _pdfRatio);
        return _pdf.Read(s, i, null);
    }
}
