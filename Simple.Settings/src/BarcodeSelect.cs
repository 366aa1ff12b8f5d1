/*
 * Holds a named barcode choice whose nullable selection raises a property-change notification each
 * time it is set, so bound views see the new value.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Simple.Settings
{
    public class BarcodeSelect : INotifyPropertyChanged
    {
        private bool? _IsSelected; // Explicitly allow null
        public string Name { get; set; }

        public bool? IsSelected // Explicitly allow null
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                // The setter does not compare values, so setting the same value again still
                // notifies.
                PropertyChanged.Notify(() => IsSelected);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
