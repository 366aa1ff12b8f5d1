/*
 * Wizard step where the user picks a data source type, which is then recorded in the settings. The
 * first read of WizardTypes calls CreateOptions. It builds one route option per type, each listing
 * the step views to skip, registers them with the base class as the route group, and subscribes to
 * their change events. When an option becomes selected, OptionChanged stores its value as
 * SourceType and marks the step valid.
 */
using Simple.Settings.Wizard;
using System;
using System.Collections.Generic;

namespace Simple.Settings.Wizard
{
 internal class DatasourcePage1VM : ControlLibrary.Wizard.Models.WizardStepViewModelBase<DatasourceSettings>
  {
  #region Variables
  /// <summary>
  /// Only OptionChanged sets this, and only to true, so IsValid stays false until some option has
  /// been selected.
  /// </summary>
  bool _OptionSelected = false;
  private ControlLibrary.Wizard.Models.RouteOptionGroupViewModel<DatasourceType> _WizardTypes;

  #endregion

  #region Constructor
  public DatasourcePage1VM(DatasourceSettings settings) : base(settings)
   {
   base.IsCurrentStep = true;
   }
  #endregion
  #region Properties

  public override string DisplayName
   { get { return "Data Source"; } }

  protected override void OnPropertyChanged(string propertyName)
   { base.OnPropertyChanged(propertyName); }

  public override bool IsValid()
   { return _OptionSelected; }

  public ControlLibrary.Wizard.Models.RouteOptionGroupViewModel<DatasourceType> WizardTypes
   {
   get
    {
    // The list is built once, on first access, so ShowDefault is read only at that moment.
    if (_WizardTypes == null) CreateOptions();
    return _WizardTypes;
    }
   }
  #endregion

  #region Methods

  void CreateOptions()
   {
   // The options list displayed to the user
   var options = new List<ControlLibrary.Wizard.Models.RouteOptionViewModel<DatasourceType>>();

   // Each option skips the views of the other branches. For example, choosing Access (index 1)
   // skips the SQL and DSN views, while Default (index 3) skips all three.
   options.Add(new ControlLibrary.Wizard.Models.RouteOptionViewModel<DatasourceType>(DatasourceType.SQLCompatibleDatabase, 0)
    {
    ViewTypesToSkip = new List<Type>() { typeof(DatasourceAccess), typeof(DatasourceDsn) }
    });

   options.Add(new ControlLibrary.Wizard.Models.RouteOptionViewModel<DatasourceType>(DatasourceType.MicrosoftAccess, 1)
    {
    ViewTypesToSkip = new List<Type>() { typeof(DatasourceSql), typeof(DatasourceDsn) }
    });

   options.Add(new ControlLibrary.Wizard.Models.RouteOptionViewModel<DatasourceType>(DatasourceType.ODBCDataSource, 2)
    {
    ViewTypesToSkip = new List<Type>() { typeof(DatasourceSql), typeof(DatasourceAccess) }
    });

   // See if we add the Default option to this list
   if (BusinessObject.ShowDefault)
    options.Add(new ControlLibrary.Wizard.Models.RouteOptionViewModel<DatasourceType>(DatasourceType.Default, 3)
     {
     ViewTypesToSkip = new List<Type>() { typeof(DatasourceSql), typeof(DatasourceAccess), typeof(DatasourceDsn) }
     });

   // Listen for selection changes on our RouteOptions
   foreach (var option in options)
    {
    option.PropertyChanged += OptionChanged;
    }

   // The options are copied into an IRouteOption list because SetRouteOptionGroup takes that
   // interface type.
   List<ControlLibrary.Wizard.Models.IRouteOption> o = new List<ControlLibrary.Wizard.Models.IRouteOption>();
   for (int i = 0; i < options.Count; i++)
    {
    o.Add(options[i]);
    }
   // Add our options to the OptionGroup
   base.SetRouteOptionGroup(o);

   string s = "Select Data Source Type";
   _WizardTypes = new ControlLibrary.Wizard.Models.RouteOptionGroupViewModel<DatasourceType>(s)
    {
    RouteOptionViewModels = new System.Collections.ObjectModel.ReadOnlyCollection<ControlLibrary.Wizard.Models.RouteOptionViewModel<DatasourceType>>(options)
    };
   }

  void OptionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
   // This handler runs on any property change of an option, but only a selected option records its
   // value.
   var o = sender as ControlLibrary.Wizard.Models.OptionViewModel<DatasourceType>;

   if (o.IsSelected)
    {
    // Record our Datatype
    _OptionSelected = true;
    base.BusinessObject.SourceType = o.GetValue();
    }
   }
  #endregion
  }
 }
