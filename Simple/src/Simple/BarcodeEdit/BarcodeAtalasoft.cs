using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Simple.FileFunctions;
using ZXing;

namespace Simple.BarcodeEdit
{
    /// <summary>
    /// Reads the barcodes of image files, page by page (on ZXing.Net). The barcode type given
    /// (a job's BARCODE_TYPE, e.g. "Code 39", "Code 128", "QR Code") limits the reading to that
    /// type; empty or an unknown name reads every type.
    /// </summary>
    public class BarcodeAtalasoft
    {
        private readonly BarcodeReader _reader = new BarcodeReader();

        public BarcodeAtalasoft(string barcodeType)
        {
            _reader.Options.TryHarder = true;
            string wanted = Plain(barcodeType);
            List<BarcodeFormat> formats = Enum.GetValues(typeof(BarcodeFormat)).Cast<BarcodeFormat>().Where(f => wanted.Length > 0 && Plain(f.ToString()) == wanted).ToList();
            if (formats.Count > 0)
                _reader.Options.PossibleFormats = formats;
        }

        /// <summary>The text of the first barcode in the file, from its first page on; empty when there is none.</summary>
        public string GetFirstBarcode(string fileName)
        {
            try
            {
                int pages = RegisteredDecoders.GetImageInfo(fileName).FrameCount;
                for (int page = 0; page < pages; page++)
                    using (AtalaImage image = new AtalaImage(fileName, page, null))
                    using (Bitmap bitmap = image.ToBitmap())
                    {
                        Result result = _reader.Decode(bitmap);
                        if (result != null && !string.IsNullOrEmpty(result.Text))
                            return result.Text;
                    }
            }
            catch (Exception ex)
            {
                Diag.Warn("Read barcode in " + fileName + ": " + ex.Message);
            }
            return string.Empty;
        }

        private static string Plain(string name)
        {
            return new string((name ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }
    }
}
