using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Collections = System.Collections.ObjectModel;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Simple.Settings.Wizard;
using Simple.Settings;
using Simple.Settings.Import;
using Simple.ControlLibrary.Wizard.Models;
using Simple.ControlLibrary.Wizard.Views;
using Simple.ControlLibrary.Wizard;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for IndexFieldTable.xaml
    /// </summary>
    public partial class IndexFieldTable : UserControl
    {
        public IndexFieldTable()
        {
            InitializeComponent();
            SetInstructions();
        }

        private void SetInstructions() 
        {
        }
    }

    internal class IndexFieldTableVM : WizardStepViewModelBase<IndexFieldSettings>
    {
                public IndexFieldTableVM(IndexFieldSettings i)
                       : base(i)
        {
            IsCurrentStep = true;
        }

        public override string DisplayName
        {
            get { return "Table Matching"; }
        }

        public override bool IsValid()
        {
            // Non-table fields are always valid. A table field is valid when
            // line-item capture is on, or when at least one table spec has columns.
            if (BusinessObject.IndexField.Type != FieldType.Table.ToString())
                return true;
            // With line-item capture on, no table spec needs columns.
            if (BusinessObject.CaptureInvoiceLineItems)
                return true;
            foreach (TableFieldSpec spec in BusinessObject.TableSpecs)
            {
                // A single spec with a positive column count is enough; specs with zero or
                // negative counts do not count.
                if (spec.Columns > 0)
                    return true;
            }
            return false;
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// One "table" spec: a column count plus an optional header label.
    /// A page may have several tables; each segment is serialized as
    ///   columns[,label]
    /// and joined with "|".
    /// </summary>
    public class TableFieldSpec : INotifyPropertyChanged
    {
        /// <summary>
        /// A new spec starts at one column and keeps its header row, matching a bare segment that
        /// gives no count or label.
        /// </summary>
        private int _Columns = 1;
        private string _HeaderText = string.Empty;
        private bool _KeepHeaderRow = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Columns
        {
            get { return _Columns; }
            set { if (_Columns != value) { _Columns = value; Notify("Columns"); } }
        }

        /// <summary>
        /// Header label. Optional.
        /// </summary>
        public string HeaderText
        {
            get { return _HeaderText; }
            // Null is stored as empty, so HeaderText is never null; the comparison runs before the
            // coalesce, so null over an empty value still raises a notification.
            set { if (_HeaderText != value) { _HeaderText = value ?? string.Empty; Notify("HeaderText"); } }
        }

        /// <summary>
        /// Default: true. Stored as a "-" prefix on the header text when false
        /// (e.g. "2,-Purchase Order").
        /// </summary>
        public bool KeepHeaderRow
        {
            get { return _KeepHeaderRow; }
            set { if (_KeepHeaderRow != value) { _KeepHeaderRow = value; Notify("KeepHeaderRow"); } }
        }

        /// <summary>
        /// Parse "cols[,label]|cols[,label]" into a list of specs.
        /// A leading "-" immediately after the comma means KeepHeaderRow=false
        /// (e.g. "2,-PO" -> columns 2, keep headers false, label "PO").
        /// </summary>
        public static ObservableCollection<TableFieldSpec> Parse(string template)
        {
            ObservableCollection<TableFieldSpec> result = new ObservableCollection<TableFieldSpec>();
            // Null, empty or whitespace input yields an empty list, never null.
            if (string.IsNullOrWhiteSpace(template))
                return result;

            foreach (string seg in template.Split('|'))
            {
                // Blank segments are dropped, so "2||3" gives two specs.
                if (string.IsNullOrWhiteSpace(seg))
                    continue;
                TableFieldSpec spec = new TableFieldSpec();
                // Only the first comma splits the segment, so a label may hold commas:
                // "2,-PO,Total" gives 2 columns, keep headers false, label "PO,Total".
                int comma = seg.IndexOf(',');
                string colPart = comma < 0 ? seg : seg.Substring(0, comma);
                string labelPart = comma < 0 ? string.Empty : seg.Substring(comma + 1);
                int cols;
                // A count that does not parse keeps the default of 1, so "x,Total" still yields a
                // one-column spec.
                if (int.TryParse(colPart.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out cols))
                    spec.Columns = cols;
                labelPart = labelPart.Trim();
                // The "-" is checked after trimming, so " 2 , -PO " reads the same as "2,-PO".
                if (labelPart.StartsWith("-", StringComparison.Ordinal))
                {
                    spec.KeepHeaderRow = false;
                    labelPart = labelPart.Substring(1);
                }
                spec.HeaderText = labelPart;
                result.Add(spec);
            }
            return result;
        }

        /// <summary>
        /// Compose the serialized table string from the specs.
        /// Skips specs with zero columns. Blank labels are omitted entirely.
        /// KeepHeaderRow=false is emitted as "-label".
        /// </summary>
        public static string Compose(IEnumerable<TableFieldSpec> specs)
        {
            if (specs == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (TableFieldSpec spec in specs)
            {
                // Specs with zero or negative columns are left out, so Parse followed by Compose
                // can lose segments.
                if (spec == null || spec.Columns <= 0)
                    continue;
                // The separator goes in only between written segments, so skipped specs leave no
                // empty "||" gaps.
                if (sb.Length > 0)
                    sb.Append('|');
                sb.Append(spec.Columns.ToString(CultureInfo.InvariantCulture));
                string label = (spec.HeaderText ?? string.Empty).Trim();
                // With a blank label the KeepHeaderRow=false flag has nowhere to go and is lost,
                // e.g. 3 columns with no label is written as "3".
                if (label.Length > 0)
                {
                    sb.Append(',');
                    if (!spec.KeepHeaderRow)
                        sb.Append('-');
                    sb.Append(label);
                }
            }
            return sb.ToString();
        }

        /// <summary>Largest column count across all specs.</summary>
        public static int MaxColumns(IEnumerable<TableFieldSpec> specs)
        {
            // Empty or null input gives 0; negative counts never lower the result below 0.
            int max = 0;
            if (specs == null)
                return max;
            foreach (TableFieldSpec spec in specs)
            {
                if (spec != null && spec.Columns > max)
                    max = spec.Columns;
            }
            return max;
        }

        private void Notify(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Column-mapping row for a Table field: position (0-based) + a column name.
    /// </summary>
    public class TableColumnMap : INotifyPropertyChanged
    {
        private int _Position;
        private string _ColumnName;

        public event PropertyChangedEventHandler PropertyChanged;

        public TableColumnMap(int position, string columnName)
        {
            Position = position;
            // The backing field is set directly so a null name turns into empty without raising a
            // notification during construction.
            _ColumnName = columnName ?? string.Empty;
        }

        /// <summary>0-based column position.</summary>
        public int Position
        {
            get { return _Position; }
            set
            {
                if (_Position != value)
                {
                    _Position = value;
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (handler != null)
                    {
                        handler(this, new PropertyChangedEventArgs("Position"));
                        // Caption is derived from Position, so both notifications fire together,
                        // e.g. position 2 shows "Column 3".
                        handler(this, new PropertyChangedEventArgs("Caption"));
                    }
                }
            }
        }

        public string Caption
        {
            get { return "Column " + (Position + 1).ToString(CultureInfo.InvariantCulture); }
        }

        public string ColumnName
        {
            get { return _ColumnName; }
            set
            {
                if (_ColumnName != value)
                {
                    _ColumnName = value ?? string.Empty;
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (handler != null)
                        handler(this, new PropertyChangedEventArgs("ColumnName"));
                }
            }
        }
    }

    /// <summary>
    /// One entry in the "Field to link" picker that builds TableForeignKeySource.
    /// </summary>
    public class ForeignKeySourceOption
    {
        public ForeignKeySourceOption(string display, string value)
        {
            Display = display;
            Value = value;
        }
        public string Display { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>
    /// Dialog to map the columns of a Table field and optionally link the
    /// table to another field. Column rows are bound to the index field's
    /// TableColumns in selected order; candidate names come from
    /// TableFieldMapping. Empty slots simply deliver blank output.
    /// </summary>
    public partial class TableFieldMappingDialog : Window, INotifyPropertyChanged
    {
        private readonly IndexFieldSettings _settings;

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        // Accepted TableFieldMapping columns are the candidate list for the combos.
        private readonly ObservableCollection<string> _AvailableColumns = new ObservableCollection<string>();
        // COLUMN MAPPING table
        private ObservableCollection<TableColumnMap> _ColumnMaps = new ObservableCollection<TableColumnMap>();
        // "Field to link" source options
        private ObservableCollection<ForeignKeySourceOption> _ForeignKeySources = new ObservableCollection<ForeignKeySourceOption>();
        private bool _columnsRequested;
        // Foreign key
        private bool _UseForeignKey;
        private string _ForeignKeyColumn = string.Empty;
        private ForeignKeySourceOption _SelectedForeignKeySource;

        public TableFieldMappingDialog(IndexFieldSettings settings)
        {
            // _settings must be assigned before the build calls below, which all read it.
            _settings = settings;
            InitializeComponent();
            // Any failure while building is logged and swallowed, so the dialog can still open
            // with partial lists.
            try
            {
                RefreshAvailableColumns();
                BuildColumnMaps();
                BuildForeignKeySources();
            }
            catch (Exception ex)
            {
                Simple.FileFunctions.Diag.Warn("Could not build table mapping dialog: " + ex.Message);
            }
        }

        /// <summary>The current table name from the table spec.</summary>
        public string TableName
        {
            get { return _settings.IndexField.TableName; }
        }

        /// <summary>
        /// Candidate column names for the mapping combo: the accepted
        /// TableFieldMapping list.
        /// </summary>
        public ObservableCollection<string> AvailableColumns
        {
            get { return _AvailableColumns; }
        }

        /// <summary>
        /// Loads the accepted TableFieldMapping columns on first dropdown
        /// open. Best-effort, with a wait cursor.
        /// </summary>
        private void ColumnCombo_DropDownOpened(object sender, EventArgs e)
        {
            // The load is tried once per dialog, even when it fails or returns no columns.
            if (_columnsRequested)
                return;
            _columnsRequested = true;
            try
            {
                if (_AvailableColumns.Count == 0)
                {
                    using (new Simple.FileFunctions.WaitCursor())
                    {
                        // Loading can be slow, hence the wait cursor; the list is then copied out
                        // of TableFieldMapping by the refresh.
                        _settings.LoadTableFields(null);
                    }
                    RefreshAvailableColumns();
                }
            }
            catch (Exception ex)
            {
                Simple.FileFunctions.Diag.Warn("Could not load column list: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads AvailableColumns from TableFieldMapping and restores the
        /// current column names and foreign key column afterwards.
        /// </summary>
        private void RefreshAvailableColumns()
        {
            // Snapshot the current column names before the list is replaced
            // (clearing the ItemsSource resets each bound column to null).
            string savedFk = ForeignKeyColumn;
            // Snapshots are taken before Clear, because the bound editable combos can push null
            // back into ColumnName and ForeignKeyColumn while the items vanish.
            string[] savedCols = new string[_ColumnMaps.Count];
            for (int i = 0; i < _ColumnMaps.Count; i++)
                savedCols[i] = _ColumnMaps[i].ColumnName;

            _AvailableColumns.Clear();
            if (_settings.TableFieldMapping != null)
            {
                foreach (string name in _settings.TableFieldMapping)
                    _AvailableColumns.Add(name);
            }

            // Re-apply column names (keeps rows selected; renders the text).
            ForeignKeyColumn = savedFk;
            // Writing the saved names back restores the text that the combos dropped while their
            // items were being replaced.
            for (int i = 0; i < _ColumnMaps.Count && i < savedCols.Length; i++)
                _ColumnMaps[i].ColumnName = savedCols[i];
        }

        /// <summary>Column rows in selected order.</summary>
        public ObservableCollection<TableColumnMap> ColumnMaps
        {
            get { return _ColumnMaps; }
        }

        /// <summary>The "Field to link" dropdown options.</summary>
        public ObservableCollection<ForeignKeySourceOption> ForeignKeySources
        {
            get { return _ForeignKeySources; }
        }

        /// <summary>Bound to the "Link this table to another field" checkbox.</summary>
        public bool UseForeignKey
        {
            get { return _UseForeignKey; }
            set
            {
                if (_UseForeignKey == value)
                    return;
                _UseForeignKey = value;
                Notify("UseForeignKey");
            }
        }

        public string ForeignKeyColumn
        {
            get { return _ForeignKeyColumn; }
            set
            {
                if (_ForeignKeyColumn == value)
                    return;
                // Null is stored as empty, so the foreign key column is never null.
                _ForeignKeyColumn = value ?? string.Empty;
                Notify("ForeignKeyColumn");
            }
        }

        /// <summary>
        /// Two-way bound to the "Field to link" SelectedItem.
        /// </summary>
        public ForeignKeySourceOption SelectedForeignKeySource
        {
            get { return _SelectedForeignKeySource; }
            set
            {
                if (_SelectedForeignKeySource == value)
                    return;
                // ComboBox emits a null update when its items are rebuilt and
                // no item matches yet; don't let that wipe the loaded selection.
                if (value == null && _SelectedForeignKeySource != null && _ForeignKeySources.Contains(_SelectedForeignKeySource))
                {
                    // The notification makes the ComboBox reselect the kept item, so what it shows
                    // stays in step with the property.
                    Notify("SelectedForeignKeySource");
                    return;
                }
                _SelectedForeignKeySource = value;
                Notify("SelectedForeignKeySource");
            }
        }

        /// <summary>
        /// Builds the column table: saved columns in order, extended to
        /// TableColumnCount (minimum 1), and loads the foreign key settings.
        /// </summary>
        private void BuildColumnMaps()
        {
            IList<string> saved = _settings.IndexField.TableColumns;
            int count = _settings.TableColumnCount;
            // The row count is the larger of the spec count and the saved columns, so saved names
            // are never cut off, with at least one row; e.g. 3 specced and 5 saved gives 5 rows.
            if (count < saved.Count)
                count = saved.Count;
            if (count <= 0)
                count = 1;
            for (int i = 0; i < count; i++)
                _ColumnMaps.Add(new TableColumnMap(i, i < saved.Count ? saved[i] : string.Empty));
            // The box starts checked when either foreign key value was saved, even if the other is
            // blank.
            UseForeignKey = !string.IsNullOrWhiteSpace(_settings.IndexField.TableForeignKey) ||
                !string.IsNullOrWhiteSpace(_settings.IndexField.TableForeignKeySource);
            ForeignKeyColumn = _settings.IndexField.TableForeignKey;
        }

        private void Renumber()
        {
            for (int i = 0; i < _ColumnMaps.Count; i++)
                _ColumnMaps[i].Position = i;
        }

        public ICommand AddColumnCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        // The new row takes the next 0-based position, so the order stays
                        // contiguous without renumbering.
                        _ColumnMaps.Add(new TableColumnMap(_ColumnMaps.Count, string.Empty));
                    }
                };
            }
        }

        public ICommand RemoveColumnCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => _ColumnMaps.Count > 1 && x is TableColumnMap,
                    ExecuteDelegate = x =>
                    {
                        TableColumnMap colMap = x as TableColumnMap;
                        if (colMap == null || _ColumnMaps.Count <= 1)
                            return;
                        _ColumnMaps.Remove(colMap);
                        // Positions are reassigned after a removal so the captions stay 1-based
                        // and gap-free.
                        Renumber();
                    }
                };
            }
        }

        private void BuildForeignKeySources()
        {
            // Index fields, excluding Table and File fields.
            foreach (IndexField field in WizardReferences.UserSettingsRef.ConfigFile.Job.Index.FieldList)
            {
                // Table and File fields cannot be link sources; each other field is stored by its
                // number as "FIELD:n".
                if (field.Type == FieldType.Table.ToString() || field.Type == FieldType.Filename.ToString())
                    continue;
                _ForeignKeySources.Add(new ForeignKeySourceOption(
                    "Index field: " + field.Name,
                    "FIELD:" + field.Number.ToString(CultureInfo.InvariantCulture)));
            }
            // File-level values available without a field number.
            _ForeignKeySources.Add(new ForeignKeySourceOption("Exported file path", "FILE"));
            _ForeignKeySources.Add(new ForeignKeySourceOption("Batch ID", "BATCH"));

            // Select the saved TableForeignKeySource once the items are in place.
            string saved = _settings.IndexField.TableForeignKeySource;
            // The match ignores case; a saved value with no matching option leaves nothing
            // selected.
            foreach (ForeignKeySourceOption option in _ForeignKeySources)
            {
                if (string.Equals(option.Value, saved, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedForeignKeySource = option;
                    break;
                }
            }
        }

        /// <summary>
        /// Write the column rows straight back to the index field:
        ///   - TableColumns, in selected order (empty rows each stay a
        ///     blank column; trailing blanks are dropped), and
        ///   - the foreign key columns (when UseForeignKey is checked).
        /// </summary>
        private void Commit()
        {
            ObservableCollection<string> names = new ObservableCollection<string>();
            foreach (TableColumnMap b in _ColumnMaps)
                names.Add(b.ColumnName ?? string.Empty);
            // Only trailing blanks are dropped; inner blanks keep their slot so later columns keep
            // their positions, e.g. ["A","","B",""] saves as ["A","","B"].
            while (names.Count > 0 && string.IsNullOrWhiteSpace(names[names.Count - 1]))
                names.RemoveAt(names.Count - 1);
            _settings.IndexField.TableColumns = names;

            if (UseForeignKey)
            {
                // Both foreign key values are written together; an unchecked box clears both so no
                // half link is left behind.
                _settings.IndexField.TableForeignKey = (ForeignKeyColumn ?? string.Empty).Trim();
                // A checked box with no source selected saves an empty source.
                _settings.IndexField.TableForeignKeySource = SelectedForeignKeySource != null ? SelectedForeignKeySource.Value : string.Empty;
            }
            else
            {
                _settings.IndexField.TableForeignKey = string.Empty;
                _settings.IndexField.TableForeignKeySource = string.Empty;
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        // Changes reach the index field only through OK; Cancel writes nothing
                        // back.
                        Commit();
                        DialogResult = true;
                        Close();
                    }
                };
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        DialogResult = false;
                        Close();
                    }
                };
            }
        }
    }
}
