/*
 * A dictionary-matching wizard page whose field-mapping combo box is filled by
 * IndexFieldPage2.LoadFieldMapping each time its drop-down opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for IndexFieldDict.xaml
    /// </summary>
    public partial class IndexFieldDict : UserControl
    {
        public IndexFieldDict()
        {
            InitializeComponent();
            SetInstructions();
        }

        private void SetInstructions()
        {
        }

        private void FieldMappingCombo_DropDownOpened(object sender, EventArgs e)
        {
            // Refills the sending combo box on every opening, so the list reflects the current
            // mapping.
            IndexFieldPage2.LoadFieldMapping(sender as ComboBox);
        }
    }
}
