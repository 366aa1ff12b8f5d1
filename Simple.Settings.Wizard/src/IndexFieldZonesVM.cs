/*
 * The view model for the "Zones & Autocorrect" wizard step; it is current as soon as it is built
 * and never blocks moving on, since IsValid always returns true.
 */
using Simple.ControlLibrary;
using Simple.ControlLibrary.Wizard.Models;

namespace Simple.Settings.Wizard
{
    class IndexFieldZonesVM : WizardStepViewModelBase<IndexFieldSettings>
    {
        public IndexFieldZonesVM(IndexFieldSettings settings) : base(settings)
        {
            IsCurrentStep = true;
        }

        public override string DisplayName
        {
            get
            {
                return "Zones & Autocorrect";
            }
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
