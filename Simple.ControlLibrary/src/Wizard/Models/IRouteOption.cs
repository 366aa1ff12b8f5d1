using System;
using System.Collections.Generic;

namespace Simple.ControlLibrary.Wizard.Models
{
    /// <summary>
    /// A choice that decides the wizard's route: while it is selected, the steps whose views it
    /// names are left out.
    /// </summary>
    public interface IRouteOption
    {
        bool IsSelected { get; }

        List<Type> ViewTypesToSkip { get; }
    }
}
