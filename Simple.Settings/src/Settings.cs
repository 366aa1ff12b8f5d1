using Simple.ControlLibrary;
using Simple.FileEditor;
using Simple.FileFunctions;
using Simple.OCREdit;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Serialization;

namespace Simple.Settings
{
    /// <summary>
    /// Settings for one index field. Persisted properties carry XmlElement or XmlArray names.
    /// Derived ones are XmlIgnore and are announced alongside the properties they depend on. Most
    /// setters notify only on an actual change.
    /// </summary>
    public class IndexField : SettingsBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when [property changed].
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private int _Number = 1;
        /// <summary>
        /// Text form of the field type. "Unused" is the value for a new field.
        /// </summary>
        private string _Type = "Unused";
        private string _Name = string.Empty;
        private string _Template = string.Empty;
        private string _TemplateSeparator = string.Empty;
        private System.Nullable<bool> _UsePattern = null;
        private bool _Required = false;
        private bool _Folder = false;
        private bool _FileName = false;
        private bool _Forward = false;
        private bool _FieldEnabled = false;
        private bool _FieldHidden = false;
        private int _ZoneX = 0;
        private int _ZoneY = 0;
        private int _ZoneW = 0;
        private int _ZoneH = 0;
        private int _OcrPagenum = 1;
        private int _OcrDataType = 0;
        private bool _OcrAutocorrect = false;
        private int _OcrFieldType = 0;
        /// <summary>
        /// Defaults to 1, the same value the OcrFieldType setter resets to.
        /// </summary>
        private int _OcrChars = 1;
        private System.Nullable<bool> _UseDictionary = null;
        private string _DictFile = string.Empty;
        private bool _DictLimit = false;
        private double _DictError = 0;
        private bool _DictStore = false;
        private int _DictCount = 0;
        [XmlIgnore]
        public Simple.OCREdit.OCRMatch DictMatcher = new Simple.OCREdit.OCRMatch();
        private ObservableCollection<string> _DictValues = new ObservableCollection<string>();
        private int _OcrUseFullPage = 0;
        private int _OcrPages = 0;
        private string _OcrCase = "0";
        private string _OcrStrip = string.Empty;
        private string _OcrRemoveLines = string.Empty;
        private string _OcrReplace = string.Empty;
        private int _OcrReplaceIndex = 0;
        [XmlIgnore]
        public string OcrReplaceErrors = string.Empty;
        private bool _OcrStripSpace = false;
        private bool _OcrStripFixedFront = false;
        private bool _OcrStripFixedEnd = false;
        private string _DbName = string.Empty;
        private bool _DbEditable = false;
        private string _DbFilter = string.Empty;
        private string _TableName = string.Empty;
        private ObservableCollection<string> _TableColumns;
        private string _TableForeignKey = string.Empty;
        private string _TableForeignKeySource = string.Empty;
        private string _RegexFind = string.Empty;
        private string _RegexReplace = string.Empty;
        private ObservableCollection<ReplacePair> _OcrReplaceText;
        private bool _RedactMatches = false;

        /// <summary>
        /// Gets or sets a value indicating whether [use pattern].
        /// </summary>
        /// <value>
        /// <c>true</c> if [use pattern]; otherwise, <c>false</c>.
        /// </value>
        public System.Nullable<bool> UsePattern
        {
            get
            {
                // When never set, this follows whether a template is stored. Setting it back to
                // null restores that derived behaviour.
                if (_UsePattern == null)
                {
                    if (!string.IsNullOrEmpty(_Template))
                        return true;
                    return false;
                }

                return _UsePattern;
            }
            set
            {
                _UsePattern = value;
            }
        }
        /// <summary>
        /// Gets or sets a value indicating whether [use dictionary].
        /// </summary>
        /// <value>
        /// <c>true</c> if [use dictionary]; otherwise, <c>false</c>.
        /// </value>
        public System.Nullable<bool> UseDictionary
        {
            get
            {
                // When never set, this follows whether a dictionary file is stored. It reads the
                // _DictFile field, not DictFile, so an Autofill template does not count. Setting
                // it back to null restores that derived behaviour.
                if (_UseDictionary == null)
                {
                    if (!string.IsNullOrEmpty(_DictFile))
                        return true;

                    return false;
                }

                return _UseDictionary;
            }
            set
            {
                _UseDictionary = value;
            }
        }
        /// <summary>
        /// Gets or sets the number.
        /// </summary>
        /// <value>
        /// The number.
        /// </value>
        [XmlElement("NUMBER")]
        public int Number
        {
            get { return _Number; }
            set { if (_Number != value) { _Number = value; PropertyChanged.Notify(() => Number); } }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        [XmlElement("TYPE")]
        public string Type
        {
            get { return _Type; }
            // IsAutoType is derived from Type, so it is announced as well. FieldEnabled's
            // effective value can change with it.
            set { if (_Type != value) { _Type = value; PropertyChanged.Notify(() => Type); PropertyChanged.Notify(() => IsAutoType); } }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [XmlElement("NAME")]
        public string Name
        {
            get { return _Name; }
            set { if (_Name != value) { _Name = value; PropertyChanged.Notify(() => Name); } }
        }

        /// <summary>
        /// Gets or sets the template.
        /// </summary>
        /// <value>
        /// The template.
        /// </value>
        [XmlElement("TEMPLATE")]
        public string Template
        {
            get { return _Template; }
            set { if (_Template != value) { _Template = value; PropertyChanged.Notify(() => Template); } }
        }

        /// <summary>
        /// Gets or sets the template separator.
        /// </summary>
        /// <value>
        /// The template separator.
        /// </value>
        [XmlElement("MATCH_SEPARATOR")]
        public string TemplateSeparator
        {
            get { return _TemplateSeparator; }
            set { if (_TemplateSeparator != value) { _TemplateSeparator = value; PropertyChanged.Notify(() => TemplateSeparator); } }
        }


        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IndexField"/> is required.
        /// </summary>
        /// <value>
        ///   <c>true</c> if required; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("REQUIRED")]
        public bool Required
        {
            get { return _Required; }
            set { if (_Required != value) { _Required = value; PropertyChanged.Notify(() => Required); } }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IndexField"/> is folder.
        /// </summary>
        /// <value>
        ///   <c>true</c> if folder; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("FOLDER")]
        public bool Folder
        {
            get { return _Folder; }
            // The root's output is recalculated only when the field is attached. A detached field
            // just stores the flag.
            set { if (_Folder != value) { _Folder = value; PropertyChanged.Notify(() => Folder); if (SettingsRoot != null) SettingsRoot.CalculateOutput(); } }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance [file name].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [file name]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("FILENAME")]
        public bool FileName
        {
            get { return _FileName; }
            // The root's output is recalculated only when the field is attached. A detached field
            // just stores the flag.
            set { if (_FileName != value) { _FileName = value; PropertyChanged.Notify(() => FileName); if (SettingsRoot != null) SettingsRoot.CalculateOutput(); } }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance [forward].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [forward]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("FORWARD")]
        public bool Forward
        {
            get { return _Forward; }
            set { if (_Forward != value) { _Forward = value; PropertyChanged.Notify(() => Forward); } }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [field enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [field enabled]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("ENABLED")]
        public bool FieldEnabled
        {
            get
            {
                // Only the auto types (Autofill, Autonumber, Fixed, Filename) can be switched off.
                // Every other type always reads as enabled, whatever is stored.
                if (!IsAutoType)
                    return true;

                return _FieldEnabled;
            }
            set
            {
                if (!IsAutoType)
                    value = true;

                // Type must be set before this one: while the type is not an auto type, a stored
                // false is turned into true. XmlSerializer writes elements in declaration order,
                // so TYPE comes before ENABLED in saved files and a false value survives a reload.
                if (_FieldEnabled != value) { _FieldEnabled = value; PropertyChanged.Notify(() => FieldEnabled); }
                // This is raised on every set, even when the value did not change, so bound
                // screens re-read the type-dependent state.
                PropertyChanged.Notify(() => IsAutoType);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [field hidden].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [field hidden]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("HIDDEN")]
        public bool FieldHidden
        {
            get { return _FieldHidden; }
            set { if (_FieldHidden != value) { _FieldHidden = value; PropertyChanged.Notify(() => FieldHidden); } }
        }
        [XmlIgnore]
        public bool IsAutoType
        {
            get
            {
                // Compared with the enum member names, matching how Type is stored.
                if (Type == FieldType.Autofill.ToString()
                    || Type == FieldType.Autonumber.ToString()
                    || Type == FieldType.Fixed.ToString()
                    || Type == FieldType.Filename.ToString())
                    return true;
                return false;

            }
        }
        /// <summary>
        /// Gets or sets the zone.
        /// </summary>
        /// <value>
        /// The zone.
        /// </value>
        [XmlElement("ZONE_X")]
        public int ZoneX
        {
            get { return _ZoneX; }
            set { if (_ZoneX != value) { _ZoneX = value; PropertyChanged.Notify(() => ZoneX); } }
        }

        /// <summary>
        /// Gets or sets the zone.
        /// </summary>
        /// <value>
        /// The zone.
        /// </value>
        [XmlElement("ZONE_Y")]
        public int ZoneY
        {
            get { return _ZoneY; }
            set { if (_ZoneY != value) { _ZoneY = value; PropertyChanged.Notify(() => ZoneY); } }
        }

        /// <summary>
        /// Gets or sets the width of the zone.
        /// </summary>
        /// <value>
        /// The width of the zone.
        /// </value>
        [XmlElement("ZONE_W")]
        public int ZoneW
        {
            get { return _ZoneW; }
            set { if (_ZoneW != value) { _ZoneW = value; PropertyChanged.Notify(() => ZoneW); } }
        }

        /// <summary>
        /// Gets or sets the height of the zone.
        /// </summary>
        /// <value>
        /// The height of the zone.
        /// </value>
        [XmlElement("ZONE_H")]
        public int ZoneH
        {
            get { return _ZoneH; }
            set { if (_ZoneH != value) { _ZoneH = value; PropertyChanged.Notify(() => ZoneH); } }
        }

        /// <summary>
        /// Gets or sets the ocr page number.
        /// </summary>
        /// <value>
        /// The ocr page number.
        /// </value>
        [XmlElement("OCR_PAGENUM")]
        public int OcrPagenum
        {
            get { return _OcrPagenum; }
            set { if (_OcrPagenum != value) { _OcrPagenum = value; PropertyChanged.Notify(() => OcrPagenum); } }
        }

        /// <summary>
        /// Gets or sets the type of the ocr data.
        /// </summary>
        /// <value>
        /// The type of the ocr data.
        /// </value>
        [XmlElement("OCR_DATA_TYPE")]
        public int OcrDataType
        {
            get { return _OcrDataType; }
            set
            {
                // Unlike most setters, this one has no equality check, so notifications are raised
                // on every assignment.
                _OcrDataType = value;

                PropertyChanged.Notify(() => OcrDataType);
                PropertyChanged.Notify(() => OcrHandType);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [ocr autocorrect].
        /// </summary>
        /// <value>
        /// <c>true</c> if [ocr autocorrect]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("OCR_AUTOCORRECT")]
        public bool OcrAutocorrect
        {
            get { return _OcrAutocorrect; }
            // No notification is raised, so bound screens do not refresh when this changes in
            // code.
            set { _OcrAutocorrect = value; }
        }

        /// <summary>
        /// Gets or sets the type of the ocr field.
        /// </summary>
        /// <value>
        /// The type of the ocr field.
        /// </value>
        [XmlElement("OCR_FIELD_TYPE")]
        public int OcrFieldType
        {
            get { return _OcrFieldType; }
            set
            {
                if (value != _OcrFieldType)
                {
                    _OcrFieldType = value;

                    // Field types 0 and 6 reset the character count to 1. This happens before the
                    // notifications, so listeners see the reset count.
                    if (_OcrFieldType == 0
                        || _OcrFieldType == 6)
                        OcrChars = 1;

                    PropertyChanged.Notify(() => OcrFieldType);
                    // OcrHandType is derived from _OcrFieldType and is announced with it.
                    PropertyChanged.Notify(() => OcrHandType);
                }
            }
        }

        /// <summary>
        /// Gets or sets the ocr chars.
        /// </summary>
        /// <value>
        /// The ocr chars.
        /// </value>
        [XmlElement("OCR_CHARS")]
        public int OcrChars
        {
            get { return _OcrChars; }
            // This is announced on every set, including when OcrFieldType forces it back to 1.
            set { _OcrChars = value; PropertyChanged.Notify(() => OcrChars); }
        }

        /// <summary>
        /// Gets a value indicating whether [ocr hand type].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [ocr hand type]; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        public bool OcrHandType
        {
            get
            {
                // This reads false while the field is detached from a settings root.
                if (SettingsRoot == null)
                    return false;

                return _OcrFieldType != 0
                    && SettingsRoot.ProEnabled;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [ocr zone type].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [ocr zone type]; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        public bool OcrZoneType { get { return _OcrUseFullPage == 0 && SettingsRoot.ProEnabled; } }

        /// <summary>
        /// Gets a value indicating whether [ocr text type].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [ocr text type]; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        public bool OcrTextType { get { return _OcrUseFullPage != 0 && SettingsRoot.ProEnabled; } }

        /// <summary>
        /// Gets a value indicating whether this instance is ocr type.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is ocr type; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        public bool OcrType { get { return _Type == "OCR"; } }

        /// <summary>
        /// Gets or sets the dictionary file.
        /// </summary>
        /// <value>
        /// The dictionary file.
        /// </value>
        [XmlElement("DICT_FILE")]
        public string DictFile
        {
            get
            {
                // For an enabled Autofill field, the template stands in for the dictionary file.
                // The stored _DictFile is left untouched and is returned again once either
                // condition stops holding.
                if (Type == Enums.GetEnumDescription(FieldType.Autofill) && FieldEnabled)
                    return _Template;

                return _DictFile;
            }
            set { if (_DictFile != value) { _DictFile = value; PropertyChanged.Notify(() => DictFile); } }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [only match dictionary values].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [only match dictionary values]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("DICT_LIMIT")]
        public bool DictLimit
        {
            get { return _DictLimit; }
            set { if (_DictLimit != value) { _DictLimit = value; PropertyChanged.Notify(() => DictLimit); } }
        }

        /// <summary>
        /// Gets or sets the dictionary error.
        /// </summary>
        /// <value>
        /// The dictionary error.
        /// </value>
        [XmlIgnore]
        public double DictError
        {
            get { return _DictError; }
            // The value goes through the string form so that the change check and the notification
            // live in one place. DICT_ERROR is persisted through DictErrorString.
            set { DictErrorString = value.ToString(); }
        }

        /// <summary>
        /// Gets or sets the dictionary error string.
        /// </summary>
        /// <value>
        /// The dictionary error string.
        /// </value>
        [XmlElement("DICT_ERROR")]
        public string DictErrorString
        {
            get { return _DictError.ToString(); }
            set
            {
                // Null or empty input is ignored and the previous value is kept. The comparison is
                // on text, so "0.5" against a stored 0.5 counts as no change.
                if (_DictError.ToString() != value && !string.IsNullOrEmpty(value))
                {
                    // If parsing fails, TryParse leaves _DictError at 0, and the change is still
                    // announced. Both ToString and TryParse here use the current culture's number
                    // format.
                    double.TryParse(value, out _DictError);
                    PropertyChanged.Notify(() => DictError);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [store dictionary in memory].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [store dictionary in memory]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("DICT_STORE")]
        public bool DictStore
        {
            get { return _DictStore; }
            // The dictionary is loaded before the change is announced, so listeners already see
            // the new values when they react.
            set { if (_DictStore != value) { _DictStore = value; GetDict(); PropertyChanged.Notify(() => DictStore); } }
        }
        /// <summary>
        /// Gets the dictionary.
        /// </summary>
        public void GetDict()
        {
            // This does nothing until the field is attached to a settings root, because the data
            // source and config path come from there.
            if (SettingsRoot != null)
            {
                var Source = SettingsRoot.ConfigFile.Job;
                DictMatcher.LoadDict(DictFile, Source.Database.DataSource, Source.Autofill.MatchSource, Source.Database.DataTable, Source.Autofill.MatchTable, "", "", SettingsRoot.ConfigFilePath);
                
                // A new collection instance replaces the old one, so bindings must pick it up
                // through the DictValues notification below.
                DictValues = new ObservableCollection<string>(DictMatcher.OCRDict);
                PropertyChanged.Notify(() => DictValues);
            }
        }

        /// <summary>
        /// Replaces the list and the matcher's dictionary together so that matching and the
        /// displayed list hold the same items. Null is treated as an empty list.
        /// </summary>
        public void SetDictValues(IEnumerable<string> values)
        {
            DictValues = new ObservableCollection<string>(values ?? Enumerable.Empty<string>());
            // The array is taken from the new collection, so the matcher gets exactly what is
            // shown.
            DictMatcher.OCRDict = DictValues.ToArray();
            PropertyChanged.Notify(() => DictValues);
            PropertyChanged.Notify(() => DictDesc);
        }

        /// <summary>
        /// Gets the dict desc.
        /// </summary>
        /// <value>
        /// The dict desc.
        /// </value>
        [XmlIgnore]
        public string DictDesc
        {
            get
            {
                // The DictValues read in this condition runs its getter, which brings _DictCount
                // up to date before it is formatted below. Zero is handled on the other branch
                // because "#,###" renders 0 as an empty string. For example, 12345 items gives
                // "List Values (12,345)", using the current culture's group separator.
                if (DictValues.Count > 0)
                    return "List Values (" + _DictCount.ToString("#,###") + ")";

                return "List Values (click Load to fill)";
            }
        }

        /// <summary>
        /// Gets or sets the dictionary values.
        /// </summary>
        /// <value>
        /// The dictionary values.
        /// </value>
        [XmlArray("OCR_DICT_VALUES")]
        [XmlArrayItem("DICT_ITEM")]
        public ObservableCollection<string> DictValues
        {
            get
            {
                // Created on first read, so this never returns null.
                if (_DictValues == null)
                    _DictValues = new ObservableCollection<string>();

                // Reading the collection also refreshes the count used by DictDesc and raises
                // DictDesc when the count has moved. Additions made directly to the collection
                // therefore show up on the next read.
                if (_DictCount != _DictValues.Count)
                {
                    _DictCount = _DictValues.Count;
                    PropertyChanged.Notify(() => DictDesc);
                }

                return _DictValues;
            }
            // No notification is raised here. Callers that replace the collection raise DictValues
            // themselves.
            set { _DictValues = value; }
        }

        /// <summary>
        /// Gets or sets the type of the ocr search OCR use full page.
        /// </summary>
        /// <value>
        /// The type of the ocr search OCR use full page.
        /// </value>
        [XmlElement("OCR_USE_FULL_PAGE")]
        public int OcrUseFullPage
        {
            get { return _OcrUseFullPage; }
            set { if (_OcrUseFullPage != value) { _OcrUseFullPage = Strings.CInt(value, 0); PropertyChanged.Notify(() => OcrUseFullPage); PropertyChanged.Notify(() => OcrZoneType); PropertyChanged.Notify(() => OcrTextType); } }
        }

        /// <summary>
        /// Gets or sets the ocr pages.
        /// </summary>
        /// <value>
        /// The ocr pages.
        /// </value>
        [XmlElement("OCR_PAGES")]
        public int OcrPages
        {
            get { return _OcrPages; }
            set { if (_OcrPages != value) { _OcrPages = value; PropertyChanged.Notify(() => OcrPages); } }
        }

        /// <summary>
        /// Gets or sets the ocr case.
        /// </summary>
        /// <value>
        /// The ocr case.
        /// </value>
        [XmlElement("OCR_CASE")]
        public string OcrCase
        {
            get { return _OcrCase; }
            set { if (_OcrCase != value) { _OcrCase = value; PropertyChanged.Notify(() => OcrCase); } }
        }

        /// <summary>
        /// Gets or sets the ocr strip.
        /// </summary>
        /// <value>
        /// The ocr strip.
        /// </value>
        [XmlElement("OCR_STRIP")]
        public string OcrStrip
        {
            get { return _OcrStrip; }
            set { if (_OcrStrip != value) { _OcrStrip = value; PropertyChanged.Notify(() => OcrStrip); } }
        }

        /// <summary>
        /// Gets or sets the ocr remove lines.
        /// </summary>
        /// <value>
        /// The ocr remove lines.
        /// </value>
        [XmlElement("OCR_LINES")]
        public string OcrRemoveLines
        {
            get { return _OcrRemoveLines; }
            set { if (_OcrRemoveLines != value) { _OcrRemoveLines = value; PropertyChanged.Notify(() => OcrRemoveLines); } }
        }

        /// <summary>
        /// Gets or sets the ocr replace.
        /// </summary>
        /// <value>
        /// The ocr replace.
        /// </value>
        [XmlElement("OCR_REPLACE")]
        public string OcrReplace
        {
            get { return _OcrReplace; }
            set { if (_OcrReplace != value) { _OcrReplace = value; PropertyChanged.Notify(() => OcrReplace); } }
        }


        /// <summary>
        /// Gets or sets the index of the ocr replace.
        /// </summary>
        /// <value>
        /// The index of the ocr replace.
        /// </value>
        [XmlElement("OCR_REPLACE_COMMON")]
        public int OcrReplaceIndex
        {
            get { return _OcrReplaceIndex; }
            set
            {
                if (_OcrReplaceIndex != value)
                {
                    _OcrReplaceIndex = value;
                    PropertyChanged.Notify(() => OcrReplaceIndex);
                    // This rebuilds the non-persisted OcrReplaceErrors label from the index,
                    // including when the index is loaded from XML. An index outside 0–6 leaves the
                    // previous label in place. The default of 0 never runs this, and the label is
                    // empty anyway.
                    switch (_OcrReplaceIndex)
                    {
                        case 0:
                            OcrReplaceErrors = string.Empty;
                            break;
                        case 1:
                            OcrReplaceErrors = "Letters to Numbers";
                            break;
                        case 2:
                            OcrReplaceErrors = "Numbers to Letters";
                            break;
                        case 3:
                            OcrReplaceErrors = "Symbols to Numbers";
                            break;
                        case 4:
                            OcrReplaceErrors = "Symbols to Letters";
                            break;
                        case 5:
                            OcrReplaceErrors = "Dates";
                            break;
                        case 6:
                            OcrReplaceErrors = "Month Abbreviation";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [ocr strip space].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [ocr strip space]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("OCR_STRIP_SPACE")]
        public bool OcrStripSpace
        {
            get { return _OcrStripSpace; }
            set { if (_OcrStripSpace != value) { _OcrStripSpace = value; PropertyChanged.Notify(() => OcrStripSpace); } }
        }

        /// <summary>
        /// Gets or sets the ocr strip fixed front.
        /// </summary>
        /// <value>
        /// The ocr strip fixed front.
        /// </value>
        [XmlElement("OCR_STRIP_FIXED_FRONT")]
        public bool OcrStripFixedFront
        {
            get { return _OcrStripFixedFront; }
            set { if (_OcrStripFixedFront != value) { _OcrStripFixedFront = value; PropertyChanged.Notify(() => OcrStripFixedFront); } }
        }

        /// <summary>
        /// Gets or sets the ocr strip fixed end.
        /// </summary>
        /// <value>
        /// The ocr strip fixed end.
        /// </value>
        [XmlElement("OCR_STRIP_FIXED_END")]
        public bool OcrStripFixedEnd
        {
            get { return _OcrStripFixedEnd; }
            set { if (_OcrStripFixedEnd != value) { _OcrStripFixedEnd = value; PropertyChanged.Notify(() => OcrStripFixedEnd); } }
        }

        /// <summary>
        /// Gets or sets the name of the data base.
        /// </summary>
        /// <value>
        /// The name of the data base.
        /// </value>
        [XmlElement("DB_NAME")]
        public string DbName
        {
            get { return _DbName; }
            set { if (_DbName != value) { _DbName = value; PropertyChanged.Notify(() => DbName); } }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [database editable].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [database editable]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("DB_EDITABLE")]
        public bool DbEditable
        {
            get { return _DbEditable; }
            set { if (_DbEditable != value) { _DbEditable = value; PropertyChanged.Notify(() => DbEditable); } }
        }


        /// <summary>
        /// Gets or sets the database filter.
        /// </summary>
        /// <value>
        /// The database filter.
        /// </value>
        [XmlElement("DB_FILTER")]
        public string DbFilter
        {
            get { return _DbFilter; }
            set { if (_DbFilter != value) { _DbFilter = value; PropertyChanged.Notify(() => DbFilter); } }
        }


        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>
        /// The name of the table.
        /// </value>
        [XmlElement("TABLE_NAME")]
        public string TableName
        {
            get { return _TableName; }
            set { if (_TableName != value) { _TableName = value; PropertyChanged.Notify(() => TableName); } }
        }

        /// <summary>
        /// Gets or sets the table columns.
        /// </summary>
        /// <value>
        /// The table columns.
        /// </value>
        [XmlArray("TABLE_COLUMN_LIST")]
        [XmlArrayItem("TABLE_COLUMN")]
        public ObservableCollection<string> TableColumns
        {
            get
            {
                // Created on first read, so this never returns null, both for callers and for
                // XmlSerializer filling the list on load.
                if (_TableColumns == null)
                    _TableColumns = new ObservableCollection<string>();

                return _TableColumns;
            }
            set
            {
                _TableColumns = value;
                PropertyChanged.Notify(() => TableColumns);
            }
        }

        /// <summary>
        /// Gets or sets the table foreign key.
        /// </summary>
        /// <value>
        /// The table foreign key.
        /// </value>
        [XmlElement("TABLE_FK_COLUMN")]
        public string TableForeignKey
        {
            get { return _TableForeignKey; }
            set { if (_TableForeignKey != value) { _TableForeignKey = value; PropertyChanged.Notify(() => TableForeignKey); } }
        }

        /// <summary>
        /// Gets or sets the table foreign key source.
        /// </summary>
        /// <value>
        /// The table foreign key source.
        /// </value>
        [XmlElement("TABLE_FK_SOURCE")]
        public string TableForeignKeySource
        {
            get { return _TableForeignKeySource; }
            set { if (_TableForeignKeySource != value) { _TableForeignKeySource = value; PropertyChanged.Notify(() => TableForeignKeySource); } }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public IndexField Clone()
        {
            // MemberwiseClone is shallow. Only TableColumns is copied. DictValues, OcrReplaceText,
            // DictMatcher and the PropertyChanged subscribers stay shared with the original.
            var Output = MemberwiseClone() as IndexField;
            if (_TableColumns != null)
                Output._TableColumns = new ObservableCollection<string>(_TableColumns);

            return Output;
        }

        /// <summary>
        /// Gets or sets the regex find.
        /// </summary>
        /// <value>
        /// The regex find.
        /// </value>
        [XmlElement("REGEX_FIND")]
        public string RegexFind
        {
            get { return _RegexFind; }
            set { if (_RegexFind != value) { _RegexFind = value; PropertyChanged.Notify(() => RegexFind); } }
        }

        /// <summary>
        /// Gets or sets the regex replace.
        /// </summary>
        /// <value>
        /// The regex replace.
        /// </value>
        [XmlElement("REGEX_REPLACE")]
        public string RegexReplace
        {
            get { return _RegexReplace; }
            set { if (_RegexReplace != value) { _RegexReplace = value; PropertyChanged.Notify(() => RegexReplace); } }
        }

        /// <summary>
        /// Gets or sets the ocr replace list.
        /// </summary>
        /// <value>
        /// The ocr replace list.
        /// </value>
        [XmlArray("OCR_REPLACE_LIST")]
        [XmlArrayItem("REPLACE_ITEM")]
        public ObservableCollection<ReplacePair> OcrReplaceText
        {
            get
            {
                // Created on first read, so this never returns null.
                if (_OcrReplaceText == null)
                    _OcrReplaceText = new ObservableCollection<ReplacePair>();

                return _OcrReplaceText;
            }
            set { _OcrReplaceText = value; }
        }

        /// <summary>
        /// Gets the ocr replace text dictionary.
        /// </summary>
        /// <value>
        /// The ocr replace text dictionary.
        /// </value>
        [XmlIgnore]
        public Dictionary<string, string> OcrReplaceTextDict
        {
            get
            {
                var dict = new Dictionary<string, string>();
                foreach (var pair in OcrReplaceText)
                {
                    // Add throws on a duplicate findValue or a null findValue, so each find text
                    // may appear only once in OcrReplaceText. A new dictionary is built on every
                    // read.
                    dict.Add(pair.findValue, pair.replaceValue);
                }
                return dict;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [redact matches].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [redact matches]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("REDACT_MATCHES")]
        public bool RedactMatches
        {
            get{ return _RedactMatches; }
            set { _RedactMatches = value;PropertyChanged.Notify(() => RedactMatches); }
        }
    }
}

namespace Simple.Settings
{
    /// <summary>
    /// Scanner-driver settings, persisted as two XML elements.
    /// </summary>
    public class Isis : SettingsBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when [property changed].
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private bool _AutoSaveSettings = true;
        private string _IsisScanSettings = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether [automatic save settings].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [automatic save settings]; otherwise, <c>false</c>.
        /// </value>
        [XmlElement("ISIS_AUTOSAVE")]
        public bool AutoSaveSettings
        {
            get { return _AutoSaveSettings; }
            // Raised on every set, even when the value is unchanged.
            set { _AutoSaveSettings = value; PropertyChanged.Notify(() => AutoSaveSettings); }
        }

        /// <summary>
        /// Gets or sets the isis scan settings.
        /// </summary>
        /// <value>
        /// The isis scan settings.
        /// </value>
        [XmlElement("ISIS_SCAN_SETTINGS")]
        public string IsisScanSettings
        {
            get { return _IsisScanSettings; }
            set { if (_IsisScanSettings != value) { _IsisScanSettings = value; PropertyChanged.Notify(() => IsisScanSettings); } }
        }
    }
}
