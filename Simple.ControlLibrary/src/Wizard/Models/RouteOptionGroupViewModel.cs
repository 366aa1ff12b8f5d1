using System.Collections.ObjectModel;

namespace Simple.ControlLibrary.Wizard.Models
{
    /// <summary>The route options of one step under a caption (bound by RouteOptionGroupView).</summary>
    public class RouteOptionGroupViewModel<T>
    {
        public RouteOptionGroupViewModel(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }

        public ReadOnlyCollection<RouteOptionViewModel<T>> RouteOptionViewModels { get; set; }
    }
}
