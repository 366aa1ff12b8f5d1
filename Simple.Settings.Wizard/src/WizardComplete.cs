/*
 * Final "Complete & Save Settings" step: always valid, and its view model re-raises every property
 * change of the shared UserSettings as its own, so bindings on this step refresh whenever a
 * setting changes elsewhere in the wizard.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary.Wizard.Models;
using Simple.FileFunctions;

namespace Simple.Settings.Wizard
{
   /// <summary>
   /// Interaction logic for WizardComplete.xaml
   /// </summary>
   public partial class WizardComplete : UserControl
   {
      public WizardComplete()
      {
         InitializeComponent();
      }
   }

   class WizardCompleteVM : WizardStepViewModelBase<UserSettings>
   {
      public WizardCompleteVM(UserSettings u) : base(u)
      {
         IsCurrentStep = true;
         u.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(UserPropertyChanged);
      }



      public override string DisplayName
      {
         get { return "Complete & Save Settings"; }
      }

      public override bool IsValid()
      {
         return true;
      }

      /// <summary>
      /// The property name is passed on unchanged, so only bindings on this view model whose path
      /// matches a name the settings raise are refreshed.
      /// </summary>
      protected void UserPropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         this.OnPropertyChanged(e.PropertyName);
      }

      protected override void OnPropertyChanged(string propertyName)
      {
         base.OnPropertyChanged(propertyName);
      }
   }
}
