/*
 * File Input step: the control only loads its XAML, and its view model marks itself current and
 * reports valid in every case, so this step never stops the user moving on.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary.Wizard.Models;

namespace Simple.Settings.Wizard
{
   /// <summary>
   /// Interaction logic for WizardFileInput.xaml
   /// </summary>
   public partial class WizardFileInput : UserControl
   {
      public WizardFileInput()
      {
         InitializeComponent();
      }
   }

   class WizardFileInputVM : WizardStepViewModelBase<UserSettings>
   {
      public WizardFileInputVM(UserSettings u) : base(u)
      {
         IsCurrentStep = true;
      }

      public override string DisplayName
      {
         get { return "File Input"; }
      }

      public override bool IsValid()
      {
         return true;
      }

      protected override void OnPropertyChanged(string propertyName)
      {
         base.OnPropertyChanged(propertyName);
      }
   }
}
