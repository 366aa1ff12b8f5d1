/*
 * Defines the Imprinting wizard page and its view model over UserSettings.
 */
using System.ComponentModel;
using Simple.ControlLibrary.Wizard.Models;

namespace Simple.Settings.Wizard
{
    public partial class WizardImprinting
    {
        public WizardImprinting()
        {
            InitializeComponent();
        }
    }

    class WizardImprintingVM : WizardStepViewModelBase<UserSettings>
    {
        public WizardImprintingVM(UserSettings u):base(u)
        {
            // The step marks itself current as soon as it is created.
            IsCurrentStep = true;
        }

        public override string DisplayName
        {
            get {return "Imprinting"; }
        }
        /// <summary>
        /// Always true, so this step never stops the wizard from moving on.
        /// </summary>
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
