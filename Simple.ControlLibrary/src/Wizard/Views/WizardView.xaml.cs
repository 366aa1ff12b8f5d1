/*
 * Hosts a wizard view model: follows the control's DataContext, listens to the wizard's property
 * changes, and builds a fresh view for each new current step. The Back, Next, Apply, Cancel and
 * step buttons forward to the wizard's moves, and the wizard decides whether a move happens.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary.Wizard.Models;

namespace Simple.ControlLibrary.Wizard.Views
{
    /// <summary>
    /// Hosts a wizard: shows the current step's view (a new instance of its view type, bound to
    /// the step's view model), the step buttons and Back/Next/Apply/Cancel.
    /// </summary>
    public partial class WizardView : UserControl
    {
        private IWizardViewModel _wizard;
        private object _shownViewModel;

        public WizardView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooks the previous wizard first, so a replaced wizard can no longer change what
            // this control shows.
            if (_wizard != null) _wizard.PropertyChanged -= OnWizardChanged;
            _wizard = DataContext as IWizardViewModel;
            if (_wizard != null) _wizard.PropertyChanged += OnWizardChanged;
            ShowStep();
        }

        private void OnWizardChanged(object sender, PropertyChangedEventArgs e)
        {
            // Notify raises every property name together, so the view is rebuilt only when the
            // current view model changes.
            if (e.PropertyName == "CurrentViewModel") ShowStep();
            if (e.PropertyName == "IsLastStep") cmdNext.Content = _wizard.IsLastStep ? "Finish" : "Next >";
        }

        private void ShowStep()
        {
            object viewModel = _wizard == null ? null : _wizard.CurrentViewModel;
            // Skips the rebuild when the same view model is already on screen, so the step's view
            // and its entries survive each Notify round.
            if (ReferenceEquals(viewModel, _shownViewModel) && stepHost.Content != null) return;
            _shownViewModel = viewModel;
            if (viewModel == null)
            {
                stepHost.Content = null;
                return;
            }
            // The step's view type needs a parameterless constructor and must be a
            // FrameworkElement, or this line throws.
            FrameworkElement view = (FrameworkElement)Activator.CreateInstance(_wizard.CurrentViewType);
            view.DataContext = viewModel;
            stepHost.Content = view;
            cmdNext.Content = _wizard.IsLastStep ? "Finish" : "Next >";
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            _wizard.MovePrevious();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // MoveNext returns false only for an invalid step; on the last step it closes the
            // wizard and returns true.
            if (!_wizard.MoveNext()) Dialogs.MsgBox("Please complete this step before going on.", "Wizard");
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (!_wizard.Apply()) Dialogs.MsgBox("Please complete this step before applying.", "Wizard");
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _wizard.Cancel();
        }

        private void Step_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the step's view model; MoveTo silently refuses steps
            // that are unvisited or off the route.
            _wizard.MoveTo(((FrameworkElement)sender).DataContext);
        }
    }
}
