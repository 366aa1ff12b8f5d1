/*
 * A modal window for drawing one rectangular zone on a page image. The constructor keeps the
 * starting rectangle in private fields and copies it into the bindable Zone properties, which the
 * XAML binds to through DataContext. Setting ImageFile pushes the path into the zoner control.
 * When the window closes without zoner.SaveZoneValues set, the Zone properties go back to the
 * starting rectangle, so callers reading them afterwards get either the drawn zone or the original
 * one.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for DrawFieldZone.xaml
    /// </summary>
    public partial class DrawFieldZone : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for ImageFile, kept as a path string and forwarded to zoner.Image on each
        /// set.
        /// </summary>
        string _ImageFile = string.Empty;
        /// <summary>
        /// The starting rectangle, which Window_Closing restores when the zone is not saved.
        /// </summary>
        int _x;
        int _y;
        int _w;
        int _h;
        int _ZoneX;
        int _ZoneY;
        int _ZoneW;
        int _ZoneH;
        int _PageNumber;
        /// <summary>
        /// A zero-sized zone at the origin is the default, and resolution defaults to 300 and goes
        /// straight to the zoner control.
        /// </summary>
        public DrawFieldZone(int initX = 0, int initY = 0, int initW = 0, int initH = 0, int resolution = 300)
        {
            InitializeComponent();
            // Makes the window its own binding source, so the XAML can bind to ImageFile and the
            // Zone properties.
            DataContext = this; ;

            _x = initX;
            _y = initY;
            _w = initW;
            _h = initH;
            ZoneX = _x;
            ZoneY = _y;
            ZoneW = _w;
            ZoneH = _h;
            zoner.Resolution = resolution;

        }
        public event PropertyChangedEventHandler PropertyChanged;

        public string ImageFile
        {
            get
            {
                return _ImageFile;
            }
            set
            {
                _ImageFile = value;
                // Raises change notification before handing the path to zoner, so bound controls
                // and the zoner both see the new file.
                NotificationExtensions.Notify(PropertyChanged, () => ImageFile);
                zoner.Image = _ImageFile;
            }
        }


        public int ZoneX
        {
            get { return _ZoneX; }
            set
            {
                _ZoneX = value;
                NotificationExtensions.Notify(PropertyChanged, () => ZoneX);
            }
        }

        public int ZoneY
        {
            get { return _ZoneY; }
            set
            {
                _ZoneY = value;
                NotificationExtensions.Notify(PropertyChanged, () => ZoneY);
            }
        }

        public int ZoneW
        {
            get { return _ZoneW; }
            set
            {
                _ZoneW = value;
                NotificationExtensions.Notify(PropertyChanged, () => ZoneW);
            }
        }

        public int ZoneH
        {
            get { return _ZoneH; }
            set
            {
                _ZoneH = value;
                NotificationExtensions.Notify(PropertyChanged, () => ZoneH);
            }
        }

        /// <summary>
        /// Only stored and notified here; it is not passed to zoner.
        /// </summary>
        public int PageNumber
        {
            get { return _PageNumber; }
            set
            {
                _PageNumber = value;
                NotificationExtensions.Notify(PropertyChanged, () => PageNumber);
            }
        }





        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A discarded zone resets all four Zone properties, so callers reading ZoneX and the
            // others after closing get back the starting values.
            if (!zoner.SaveZoneValues)
            {
                ZoneX = _x;
                ZoneY = _y;
                ZoneW = _w;
                ZoneH = _h;

            }

        }
    }
}
