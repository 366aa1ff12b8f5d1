/*
 * Barcode recognition step of the wizard. The control keeps a once-only "Unknown type is slow"
 * flag, loaded from a stored setting and written back after the first warning. When the combo
 * loses focus, the control copies the selected types into the job and then checks them. A mouse-up
 * on the list box pushes a manual validity override into the view model. IsValid accepts the step
 * when there is no barcode field or a type is set, and otherwise falls back to that override.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Simple.ControlLibrary;
using Simple.ControlLibrary.Wizard.Models;

namespace Simple.Settings.Wizard
{
   /// <summary>
   /// Interaction logic for WizardBarcode.xaml
   /// </summary>
   public partial class WizardBarcode : UserControl
   {
      /// <summary>
      /// CBool of the stored "UnknownWarning" value, defaulting to "False", so a user who has
      /// already been warned never sees the message again, even in a new session.
      /// </summary>
      private bool _UnknownWarning = FileFunctions.Strings.CBool(FileFunctions.Reg32.GetVBSetting("UnknownWarning", null, "False"));

      public WizardBarcode()
      {
         InitializeComponent();
      }

      // Warns once that the Unknown barcode type is very slow.
      public void UnknownWarning()
      {
         // Contains is a substring test, so a type list that mixes "Unknown" with specific types
         // still triggers the warning.
         if (!_UnknownWarning && WizardReferences.UserSettingsRef.ConfigFile.Job.Barcode.BarcodeType.Contains("Unknown"))
         {
            // Flag and stored setting are both set before the message box, so a focus change while
            // the box is up cannot show it twice.
            _UnknownWarning = true;
            FileFunctions.Reg32.SetVBSetting("UnknownWarning", "", "True");
            Dialogs.MsgBox("Using the Unknown barcode type is very slow. Please select one or more specific types from the list. Use the Test Barcodes function to find the barcode type.");
         }
      }

      private void ComboBox_LostFocus(object sender, RoutedEventArgs e)
      {
         // The selection is written into the job first, so UnknownWarning checks the value just
         // chosen rather than the previous one.
         WizardReferences.UserSettingsRef.ConfigFile.Job.Barcode.BarcodeType = WizardReferences.UserSettingsRef.BarcodeGetSelected();
         UnknownWarning();
      }

      private void ListBox_MouseUp(object sender, MouseButtonEventArgs e)
      {
         // Any selected item forces the step valid, and an empty selection withdraws the override.
         if (((ListBox)sender).SelectedItems.Count > 0)
            ((WizardBarcodeVM)this.DataContext).SetValid(true);
         else
            ((WizardBarcodeVM)this.DataContext).SetValid(false);
      }
   }











   class WizardBarcodeVM : WizardStepViewModelBase<UserSettings>
   {
      public bool ForceValid = false;

      public WizardBarcodeVM(UserSettings u)
         : base(u)
      {
         IsCurrentStep = true;
      }

      public override string DisplayName
      {
         get { return "Barcode Recognition"; }
      }

      protected override void OnPropertyChanged(string propertyName)
      {
         base.OnPropertyChanged(propertyName);
      }

      public void SetValid(bool valid)
      {
         ForceValid = valid;
         // The override is only read inside IsValid; raising a change here lets anything bound to
         // this view model re-query.
         this.OnPropertyChanged("DisplayName");
      }

      public override bool IsValid()
      {
         // Whitespace-only BarcodeType counts as unset. Whenever the real rule passes, the
         // override is cleared so it cannot linger once it is no longer needed.
         if (this.BusinessObject.ConfigFile != null && (this.BusinessObject.HasBarcodeField == false ||
            !string.IsNullOrWhiteSpace(this.BusinessObject.ConfigFile.Job.Barcode.BarcodeType)))
         {
            ForceValid = false;
            return true;
         }

         if (ForceValid == true)
            return true;
         return false;
      }
   }
}
