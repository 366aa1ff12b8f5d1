/*
 * Converts the first page of an image file to a 24-bit bitmap, draws onto it with GDI+ each
 * annotation of each layer, then the added annotation and the optional watermark, and returns the
 * result as a source of exactly one image. Burn draws text, shapes by their kind and embedded
 * pictures; it skips any other annotation data. One acquire sets a flag that ends the sequence
 * until a reset clears it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Atalasoft.Annotate;
using Atalasoft.Annotate.UI;
using Atalasoft.Imaging;

namespace Simple.ImageEdit
{
    /// <summary>
    /// The first page of an image file with annotations burned into its pixels: the annotations of
    /// the layers, the one in <see cref="AddAnnotation"/>, and with <see cref="DemoWatermark"/> a
    /// "DEMO" mark across the page.
    /// </summary>
    public class BurnedFileImageSource : ImageSource
    {
        private readonly string _fileName;
        private readonly LayerCollection _layers;
        /// <summary>
        /// Set by LowLevelAcquire and cleared by LowLevelReset; LowLevelHasMoreImages reads it, so
        /// after one image the source reports no more.
        /// </summary>
        private bool _acquired;

        public BurnedFileImageSource(string fileName, LayerCollection layers)
        {
            _fileName = fileName;
            _layers = layers;
        }

        public bool DemoWatermark { get; set; }

        public AnnotationUI AddAnnotation { get; set; }

        /// <summary>
        /// The index is not used: frame 0 of the file is read every time.
        /// </summary>
        protected override ImageSourceNode LowLevelAcquire(int index)
        {
            _acquired = true;
            using (AtalaImage page = new AtalaImage(_fileName, 0, null))
            using (AtalaImage rgb = page.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr))
            using (Bitmap bitmap = rgb.ToBitmap())
            {
                // Gives g.DpiY the page's resolution, which Burn uses to turn font points into
                // pixels: 12 pt at 300 dpi is 12 * 300 / 72 = 50 px.
                bitmap.SetResolution((float)page.Resolution.X, (float)page.Resolution.Y);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // A null layer collection burns no layer annotations.
                    foreach (LayerAnnotation layer in _layers ?? new LayerCollection())
                        foreach (AnnotationData data in ((LayerData)layer.Data).Items)
                            Burn(g, data, 0);
                    if (AddAnnotation != null)
                        Burn(g, AddAnnotation.Data, AddAnnotation is TextAnnotation text ? text.Rotation : 0);
                    if (DemoWatermark)
                        using (Font font = new Font(FontFamily.GenericSansSerif, bitmap.Width / 8f, GraphicsUnit.Pixel))
                            g.DrawString("DEMO", font, Brushes.Gray, bitmap.Width / 4f, bitmap.Height / 2f);
                }
                AtalaImage burned = AtalaImage.FromBitmap(bitmap, false);
                // Sets the page's resolution again on the new image built from the bitmap.
                burned.Resolution = page.Resolution;
                return new ImageSourceNode(burned);
            }
        }

        private static void Burn(Graphics g, AnnotationData data, float rotation)
        {
            // Every transform made below is undone by the Restore at the end, so no annotation
            // moves or turns the next one.
            GraphicsState state = g.Save();
            if (data is TextData text)
            {
                RectangleF bounds = text.Bounds;
                // Moves the origin to the box centre, rotates there, then steps back half the
                // size, so drawing at 0,0 fills the box turned about its centre.
                g.TranslateTransform(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
                g.RotateTransform(rotation);
                g.TranslateTransform(-bounds.Width / 2, -bounds.Height / 2);
                if (text.Fill != null && text.Fill.Color.A > 0)
                    using (Brush fill = new SolidBrush(text.Fill.Color))
                        g.FillRectangle(fill, 0, 0, bounds.Width, bounds.Height);
                using (Font font = new Font(text.Font.Name, text.Font.Size * g.DpiY / 72, GraphicsUnit.Pixel))
                    g.DrawString(text.Text, font, Brushes.Black, 0, 0);
            }
            // A shape with neither outline nor fill has no ink to burn.
            else if (data is ShapeData shape && shape.Points.Length > 0 && (shape.Outline != null || shape.Fill != null))
            {
                PointF[] p = shape.Points;
                RectangleF box = RectangleF.FromLTRB(p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y));
                // With no outline the fill colour is also the pen colour, and the pen is then 1 px
                // wide.
                Color ink = shape.Outline != null ? shape.Outline.Color : shape.Fill.Color;
                using (Pen pen = new Pen(ink, shape.Outline != null ? shape.Outline.Width : 1))
                using (Brush fill = new SolidBrush(shape.Fill != null ? shape.Fill.Color : Color.Transparent))
                {
                    if (shape.Kind == "Square")
                    {
                        g.FillRectangle(fill, box);
                        g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                    }
                    else if (shape.Kind == "Circle")
                    {
                        g.FillEllipse(fill, box);
                        g.DrawEllipse(pen, box);
                    }
                    else if (shape.Kind == "Polygon")
                    {
                        g.FillPolygon(fill, p);
                        g.DrawPolygon(pen, p);
                    }
                    else if (shape.Kind == "Line" || shape.Kind == "PolyLine" || shape.Kind == "Ink")
                        g.DrawLines(pen, p.Length > 1 ? p : new[] { p[0], p[0] });
                    else
                        // Markup: each quadrilateral (four points) highlighted, underlined or struck through.
                        for (int i = 0; i + 3 < p.Length; i += 4)
                        {
                            // Four points per quad; leftover points are ignored, so 10 points give
                            // 2 quads.
                            RectangleF quad = RectangleF.FromLTRB(p.Skip(i).Take(4).Min(q => q.X), p.Skip(i).Take(4).Min(q => q.Y), p.Skip(i).Take(4).Max(q => q.X), p.Skip(i).Take(4).Max(q => q.Y));
                            if (shape.Kind == "Highlight")
                                using (Brush mark = new SolidBrush(shape.Fill != null ? shape.Fill.Color : Color.FromArgb(120, ink)))
                                    g.FillRectangle(mark, quad);
                            else
                                g.DrawLine(pen, quad.Left, shape.Kind == "Underline" ? quad.Bottom : quad.Top + quad.Height / 2, quad.Right, shape.Kind == "Underline" ? quad.Bottom : quad.Top + quad.Height / 2);
                        }
                }
            }
            else if (data is EmbeddedImageData picture)
            {
                // A picture turns about its top left corner at Location, not about its centre.
                g.TranslateTransform(picture.Location.X, picture.Location.Y);
                g.RotateTransform(picture.Rotation);
                using (System.IO.Stream stream = picture.Image.Open())
                using (Image image = Image.FromStream(stream))
                    g.DrawImage(image, 0, 0, picture.Size.Width, picture.Size.Height);
            }
            g.Restore(state);
        }

        protected override bool LowLevelHasMoreImages() { return !_acquired; }
        /// <summary>
        /// Clears the flag so the next acquire yields the page again.
        /// </summary>
        protected override void LowLevelReset() { _acquired = false; }
        protected override int LowLevelTotalImages() { return 1; }
    }
}
