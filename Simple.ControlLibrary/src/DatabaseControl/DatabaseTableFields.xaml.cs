using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary.DatabaseControl.Schema;
using Simple.FileFunctions;

namespace Simple.ControlLibrary.DatabaseControl
{
    /// <summary>
    /// Lists a database's tables and the fields of the one picked. Fetch asks the host for the list
    /// (<see cref="ObjectListRequested"/>); the host loads it through one of the Load methods.
    /// </summary>
    public partial class DatabaseTableFields : UserControl
    {
        // OLE DB providers (and ODBC drivers) whose connection strings are loaded as SQL databases.
        public readonly string ProviderMYSQL51 = "MySQL ODBC 5.1 Driver";
        public readonly string ProviderMYSQL35 = "MySQL ODBC 3.51 Driver";
        public readonly string ProviderORACLE = "MSDAORA";
        public readonly string ProviderORAOLEDB = "OraOLEDB.Oracle";
        public readonly string ProviderSQLOleDB = "SQLOLEDB";
        public readonly string ProviderMSOleDBSQL = "MSOLEDBSQL";
        public readonly string ProviderSQLNative = "SQLNCLI";
        public readonly string ProviderSQLNative11 = "SQLNCLI11";

        private bool _loading;

        public DatabaseTableFields()
        {
            InitializeComponent();
            TableFields = new Dictionary<string, List<string>>();
            Fields = new List<string>();
            FieldsAndTypes = new List<string>();
            Table = string.Empty;
        }

        /// <summary>Raised by Fetch: the host loads the table list.</summary>
        public event EventHandler ObjectListRequested;

        /// <summary>Raised when the user picks another table.</summary>
        public event RoutedEventHandler TableSelected;

        /// <summary>Tables and their fields (fields are read for the tables in use and the one picked).</summary>
        public Dictionary<string, List<string>> TableFields { get; set; }

        /// <summary>Fields of <see cref="Table"/>.</summary>
        public List<string> Fields { get; set; }

        public List<string> FieldsAndTypes { get; private set; }

        public SqlDialect Dialect { get; private set; }

        /// <summary>The connection string of the last load.</summary>
        public string LastConnectionString { get; private set; }

        public string Table
        {
            get { return cboTables.SelectedItem as string ?? _table; }
            set
            {
                _table = value ?? string.Empty;
                cboTables.SelectedItem = TableFields != null && TableFields.ContainsKey(_table) ? _table : null;
            }
        }
        private string _table;

        public int TableSelectedIndex
        {
            get { return cboTables.SelectedIndex; }
            set { cboTables.SelectedIndex = value; }
        }

        /// <summary>Loads an OLE DB or ODBC connection string's tables.</summary>
        public void LoadSqlDatabase(string connectionString, List<string> activeTables, string selectedTable)
        {
            Load(connectionString, activeTables, selectedTable);
        }

        /// <summary>Loads an Access database file's tables.</summary>
        public void LoadAccessDatabase(string path, string selectedTable)
        {
            Load(TableFieldLoader.ConnectionStringFor(path), new List<string>(), selectedTable);
        }

        /// <summary>
        /// Loads an ODBC source: a connection string, or (unless <paramref name="useRawPath"/>) a bare
        /// data source name.
        /// </summary>
        public void LoadDsnDatabase(string path, List<string> activeTables, string selectedTable, bool useRawPath)
        {
            Load(useRawPath ? path : TableFieldLoader.ConnectionStringFor(path), activeTables, selectedTable);
        }

        private void Load(string connectionString, List<string> activeTables, string selectedTable)
        {
            LastConnectionString = connectionString;
            try
            {
                TableFieldLoader loaded = TableFieldLoader.Load(connectionString, activeTables, selectedTable);
                TableFields = loaded.TableFields;
                FieldsAndTypes = loaded.FieldsAndTypes;
                Dialect = loaded.Dialect;
            }
            catch (Exception ex)
            {
                Diag.Warn("Could not read the tables of " + Strings.RemovePassword(connectionString, ";") + ": " + ex.Message);
                TableFields = new Dictionary<string, List<string>>();
                Dialect = SqlDialect.Unknown;
            }
            _loading = true;
            cboTables.ItemsSource = TableFields.Keys.ToList();
            Table = selectedTable;
            _loading = false;
            ShowFields();
        }

        private void ShowFields()
        {
            List<string> fields;
            Fields = TableFields.TryGetValue(Table ?? string.Empty, out fields) ? fields : new List<string>();
            lstFields.ItemsSource = Fields;
        }

        private void Fetch_Click(object sender, RoutedEventArgs e)
        {
            EventHandler handler = ObjectListRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void Tables_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            string table = Table;
            List<string> fields;
            // Fields of a table not in use are read when it is picked.
            if (!string.IsNullOrEmpty(table) && TableFields.TryGetValue(table, out fields) && fields.Count == 0 && !string.IsNullOrEmpty(LastConnectionString))
            {
                try
                {
                    TableFieldLoader loaded = TableFieldLoader.Load(LastConnectionString, new[] { table }, table);
                    if (loaded.TableFields.ContainsKey(table)) TableFields[table] = loaded.TableFields[table];
                    FieldsAndTypes = loaded.FieldsAndTypes;
                }
                catch (Exception ex)
                {
                    Diag.Warn("Could not read the fields of " + table + ": " + ex.Message);
                }
            }
            ShowFields();
            RoutedEventHandler handler = TableSelected;
            if (handler != null) handler(this, new RoutedEventArgs());
        }
    }
}
