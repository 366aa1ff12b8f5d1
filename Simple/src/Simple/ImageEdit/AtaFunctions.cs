using System;
using System.IO;
using System.Windows;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.Wpf;
using Atalasoft.Pdf.TextExtract;
using Atalasoft.Utils.Geometry;

namespace Simple.ImageEdit
{
    /// <summary>
    /// Helpers the editors share for saving images, measuring their colours, placing PDF text on
    /// page images and running image commands.
    /// </summary>
    public static class AtaFunctions
    {
        /// <summary>Saves the image to a file with the encoder of the file's type.</summary>
        public static void SaveEncodable(AtalaImage image, string fileName, ImageEncoder encoder)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                SaveEncodable(image, fs, encoder);
        }

        /// <summary>Writes the image to the stream; the encoder converts pixels it can't store.</summary>
        public static void SaveEncodable(AtalaImage image, Stream stream, ImageEncoder encoder)
        {
            if (encoder == null)
                throw new ArgumentNullException("encoder", "There is no image encoder for this file type.");
            encoder.Save(stream, image, null);
        }

        /// <summary>
        /// The colour depth the image's content needs: 1 when every pixel is black or white, 8 when
        /// every pixel is gray, else 24. With <paramref name="storedDepthOnly"/> (e.g. a page rendered
        /// from PDF vectors) the stored depth is returned without looking at the pixels.
        /// </summary>
        public static int ActualColorDepth(AtalaImage image, bool storedDepthOnly)
        {
            if (storedDepthOnly || image.ColorDepth == 1)
                return image.ColorDepth;
            bool bilevel = true;
            using (AtalaImage rgb = image.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr))
            {
                byte[] row = new byte[rgb.RowStride];
                var pixels = rgb.PixelMemory.AcquirePixelAccessor();
                for (int y = 0; y < rgb.Height; y++)
                {
                    pixels.GetReadOnlyScanline(y, row);
                    for (int x = 0; x < rgb.Width * 3; x += 3)
                    {
                        if (row[x] != row[x + 1] || row[x] != row[x + 2])
                            return 24;
                        if (row[x] != 0 && row[x] != 255)
                            bilevel = false;
                    }
                }
            }
            return bilevel ? 1 : 8;
        }

        /// <summary>
        /// Where a character box of a PDF text page falls on the page's image rendered at
        /// <paramref name="dpi"/>, in pixels from the top left corner.
        /// </summary>
        public static Rect GetPDFRect(PdfTextPage page, QuadrilateralF box, Dpi dpi)
        {
            double left = Math.Min(Math.Min(box.Point1.X, box.Point2.X), Math.Min(box.Point3.X, box.Point4.X));
            double right = Math.Max(Math.Max(box.Point1.X, box.Point2.X), Math.Max(box.Point3.X, box.Point4.X));
            double bottom = Math.Min(Math.Min(box.Point1.Y, box.Point2.Y), Math.Min(box.Point3.Y, box.Point4.Y));
            double top = Math.Max(Math.Max(box.Point1.Y, box.Point2.Y), Math.Max(box.Point3.Y, box.Point4.Y));
            return new Rect(left * dpi.X / 72.0, (page.Height - top) * dpi.Y / 72.0, (right - left) * dpi.X / 72.0, (top - bottom) * dpi.Y / 72.0);
        }

        /// <summary>
        /// Runs a command on an image given the resolution <paramref name="resX"/> x
        /// <paramref name="resY"/> (when above 0); with <paramref name="convertToBW"/> a result whose
        /// content is black and white is stored as 1 bit. Returns the result, which may be the image itself.
        /// </summary>
        public static AtalaImage ApplyCommand(ImageCommand command, AtalaImage image, bool convertToBW, int resX, int resY)
        {
            if (resX > 0 && resY > 0)
                image.Resolution = new Dpi(resX, resY, ResolutionUnit.DotsPerInch);
            AtalaImage result = command == null ? image : command.Apply(image).Image ?? image;
            if (convertToBW && result.PixelFormat != PixelFormat.Pixel1bppIndexed && ActualColorDepth(result, false) == 1)
            {
                AtalaImage bw = result.GetChangedPixelFormat(PixelFormat.Pixel1bppIndexed);
                if (!ReferenceEquals(result, image))
                    result.Dispose();
                result = bw;
            }
            return result;
        }

        /// <summary>Runs a command on an image as it is; returns the result, which may be the image itself.</summary>
        public static AtalaImage ApplyCommand(ImageCommand command, AtalaImage image)
        {
            return ApplyCommand(command, image, false, 0, 0);
        }

        /// <summary>Where a mouse event falls on the viewer's image, in image pixels (scroll and zoom taken out).</summary>
        public static Point GetImageCoordinates(System.Windows.Input.MouseButtonEventArgs e, AtalaImageViewer viewer)
        {
            Point place = e.GetPosition(viewer);
            return new Point((place.X + viewer.ScrollPosition.X) / viewer.Zoom, (place.Y + viewer.ScrollPosition.Y) / viewer.Zoom);
        }
    }
}
