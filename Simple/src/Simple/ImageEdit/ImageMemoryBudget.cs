using System;
using Atalasoft.Imaging;

namespace Simple.ImageEdit
{
    /// <summary>
    /// Decides whether an image is small enough to decode at full size,
    /// or has to be built at a smaller size.
    /// </summary>
    public static class ImageMemoryBudget
    {
        /// <summary>
        /// The most memory an opened image may take, in bytes. Values of
        /// zero or less are ignored.
        ///
        /// 1 GB in the 64-bit build and 96 MB in the 32-bit one.
        /// </summary>
        public static long MaxBytesPerImage
        {
            get { return _maxBytesPerImage; }
            set
            {
                // Values of zero or less are ignored, so the budget can never be turned off or
                // made negative.
                if (value > 0) _maxBytesPerImage = value;
            }
        }

        private static long _maxBytesPerImage = Environment.Is64BitProcess
            ? 1L * 1024 * 1024 * 1024
            : 96L * 1024 * 1024;

        /// <summary>
        /// Bytes the pixel store of an image would take, as Atalasoft
        /// lays a scanline out: each one is padded to a 32-bit boundary
        /// whatever the depth, so the width is rounded up first.
        /// </summary>
        public static long EstimateBytes(long width, long height, int bitsPerPixel)
        {
            if (width <= 0 || height <= 0) return 0;
            // When the depth is zero or negative, it is assumed to be 32 bits, the largest usual
            // depth.
            if (bitsPerPixel <= 0) bitsPerPixel = 32;

            // A 10-pixel-wide row at 1 bit is 10 bits, rounded up to 32 bits, so it takes 4 bytes.
            long stride = (width * bitsPerPixel + 31) / 32 * 4;
            return stride * height;
        }

        public static bool Exceeds(long width, long height, int bitsPerPixel)
        {
            return EstimateBytes(width, height, bitsPerPixel) > _maxBytesPerImage;
        }

        /// <summary>
        /// Cuts a render resolution so the page fits the budget.
        ///
        /// Width and height are both shrunk by the square root of the
        /// memory factor, so the area shrinks by the factor itself. A
        /// resolution already under the budget is handed back unchanged -
        /// this only ever makes a request smaller, never sharper.
        /// </summary>
        public static int ClampRenderResolution(int resolution, double pageWidthPoints, double pageHeightPoints, int bitsPerPixel = 32)
        {
            if (resolution <= 0 || pageWidthPoints <= 0 || pageHeightPoints <= 0) return resolution;

            // Points are 1/72 inch, so a 612 pt wide page at 300 dpi is 2550 pixels.
            long width = (long)Math.Ceiling(pageWidthPoints / 72.0 * resolution);
            long height = (long)Math.Ceiling(pageHeightPoints / 72.0 * resolution);

            double scale = ScaleFor(width, height, bitsPerPixel);
            if (scale >= 1.0) return resolution;

            // With a scale of 0.5, 300 dpi becomes 150; the result is never below 1.
            return Math.Max(1, (int)Math.Floor(resolution * scale));
        }

        /// <summary>
        /// The factor each side of an image of these dimensions has to be
        /// cut by to fit the budget; 1 when it already fits.
        /// </summary>
        public static double ScaleFor(long width, long height, int bitsPerPixel)
        {
            long need = EstimateBytes(width, height, bitsPerPixel);
            if (need <= 0 || need <= _maxBytesPerImage) return 1.0;

            // Needing 4 GB against a 1 GB budget gives sqrt(0.25) = 0.5 per side.
            return Math.Sqrt((double)_maxBytesPerImage / (double)need);
        }

        /// <summary>
        /// The depth Atalasoft assigns a pixel format, which is what an
        /// estimate wants when there is a real image in hand.
        /// </summary>
        public static int BitsPerPixel(PixelFormat format)
        {
            try
            {
                int depth = AtalaImage.GetPixelFormatDepth(format);
                return depth > 0 ? depth : 32;
            }
            catch
            {
                return 32;
            }
        }
    }
}
