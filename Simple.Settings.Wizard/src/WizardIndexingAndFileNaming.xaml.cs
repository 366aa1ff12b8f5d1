using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Simple.ControlLibrary; 
using Simple.ControlLibrary.Wizard.Models; 
using Simple.FileFunctions;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for WizardIndexingAndFileNaming.xaml: the job's index fields, each added or
    /// edited in the Index Field Wizard.
    /// </summary>
    public partial class WizardIndexingAndFileNaming : UserControl
    {
        public WizardIndexingAndFileNaming()
        {
            InitializeComponent();
        }

        private void cmdAdd_Click(object sender, RoutedEventArgs e)
        {
            IndexField field = new IndexField();
            if (EditField(field))
            {
                WizardReferences.UserSettingsRef.ConfigFile.Job.Index.FieldList.Add(field);
            }
        }

        private void cmdEdit_Click(object sender, RoutedEventArgs e)
        {
            IndexField field = FieldList.SelectedItem as IndexField;
            if (field != null)
            {
                EditField(field);
                FieldList.Items.Refresh();
            }
        }

        private void cmdRemove_Click(object sender, RoutedEventArgs e)
        {
            IndexField field = FieldList.SelectedItem as IndexField;
            if (field != null)
            {
                WizardReferences.UserSettingsRef.ConfigFile.Job.Index.FieldList.Remove(field);
            }
        }

        // The PDF bookmark settings of the job's index.
        private void cmdBookmarks_Click(object sender, RoutedEventArgs e)
        {
            new PDFBookmarkDialog(WizardReferences.UserSettingsRef.ConfigFile.Job.Index) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        // The Index Field Wizard edits the field in place; false when it was cancelled.
        private bool EditField(IndexField field)
        {
            IndexFieldMainWindow wizard = new IndexFieldMainWindow(field, WizardReferences.UserSettingsRef.ConfigFile.Job.Database) { Owner = Window.GetWindow(this) };
            wizard.ShowDialog();
            return !wizard.IsCanceled;
        }
    }

    #region Models

    /// <summary>
    /// This Class is the ViewModel for the WizardIndexingAndFileNaming.xaml.
    /// This class is responsible for the simple logic to display, the validation of any complex logic, and saving the settings to the BusinessObject as need be.
    /// Set the Models Display name.
    /// Override any other methods as needed for grooming model input.
    /// </summary>
    class WizardIndexingAndFileNamingVM : WizardStepViewModelBase<UserSettings>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="u"></param>
        public WizardIndexingAndFileNamingVM(UserSettings u) : base(u)
        {
            // Marks the step as current when the view model is built, so the wizard can start on
            // or move to this page.
            IsCurrentStep = true;
        }

        public override string DisplayName
        {
            get
            {
                return "Indexing & File Naming";
            }
        }
            
        /// <summary>
        /// Add any other validation you deem needed, however now has some
        /// </summary>
        /// <returns></returns>
        public override bool IsValid()
        {
            // Reads the shared settings reference, not this step's own BusinessObject, so at least
            // one index field must exist in the job before the wizard can pass this step.
            return WizardReferences.UserSettingsRef.ConfigFile.Job.Index.FieldList.Count > 0;
        }

        /// <summary>
        /// This method is used to groom the input as it hits the model / ViewModel
        /// </summary>
        /// <param name="propertyName"></param>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }
    }
    #endregion
}
