using System;

namespace Simple.ControlLibrary.Wizard.Models
{
    /// <summary>A wizard step: its view model and the type of the view that shows it.</summary>
    public class CompleteStep<T>
    {
        public WizardStepViewModelBase<T> ViewModel { get; set; }

        public Type ViewType { get; set; }

        /// <summary>Whether the user has reached the step, so its step button may open it.</summary>
        public bool Visited { get; set; }
    }
}
