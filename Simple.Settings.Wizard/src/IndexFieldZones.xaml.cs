/*
 * A wizard page for zones and autocorrect replacements. Double-clicking a replacement opens an
 * edit dialog and puts the edited pair back into the bound list.
 */
using Simple.ControlLibrary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for IndexFieldZones.xaml
    /// </summary>
    public partial class IndexFieldZones : UserControl
    {
        public IndexFieldZones()
        {
            InitializeComponent();
            try
            {
                // OverrideMetadata throws if the metadata for DependencyObject has already been
                // overridden, as it is when a second page is built; the empty catch lets later
                // instances load. The value sets tooltips to stay for 10000 ms.
                ToolTipService.ShowDurationProperty.OverrideMetadata(
                 typeof(DependencyObject), new FrameworkPropertyMetadata(10000));
            }
            catch { }

        }

        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListBox listBox = (ListBox)sender;

            if (listBox.SelectedIndex != -1)
            {
                ReplacePair rec = (ReplacePair)listBox.SelectedItem;
                // The list's ItemsSource must be an ObservableCollection of ReplacePair for this
                // cast to work.
                ObservableCollection<ReplacePair> list = (ObservableCollection<ReplacePair>)listBox.ItemsSource;
                list.Remove(rec);
                // The edited pair is appended, so it moves to the end of the list.
                list.Add(Dialogs.EditReplacement(rec.findValue, rec.replaceValue));

            }
        }
    }
}
