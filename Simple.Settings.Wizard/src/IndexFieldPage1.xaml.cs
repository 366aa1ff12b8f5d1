using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary.Wizard.Models;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for IndexFieldPage1.xaml
    /// </summary>
    public partial class IndexFieldPage1 : UserControl
    {
        /// <summary>
        /// Static, so every IndexFieldPage1 instance shares these indexes and IsFieldLoaded.
        /// </summary>
        static int _SelectedIndex = -1;
        static int _DeSelectedIndex = -1;
        
        public IndexFieldPage1()
        {
            InitializeComponent();
            _SelectedIndex = -1;
            _DeSelectedIndex = -1;



            if (IsFieldLoaded)
            {
                wiz.SelectedIndex = SelectedIndex;
            }
            else
            {
                wiz.SelectedIndex = -1;
            }

            IsFieldLoaded = true;
        }

        /// <summary>
        /// Setting a new value moves the old one into DeSelectedIndex, so the selection handler
        /// knows which option to clear; setting the same value changes nothing.
        /// </summary>
        public static int SelectedIndex
        {
            get { return _SelectedIndex; }
            set
            {
                if (value != _SelectedIndex)
                {
                    DeSelectedIndex = _SelectedIndex;
                    _SelectedIndex = value;
                }
            }
        }

        static int DeSelectedIndex
        {
            get { return _DeSelectedIndex; }
            set
            {
                _DeSelectedIndex = value;
            }
        }

        /// <summary>
        /// Stays true after the first page is built, so later instances take the first branch of
        /// the constructor.
        /// </summary>
        static bool IsFieldLoaded { get; set; }


        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo =  sender as ComboBox;
            

            //Prevent Clearing Selection
            if(combo.SelectedItem == null)
            {
                return;
            }

            SelectedIndex = combo.SelectedIndex;

            var option = combo.SelectedItem as RouteOptionViewModel<FieldType>;
            option.IsSelected = true;
            
            //Clear previous Selection
            if (SelectedIndex != DeSelectedIndex && DeSelectedIndex >= 0)
            {
                if(combo.Items.Count > 1)
                {
                    if(combo.Items.Count - 1 >= DeSelectedIndex)
                    {
                        var unSelect = (RouteOptionViewModel<FieldType>)combo.Items[DeSelectedIndex];
                        unSelect.IsSelected = false;
                    }

                }
            }
        }

        /// <summary>
        /// Puts the combo on the option already marked IsSelected; if several are marked, the last
        /// one wins.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            int count = 0;
            foreach (var item in wiz.Items)
            {
                RouteOptionViewModel<FieldType> i = (RouteOptionViewModel<FieldType>)item;

                if (i.IsSelected)
                {
                    wiz.SelectedIndex = count;
                }
                count++;

            }
        }
    }
}
