using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Simple.ControlLibrary;
using Simple.ControlLibrary.Wizard.Models;
using Simple.ControlLibrary.DatabaseControl;
using Simple.FileFunctions;


namespace Simple.Settings.Wizard
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InputFolderTooltip : IValueConverter
    {
        
        public static InputFolderTooltip Instance = new InputFolderTooltip();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }

            string s = string.Empty;
            switch ((string)value)
            {
                case "%CONFIGFILEFOLDER%":
                    s = "%CONFIGFILEFOLDER% - folder that config file is saved in";
                    break;
                case "%DEFAULTINPUT%":
                    s = "%DEFAULTINPUT% - default Input folder from global settings";
                    break;
                case "%DEFAULTOUTPUT%":
                    s = "%DEFAULTOUTPUT% - default Output folder from global settings";
                    break;
                case "%DEFAULTLOG%":
                    s = "%DEFAULTLOG% - default Log folder from global settings";
                    break;
                case "%DEFAULTBACKUP%":
                    s = "%DEFAULTBACKUP% - default Backup folder from global settings";
                    break;
                case "%DEFAULTTEMP%":
                    s = "%DEFAULTTEMP% - default Processing folder from global settings";
                    break;
                case "%DEFAULTCONFIG%":
                    s = "%DEFAULTCONFIG% - default Configuration folder from global settings";
                    break;
                case "%MYDOCUMENTS%":
                    s = "%MYDOCUMENTS% - current user My Documents folder";
                    break;
                case "%MYPICTURES%":
                    s = "%MYPICTURES% - current user My Pictures folder";
                    break;
                case "%MYDESKTOP%":
                    s = "%MYDESKTOP% - current user Desktop folder";
                    break;
                case "%COMMONDOCUMENTS%":
                    s = "%COMMONDOCUMENTS% - All Users Shared Documents folder";
                    break;
                case "%APPDATA%":
                    s = "%APPDATA% - current user Application Data folder";
                    break;
                case "%COMMONAPPDATA%":
                    s = "%COMMONAPPDATA% - All Users Application Data folder";
                    break;
            }

            return s;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }

    public static class WizardReferences
    {
        //hold stuyff specific to WizardApp;
        public static UserSettings UserSettingsRef;
        public static Dictionary<string, List<string>> AutofillDatasource
        {
            get
            {
                if (_AutofillDatasource == null)
                {
                    _AutofillDatasource = WizardReferences.LoadDataSource(UserSettingsRef.ConfigFile.Job.Autofill.MatchSource, null, UserSettingsRef.ConfigFile.Job.Autofill.MatchTable);
                }
                return _AutofillDatasource;
            }
            set
            {
                _AutofillDatasource = value;
            }
        }


        public static Dictionary<string, List<string>> FieldMappingsDatasource
        {
            get
            {
                if (_FieldMappingsDatasource == null)
                {

                    if (UserSettingsRef.ConfigFile.Job.Database.DatabaseMode != (int)DBModes.DBDisabled)
                    {
                        _FieldMappingsDatasource = WizardReferences.LoadDataSource(UserSettingsRef.ConfigFile.Job.Database.DataSource, null, UserSettingsRef.ConfigFile.Job.Database.DataTable);
                    }
                    

                }
                return _FieldMappingsDatasource;
            }
            set
            {
                _FieldMappingsDatasource = value;
            }
        }

        public static Dictionary<string, List<string>> BatchMappingsDatasource
        {
            get
            {
                if (_BatchMappingsDatasource == null)
                {
                    _BatchMappingsDatasource = WizardReferences.LoadDataSource(UserSettingsRef.ConfigFile.Job.Database.DataSource, null, UserSettingsRef.ConfigFile.Job.Log.BatchLogTable);
                }
                return _BatchMappingsDatasource;
            }
            set
            {
                _BatchMappingsDatasource = value;
            }
        }
        public static Dictionary<string, List<string>> LoadDataSource(string dataSource, DatabaseTableFields tableControl = null, string selectedTable = "")
        {
            if (dataSource.Length == 0) { return null; }
            if (dataSource.ToLower().StartsWith("http") || dataSource.ToLower().EndsWith(".dll")) { return null; }

#if (TRACE)
            Diag.Verbose("Trace is defined");
#endif

            Diag.Verbose("Loading Data Source " + Strings.RemovePassword(dataSource, ";"));
            

            if (tableControl != null)
            {
                if (tableControl.LastConnectionString != dataSource && !string.IsNullOrEmpty(tableControl.LastConnectionString))
                {
                    tableControl = new DatabaseTableFields();
                }
                
            }
            else
            {
                tableControl = new DatabaseTableFields();
            }
            string testPath = Folders.ReplaceDefaultSpecialFolders(dataSource, WizardReferences.UserSettingsRef.ConfigFilePath);
           

            if (dataSource.ToLower().Contains(".dll"))
            {

                Dictionary<string, List<string>> output = new Dictionary<string, List<string>>();
                output.Add(tableControl.Table, new List<string> { "KeyField1", "KeyField2", "KeyField3" });
                tableControl.FieldsAndTypes.Add("KeyValue1");
                tableControl.LoadDsnDatabase(dataSource, new List<string>() { tableControl.Table }, tableControl.Table, useRawPath: false);

                return output;
            }
            else if (dataSource.ToLower().EndsWith(".mdb") || dataSource.ToLower().EndsWith(".accdb"))
            {
                tableControl.LoadAccessDatabase(testPath, selectedTable);
                if (!ConnectFailed(tableControl))
                {
                    return tableControl.TableFields;
                }
                else
                {
                    MessageBox.Show("Invalid data source: " + testPath, "Cannot Connect to Database");
                }

            }
            else if (dataSource.Contains(tableControl.ProviderMYSQL51)
                    || dataSource.Contains(tableControl.ProviderMYSQL35)
                    || dataSource.Contains(tableControl.ProviderORACLE)
                    || dataSource.Contains(tableControl.ProviderORAOLEDB)
                    || dataSource.Contains(tableControl.ProviderSQLOleDB)
                    || dataSource.Contains(tableControl.ProviderMSOleDBSQL)
                    || dataSource.Contains(tableControl.ProviderSQLNative)
                    || dataSource.Contains(tableControl.ProviderSQLNative11)
                    || dataSource.ToLower().StartsWith("provider="))
            {


                tableControl.LoadSqlDatabase(dataSource, GetActiveTables(), selectedTable);
                if (!ConnectFailed(tableControl))
                {
                    return tableControl.TableFields;
                }
                else
                {
                    MessageBox.Show("Invalid data source: " + Strings.RemovePassword(dataSource, ";"), "Cannot Connect to Database");
                }
            }
            else
            {

                if (tableControl.TableFields == null)
                {
                    tableControl.LoadDsnDatabase(testPath, GetActiveTables(), selectedTable, useRawPath: false);
                }
                else if (tableControl.TableFields.Count == 0)
                {
                    tableControl.LoadDsnDatabase(testPath, GetActiveTables(), selectedTable, useRawPath: false);
                }

                if (!ConnectFailed(tableControl))
                {
                    return tableControl.TableFields;
                }
                else
                {
                    MessageBox.Show("Invalid data source: " + Strings.RemovePassword(dataSource, ";"), "Cannot Connect to Database");
                }
            }

            return null;
        }

        public static List<string> GetActiveTables()
        {
            List<string> a = new List<string>() { UserSettingsRef.ConfigFile.Job.Database.DataTable, UserSettingsRef.ConfigFile.Job.Autofill.MatchTable };
            return a;
        }

        private static Dictionary<string, List<string>> _AutofillDatasource;
        private static Dictionary<string, List<string>> _FieldMappingsDatasource;
        private static Dictionary<string, List<string>> _BatchMappingsDatasource;

        private static bool ConnectFailed(DatabaseTableFields tableControl)
        {
            if (tableControl.TableFields == null)
            {
                return true;
            }

            if (tableControl.TableFields.Count == 0)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Interaction logic for IndexFieldPage2.xaml
    /// </summary>
    /// 
    public partial class IndexFieldPage2 : UserControl
    {
        public IndexFieldPage2()
        {
            InitializeComponent();


            tableFieldControl.ObjectListRequested += new EventHandler(TableFieldControl_ObjectListRequested);
            tableFieldControl.TableSelected += new RoutedEventHandler(TableFieldControl_TableSelected);
        }

        private IndexFieldSettings BusinessObject
        {
            get
            {
                IndexFieldPage2VM i = this.DataContext as IndexFieldPage2VM;
                if (i != null)
                {
                    return i.BusinessObject;
                }
                else
                {
                    return null;
                }

            }
        }

        private void TableFieldControl_ObjectListRequested(object sender, EventArgs e)
        {
            IndexFieldSettings bo = BusinessObject;
            if (bo == null) { return; }


            if (WizardReferences.UserSettingsRef.ConfigFile.Job.Database.DatabaseMode == (int)DBModes.DBDisabled)
                return;

          
            bo.LoadTableFields(tableFieldControl);
        }

        private void TableFieldControl_TableSelected(object sender, RoutedEventArgs e)
        {
            //table has changed, so need to refresh the table mappedfields so dictionarty user will see
            //only the fieldsin the current table and the currently mapped field will be there
            IndexFieldSettings bo = BusinessObject;
            if (bo == null) { return; }
            bo.RefreshTableFieldMapping();
        }



        // https://docs.microsoft.com/en-us/dotnet/framework/wpf/controls/list-view-control-overview
        // this event handler used to make the list become live.
        // user may edir the settings and this is called by GUI to refresh the list items
        private void FieldMappingCombo_DropDownOpened(object sender, EventArgs e)
        {

            LoadFieldMapping(sender as ComboBox);
        }

        internal static void LoadFieldMapping(ComboBox combo)
        {
            if (WizardReferences.UserSettingsRef == null)
            {
                return;
            }

            WizardReferences.UserSettingsRef.LoadFieldMappingOnDemand();
      

            if (combo != null)
            {
                BindingExpression b = BindingOperations.GetBindingExpression(combo, ComboBox.ItemsSourceProperty);
                if (b != null)
                {
                    b.UpdateTarget();
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }


    }


    internal class IndexFieldPage2VM : WizardStepViewModelBase<IndexFieldSettings>
    {
        public IndexFieldPage2VM(IndexFieldSettings i)
            : base(i)
        {
            IsCurrentStep = true;
        }

        public override string DisplayName
        {
            get { return "Index Field"; }
        }

        public override bool IsValid()
        {
            if (this.BusinessObject.IndexField.Name.Trim().Length == 0) { return false; }
            
            return true;
        }

        /// I do nothing
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        private RouteOptionGroupViewModel<MatchingType> _MatchingTypes;
        public RouteOptionGroupViewModel<MatchingType> MatchingTypes
        {
            get
            {
                if (this._MatchingTypes == null)
                {
                    this.CreateOptions();
                }
                return this._MatchingTypes;
            }
        }
        
        
        private List<Type> AddExistingTypes(List<Type> ro)
        {
            if (base.RouteOptionGroup != null)
            {
                foreach (var item in base.RouteOptionGroup.ViewTypesToSkip)
                {
                    ro.Add(item);
                }
            }
            return ro;
        }

        public void CreateOptions()
        {
            List<RouteOptionViewModel<MatchingType>> routeOptions = new List<RouteOptionViewModel<MatchingType>>();
            RouteOptionViewModel<MatchingType> r = null;



            //None
            r = new RouteOptionViewModel<MatchingType>(MatchingType.None, 0);
            r.ViewTypesToSkip = new List<Type>();
            if (this.BusinessObject.IndexField.Type == IndexFieldValidationRule.FieldType.List.ToString() || this.BusinessObject.IndexField.Type == IndexFieldValidationRule.FieldType.COMBOBOX.ToString())
            {
                r.ViewTypesToSkip.Add(typeof(IndexFieldTemplate));
            }
            if (this.BusinessObject.IndexField.Type != IndexFieldValidationRule.FieldType.DICTIONARY.ToString())
            {
                r.ViewTypesToSkip.Add(typeof(IndexFieldDict));
            }
            routeOptions.Add(r);

            //Template
            r = new RouteOptionViewModel<MatchingType>(MatchingType.Template, 1);
            r.ViewTypesToSkip = new List<Type>();
            r.ViewTypesToSkip.Add(typeof(IndexFieldDict));
            routeOptions.Add(r);

            //Dictionary
            r = new RouteOptionViewModel<MatchingType>(MatchingType.Dictionary, 2);
            r.ViewTypesToSkip = new List<Type>();
            r.ViewTypesToSkip.Add(typeof(IndexFieldTemplate));
            routeOptions.Add(r);

            //Both
            r = new RouteOptionViewModel<MatchingType>(MatchingType.Both, 3);
            r.ViewTypesToSkip = new List<Type>();
            routeOptions.Add(r);


            //if the current field is a table field do not allow Dict adn Tempalte
            if (this.BusinessObject.IndexField.Type == IndexFieldValidationRule.FieldType.Table.ToString())
            {
                foreach (RouteOptionViewModel<MatchingType> i in routeOptions)
                {

                    if (!i.ViewTypesToSkip.Contains(typeof(IndexFieldTemplate)))
                    {
                        i.ViewTypesToSkip.Add(typeof(IndexFieldTemplate));
                    }
                    if (!i.ViewTypesToSkip.Contains(typeof(IndexFieldDict)))
                    {
                        i.ViewTypesToSkip.Add(typeof(IndexFieldDict));
                    }
                    if (i.ViewTypesToSkip.Contains(typeof(IndexFieldTable)))
                    {
                        i.ViewTypesToSkip.Remove(typeof(IndexFieldTable));
                    }
                }
            }
            else
            {
                //IndexFieldTable
                foreach (RouteOptionViewModel<MatchingType> i in routeOptions)
                {

                    if (!i.ViewTypesToSkip.Contains(typeof(IndexFieldTable)))
                    {
                        i.ViewTypesToSkip.Add(typeof(IndexFieldTable));
                    }
                }
            }




            foreach (RouteOptionViewModel<MatchingType> i in routeOptions)
            {
                i.PropertyChanged += new PropertyChangedEventHandler(OptionChanged);

            }

    
            //this seems horrible to me but OK
            List<IRouteOption> tmp = new List<IRouteOption>();
            for (int i = 0; i < routeOptions.Count; i++)
            {
                tmp.Add(routeOptions[i]);
            }


            base.SetRouteOptionGroup(tmp);

            string propertyAffected = "Text Matching Type";
            this._MatchingTypes = new RouteOptionGroupViewModel<MatchingType>(propertyAffected) { RouteOptionViewModels = new System.Collections.ObjectModel.ReadOnlyCollection<RouteOptionViewModel<MatchingType>>(routeOptions) };


            foreach (var item in routeOptions)
            {
                if (item.DisplayName == "None" && BusinessObject.IsTemplateEditor == Visibility.Hidden)
                {
                    item.IsSelected = true;
                }
                else if (item.DisplayName == "Template" && BusinessObject.IndexField.UsePattern.Value == true && BusinessObject.IndexField.UseDictionary.Value == false)
                {
                    item.IsSelected = true;
                }
                else if (item.DisplayName == "Dictionary" && BusinessObject.IndexField.UseDictionary.Value == true && BusinessObject.IndexField.UsePattern.Value == false)
                {
                    item.IsSelected = true;
                }
                else if (item.DisplayName == "Both" && BusinessObject.IndexField.UsePattern.Value == true && BusinessObject.IndexField.UseDictionary.Value == true)
                {
                    item.IsSelected = true;
                }
            }
            base.BusinessObject.WizModel.RecalculateLists(true);
            base.BusinessObject.WizModel.ShowStepButtons();
        }

        //called when Match Type is changed
        private void OptionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (base.BusinessObject.IsTemplateEditor == Visibility.Visible)
            {
                var target = sender as OptionViewModel<MatchingType>;
                if (target.IsSelected)
                {
                    base.BusinessObject.MatchType = target.GetValue();

                    //set the Pattern, Dictionary and Template Features depending on whioch MAtchType is being modifird.
                    if (base.BusinessObject.MatchType == MatchingType.Dictionary) //Dictionary
                    {
                        base.BusinessObject.IndexField.UseDictionary = true;
                        base.BusinessObject.IndexField.UsePattern = false;
                        base.BusinessObject.WizModel.AddStep(typeof(IndexFieldDict));
                        base.BusinessObject.WizModel.RemoveStep(typeof(IndexFieldTemplate));
                        base.BusinessObject.IndexField.Template = "";



                    }
                    else if (base.BusinessObject.MatchType == MatchingType.Template) //Template
                    {
                        base.BusinessObject.IndexField.UsePattern = true;
                        base.BusinessObject.IndexField.UseDictionary = false;

                  
                        base.BusinessObject.WizModel.RemoveStep(typeof(IndexFieldDict));
                        base.BusinessObject.WizModel.AddStep(typeof(IndexFieldTemplate));
                        base.BusinessObject.IndexField.DictFile = "";
                    

                    }
                    else if (base.BusinessObject.MatchType == MatchingType.None) //None
                    {
                        base.BusinessObject.IndexField.UsePattern = false;
                        base.BusinessObject.IndexField.UseDictionary = false;
                        

                        base.BusinessObject.WizModel.RemoveStep(typeof(IndexFieldTemplate));
                        base.BusinessObject.WizModel.RemoveStep(typeof(IndexFieldDict));
                        base.BusinessObject.IndexField.DictFile = "";
                        base.BusinessObject.IndexField.Template = "";
                    }
                    else if (base.BusinessObject.MatchType == MatchingType.Both) //Both
                    {
                        base.BusinessObject.IndexField.UsePattern = true;
                        base.BusinessObject.IndexField.UseDictionary = true;


                        base.BusinessObject.WizModel.AddStep(typeof(IndexFieldDict));
                        base.BusinessObject.WizModel.AddStep(typeof(IndexFieldTemplate));
                    }
                }
            }
            
            
        }



    }
}
