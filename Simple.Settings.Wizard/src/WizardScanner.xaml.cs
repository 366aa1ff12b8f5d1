/*
 * Pairs a scanner-settings wizard view, whose code only loads its XAML, with a step view model
 * titled "Scanner Settings". The view model marks itself the current step on construction and
 * always passes validation.
 */
using Simple.ControlLibrary.Wizard.Models;
using System.Windows;
using System.Windows.Controls;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for WizardScanner.xaml
    /// </summary>
    public partial class WizardScanner : UserControl
    {
        public WizardScanner()
        {
            InitializeComponent();
        }
    }
    internal class WizardScannerVM :
        ControlLibrary.Wizard.Models.WizardStepViewModelBase<UserSettings>
    {
        public WizardScannerVM(UserSettings u) : base(u)
        {
            IsCurrentStep = true;
        }
        public override string DisplayName => "Scanner Settings";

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
