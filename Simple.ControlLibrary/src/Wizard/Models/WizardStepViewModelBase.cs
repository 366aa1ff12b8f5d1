using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Simple.ControlLibrary.Wizard.Models
{
    /// <summary>
    /// View model of one wizard step over the business object all steps of a wizard share.
    /// </summary>
    public abstract class WizardStepViewModelBase<T> : INotifyPropertyChanged
    {
        private List<IRouteOption> _routeOptions = new List<IRouteOption>();

        protected WizardStepViewModelBase(T businessObject)
        {
            BusinessObject = businessObject;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public T BusinessObject { get; private set; }

        /// <summary>The step title.</summary>
        public abstract string DisplayName { get; }

        public bool IsCurrentStep { get; set; }

        /// <summary>Whether the step's entries let the user leave it.</summary>
        public abstract bool IsValid();

        /// <summary>The route option of this step that is selected; null when none is.</summary>
        protected IRouteOption RouteOptionGroup
        {
            get { return RouteOptions.FirstOrDefault(o => o.IsSelected); }
        }

        /// <summary>The step's route options, whose selection decides which later steps are shown.</summary>
        internal IEnumerable<IRouteOption> RouteOptions
        {
            get { return _routeOptions ?? Enumerable.Empty<IRouteOption>(); }
        }

        protected void SetRouteOptionGroup(List<IRouteOption> options)
        {
            _routeOptions = options ?? new List<IRouteOption>();
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
