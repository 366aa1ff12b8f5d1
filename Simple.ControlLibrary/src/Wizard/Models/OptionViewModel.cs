using System;
using System.ComponentModel;

namespace Simple.ControlLibrary.Wizard.Models
{
    /// <summary>
    /// One choice of a wizard step: a value shown by its name, which the user selects.
    /// </summary>
    public class OptionViewModel<T> : INotifyPropertyChanged
    {
        private readonly T _value;
        private bool _isSelected;
        private bool _isEnabled = true;
        private string _disabledReason;

        public OptionViewModel(T value, int sortValue)
        {
            _value = value;
            SortValue = sortValue;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The value's name, as the steps compare it ("Multi", "None"...).</summary>
        public string DisplayName
        {
            get { return Convert.ToString(_value); }
        }

        /// <summary>The option's place in its group.</summary>
        public int SortValue { get; private set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value == _isSelected) return;
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (value == _isEnabled) return;
                _isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        /// <summary>Why the option can't be chosen (shown as its tooltip); null when it can.</summary>
        public string DisabledReason
        {
            get { return _disabledReason; }
            set
            {
                _disabledReason = value;
                OnPropertyChanged("DisabledReason");
            }
        }

        public T GetValue()
        {
            return _value;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
