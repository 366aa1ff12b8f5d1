using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Simple.ControlLibrary.Wizard.Models
{
    /// <summary>What <see cref="Views.WizardView"/> shows and calls, whatever the business object.</summary>
    public interface IWizardViewModel : INotifyPropertyChanged
    {
        /// <summary>View model of the step shown.</summary>
        object CurrentViewModel { get; }

        /// <summary>Type of the view that shows the current step.</summary>
        Type CurrentViewType { get; }

        /// <summary>View models of the steps on the route, in order.</summary>
        IList<object> RouteViewModels { get; }

        bool StepButtonsVisible { get; }

        bool CanMovePrevious { get; }

        bool IsLastStep { get; }

        /// <summary>Whether someone listens to Apply.</summary>
        bool CanApply { get; }

        bool MoveNext();

        void MovePrevious();

        bool MoveTo(object stepViewModel);

        void Cancel();

        bool Apply();
    }

    /// <summary>
    /// The wizard: its steps over one business object, the route through them that the selected
    /// route options leave, and the moves between them. A step is left only when it is valid;
    /// Next on the last step finishes the wizard.
    /// </summary>
    public class WizardViewModel<T> : IWizardViewModel where T : new()
    {
        private List<CompleteStep<T>> _steps = new List<CompleteStep<T>>();
        private List<CompleteStep<T>> _route = new List<CompleteStep<T>>();
        private readonly HashSet<Type> _added = new HashSet<Type>();
        private readonly HashSet<Type> _removed = new HashSet<Type>();
        private CompleteStep<T> _current;

        public WizardViewModel()
        {
            BusinessObject = new T();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised when the wizard is finished or cancelled (see <see cref="Canceled"/>).</summary>
        public event EventHandler RequestClose;

        /// <summary>Raised when the user applies the settings without going through the steps.</summary>
        public event EventHandler RequestApply;

        public T BusinessObject { get; set; }

        /// <summary>True when the wizard was closed by Cancel.</summary>
        public bool Canceled { get; private set; }

        public bool StepButtonsVisible { get; private set; }

        /// <summary>The steps on the route, in order.</summary>
        public IList<CompleteStep<T>> Steps
        {
            get { return _route.AsReadOnly(); }
        }

        public CompleteStep<T> CurrentStep
        {
            get { return _current; }
        }

        public object CurrentViewModel
        {
            get { return _current == null ? null : _current.ViewModel; }
        }

        public Type CurrentViewType
        {
            get { return _current == null ? null : _current.ViewType; }
        }

        public IList<object> RouteViewModels
        {
            get { return _route.Select(s => (object)s.ViewModel).ToList(); }
        }

        public bool CanMovePrevious
        {
            get { return _route.IndexOf(_current) > 0; }
        }

        public bool IsLastStep
        {
            get { return _current != null && _route.IndexOf(_current) == _route.Count - 1; }
        }

        public bool CanApply
        {
            get { return RequestApply != null; }
        }

        /// <summary>Takes the wizard's steps and opens the first visited one (else the first).</summary>
        public void ProvideSteps(List<CompleteStep<T>> steps)
        {
            _steps = steps ?? new List<CompleteStep<T>>();
            _route = BuildRoute();
            CompleteStep<T> first = _route.FirstOrDefault(s => s.Visited) ?? _route.FirstOrDefault();
            Show(first);
        }

        /// <summary>
        /// Works out the route again from the selected route options. Steps added or removed by
        /// <see cref="AddStep"/>/<see cref="RemoveStep"/> stay so only when <paramref name="keepAddedSteps"/> is true.
        /// </summary>
        public void RecalculateLists(bool keepAddedSteps)
        {
            if (!keepAddedSteps)
            {
                _added.Clear();
                _removed.Clear();
            }
            _route = BuildRoute();
            Notify();
        }

        /// <summary>Shows the step buttons; every step of the route may then be opened directly.</summary>
        public void ShowStepButtons()
        {
            StepButtonsVisible = true;
            foreach (CompleteStep<T> step in _steps) step.Visited = true;
            Notify();
        }

        /// <summary>Puts the step showing <paramref name="viewType"/> on the route, whatever the options skip.</summary>
        public void AddStep(Type viewType)
        {
            _removed.Remove(viewType);
            _added.Add(viewType);
            RecalculateLists(true);
        }

        /// <summary>Takes the step showing <paramref name="viewType"/> off the route.</summary>
        public void RemoveStep(Type viewType)
        {
            _added.Remove(viewType);
            _removed.Add(viewType);
            RecalculateLists(true);
        }

        /// <summary>Leaves a valid step for the next one on the route; on the last step, finishes. False when the step is not valid.</summary>
        public bool MoveNext()
        {
            if (_current != null && !_current.ViewModel.IsValid()) return false;
            _route = BuildRoute();
            int index = _route.IndexOf(_current);
            if (index + 1 >= _route.Count)
            {
                Close(false);
                return true;
            }
            Show(_route[index + 1]);
            return true;
        }

        public void MovePrevious()
        {
            _route = BuildRoute();
            int index = _route.IndexOf(_current);
            if (index > 0) Show(_route[index - 1]);
        }

        /// <summary>Opens a visited step of the route, when the current one is valid.</summary>
        public bool MoveTo(object stepViewModel)
        {
            CompleteStep<T> step = _route.FirstOrDefault(s => ReferenceEquals(s.ViewModel, stepViewModel));
            if (step == null || !step.Visited || (_current != null && !_current.ViewModel.IsValid())) return false;
            Show(step);
            return true;
        }

        public void Cancel()
        {
            Close(true);
        }

        /// <summary>Raises <see cref="RequestApply"/> when the current step is valid.</summary>
        public bool Apply()
        {
            if (_current != null && !_current.ViewModel.IsValid()) return false;
            Canceled = false;
            EventHandler handler = RequestApply;
            if (handler != null) handler(this, EventArgs.Empty);
            return true;
        }

        private void Close(bool canceled)
        {
            Canceled = canceled;
            EventHandler handler = RequestClose;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private List<CompleteStep<T>> BuildRoute()
        {
            HashSet<Type> skip = new HashSet<Type>(_removed);
            foreach (CompleteStep<T> step in _steps)
            {
                foreach (IRouteOption option in step.ViewModel.RouteOptions.Where(o => o.IsSelected && o.ViewTypesToSkip != null))
                {
                    skip.UnionWith(option.ViewTypesToSkip);
                }
            }
            skip.ExceptWith(_added);
            // The step shown stays on the route until the user leaves it.
            return _steps.Where(s => s == _current || !skip.Contains(s.ViewType)).ToList();
        }

        private void Show(CompleteStep<T> step)
        {
            _current = step;
            if (step != null) step.Visited = true;
            _route = BuildRoute();
            Notify();
        }

        private void Notify()
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null) return;
            foreach (string name in new[] { "CurrentStep", "CurrentViewModel", "CurrentViewType", "Steps", "RouteViewModels", "StepButtonsVisible", "CanMovePrevious", "IsLastStep", "CanApply" })
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
