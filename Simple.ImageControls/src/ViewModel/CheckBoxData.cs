/*
 * Check-box view model with one checked flag that raises PropertyChanged only when the value
 * changes.
 */
using System.ComponentModel;

namespace Simple.ImageControls.ViewModel
{
    public class CheckBoxData : ControlData
    {
        private bool _isChecked;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Assigning the same value raises no notification.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
                }
            }
        }   
    }
}
