/*
 * A WPF control that lets the user open or scan a multi-page image, page through it, and drag out
 * a rectangular zone that is exposed as the X, Y, W and H dependency properties. Mouse points in
 * the viewer are turned into image pixels using the scroll offset and zoom, then into zone units
 * by _zoneScale. DrawBox maps the zone back with ToImage to place one red rectangle annotation.
 * Setting Image resets paging to page 1, recomputes the scale and the image size, and redraws the
 * zone. Save and Cancel set SaveZoneValues before closing the hosting window, so the flag records
 * which button closed it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq.Expressions;

using Atalasoft.Annotate;
using Atalasoft.Annotate.Wpf;
using Atalasoft.ImageEdit;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Wpf;

using Simple.ImageEdit;
using Simple.FileFunctions;
using Simple.ControlLibrary;
using Simple.ScanControls.TWAIN;

namespace Simple.ImageControls
{
    /// <summary>
    /// Interaction logic for ZoneEditor.xaml
    /// </summary>
    public partial class ZoneEditor : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The single rectangle on screen; DrawBox replaces it and a mouse down removes it.
        /// </summary>
        private WpfRectangleAnnotation ann;
        public readonly static DependencyProperty ImageProperty = DependencyPropertyStatics.Register<string>("Image", typeof(ZoneEditor));
        public readonly static DependencyProperty XProperty = DependencyPropertyStatics.Register<int>("X", typeof(ZoneEditor));
        public readonly static DependencyProperty YProperty = DependencyPropertyStatics.Register<int>("Y", typeof(ZoneEditor));
        public readonly static DependencyProperty WProperty = DependencyPropertyStatics.Register<int>("W", typeof(ZoneEditor));
        public readonly static DependencyProperty HProperty = DependencyPropertyStatics.Register<int>("H", typeof(ZoneEditor));
        public static DependencyProperty PageNumberProperty = DependencyPropertyStatics.Register<int>("PageNumber", typeof(ZoneEditor));
        public static DependencyProperty ImageWidthProperty = DependencyPropertyStatics.Register<int>("ImageWidth", typeof(ZoneEditor));
        public static DependencyProperty ImageHeightProperty = DependencyPropertyStatics.Register<int>("ImageHeight", typeof(ZoneEditor));
        /// <summary>
        /// MouseX and MouseY hold the cursor in zone units, and each of their setters rebuilds
        /// MousePos as "x,y".
        /// </summary>
        public static DependencyProperty MouseXProperty = DependencyPropertyStatics.Register<int>("MouseX", typeof(ZoneEditor));
        public static DependencyProperty MouseYProperty = DependencyPropertyStatics.Register<int>("MouseY", typeof(ZoneEditor));
        public static DependencyProperty MousePosProperty = DependencyPropertyStatics.Register<string>("MousePos", typeof(ZoneEditor));

        /// <summary>
        /// Set to true by the save button and to false by the cancel button, just before the window
        /// closes.
        /// </summary>
        public bool SaveZoneValues = false;

        /// <summary>
        /// The parameterless constructor passes 0 to Init, and the Resolution setter stores only
        /// positive values, so 300 stays in effect.
        /// </summary>
        private int _resolution = 300;
        private AnnotationBrush ab = new AnnotationBrush(System.Drawing.Color.Transparent);
        private AnnotationPen ap = new AnnotationPen(System.Drawing.Color.Red);
        private string _Image = "";
        private int _PageCount = 0;
        private string _PageNumber = "0"; //this is text to get proper prompt value with "Page" in it
        /// <summary>
        /// Set on the first mouse down; a drag changes the zone only once this is true.
        /// </summary>
        private bool _MouseClicked = false;
        /// <summary>
        /// Fixed corner of the current drag, in zone units; the moving corner is compared against
        /// it.
        /// </summary>
        private int _anchorX = 0;
        private int _anchorY = 0;
        /// <summary>
        /// Zone units per pixel of the image shown in the viewer; 1 means the two are the same.
        /// </summary>
        private double _zoneScale = 1;
        private string _ScanFile = string.Empty;

        /// <summary>
        /// Created on the first scan and reused; it is dropped when a scan ends without producing
        /// the file.
        /// </summary>
        private TWAINScan ts;

        public ZoneEditor()
        {
            Init();
        }

        public ZoneEditor(int resolution)
        {
            Init(resolution);
        }

        public int Resolution
        {
            get { return _resolution; }
            // A non-positive value keeps the old resolution, but the stored value is still pushed
            // to both PDF decoders. If a decoder cannot be found or cast, the failure is
            // swallowed, so either decoder may be absent.
            set
            {
                if (value > 0)
                    _resolution = value;
                try
                {
                    AdvancedPdfDecoder pdfadvDecoder = (AdvancedPdfDecoder)RegisteredDecoders.GetDecoderFromType(typeof(AdvancedPdfDecoder));
                    pdfadvDecoder.Resolution = _resolution;
                }
                catch { }
                try
                {
                    Atalasoft.Imaging.Codec.Pdf.PdfDecoder pdfDecoder = (Atalasoft.Imaging.Codec.Pdf.PdfDecoder)RegisteredDecoders.GetDecoderFromType(typeof(Atalasoft.Imaging.Codec.Pdf.PdfDecoder));
                    pdfDecoder.Resolution = _resolution;
                }
                catch { }
            }
        }

        /// <summary>
        /// General class constructor.  Initializes Atalasoft imaging and initializes
        /// the window.
        /// </summary>
        private void Init(int resolution = 0)
        {
            AtalasoftLicensing.Ensure();
            // Licensing is ensured before InitializeComponent builds the imaging controls declared
            // in the XAML.
            InitializeComponent();

            // Bindings inside ZoneGrid resolve against this control's own properties.
            ZoneGrid.DataContext = this;

            // The viewer stays hidden until an image is loaded successfully.
            ataAnno.Visibility = Visibility.Hidden;
            ataAnno.ImageViewer.CanContentScroll = true;
            // With auto zoom off, Zoom changes only through the zoom buttons, and the
            // mouse-to-image mapping can divide by it directly.
            ataAnno.ImageViewer.AutoZoom = AutoZoomMode.None;
            ataAnno.ImageViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            ataAnno.ImageViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;

            // The decoder list is shared, so a PdfDecoder is added only when none is registered
            // yet; repeated construction adds no duplicates.
            if (RegisteredDecoders.Decoders.OfType<Atalasoft.Imaging.Codec.Pdf.PdfDecoder>().Count() == 0)
                RegisteredDecoders.Decoders.Add(new Atalasoft.Imaging.Codec.Pdf.PdfDecoder());

            // Runs after the decoder registration so that the setter's PdfDecoder lookup can find
            // it.
            Resolution = resolution;
        }

        /// <summary>
        /// Event handler for INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the path to the image.
        /// </summary>
        public string Image
        {
            get { return (string)GetValue(ImageProperty); }
            set
            {
                // Assigning the same path again does nothing, and a path that is not an existing
                // file is silently ignored.
                if (value != _Image)
                {
                    try
                    {
                        if (File.Exists(value))
                        {
                            // The frame count is read before any field changes, so if reading
                            // fails the catch below leaves the previous image in place.
                            int frameCount = ImageInfoCache.GetOrThrow(value).FrameCount;
                            _Image = value;
                            SetValue(ImageProperty, value);

                            PageCount = frameCount;
                            // Forcing the stored page to 0 makes the PageNumber setter treat 1 as
                            // a new value, so page 1 is opened even when the previous file was
                            // also on page 1.
                            SetValue(PageNumberProperty, 0);
                            PageNumber = 1;

                            UpdateZoneScale(0);
                            // Image size is published in zone units; for example, a
                            // 1275-pixel-wide viewer image at scale 2.0 gives ImageWidth 2550.
                            ImageHeight = ToZone(ataAnno.ImageViewer.Image.Height);
                            ImageWidth = ToZone(ataAnno.ImageViewer.Image.Width);

                            ataAnno.Visibility = Visibility.Visible;

                            // Redraws the existing zone on the new image when it has a positive
                            // width and height.
                            DrawBox();

                            PropertyChanged.Notify(() => this.Image);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Gets or sets the X value.
        /// </summary>
        public int X
        {
            get { return (int)GetValue(XProperty); }
            set
            {
                SetValue(XProperty, value);
                // Only X raises PropertyChanged here; Y, W and H rely on dependency property
                // change notification alone.
                PropertyChanged.Notify(() => this.X);
            }
        }

        /// <summary>
        /// Gets or sets the Y value.
        /// </summary>
        public int Y
        {
            get { return (int)GetValue(YProperty); }
            set { SetValue(YProperty, value); }
        }

        /// <summary>
        /// Gets or sets the width value.
        /// </summary>
        public int W
        {
            get { return (int)GetValue(WProperty); }
            set { SetValue(WProperty, value); }
        }

        /// <summary>
        /// Gets or sets the height value.
        /// </summary>
        public int H
        {
            get { return (int)GetValue(HProperty); }
            set { SetValue(HProperty, value); }
        }

        /// <summary>
        /// Gets or sets the number of pages in the document.
        /// </summary>
        public int PageCount
        {
            get { return _PageCount; }
            set
            {
                if (value != _PageCount)
                {
                    _PageCount = value;
                    PropertyChanged.Notify(() => this.PageCount);
                }
            }
        }

        /// <summary>
        /// Gets or sets the page number of the document.
        /// </summary>
        public string sPageNumber
        {
            get { return _PageNumber; }
            set
            {
                // Numeric text is passed to PageNumber. Other text re-applies the current page,
                // which still raises the sPageNumber notification, so a bound text box reverts;
                // for example, "abc" on page 3 shows "3" again without reopening anything.
                if (value != _PageNumber)
                {
                    int newValue = 0;
                    if (int.TryParse(value, out newValue))
                    {
                        PageNumber = newValue;
                    }
                    else
                    {
                        if (int.TryParse(_PageNumber, out newValue))
                        {
                            PageNumber = newValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the page number of the document.
        /// </summary>
        public int PageNumber
        {
            get { return (int)GetValue(PageNumberProperty); }
            set
            {
                try
                {
                    // Same, out-of-range or non-positive pages skip the reopen but still notify
                    // sPageNumber. For example, PageCount 4 on page 1: a step down to 0 is
                    // rejected and the page stays 1.
                    if (value != (int)GetValue(PageNumberProperty) && value > 0 && value <= PageCount)
                    {
                        // The viewer's frames are zero-based while PageNumber starts at 1.
                        ataAnno.Open(_Image, value - 1);
                        SetValue(PageNumberProperty, value);
                        _PageNumber = value.ToString();

                        // The scale is recomputed for each frame, since pages in one file can have
                        // different sizes.
                        UpdateZoneScale(value - 1);
                    }

                    PropertyChanged.Notify(() => this.sPageNumber);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Gets or sets the image width.
        /// </summary>
        public int ImageWidth
        {
            get { return (int)GetValue(ImageWidthProperty); }
            set { SetValue(ImageWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets the image height.
        /// </summary>
        public int ImageHeight
        {
            get { return (int)GetValue(ImageHeightProperty); }
            set { SetValue(ImageHeightProperty, value); }
        }

        /// <summary>
        /// Gets or sets the X-coordinate of the cursor position.
        /// </summary>
        public int MouseX
        {
            get { return (int)GetValue(MouseXProperty); }
            set 
            { 
                SetValue(MouseXProperty, value);
                // The text is built from the current values of both coordinates, so it stays in
                // step whichever coordinate changed.
                MousePos = string.Format("{0},{1}", MouseX, MouseY);
            }
        }

        /// <summary>
        /// Gets or sets the Y-coordinate of the cursor position.
        /// </summary>
        public int MouseY
        {
            get { return (int)GetValue(MouseYProperty); }
            set 
            { 
                SetValue(MouseYProperty, value);
                MousePos = string.Format("{0},{1}", MouseX, MouseY);
            }
        }

        /// <summary>
        /// Gets or sets the cursor position.
        /// </summary>
        public string MousePos
        {
            get { return (string)GetValue(MousePosProperty); }
            set { SetValue(MousePosProperty, value); }
        }

        private void ataImage_MouseMove(object sender, MouseEventArgs e)
        {
            // The point is relative to the viewer control, before scroll and zoom are taken into
            // account.
            System.Windows.Point _move = e.GetPosition(ataAnno);
            SetPosition(_move, false);
            if ((e.LeftButton == MouseButtonState.Pressed) && _MouseClicked)
            {
                // Viewer point plus scroll offset, divided by zoom, gives an image pixel that
                // ToZone then scales. For example, point 100, scroll 200 and zoom 0.5 give 600
                // image pixels; at scale 2 that is 1200.
                int tX = ToZone((_move.X + ataAnno.ImageViewer.ScrollPosition.X) / ataAnno.ImageViewer.Zoom);
                int tY = ToZone((_move.Y + ataAnno.ImageViewer.ScrollPosition.Y) / ataAnno.ImageViewer.Zoom);

                // Min and Abs keep X and Y at the top-left corner and W and H positive when the
                // drag goes up or left of the anchor.
                X = Math.Min(_anchorX, tX);
                Y = Math.Min(_anchorY, tY);
                W = Math.Abs(tX - _anchorX);
                H = Math.Abs(tY - _anchorY);

                DrawBox();
            }
        }

        private void sPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The viewer is sized to fill the panel whenever the panel changes size.
            ataAnno.Height = e.NewSize.Height;
            ataAnno.Width = e.NewSize.Width;
        }

        private void ataAnno_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // With Draw set to true, the zone collapses to the click point with W and H at 0, so
            // DrawBox draws nothing until the mouse is dragged.
            SetPosition(e.GetPosition(ataAnno), true);
            _MouseClicked = true;
            // Removing the old rectangle means a click without a drag leaves no box on screen.
            if (ann != null)
                ann.Remove();
        }

        private void SetPosition(System.Windows.Point pos, bool Draw)
        {
            MouseX = ToZone((pos.X + ataAnno.ImageViewer.ScrollPosition.X) / ataAnno.ImageViewer.Zoom);
            MouseY = ToZone((pos.Y + ataAnno.ImageViewer.ScrollPosition.Y) / ataAnno.ImageViewer.Zoom);

            if (Draw)
            {
                _anchorX = MouseX;
                _anchorY = MouseY;
                X = MouseX;
                Y = MouseY;
                W = 0;
                H = 0;

            }
        }

        private void UpdateZoneScale(int frame)
        {
            // The scale is reset first, so a failure or a zero width below leaves 1.0 in place.
            _zoneScale = 1.0;

            try
            {
                // Width reported by the decoder for this frame, compared with the width of the
                // image in the viewer; for example, 2550 over 1275 gives 2.0.
                double zoneWidth = RegisteredDecoders.GetImageInfo(_Image, frame).Size.Width;
                double imageWidth = ataAnno.ImageViewer.Image.Width;

                if (zoneWidth > 0 && imageWidth > 0)
                {
                    _zoneScale = zoneWidth / imageWidth;
                }
            }
            catch
            {
                _zoneScale = 1.0;
            }
        }

        private int ToZone(double imagePixel)
        {
            // Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
            return (int)Math.Round(imagePixel * _zoneScale);
        }

        private double ToImage(int zonePixel)
        {
            // The negated comparison also catches NaN, so any scale that is not positive returns
            // the input unchanged.
            if (!(_zoneScale > 0))
                return zonePixel;

            return zonePixel / _zoneScale;
        }

        /// <summary>
        /// Draws a box around an area of interest.
        /// </summary>
        private void DrawBox()
        {
            // A zone with zero width or height draws nothing and leaves the current rectangle in
            // place.
            if ((W > 0) && (H > 0))
            {
                int drawX = X;
                int drawY = Y;
                // A zone touching the top or left edge is drawn from 1 instead of 0; the stored X
                // and Y keep 0.
                if (drawX == 0)
                    drawX = 1;
                if (drawY == 0)
                    drawY = 1;

                ann = new WpfRectangleAnnotation(new Rect(ToImage(drawX), ToImage(drawY), ToImage(W), ToImage(H)), ab, ap);
                // The layer is created on the first draw; later draws clear layer 0, so it never
                // holds more than one rectangle.
                if (ataAnno.Annotations.Layers.Count == 0)
                    ataAnno.Annotations.Layers.Add(new WpfLayerAnnotation());
                else
                    ataAnno.Annotations.Layers[0].Items.Clear();
                ataAnno.Annotations.Layers[0].Items.Add(ann);
                // The rectangle cannot be selected, so clicks on it do not pick it up.
                ann.CanSelect = false;
            }
        }

        /// <summary>
        /// Handles the click event on the save button.
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">Click</param>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveZoneValues = true;
            Window.GetWindow(this).Close();
        }

        private string GetImageFolder()
        {
            string imageFolder = string.Empty;

            // Dialogs start in the current image's folder, or in the default folder when no image
            // is loaded.
            if (!string.IsNullOrEmpty(_Image))
                imageFolder = Path.GetDirectoryName(_Image);
            else
                imageFolder = Folders.GetDefaultFolder(Folders.DefaultFolders.CurrentFolder);

            return imageFolder;
        }

        /// <summary>
        /// Handles the click event on the open button.
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">Click</param>
        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            // A result that is not an existing file is ignored by the Image setter.
            Image = Dialogs.OpenDialog(GetImageFolder(), "", "");
        }

        /// <summary>
        /// Handles the click event for the zoom in button.
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">Click</param>
        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            ataAnno.ImageViewer.Zoom *= 1.1;
        }

        /// <summary>
        /// Handles the click event for the zoom out button.
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">Click</param>
        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            ataAnno.ImageViewer.Zoom *= 0.9;
        }

        /// <summary>
        /// Handles the click event for the cancel button.
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">Click</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SaveZoneValues = false;
            Window.GetWindow(this).Close();
        }

        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            // The destination file is chosen first; an empty result stops before any scanner is
            // created.
            _ScanFile = Dialogs.SaveDialog(GetImageFolder(), "PDF files|*.pdf|TIFF files|*.tif", "tif");
            if (string.IsNullOrEmpty(_ScanFile))
                return;

            // The scanner is created and initialized once, with ScanDone as its completion
            // callback, and later scans reuse it.
            if (ts == null)
            {
                ts = new TWAINScan(this, null);
                ts.Initialize(ScanDone, null, null, null, null, null, null);
            }
            ts.ScanFile(_ScanFile);
        }

        private void ScanDone(object sender, EventArgs e)
        {
            // When the scan wrote the file, it is loaded and the scanner is kept. Otherwise the
            // scanner thread is closed and the scanner dropped, so the next scan creates a new
            // one.
            if (File.Exists(_ScanFile))
            {
                Image = _ScanFile;
                return;
            }
            ts.ScanCloseThread();
            ts = null;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Closes the scanner thread when the control is unloaded.
            if (ts != null)
                ts.ScanCloseThread();
        }

        private void PageUp_Click(object sender, RoutedEventArgs e)
        {
            // The PageNumber setter's range check makes stepping past the last page do nothing.
            PageNumber++;
        }

        private void PageDown_Click(object sender, RoutedEventArgs e)
        {
            // Stepping below page 1 is likewise rejected by the setter.
            PageNumber--;
        }
    }
}
