/*
 * Holds a job's database export settings, which are serialized to XML and raised as property
 * change notifications for binding. Each setter compares before storing and notifies only on
 * change. The connection string lives in two coupled properties: DataSource holds plain text and
 * DataSourceXML holds the persisted "~~~"-prefixed encrypted form. Each of the two setters updates
 * the other, and _encrypting stops the loop back. Setting DataSource also detects the SQL dialect
 * and applies its quote style to the job's Database, and QuoteStyle is a view over three persisted
 * boolean flags.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Linq.Expressions;
using Simple.ControlLibrary.DatabaseControl.Drivers;
using Simple.ControlLibrary.DatabaseControl.Schema;

namespace Simple.Settings
{
    public class Database : SettingsBase, INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// True while DataSourceXML is decrypting into DataSource, so the DataSource setter does
        /// not write the same value back and encrypt it again.
        /// </summary>
        private bool _encrypting;
        private int _DatabaseMode;
        [XmlElement("DATABASE_MODE")]
        public int DatabaseMode
        {
            get
            {
                return _DatabaseMode;
            }
            set
            {
                if (_DatabaseMode != value)
                {
                    _DatabaseMode = value;
                    // When the mode becomes 3 and SettingsRoot is set, every index field of type
                    // OCR, Barcode, Autofill, Autonumber or OMR is reset to Text. Changing away
                    // from 3 later does not restore those types.
                    if (this.SettingsRoot != null)
                        if (_DatabaseMode == 3)
                            foreach (Simple.Settings.IndexField ifld in SettingsRoot.ConfigFile.Job.Index.FieldList)
                                if (ifld.Type == FieldType.OCR.ToString() || ifld.Type == FieldType.Barcode.ToString() || ifld.Type == FieldType.Autofill.ToString() || ifld.Type == FieldType.Autonumber.ToString() || ifld.Type == FieldType.OMR.ToString())
                                    ifld.Type = FieldType.Text.ToString();
                    PropertyChanged.Notify(() => this.DatabaseMode);
                }
            }
        }

        private string _DataSource = string.Empty;
        private string _DataSourceXML = string.Empty;
        [XmlElement("DATA_SOURCE")]
        public string DataSourceXML
        {
            get
            {
                return _DataSourceXML;
            }
            set
            {
                try
                {
                    // The "~~~" prefix marks text that is already encrypted, as read back from
                    // XML. Plain text is encrypted and given the prefix. An empty value clears the
                    // stored XML form without touching DataSource.
                    string _val = value;
                    _encrypting = true;
                    if (!_val.StartsWith("~~~"))
                    {
                        if (!string.IsNullOrEmpty(value))
                            _val = "~~~" + Simple.FileFunctions.EncryptionUtility.EncryptString(ref value);
                        else
                        {
                            _DataSourceXML = "";
                            _encrypting = false;
                            return;
                        }
                    }
                    // The non-short-circuit | evaluates both sides. The value is stored and
                    // decrypted when the encrypted form differs, or when DataSource is still empty
                    // even though the same form is set again.
                    if (_DataSourceXML != _val | string.IsNullOrEmpty(DataSource))
                    {
                        _DataSourceXML = _val;
                        if (_DataSourceXML.StartsWith("~~~"))
                        {
                            // A bare "~~~" gives an empty DataSource instead of decrypting
                            // nothing.
                            if (_DataSourceXML.Length > 3)
                            {
                                string dsval = _DataSourceXML.Substring(3);
                                // Because _encrypting is true here, the DataSource setter stores
                                // the plain text without calling back into this setter.
                                DataSource = Simple.FileFunctions.EncryptionUtility.DecryptString(ref dsval);
                            }
                            else
                                DataSource = "";
                        }
                    }
                    _encrypting = false;
                    return;
                }
                catch (Exception)
                {
                    // If encryption or decryption throws, the flag is still reset, so a later
                    // DataSource set can encrypt again. Any assignment already made to
                    // _DataSourceXML stays.
                    _encrypting = false;
                    return;
                }
            }
        }

        /// <summary>
        /// The database connection string. The XML persists it encrypted in the DATA_SOURCE node.
        /// </summary>
        [XmlIgnore]
        public string DataSource
        {
            get
            {
                return _DataSource;
            }
            set
            {
                if (_DataSource != value)
                {
                    _DataSource = value;
                    // Round trip: setting "X" stores it, then DataSourceXML encrypts it, stores
                    // the "~~~" form and decrypts back into DataSource. That value now equals "X",
                    // so the nested set stops at the comparison.
                    if (!_encrypting)
                        DataSourceXML = value;
                    // The dialect is detected on every change. Only an actionable dialect with
                    // SettingsRoot present calls ApplyDialectDefaults, which acts on
                    // SettingsRoot.ConfigFile.Job.Database and passes false, so SqlDateChar is
                    // left as it is.
                    Simple.ControlLibrary.DatabaseControl.Schema.SqlDialect detected = Simple.ControlLibrary.DatabaseControl.Drivers.SqlDialectRules.DetectFromConnectionString(_DataSource);
                    if (SettingsRoot != null && Simple.ControlLibrary.DatabaseControl.Drivers.SqlDialectRules.IsActionable(detected))
                        SettingsRoot.ConfigFile.Job.Database.ApplyDialectDefaults(detected, false);
                    PropertyChanged.Notify(() => this.DataSource);
                }
            }
        }

        private string _DataTable = string.Empty;
        [XmlElement("DATA_TABLE")]
        public string DataTable
        {
            get
            {
                return _DataTable;
            }
            set
            {
                if (_DataTable != value)
                {
                    _DataTable = value;
                    PropertyChanged.Notify(() => this.DataTable);
                }
            }
        }

        private string _ImageField = string.Empty;
        [XmlElement("IMAGE_FIELD")]
        public string ImageField
        {
            get
            {
                return _ImageField;
            }
            set
            {
                if (_ImageField != value)
                {
                    _ImageField = value;
                    PropertyChanged.Notify(() => this.ImageField);
                }
            }
        }

        private string _RevisionField = string.Empty;
        private bool _RenameFiles;
        [XmlElement("RENAME_FILES")]
        public bool RenameFiles
        {
            get
            {
                return _RenameFiles;
            }
            set
            {
                if (_RenameFiles != value)
                {
                    _RenameFiles = value;
                    PropertyChanged.Notify(() => this.RenameFiles);
                }
            }
        }

        [XmlElement("REVISION_FIELD")]
        public string RevisionField
        {
            get
            {
                return _RevisionField;
            }
            set
            {
                if (_RevisionField != value)
                {
                    _RevisionField = value;
                    PropertyChanged.Notify(() => this.RevisionField);
                }
            }
        }

        private int _RevisionLevel = -1;
        [XmlElement("REVISION_LEVEL")]
        public int RevisionLevel
        {
            get
            {
                return _RevisionLevel;
            }
            set
            {
                if (_RevisionLevel != value)
                {
                    _RevisionLevel = value;
                    PropertyChanged.Notify(() => this.RevisionLevel);
                }
            }
        }

        private string _FullTextField = string.Empty;
        [XmlElement("FULL_TEXT_FIELD")]
        public string FullTextField
        {
            get
            {
                return _FullTextField;
            }
            set
            {
                if (_FullTextField != value)
                {
                    _FullTextField = value;
                    PropertyChanged.Notify(() => this.FullTextField);
                }
            }
        }

        private string _PageCountField = string.Empty;
        [XmlElement("PAGE_COUNT_FIELD")]
        public string PageCountField
        {
            get
            {
                return _PageCountField;
            }
            set
            {
                if (_PageCountField != value)
                {
                    _PageCountField = value;
                    PropertyChanged.Notify(() => this.PageCountField);
                }
            }
        }

        private string _SortField = string.Empty;
        [XmlElement("SORT_FIELD")]
        public string SortField
        {
            get
            {
                return _SortField;
            }
            set
            {
                if (_SortField != value)
                {
                    _SortField = value;
                    PropertyChanged.Notify(() => this.SortField);
                }
            }
        }

        /// <summary>
        /// "#" is the date delimiter used when the XML has no SQL_DATE_CHAR.
        /// </summary>
        private string _SqlDateChar = "#";
        [XmlElement("SQL_DATE_CHAR")]
        public string SqlDateChar
        {
            get
            {
                return _SqlDateChar;
            }
            set
            {
                if (_SqlDateChar != value)
                {
                    _SqlDateChar = value;
                    PropertyChanged.Notify(() => this.SqlDateChar);
                }
            }
        }

        /// <summary>
        /// Defaults to true, so a new Database with the other two flags false reports QuoteStyle as
        /// Brackets.
        /// </summary>
        private bool _EnableSqlBrackets = true;
        [XmlElement("ENABLE_SQL_BRACKETS")]
        public bool EnableSqlBrackets
        {
            get
            {
                return _EnableSqlBrackets;
            }
            set
            {
                if (_EnableSqlBrackets != value)
                {
                    _EnableSqlBrackets = value;
                    // Each of the three flag setters also notifies QuoteStyle, because that
                    // property is derived from them.
                    PropertyChanged.Notify(() => this.EnableSqlBrackets);
                    PropertyChanged.Notify(() => this.QuoteStyle);
                }
            }
        }

        private bool _MySqlFieldNames;
        [XmlElement("MYSQL_FIELD_NAMES")]
        public bool MySqlFieldNames
        {
            get
            {
                return _MySqlFieldNames;
            }
            set
            {
                if (_MySqlFieldNames != value)
                {
                    _MySqlFieldNames = value;
                    PropertyChanged.Notify(() => this.MySqlFieldNames);
                    PropertyChanged.Notify(() => this.QuoteStyle);
                }
            }
        }

        private bool _UseSqlQuotes;
        [XmlElement("SQL_QUOTES")]
        public bool UseSqlQuotes
        {
            get
            {
                return _UseSqlQuotes;
            }
            set
            {
                if (_UseSqlQuotes != value)
                {
                    _UseSqlQuotes = value;
                    PropertyChanged.Notify(() => this.UseSqlQuotes);
                    PropertyChanged.Notify(() => this.QuoteStyle);
                }
            }
        }

        /// <summary>
        /// Database identifier/value quoting. Backed by the three legacy boolean XML flags.
        /// </summary>
        [XmlIgnore]
        public SqlQuoteStyle QuoteStyle
        {
            get
            {
                // Precedence when several flags are true: quoted identifiers, then backticks, then
                // brackets. For example, UseSqlQuotes and EnableSqlBrackets both true reads as
                // QuotedIdentifier.
                if (_UseSqlQuotes)
                    return SqlQuoteStyle.QuotedIdentifier;
                if (_MySqlFieldNames)
                    return SqlQuoteStyle.Backticks;
                if (_EnableSqlBrackets)
                    return SqlQuoteStyle.Brackets;
                return SqlQuoteStyle.None;
            }
            set
            {
                if (QuoteStyle == value)
                    return;
                // All three flags are written, so at most one stays true. Backticks sets
                // UseSqlQuotes false, MySqlFieldNames true and EnableSqlBrackets false, and None
                // clears all three. Each flag setter already notifies QuoteStyle, so listeners may
                // hear of it more than once.
                UseSqlQuotes = value == SqlQuoteStyle.QuotedIdentifier;
                MySqlFieldNames = value == SqlQuoteStyle.Backticks;
                EnableSqlBrackets = value == SqlQuoteStyle.Brackets;
                PropertyChanged.Notify(() => this.QuoteStyle);
            }
        }

        /// <summary>
        /// Applies the quote style, and optionally the date character, that suit the given dialect.
        /// Returns whether anything changed.
        /// </summary>
        public bool ApplyDialectDefaults(SqlDialect dialect, bool includeDateChar)
        {
            // A dialect that is not actionable changes nothing and returns false.
            if (!SqlDialectRules.IsActionable(dialect))
                return false;
            bool changed = false;
            SqlQuoteStyle quoteStyle = SqlDialectRules.QuoteStyleFor(dialect);
            if (QuoteStyle != quoteStyle)
            {
                QuoteStyle = quoteStyle;
                changed = true;
            }
            // The DataSource setter passes false, so a change of connection string alone never
            // alters SqlDateChar.
            if (includeDateChar)
            {
                string dateChar = SqlDialectRules.DateCharFor(dialect);
                if (!string.Equals(SqlDateChar, dateChar, StringComparison.Ordinal))
                {
                    SqlDateChar = dateChar;
                    changed = true;
                }
            }
            // True if either the quote style or the date character was changed.
            return changed;
        }

        private string _FileTypeField = string.Empty;
        [XmlElement("FILE_TYPE_FIELD")]
        public string FileTypeField
        {
            get
            {
                return _FileTypeField;
            }
            set
            {
                if (_FileTypeField != value)
                {
                    _FileTypeField = value;
                    PropertyChanged.Notify(() => this.FileTypeField);
                }
            }
        }

        private bool _MatchMulti;
        [XmlElement("MATCH_MULTI")]
        public bool MatchMulti
        {
            get
            {
                return _MatchMulti;
            }
            set
            {
                if (_MatchMulti != value)
                {
                    _MatchMulti = value;
                    PropertyChanged.Notify(() => this.MatchMulti);
                }
            }
        }

        private bool _MatchSkip;
        [XmlElement("MATCH_SKIP")]
        public bool MatchSkip
        {
            get
            {
                return _MatchSkip;
            }
            set
            {
                if (_MatchSkip != value)
                {
                    _MatchSkip = value;
                    PropertyChanged.Notify(() => this.MatchSkip);
                }
            }
        }

        private bool _DeleteMerged;
        [XmlElement("DELETE_MERGED")]
        public bool DeleteMerged
        {
            get
            {
                return _DeleteMerged;
            }
            set
            {
                if (_DeleteMerged != value)
                {
                    _DeleteMerged = value;
                    PropertyChanged.Notify(() => this.DeleteMerged);
                }
            }
        }

        public Database() { }

        public Database Clone()
        {
            // MemberwiseClone makes a shallow copy of all fields, including the PropertyChanged
            // delegate, so the clone starts with the same subscribers as this instance.
            return (Database)this.MemberwiseClone();
        }

    }
}
