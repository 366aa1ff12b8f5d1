/*
 * Removes blobs of a set size range from four strips along the left, top, bottom and right edges
 * of an image. Each run sizes the strips and blob limits from the current inch properties and the
 * source resolution. It then applies the four blob-removal passes together to a clone of the
 * source and returns whichever image results. VerifyProperties accepts any values, so the
 * properties can be changed between runs.
 */
using System;
using System.Drawing;

using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Document;

namespace Simple.ImageEdit
{
    // Removes hole punches near the page edges: objects between the minimum and maximum hole size
    // are blob-removed within a rim of the given margin along each edge. Sizes are in inches and
    // use each axis's own resolution, 200 dpi when the image has none.
    public class EdgeHolePunchCommand : ImageCommand
    {
        private static readonly PixelFormat[] _formats =
        {
            PixelFormat.Pixel1bppBlackIsOne,
            PixelFormat.Pixel8bppGrayscale,
            PixelFormat.Pixel24bppBgr,
            PixelFormat.Pixel32bppBgra
        };

        public double MarginInches { get; set; }
        public double MaxHoleInches { get; set; }
        public double MinHoleInches { get; set; }

        public EdgeHolePunchCommand(double marginInches, double maxHoleInches, double minHoleInches)
        {
            MarginInches = marginInches;
            MaxHoleInches = maxHoleInches;
            MinHoleInches = minHoleInches;
            ApplyToAnyPixelFormat = true;
        }

        public override PixelFormat[] SupportedPixelFormats
        {
            get { return _formats; }
        }

        protected override void VerifyProperties(AtalaImage image) { }

        protected override AtalaImage ConstructFinalImage(AtalaImage image)
        {
            return null;
        }

        protected override AtalaImage PerformActualCommand(AtalaImage source, AtalaImage dest, Rectangle imageArea, ref ImageResults results)
        {
            // A resolution of 1 or less counts as missing. For example, 0.5 inch at 300 dpi gives
            // a 150-pixel rim.
            double dpiX = source.Resolution.X > 1 ? source.Resolution.X : 200.0;
            double dpiY = source.Resolution.Y > 1 ? source.Resolution.Y : 200.0;

            // The clamp stops the rim from growing past the page. For example, 2 inches at 200 dpi
            // is 400 pixels, but on a 300-pixel-wide image the rim is 300, so the right strip
            // starts at 0 rather than -100.
            int rimX = Math.Min(source.Width, (int)Math.Round(MarginInches * dpiX));
            int rimY = Math.Min(source.Height, (int)Math.Round(MarginInches * dpiY));
            // Each axis is rounded on its own, so unequal X and Y resolutions give non-square size
            // limits.
            Size maxBlob = new Size((int)Math.Round(MaxHoleInches * dpiX), (int)Math.Round(MaxHoleInches * dpiY));
            Size minBlob = new Size((int)Math.Round(MinHoleInches * dpiX), (int)Math.Round(MinHoleInches * dpiY));

            CompositeCommand processor = new CompositeCommand();
            processor.ApplyToAnyPixelFormat = true;

            // Left, top, bottom, right rims.
            Rectangle[] regions = new Rectangle[]
            {
                new Rectangle(0, 0, rimX, source.Height),
                new Rectangle(0, 0, source.Width, rimY),
                new Rectangle(0, source.Height - rimY, source.Width, rimY),
                new Rectangle(source.Width - rimX, 0, rimX, source.Height)
            };

            // The strips overlap at the corners, so each corner is covered by two passes.
            foreach (Rectangle rimRegion in regions)
            {
                BlobRemovalCommand removal = new BlobRemovalCommand();
                removal.MaxObjectSize = maxBlob;
                removal.MinObjectSize = minBlob;
                removal.RegionOfInterest = new RegionOfInterest(rimRegion);
                processor.Commands.Add(removal);
            }

            AtalaImage working = (AtalaImage)source.Clone();
            ImageResults result = processor.Apply(working);

            // When the composite produces a new image, the clone is no longer needed and is
            // disposed. Otherwise the clone itself holds the result.
            if (!result.IsImageSourceImage)
            {
                working.Dispose();
                return result.Image;
            }

            return working;
        }
    }
}
