/*
 * Color-picker view model holding one WPF color; PropertyChanged for SelectedColor fires only when
 * the new color differs.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace Simple.ImageControls.ViewModel
{
    public class ColorPickerData : ControlData
    {
        private Color _color;

        public Color SelectedColor
        {
            get { return _color; }
            set
            {
                // The Color inequality operator decides whether the value changed.
                if (_color != value)
                {
                    _color = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedColor"));
                }
            }
        }
    }
}
