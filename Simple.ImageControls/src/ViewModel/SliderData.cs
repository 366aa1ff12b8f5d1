/*
 * Slider view model with an integer Value that raises PropertyChanged only when it changes.
 */
using System.ComponentModel;

namespace Simple.ImageControls.ViewModel
{
    public class SliderData : ControlData
    {  
        private int _value;

        public int Value
        {
            get { return _value; }
            set
            {
                // Assigning the same number leaves the value as is and notifies no one.
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Value"));
                }
            }
        }
    }
}
