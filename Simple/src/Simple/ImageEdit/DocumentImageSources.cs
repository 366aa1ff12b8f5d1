/*
 * Exposes a TIFF document, a PDF document or an image file as an image source whose pages are read
 * only when acquired, each passed through an image command on the way. CommandImageSource keeps
 * the acquired count and the cancel flag and maps each acquire position onto the chosen page list.
 * Subclasses supply only a page count and a page reader. The TIFF and PDF sources save their
 * document into a memory stream once, at construction, and read every page from that saved copy.
 * Reset clears the count and the cancel flag so acquisition can start over.
 */
using System.IO;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.Imaging.Codec.Tiff;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.PdfDoc;
using Simple.FileEditor;

namespace Simple.ImageEdit
{
    /// <summary>
    /// The chosen pages of a document, each run through an image command as it is acquired. The
    /// progress handler is told of every page and can stop the source.
    /// </summary>
    public abstract class CommandImageSource : ImageSource
    {
        private readonly ImageCommand _command;
        private readonly int[] _pages;
        /// <summary>
        /// Called once after each page; the value it puts in its out argument becomes the cancel
        /// flag.
        /// </summary>
        private readonly PageProgressHandler _progress;
        private int _acquired;
        private bool _cancelled;

        protected CommandImageSource(ImageCommand command, int[] pages, PageProgressHandler progress)
        {
            _command = command;
            _pages = pages;
            _progress = progress;
        }

        /// <summary>Pages whose content is black and white are stored as 1 bit.</summary>
        public bool ConvertToBW { get; set; }

        /// <summary>The number of pages of the document.</summary>
        protected abstract int PageCount { get; }

        /// <summary>A page of the document, zero-based.</summary>
        protected abstract AtalaImage ReadPage(int page);

        /// <summary>
        /// With no page list, the acquire position is the page itself; otherwise it indexes the
        /// list, so pages {2, 5} at position 1 read page 5. The count rises before the read, so a
        /// page whose read throws is still counted.
        /// </summary>
        protected override ImageSourceNode LowLevelAcquire(int index)
        {
            _acquired++;
            AtalaImage image = ReadPage(_pages == null ? index : _pages[index]);
            AtalaImage result = AtaFunctions.ApplyCommand(_command, image, ConvertToBW, 0, 0);
            // ApplyCommand may return the input image itself; only an image it has replaced is
            // disposed, so the returned image stays alive.
            if (!ReferenceEquals(result, image))
                image.Dispose();
            // The page just made is still returned after a cancel; only later acquires stop.
            if (_progress != null)
                _progress(out _cancelled);
            return new ImageSourceNode(result);
        }

        /// <summary>
        /// More pages remain while not cancelled and fewer have been acquired than the chosen
        /// total.
        /// </summary>
        protected override bool LowLevelHasMoreImages() { return !_cancelled && _acquired < LowLevelTotalImages(); }
        protected override void LowLevelReset() { _acquired = 0; _cancelled = false; }
        protected override int LowLevelTotalImages() { return _pages == null ? PageCount : _pages.Length; }
    }

    /// <summary>The pages of a TIFF document.</summary>
    public class TiffDocumentImageSource : CommandImageSource
    {
        private readonly MemoryStream _file = new MemoryStream();
        private readonly int _pageCount;

        public TiffDocumentImageSource(TiffDocument document, ImageCommand command, int[] pages, int resX, int resY, PageProgressHandler progress)
            : base(command, pages, progress)
        {
            _pageCount = document.Pages.Count;
            document.Save(_file);
        }

        protected override int PageCount => _pageCount;

        protected override AtalaImage ReadPage(int page)
        {
            // The saved stream is left at its end after Save, so it is rewound before every page
            // read.
            _file.Position = 0;
            return new AtalaImage(_file, page, null);
        }
    }

    /// <summary>The pages of a PDF document rendered at <c>resX</c> dots per inch.</summary>
    public class PdfDocumentImageSource : CommandImageSource
    {
        private readonly MemoryStream _file = new MemoryStream();
        private readonly PdfDecoder _decoder = new PdfDecoder();
        private readonly int _pageCount;

        public PdfDocumentImageSource(PdfDocument document, ImageCommand command, int[] pages, int resX, int resY, PageProgressHandler progress)
            : base(command, pages, progress)
        {
            _pageCount = document.Pages.Count;
            document.Save(_file);
            _decoder.Resolution = resX;
        }

        protected override int PageCount => _pageCount;

        protected override AtalaImage ReadPage(int page)
        {
            _file.Position = 0;
            return _decoder.Read(_file, page, null);
        }
    }

    /// <summary>The frames of an image file.</summary>
    public class ProcessImageSource : CommandImageSource
    {
        private readonly string _fileName;

        public ProcessImageSource(string fileName, ImageCommand command, int[] pages, int resX, int resY, PageProgressHandler progress)
            : base(command, pages, progress)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// Read from the file's info each time it is asked, including on every more-images check.
        /// </summary>
        protected override int PageCount => Atalasoft.Imaging.Codec.RegisteredDecoders.GetImageInfo(_fileName).FrameCount;

        protected override AtalaImage ReadPage(int page)
        {
            return new AtalaImage(_fileName, page, null);
        }
    }
}
