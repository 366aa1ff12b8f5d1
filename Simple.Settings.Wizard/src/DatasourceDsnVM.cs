using System;

namespace Simple.Settings.Wizard
{
 /// <summary>
 /// Wizard step for a named data source; it only checks that a source name was entered.
 /// </summary>
 internal class DatasourceDsnVM : ControlLibrary.Wizard.Models.WizardStepViewModelBase<DatasourceSettings>
  {
  #region Constructor
  public DatasourceDsnVM(DatasourceSettings settings) : base(settings)
   {
   base.IsCurrentStep = true;
   }
  #endregion
  #region Properties

  public override string DisplayName
   { get { return "DSN Source"; } }
  #endregion
  #region Methods

  /// <summary>
  /// Whitespace-only input counts as empty, so the user cannot move on with blanks in the field.
  /// </summary>
  public override bool IsValid()
   {
   // This makes sure we have something in the DSN field before proceeding.
   // From there the OLE connection should gripe if there is anything wrong.
   if (BusinessObject.Source.Trim().Length > 0) return true;
   return false;
   }

  protected override void OnPropertyChanged(string propertyName)
   { base.OnPropertyChanged(propertyName); }
  #endregion
  }
 }
