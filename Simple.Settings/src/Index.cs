/*
 * Holds the indexing part of a job's settings. XmlSerializer reads and writes it through the
 * element and array names on each property, and property changes are reported through
 * PropertyChanged for bound views. Most setters return early when the value is unchanged, so no
 * event is raised for a repeated assignment. Some setters reach other settings through
 * SettingsRoot. The separator setter recalculates output, and turning on PDF bookmarks forces the
 * imprint into legacy mode. The audit setter checks its value against FieldCount, which is derived
 * from FieldList. Each of these links runs only while SettingsRoot is set; on a detached instance
 * the value is just stored.
 */
namespace Simple.Settings
{
    using Simple.FileFunctions;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Windows;
    using System.Xml.Serialization;

    public class Index : SettingsBase, INotifyPropertyChanged
    {
        #region Pre-Index Batch [bool]

        private bool _PreIndexBatch = false;

        [XmlElement("PRE-INDEX_BATCH")]
        public bool PreIndexBatch
        {
            get
            {
                return _PreIndexBatch;
            }
            set
            {
                // Same pattern in most setters: compare with the stored value first, so Notify
                // fires only for a real change and bindings that write back the same value cause
                // no extra events.
                if (_PreIndexBatch != value)
                {
                    _PreIndexBatch = value;
                    this.PropertyChanged.Notify(() => this.PreIndexBatch);
                }
            }
        }

        #endregion Pre-Index Batch [bool]

        #region Pre-Index Disable [bool]

        private bool _PreIndexDisable = false;

        [XmlElement("PRE-INDEX_DISABLE")]
        public bool PreIndexDisable
        {
            get
            {
                return _PreIndexDisable;
            }
            set
            {
                if (_PreIndexDisable != value)
                {
                    _PreIndexDisable = value;
                    this.PropertyChanged.Notify(() => this.PreIndexDisable);
                }
            }
        }

        #endregion Pre-Index Disable [bool]

        #region Stop At End or Beginning

        private bool _StopForward = false;

        [XmlElement("STOP_FORWARD")]
        public bool StopForward
        {
            get
            {
                return _StopForward;
            }
            set
            {
                if (_StopForward != value)
                {
                    _StopForward = value;
                    this.PropertyChanged.Notify(() => this.StopForward);
                }
            }
        }

        #endregion Stop At End or Beginning

        #region Auto Forward Blank Pages

        private bool _ForwardBlank = false;

        [XmlElement("FORWARD_BLANK")]
        public bool ForwardBlank
        {
            get
            {
                return _ForwardBlank;
            }
            set
            {
                if (_ForwardBlank != value)
                {
                    _ForwardBlank = value;
                    this.PropertyChanged.Notify(() => this.ForwardBlank);
                }
            }
        }

        #endregion Auto Forward Blank Pages

        #region MaxFields [int]

        /// <summary>
        /// MaxFields and DisplayFields both default to 5 and are stored independently; neither
        /// setter checks one against the other or against FieldList.Count.
        /// </summary>
        private int _MaxFields = 5;

        [XmlElement("MAX_FIELDS")]
        public int MaxFields
        {
            get
            {
                return _MaxFields;
            }
            set
            {
                if (_MaxFields != value)
                {
                    _MaxFields = value;
                    this.PropertyChanged.Notify(() => this.MaxFields);
                }
            }
        }

        #endregion MaxFields [int]

        #region DisplayFields [int]

        private int _DisplayFields = 5;

        [XmlElement("DISPLAY_FIELDS")]
        public int DisplayFields
        {
            get
            {
                return _DisplayFields;
            }
            set
            {
                if (_DisplayFields != value)
                {
                    _DisplayFields = value;
                    this.PropertyChanged.Notify(() => this.DisplayFields);
                }
            }
        }

        #endregion DisplayFields [int]

        #region FieldCount

        [XmlIgnore]
        public int FieldCount
        {
            get
            {
                // The result is a zero-based index, not a count. It starts at the last position,
                // so an empty FieldList gives -1.
                int fieldCount = this.FieldList.Count - 1;
                // The loop stops at c > 0, so position 0 is never tested. A list whose entries are
                // all Unused still yields 0. Example: types [Text, Date, Unused, Unused] start at
                // 3, drop to 2 at c=3 and stop at c=2 (Date), returning 1.
                for (int c = fieldCount; c > 0; c--)
                {
                    // This is an exact, case-sensitive match against the enum name, unlike
                    // CountFields, which lowercases both sides. A Type stored as "unused" would
                    // count as a used field here.
                    if (this.FieldList[c].Type != FieldType.Unused.ToString())
                    {
                        break;
                    }

                    fieldCount -= 1;
                }

                // AuditField here, and ImprintField through SettingsRoot, compare against this
                // value, so a field index equal to it is still accepted.
                return fieldCount;
            }
        }

        #endregion FieldCount

        #region FileName Separator [string]

        private string _FilenameSeparator = " - ";

        [XmlElement("FILENAME_SEPARATOR")]
        public string FilenameSeparator
        {
            get
            {
                return _FilenameSeparator;
            }
            set
            {
                // The raw incoming value is compared before sanitising, so an input that becomes
                // the same as the stored separator still goes through the store, CalculateOutput
                // and Notify.
                if (_FilenameSeparator != value)
                {
                    // change the character if it's invalid
                    value = Files.ReplaceInvalidFileChars(value, "-");
                    // The stored separator is the replaced text, so reading the property back can
                    // differ from what was assigned.
                    _FilenameSeparator = value;

                    if (this.SettingsRoot != null)
                    {
                        // Output is recalculated before the change event is raised, so handlers of
                        // FilenameSeparator see results already built with the new separator.
                        this.SettingsRoot.CalculateOutput();
                    }

                    this.PropertyChanged.Notify(() => this.FilenameSeparator);
                }
            }
        }

        #endregion FileName Separator [string]

        #region DefaultField [string]

        /// <summary>
        /// This default is a string, unlike AuditField and BookmarkPdf1 to BookmarkPdf5, which are
        /// ints; the setter does no parsing or range check.
        /// </summary>
        private string _DefaultField = "0";

        [XmlElement("DEFAULT_FIELD")]
        public string DefaultField
        {
            get
            {
                return _DefaultField;
            }
            set
            {
                if (_DefaultField != value)
                {
                    _DefaultField = value;
                    this.PropertyChanged.Notify(() => this.DefaultField);
                }
            }
        }

        #endregion DefaultField [string]

        #region AuditField [int]

        /// <summary>
        /// -1 is the default and also the value the setter substitutes for an index past
        /// FieldCount.
        /// </summary>
        private int _AuditField = -1;

        [XmlElement("AUDIT_FIELD")]
        public int AuditField
        {
            get
            {
                return _AuditField;
            }
            set
            {
                if (_AuditField != value)
                {
                    // if index field is more than how many we have, set it to off
                    if (this.SettingsRoot != null && value > this.SettingsRoot.ConfigFile.Job.Index.FieldCount)
                    {
                        // FieldCount is the zero-based position of the last used field: with
                        // FieldCount 1, a value of 2 becomes -1 and 1 is kept. The check runs only
                        // while SettingsRoot is attached, and negative values pass unchanged.
                        value = -1;
                    }

                    _AuditField = value;
                    this.PropertyChanged.Notify(() => this.AuditField);
                }
            }
        }

        #endregion AuditField [int]

        #region AuditList [string]

        /// <summary>
        /// The AuditList setter stores every assignment directly, with no equality check and no
        /// PropertyChanged event, so bound views are not told about changes.
        /// </summary>
        private string _AuditList = string.Empty;

        [XmlElement("AUDIT_LIST")]
        public string AuditList
        {
            get
            {
                return _AuditList;
            }
            set
            {
                _AuditList = value;
            }
        }

        #endregion AuditList [string]

        #region AutonumberIncrement [int]

        /// <summary>
        /// The increment and count are stored as given; no setter here rejects zero or negative
        /// values.
        /// </summary>
        private int _AutonumberIncrement = 0;

        [XmlElement("AUTONUMBER_INCREMENT")]
        public int AutonumberIncrement
        {
            get
            {
                return _AutonumberIncrement;
            }
            set
            {
                if (_AutonumberIncrement != value)
                {
                    _AutonumberIncrement = value;
                    this.PropertyChanged.Notify(() => this.AutonumberIncrement);
                }
            }
        }

        #endregion AutonumberIncrement [int]

        #region AutonumberCount [int]

        private int _AutonumberCount = 1;

        [XmlElement("AUTONUMBER_COUNT")]
        public int AutonumberCount
        {
            get
            {
                return _AutonumberCount;
            }
            set
            {
                if (_AutonumberCount != value)
                {
                    _AutonumberCount = value;
                    this.PropertyChanged.Notify(() => this.AutonumberCount);
                }
            }
        }

        #endregion AutonumberCount [int]

        #region AutonumberCombine [bool]

        private bool _AutonumberCombine = false;

        [XmlElement("AUTONUMBER_COMBINE")]
        public bool AutonumberCombine
        {
            get
            {
                return _AutonumberCombine;
            }
            set
            {
                // As with AuditList, BookmarkPageOrder and BookmarkUniqueLevels, this setter
                // raises no change notification.
                _AutonumberCombine = value;
            }
        }

        #endregion AutonumberCombine [bool]

        #region RequireAllToAdd [bool]

        private bool _RequireAllToAdd = false;

        [XmlElement("REQUIRE_ALL_TO_ADD")]
        public bool RequireAllToAdd
        {
            get
            {
                return _RequireAllToAdd;
            }
            set
            {
                if (_RequireAllToAdd != value)
                {
                    _RequireAllToAdd = value;
                    this.PropertyChanged.Notify(() => this.RequireAllToAdd);
                }
            }
        }

        #endregion RequireAllToAdd [bool]

        #region BookmarkPdf [bool]

        private bool _BookmarkPdf = false;

        [XmlElement("BOOKMARK_PDF")]
        public bool BookmarkPdf
        {
            get
            {
                return _BookmarkPdf;
            }
            set
            {
                if (_BookmarkPdf != value)
                {
                    _BookmarkPdf = value;

                    // Only the switch to true has a side effect. Turning bookmarks off leaves the
                    // imprint's legacy flag as it was.
                    if (_BookmarkPdf)
                    {
                        if (this.SettingsRoot != null)
                        {
                            // Setting ImprintLegacy to true makes the Imprint setter reset
                            // ImprintRotation to 0 and notify CanSetRotation. When SettingsRoot is
                            // null this step is skipped, but the Imprint's CheckForBookmark still
                            // reads BookmarkPdf and turns legacy on the next time ImprintLegacy is
                            // read with a root attached.
                            this.SettingsRoot.ConfigFile.Job.Imprint.ImprintLegacy = true;
                        }
                    }

                    this.PropertyChanged.Notify(() => this.BookmarkPdf);
                }
            }
        }

        #endregion BookmarkPdf [bool]

        #region BookmarkPdfDisplay [bool]

        private bool _BookmarkPdfDisplay = true;

        [XmlElement("BOOKMARK_DISPLAY")]
        public bool BookmarkPdfDisplay
        {
            get
            {
                return _BookmarkPdfDisplay;
            }
            set
            {
                if (_BookmarkPdfDisplay != value)
                {
                    _BookmarkPdfDisplay = value;
                    this.PropertyChanged.Notify(() => this.BookmarkPdfDisplay);
                }
            }
        }

        #endregion BookmarkPdfDisplay [bool] 

        #region BookmarkPageOrder [bool] - don't indent bookmarks until true on the same level

        private bool _BookmarkPageOrder = false;

        [XmlElement("BOOKMARK_PAGE_ORDER")]
        public bool BookmarkPageOrder
        {
            get
            {
                return _BookmarkPageOrder;
            }
            set
            {
                // No change notification is raised, and nothing here uses the flag.
                _BookmarkPageOrder = value;
            }
        }

        #endregion Bookmark Page Order [bool]

        #region BookmarkUniqueLevels [int] - only markup when this is unique level (like name "Claimant" repeats).

        private int _BookmarkUniqueLevels = -1;

        [XmlElement("BOOKMARK_UNIQUE_LEVELS")]
        public int BookmarkUniqueLevels
        {
            get
            {
                return _BookmarkUniqueLevels;
            }
            set
            {
                // The value is stored without any check; -1 is the default.
                _BookmarkUniqueLevels = value;
            }
        }

        #endregion BookmarkUniqueLevels [int] 

        #region BookmarkPdf1 [int]

        /// <summary>
        /// BookmarkPdf1 to BookmarkPdf5 default to -1 and, unlike AuditField, are not checked
        /// against FieldCount when set.
        /// </summary>
        private int _BookmarkPdf1 = -1;

        [XmlElement("BOOKMARK_PDF1")]
        public int BookmarkPdf1
        {
            get
            {
                return _BookmarkPdf1;
            }
            set
            {
                if (_BookmarkPdf1 != value)
                {
                    _BookmarkPdf1 = value;
                    this.PropertyChanged.Notify(() => this.BookmarkPdf1);
                }
            }
        }

        #endregion BookmarkPdf1 [int]

        #region BookmarkPdf2 [int]

        private int _BookmarkPdf2 = -1;

        [XmlElement("BOOKMARK_PDF2")]
        public int BookmarkPdf2
        {
            get
            {
                return _BookmarkPdf2;
            }
            set
            {
                if (_BookmarkPdf2 != value)
                {
                    _BookmarkPdf2 = value;
                    this.PropertyChanged.Notify(() => this.BookmarkPdf2);
                }
            }
        }

        #endregion BookmarkPdf2 [int]

        #region BookmarkPdf3 [int]

        private int _BookmarkPdf3 = -1;

        [XmlElement("BOOKMARK_PDF3")]
        public int BookmarkPdf3
        {
            get
            {
                return _BookmarkPdf3;
            }
            set
            {
                if (_BookmarkPdf3 != value)
                {
                    _BookmarkPdf3 = value;
                    this.PropertyChanged.Notify(() => this.BookmarkPdf3);
                }
            }
        }

        #endregion BookmarkPdf3 [int]

        #region BookmarkPdf4 [int]

        private int _BookmarkPdf4 = -1;

        [XmlElement("BOOKMARK_PDF4")]
        public int BookmarkPdf4
        {
            get
            {
                return _BookmarkPdf4;
            }
            set
            {
                if (_BookmarkPdf4 != value)
                {
                    _BookmarkPdf4 = value;
                    this.PropertyChanged.Notify(() => this.BookmarkPdf4);
                }
            }
        }

        #endregion BookmarkPdf4 [int]

        #region BookmarkPdf5 [int]

        private int _BookmarkPdf5 = -1;

        [XmlElement("BOOKMARK_PDF5")]
        public int BookmarkPdf5
        {
            get
            {
                return _BookmarkPdf5;
            }
            set
            {
                if (_BookmarkPdf5 != value)
                {
                    _BookmarkPdf5 = value;
                    this.PropertyChanged.Notify(() => this.BookmarkPdf5);
                }
            }
        }

        #endregion BookmarkPdf5 [int]

        /// <summary>
        /// Backing list for the serialized FIELD_LIST array; each item is written as INDEX_FIELD.
        /// </summary>
        private ObservableCollection<IndexField> _FieldList;

        [XmlArray("FIELD_LIST")]
        [XmlArrayItem("INDEX_FIELD")]
        public ObservableCollection<IndexField> FieldList
        {
            get
            {
                // Created on first read, so FieldCount, CountFields and XmlSerializer never get
                // null. Assigning null through the setter is allowed, but the next read replaces
                // it with a new empty list.
                if (_FieldList == null)
                {
                    _FieldList = new ObservableCollection<IndexField>();
                }
                return _FieldList;
            }
            set
            {
                if (_FieldList != value)
                {
                    _FieldList = value;
                    this.PropertyChanged.Notify(() => this.FieldList);
                }
            }
        }

        /// <summary>
        /// Counts the entries in FieldList whose Type matches fieldType, ignoring case; an empty
        /// list returns 0.
        /// </summary>
        public int CountFields(string fieldType)
        {
            int count = 0;
            // Both sides are lowercased so "Text" matches "TEXT" and "text". Example: types
            // ["TEXT", "text", "Date"] with fieldType "Text" give 2. A null fieldType, or a field
            // whose Type is null, throws.
            fieldType = fieldType.ToLower();

            foreach (IndexField field in this.FieldList)
            {
                if (field.Type.ToLower() == fieldType)
                {
                    count += 1;
                }
            }

            return count;
        }

        /// <summary>
        /// Raised through Notify by the setters that check for changes; the read-only derived value
        /// FieldCount has no event of its own when FieldList items change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
