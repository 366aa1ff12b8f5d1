using System.ComponentModel;

namespace Simple.ImageControls.ViewModel
{
    /// <summary>
    /// Base of the ribbon's control view-models: a control that can be bound to and tells of its
    /// changes.
    /// </summary>
    public class ControlData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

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
