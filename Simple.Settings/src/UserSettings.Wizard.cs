namespace Simple.Settings
{
    using Simple.ControlLibrary.DatabaseControl;
    using Simple.ControlLibrary.Wizard.Models;
    using Simple.FileFunctions;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;

    /// <summary>
    /// What the Settings Wizard's steps use of the job: the wizard itself, the fields of the job's
    /// database table, the export template copy and the recalculated previews.
    /// </summary>
    public partial class UserSettings
    {
        // The tables of the job's data source and their fields, as last read (shared by all index
        // field editors of the wizard); the source they were read from.
        private static Dictionary<string, List<string>> _tableFields = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private static string _tableFieldsSource;

        private readonly ObservableCollection<string> _FieldMapping = new ObservableCollection<string>();

        /// <summary>The Settings Wizard that edits this job.</summary>
        public WizardViewModel<UserSettings> WizModel { get; set; }

        /// <summary>The fields of the job's database table (filled by <see cref="LoadFieldMappingOnDemand"/>).</summary>
        public ObservableCollection<string> FieldMapping
        {
            get { return this._FieldMapping; }
        }

        /// <summary>Copies an export template (.set) for this job; the parameter is the template's name.</summary>
        public ICommand CopyTemplateCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => !string.IsNullOrEmpty(x as string),
                    ExecuteDelegate = x => this.CopyTemplate(x)
                };
            }
        }

        /// <summary>Recalculates the output and log previews; <paramref name="notify"/> also tells the steps the job changed.</summary>
        public void CalcFields(bool notify)
        {
            this.CalculateOutput();
            if (notify)
            {
                this.PropertyChanged.Notify(() => this.ConfigFile);
            }
        }

        /// <summary>
        /// Reads the fields of the job's database table into <see cref="FieldMapping"/> when the
        /// job uses a database whose tables were not read yet.
        /// </summary>
        public void LoadFieldMappingOnDemand()
        {
            Database database = this.ConfigFile.Job.Database;
            if (database.DatabaseMode == (int)DBModes.DBDisabled || string.IsNullOrWhiteSpace(database.DataSource))
            {
                return;
            }

            string source = TableFieldLoader.ConnectionStringFor(Folders.ReplaceDefaultSpecialFolders(database.DataSource, this.ConfigFilePath));
            if (source != _tableFieldsSource)
            {
                try
                {
                    _tableFields = TableFieldLoader.Load(source, new List<string> { database.DataTable, this.ConfigFile.Job.Autofill.MatchTable }, database.DataTable).TableFields;
                    _tableFieldsSource = source;
                }
                catch (Exception ex)
                {
                    Diag.Warn("Could not read the tables of " + Strings.RemovePassword(source, ";") + ": " + ex.Message);
                    return;
                }
            }

            this._FieldMapping.Clear();
            foreach (string field in GetFieldMapping(database.DataTable))
            {
                this._FieldMapping.Add(field);
            }
        }

        /// <summary>The fields of <paramref name="table"/> in the job's data source (read when first asked for); empty when unknown.</summary>
        public static ObservableCollection<string> GetFieldMapping(string table)
        {
            List<string> fields;
            if (!_tableFields.TryGetValue(table ?? string.Empty, out fields))
            {
                return new ObservableCollection<string>();
            }

            if (fields.Count == 0 && _tableFieldsSource != null)
            {
                try
                {
                    TableFieldLoader loaded = TableFieldLoader.Load(_tableFieldsSource, new[] { table }, table);
                    if (loaded.TableFields.ContainsKey(table))
                    {
                        fields = _tableFields[table] = loaded.TableFields[table];
                    }
                }
                catch (Exception ex)
                {
                    Diag.Warn("Could not read the fields of " + table + ": " + ex.Message);
                }
            }

            return new ObservableCollection<string>(fields);
        }
    }
}
