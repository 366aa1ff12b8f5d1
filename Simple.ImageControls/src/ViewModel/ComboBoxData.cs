/*
 * Combo-box view model: text-box state plus a public item list.
 */
namespace Simple.ImageControls.ViewModel
{
    public class ComboBoxData : TextBoxData
    {        
        /// <summary>
        /// This is a plain field, so assigning a new list raises no change notification.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> ItemsSource;
    }
}
