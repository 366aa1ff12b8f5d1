// The job processor builds the Settings Wizard from the steps' view models.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("JalnoNix")]
