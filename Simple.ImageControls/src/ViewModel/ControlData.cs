using System.ComponentModel;
using System.Windows.Input;

namespace Simple.ImageControls.ViewModel
{
    /// <summary>
    /// Base of the ribbon's control view-models: a control that can be bound to and tells of its
    /// changes. Label is the text it shows, Command what it runs.
    /// </summary>
    public class ControlData : INotifyPropertyChanged
    {
        private string _label;
        private ICommand _command;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Label
        {
            get { return _label; }
            set
            {
                if (_label != value)
                {
                    _label = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Label"));
                }
            }
        }

        public ICommand Command
        {
            get { return _command; }
            set
            {
                if (_command != value)
                {
                    _command = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Command"));
                }
            }
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
