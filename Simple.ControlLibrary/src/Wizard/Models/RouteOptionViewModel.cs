using System;
using System.Collections.Generic;

namespace Simple.ControlLibrary.Wizard.Models
{
    /// <summary>An option that, once selected, skips the steps showing the views it names.</summary>
    public class RouteOptionViewModel<T> : OptionViewModel<T>, IRouteOption
    {
        public RouteOptionViewModel(T value, int sortValue)
            : base(value, sortValue)
        {
            ViewTypesToSkip = new List<Type>();
        }

        public List<Type> ViewTypesToSkip { get; set; }
    }
}
