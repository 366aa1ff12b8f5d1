/*
 * Adapts one IndexField and its Database settings into bindable properties, option lists and
 * commands for the index field editing views. Setting IndexField subscribes to that field's
 * PropertyChanged, so a change of its Type re-raises the visibility and template properties that
 * depend on it, while the database mode flags read DatabaseField again on every access. The test
 * commands run SampleText through OCRMatch or the field's dictionary matcher and publish the
 * outcome in MatchResult. For Table fields, every edit to TableSpecs is recomposed into
 * IndexField.Template, except while that template is the invoice line item key value template.
 * Most getters dereference IndexField, DatabaseField or WizardReferences.UserSettingsRef without a
 * null check, so these must be set before a view binds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Simple.FileFunctions;
using Simple.OCREdit;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Simple.ControlLibrary;
using System.Collections.ObjectModel;
using Simple.ControlLibrary.DatabaseControl;
using Simple.ControlLibrary.Wizard.Models;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Exposes all index field settings for binding by the Index Fields Wizard tab,
    /// background wizard, and the other Index forms
    /// </summary>
    public class IndexFieldSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through NotificationExtensions.Notify with a lambda naming the property, for
        /// setters here and for dependent read-only properties whose inputs changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region WizModel and IndexField References

        /// <summary>
        /// Backing field for WizModel. It is only stored and announced here, and no other member of
        /// this class reads it.
        /// </summary>
        private WizardViewModel<IndexFieldSettings> _WizModel;
        /// <summary>
        /// Reference to the Wiz Model of the UserSettingsWizard
        /// </summary>
        public WizardViewModel<IndexFieldSettings> WizModel
        {
            get { return _WizModel; }
            set
            {
                // set and raise event
                if (value != _WizModel)
                {
                    // Notification is raised only when a different reference is assigned, so
                    // assigning the same model again stays silent.
                    _WizModel = value;
                    NotificationExtensions.Notify(PropertyChanged, () => WizModel);
                }
            }
        }

        /// <summary>
        /// The field being edited. Almost every getter and command below reads through this
        /// reference.
        /// </summary>
        private IndexField _IndexField;
        public IndexField IndexField
        {
            get { return _IndexField; }
            set
            {
                // set and raise event
                if (value != _IndexField)
                {
                    if (_IndexField != null)
                    {
                        // Detaching from the previous field comes first. Without it, a field that
                        // is no longer edited would keep pushing Type change notifications into
                        // this object.
                        _IndexField.PropertyChanged -= IndexFieldPropertyChanged;
                    }
                    _IndexField = value;
                    if (_IndexField != null)
                    {
                        // A null value is stored without subscribing, but the type dependent
                        // getters would then throw on their next read.
                        _IndexField.PropertyChanged += IndexFieldPropertyChanged;
                    }
                    // Only IndexField itself is announced here. The type dependent properties are
                    // re-raised later by IndexFieldPropertyChanged, when Type changes on the
                    // current field.
                    NotificationExtensions.Notify(PropertyChanged, () => IndexField);
                }
            }
        }

        /// <summary>
        /// Raises change notifications for the type dependent properties
        /// when the Type of the index field changes.
        /// </summary>
        private void IndexFieldPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any other property of the field is ignored, because nothing in the list below
            // depends on it.
            if (e.PropertyName != nameof(Simple.Settings.IndexField.Type))
            {
                return;
            }
            // These six properties are computed from IndexField.Type, so each must be re-raised
            // for bindings to pick up the new type.
            NotificationExtensions.Notify(PropertyChanged, () => IsTableField);
            NotificationExtensions.Notify(PropertyChanged, () => IsNotTableField);
            NotificationExtensions.Notify(PropertyChanged, () => IsTemplateEditor);
            NotificationExtensions.Notify(PropertyChanged, () => IsOCRField);
            NotificationExtensions.Notify(PropertyChanged, () => TemplateList);
            NotificationExtensions.Notify(PropertyChanged, () => TemplateDescription);
        }

        /// <summary>
        /// Supplies DatabaseMode for IsDatabaseEnabled, IsEditEnabled, IsTableExportEnabled and
        /// IsFilterEnabled, and DataSource for LoadTableFields.
        /// </summary>
        private Database _DatabaseField;
        public Database DatabaseField
        {
            get { return _DatabaseField; }
            set
            {
                // set and raise event
                if (value != _DatabaseField)
                {
                    _DatabaseField = value;
                    NotificationExtensions.Notify(PropertyChanged, () => DatabaseField);
                }
            }
        }
        #endregion

        #region View-relevant properties

        /// <summary>
        /// Determines if the text names a field type
        /// </summary>
        private static bool IsFieldType(string fieldType)
        {
            // The match ignores case and trims the input but not the enum names. For example " ocr
            // " matches FieldType.OCR, while an empty string matches nothing. Callers use it as a
            // guard before Enum.Parse.
            return Enum.GetNames(typeof(FieldType)).Any(x => x.ToLower() == fieldType.ToLower().Trim());
        }

        /// <summary>
        /// True if came from indextagthumbnail, false if from index tag list
        /// </summary>
        private bool _IsEditMode;
        /// <summary>
        /// Unlike most setters here, this one raises no PropertyChanged.
        /// </summary>
        public bool IsEditMode
        {
            get { return _IsEditMode; }
            set { _IsEditMode = value; }
        }

        /// <summary>
        /// Visibility for the Default/Mapping/etc. label
        /// </summary>
        public Visibility IsTemplateEditor
        {
            get
            {
                // Hidden, rather than Collapsed, keeps the label's layout space reserved when it
                // is not shown.
                Visibility vis = Visibility.Hidden;
                // Text that is not a FieldType name returns Hidden at once, so Enum.Parse below
                // never sees it.
                if (!IsFieldType(IndexField.Type))
                {
                    return Visibility.Hidden;
                }
                // The parse ignores case, so "barcode2d" shows the label the same way "Barcode2d"
                // does.
                FieldType type = (FieldType)Enum.Parse(typeof(FieldType), IndexField.Type, true);
                // Only the OCR and Barcode2d types show the label. Every other type, Barcode
                // included, leaves it Hidden.
                if ((type == FieldType.OCR) || (type == FieldType.Barcode2d))
                {
                    {
                        vis = Visibility.Visible;
                    }
                }
                return vis;
            }
        }

        /// <summary>
        /// Determines if the index is using the database, i.e. they filled out a database path
        /// </summary>
        public Visibility IsDatabaseEnabled
        {
            get
            {
                Visibility vis = Visibility.Hidden;
                // Any positive DatabaseMode shows the database controls. Zero or a negative value
                // hides them.
                if (DatabaseField.DatabaseMode > 0)
                {
                    vis = Visibility.Visible;
                }
                else
                {
                    vis = Visibility.Hidden;
                }
                return vis;
            }
        }

        /// <summary>
        /// Determines if the index field is for OCR data
        /// </summary>
        public Visibility IsOCRField
        {
            get
            {
                Visibility vis = Visibility.Hidden;
                // This is a case sensitive string compare, unlike IsTemplateEditor's case
                // insensitive parse. A Type of "ocr" makes IsTemplateEditor Visible but leaves
                // this Hidden.
                if (IndexField.Type == FieldType.OCR.ToString())
                {
                    vis = Visibility.Visible;
                }
                return vis;
            }
        }

        /// <summary>
        /// dataGridEnableEdit Must Be checked for editing to be allowed
        /// </summary>
        public bool IsEditEnabled
        {
            get
            {
                bool enable = false;
                // Only mode 2 enables editing. Mode 3, for example, enables filtering below but
                // not editing.
                if (DatabaseField.DatabaseMode == 2)
                {
                    enable = true;
                }
                return enable;
            }
        }

        #region Table Specs

        /// <summary>
        /// Visible when this index field is a Table field.
        /// </summary>
        public Visibility IsTableField
        {
            get
            {
                // Collapsed removes the element from layout entirely, so the table editor takes no
                // space for other field types. The compare is case sensitive against "Table".
                return IndexField.Type == FieldType.Table.ToString()
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility IsNotTableField
        {
            get
            {
                // This is the exact complement of IsTableField, letting the view switch between
                // the table editor and the ordinary template controls.
                return IndexField.Type == FieldType.Table.ToString()
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// True when the database mode is 1.
        /// </summary>
        public bool IsTableExportEnabled
        {
            // Worked cases: mode 1 gives true, so IsTableExportUnavailable is Collapsed. Modes 0,
            // 2 and 3 give false, so it is Visible.
            get { return DatabaseField.DatabaseMode == 1; }
        }

        /// <summary>
        /// Visible when table export is not enabled.
        /// </summary>
        public Visibility IsTableExportUnavailable
        {
            get { return IsTableExportEnabled ? Visibility.Collapsed : Visibility.Visible; }
        }

        #endregion

        /// <summary>
        /// True for database modes 2 and 3.
        /// </summary>
        public bool IsFilterEnabled
        {
            get
            {
                bool enable = false;
                // Mode 1 leaves filtering off even though IsDatabaseEnabled is Visible for it.
                // Mode 0 and negative modes are also off.
                switch (DatabaseField.DatabaseMode)
                {
                    case 2:
                    case 3:
                        enable = true;
                        break;
                    default:
                        break;
                }
                return enable;
            }
        }
        #endregion View-relevant properties

        #region Wizard Only Properties

        /// <summary>
        /// Indicates if wizard is considering Regex Templates
        /// </summary>
        private bool _RegexTemplates;
        public bool RegexTemplates
        {
            // The getter returns only the local copy. The job setting is written but never read
            // back here.
            get { return _RegexTemplates; }
            set
            {
                _RegexTemplates = value;
                // The write through to the job's Advanced.UseRegex is skipped when no UserSettings
                // reference is registered. The local value still changes and still reaches
                // TestTemplate.
                if (WizardReferences.UserSettingsRef != null)
                {
                    WizardReferences.UserSettingsRef.ConfigFile.Job.Advanced.UseRegex = value;
                }
            }
        }

        /// <summary>
        /// Holds the majority of the list contents for the Strip menu
        /// </summary>
        private ObservableCollection<string> _StripCharsList;
        /// <summary>
        /// The list is built lazily on first read and the same instance is returned afterwards, so
        /// items added to it by a view persist for this object's lifetime.
        /// </summary>
        public ObservableCollection<string> StripCharsList
        {
            get
            {
                if (_StripCharsList == null)
                {
                    // The entries are offered as ready made strip sets. Some combine literal
                    // characters with the %LF% and %TAB% tokens in one string.
                    _StripCharsList = new ObservableCollection<string>();
                    _StripCharsList.Add("%LF%");
                    _StripCharsList.Add("%TAB%");
                    _StripCharsList.Add("abcdefghijklmnopqrstuvwxyz");
                    _StripCharsList.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ");
                    _StripCharsList.Add("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ");
                    _StripCharsList.Add("0123456789");
                    _StripCharsList.Add("!\"#$%&'()*+,-./:;|<=>?@[\\]^_`{}~\u00A0¡¢£¤¥¦§¨©ª«¬\u00AD®¯°±²³´µ¶·¸¹º»¼½¾¿%LF%%TAB%");
                    _StripCharsList.Add("ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖ×ØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõö÷øùúûüýþÿ");
                }
                return _StripCharsList;
            }
        }

        /// <summary>
        /// Holds the menu contents for the common fixes menu
        /// </summary>
        private ObservableCollection<string> _CommonOCRErrors;
        /// <summary>
        /// The labels must match the case labels in AddReplaceCommand exactly. The leading empty
        /// entry matches none of them, so picking it leads to the custom replacement dialog.
        /// </summary>
        public ObservableCollection<string> CommonOCRErrors
        {
            get
            {
                if (_CommonOCRErrors == null)
                {
                    _CommonOCRErrors = new ObservableCollection<string>();
                    _CommonOCRErrors.Add("");
                    _CommonOCRErrors.Add("Letters to Numbers");
                    _CommonOCRErrors.Add("Numbers to Letters");
                    _CommonOCRErrors.Add("Symbols to Numbers");
                    _CommonOCRErrors.Add("Symbols to Letters");
                    _CommonOCRErrors.Add("Dates");
                    _CommonOCRErrors.Add("Month Abbreviation");
                }
                return _CommonOCRErrors;
            }
        }

        /// <summary>
        /// Holds list contents for the OCR data type menu
        /// </summary>
        private ObservableCollection<string> _OcrDataType;
        /// <summary>
        /// Built once on first read, like the other lazy lists here. Its entries are fixed strings
        /// and are not taken from the job settings.
        /// </summary>
        public ObservableCollection<string> OcrDataType
        {
            get
            {
                if (_OcrDataType == null)
                {
                    _OcrDataType = new ObservableCollection<string>();
                    _OcrDataType.Add("Text");
                    _OcrDataType.Add("Integer");
                    _OcrDataType.Add("Decimal");
                    _OcrDataType.Add("Currency");
                    _OcrDataType.Add("Uppercase");
                    _OcrDataType.Add("Lowercase");
                    _OcrDataType.Add("Letters");
                    _OcrDataType.Add("DateNumbers");
                    _OcrDataType.Add("DateWords");
                    _OcrDataType.Add("Alphanumeric");
                }
                return _OcrDataType;
            }
        }

        #endregion Wizard Only Properties

        #region Wizard Static Content
        /// <summary>
        /// Holds the index types descriptions for the Index Wizard
        /// </summary>
        public Dictionary<string, string> IndexTypesDesc
        {
            get
            {
                // Delegates to WizardCollections on every read, and this class holds no copy.
                return WizardCollections.GetIndexTypesDescriptions;
            }
        }

        public List<string> IndexTypes
        {
            get
            {
                // A method call on every read, so a binding receives whatever list
                // WizardCollections returns each time.
                return WizardCollections.GetIndexTypes();
            }
        }
        /// <summary>
        /// Exposes the database field list from UserSettings to the Fields tab.
        /// Is the column 'value' of the DataGridTemplate column for database
        /// </summary>
        public ObservableCollection<string> FieldMapping
        {
            get
            {
                // This is a live reference to the UserSettings collection, so changes to it show
                // up in bindings without any notification from this class.
                return WizardReferences.UserSettingsRef.FieldMapping;
            }
        }
        /// <summary>
        /// Wizard only DataGridTemplateColumn listings
        /// </summary>
        public List<string> TemplateList
        {
            get
            {
                // A new list is built on every read, so callers should not expect edits to the
                // returned list to persist.
                List<string> lst = new List<string>();
                // An unrecognised type yields the empty list instead of throwing from Enum.Parse.
                if (!IsFieldType(IndexField.Type))
                {
                    return lst;
                }
                FieldType type = (FieldType)Enum.Parse(typeof(FieldType), IndexField.Type, true);
                switch (type)
                {
                    case FieldType.Fixed:
                    // Fixed and Calculated share one preset list.
                    case FieldType.Calculated:
                        lst = WizardCollections.GetFixed();
                        break;
                    case FieldType.Autofill:
                        var datasource = WizardReferences.AutofillDatasource;
                        // For Autofill, the choices are the current database field names copied
                        // from UserSettings, not a static preset list.
                        foreach (String field in WizardReferences.UserSettingsRef.FieldMapping)
                        {
                            lst.Add(field);
                        }
                        break;
                    case FieldType.Autonumber:
                        lst = WizardCollections.GetAutoNumber();
                        break;
                    case FieldType.Barcode:
                    // OCR and Barcode2d reuse the Barcode presets. These are the two types for
                    // which IsTemplateEditor shows the template label.
                    case FieldType.OCR:
                    case FieldType.Barcode2d:
                        lst = WizardCollections.GetBarcode();
                        break;
                    case FieldType.Date:
                        lst = WizardCollections.GetDate();
                        break;
                    case FieldType.List:
                        lst = WizardCollections.GetList();
                        break;
                    case FieldType.Numbers:
                        lst = WizardCollections.GetNumbers();
                        break;
                    case FieldType.OMR:
                        lst = WizardCollections.GetOmr();
                        break;
                    case FieldType.Unused:
                        lst = WizardCollections.GetUnused();
                        break;
                    // Table and any other type fall through here and return the empty list.
                    default:
                        break;
                }
                return lst;
            }
        }
        #endregion  Wizard Static Content

        #region Main tab static content

        /// <summary>
        /// Exposes the Fields List defined on the main tab to the DatafieldMin lists of all IndexFields
        /// </summary>
        public List<string> OcrFullTextFieldList
        {
            get
            {
                // Passed straight through from UserSettings, so every IndexFieldSettings instance
                // shares the same list.
                return WizardReferences.UserSettingsRef.OcrFullTextFieldList;
            }
        }

        public List<string> OcrFieldTypes
        {
            get
            {
                return WizardReferences.UserSettingsRef.OcrFieldTypes;
            }
        }

        public List<string> OcrDataTypes
        {
            get
            {
                return WizardReferences.UserSettingsRef.OcrDataTypes;
            }
        }

        public List<string> OcrPagesToProcess
        {
            get
            {
                // These lists come from WizardCollections and not from UserSettings, unlike the
                // three properties above.
                return WizardCollections.GetOcrPagesToProcess();
            }
        }

        public List<string> CaseFixing
        {
            get
            {
                return WizardCollections.GetCaseFixing();
            }
        }

        private MatchingType _MatchType;
        /// <summary>
        /// Held only in this object and announced on change. Nothing else in this class reads it.
        /// </summary>
        public MatchingType MatchType
        {
            get
            {
                return _MatchType;
            }
            set
            {
                if (value != _MatchType)
                {
                    _MatchType = value;
                    NotificationExtensions.Notify(PropertyChanged, () => MatchType);
                }
            }
        }

        public string TemplateDescription
        {
            get
            {
                string description = string.Empty;
                // Only an empty Type is guarded here. Any text that is not a FieldType name would
                // reach Enum.Parse, which does not use the IsFieldType check seen in TemplateList.
                if (!string.IsNullOrEmpty(IndexField.Type))
                {
                    FieldType type = (FieldType)Enum.Parse(typeof(FieldType), IndexField.Type, true);
                    // Each type maps to a fixed hint string. Any type not listed returns the empty
                    // description.
                    switch (type)
                    {
                        case FieldType.Fixed:
                            description = "Enter default value for this field. Fixed field constants may also be used.";
                            break;
                        case FieldType.Calculated:
                            description = "Enter any text or use preset constants to fill field with calculated values, or a mix of both.";
                            break;
                        case FieldType.Autofill:
                            description = "Select the database field that will be used to populate this index.";
                            break;
                        case FieldType.Autonumber:
                            description = "Enter the initial seed value for this Autonumber. Value can contain letters but must end in a number.";
                            break;
                        case FieldType.Barcode:
                            description = "Index field values must match the template pattern.";
                            break;
                        case FieldType.OCR:
                            description = "OCR zone text will be searched for values that match the template pattern. Field will be populated with the first match.";
                            break;
                        case FieldType.Barcode2d:
                            description = "Barcode values will be searched for text that matches the template. Barcodes that match the pattern will be accepted.";
                            break;
                        case FieldType.Date:
                            description = "Enter the default value for this field or a date format pattern to use to standardize entered dates.";
                            break;
                        case FieldType.List:
                            description = "List fields don't use templates. You shouldn't be seeing this.";
                            break;
                        case FieldType.Numbers:
                            description = "Enter the default numeric value for this field.";
                            break;
                        case FieldType.OMR:
                            description = "Black pixels in OMR zone are counted and if the total is greater than the template value, the field is \"checked\".";
                            break;
                        case FieldType.Unused:
                            description = "This field is unused, and so is its template.";
                            break;
                        case FieldType.Table:
                            description = "Table fields are matched by column count and header text on the Table Matching step.";
                            break;
                        default:
                            break;
                    }
                }
                return description;
            }
        }
        #endregion Main tab static content

        #region Template Testing

        /// <summary>
        /// Starts empty. After the first test it always holds either a result or the no match
        /// message, because the setter never stores an empty string.
        /// </summary>
        private string _MatchResult = "";
        /// <summary>
        /// Main Result from Testing
        /// </summary>
        public string MatchResult
        {
            get
            {
                return _MatchResult;
            }
            set
            {
                // An empty result is replaced with a readable message, so the view never shows a
                // blank result after a test run.
                if (value.Length == 0)
                {
                    _MatchResult = "No matches found!";
                }
                else
                {
                    _MatchResult = value;
                }
                NotificationExtensions.Notify(PropertyChanged, () => MatchResult);
                // Asks WPF to re-evaluate CanExecute for all commands, so command buttons reflect
                // state after a test.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Seeded from WizardCollections when the object is created, so the test commands have text
        /// before the user types or loads any.
        /// </summary>
        private string _SampleText = WizardCollections.GetSampleText();
        /// <summary>
        /// User Entered Text Used to Test Templates with
        /// This could also be Fulltext
        /// </summary>
        public string SampleText
        {
            get
            {
                return _SampleText;
            }
            set
            {
                // The setter also runs when the dictionary editor returns, so unchanged text
                // raises no event.
                if (value != _SampleText)
                {
                    _SampleText = value;
                    NotificationExtensions.Notify(PropertyChanged, () => SampleText);
                }
            }
        }

        /// <summary>
        /// Set by the view from the template list. AddTemplate reads it, and null or blank values
        /// make AddTemplate do nothing.
        /// </summary>
        private string _SelectedTemplate = string.Empty;
        public string SelectedTemplate
        {
            get
            {
                return _SelectedTemplate;
            }
            set
            {
                if (value != _SelectedTemplate)
                {
                    _SelectedTemplate = value;
                    NotificationExtensions.Notify(PropertyChanged, () => SelectedTemplate);
                }
            }
        }

        public ICommand TestTemplateCommand
        {
            get
            {
                // Each read of the property creates a new command object. The other commands below
                // follow the same pattern.
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => TestTemplate()
                };
            }
        }

        public ICommand OpenSampleTextCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        // Access to sample data
                        string path = Simple.ControlLibrary.Dialogs.OpenDialog("", "Text Files (*.txt)|*.txt|All Files (*.*)|*.*", "txt");
                        // An empty or whitespace path is taken as a cancelled dialog, and
                        // SampleText keeps its current value.
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            // The whole file is loaded into SampleText and replaces what was
                            // there.
                            SampleText = File.ReadAllText(path);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Runs the replacements, case, strip, and the SearchTemplate
        /// </summary>
        private void TestTemplate()
        {
            // Fix the sample text with OCR settings
            OCRMatch match = new OCRMatch();
            // Both values start at zero. Strings.CInt is also given 0 as its fallback for the
            // field's case and strip text.
            int defaultcase = 0;
            int defaultstrip = 0;
            defaultcase = Strings.CInt(IndexField.OcrCase, 0);
            defaultstrip = Strings.CInt(IndexField.OcrStrip, 0);
            // The text is corrected first, using the field's replacement table, case and strip
            // settings, so the template is tested against the same cleaned text that OCR values
            // would produce.
            string fixedOCrText = OCRMatch.OCRFixText(SampleText, IndexField.OcrReplaceTextDict,
                                           defaultcase, defaultstrip, IndexField.OcrReplace);
            // searchtemplate with the current template and search settings
            MatchResult = OCRMatch.SearchTemplate(fixedOCrText, IndexField.Template, false, false, RegexTemplates, IndexField.TemplateSeparator, false);
        }

        public ICommand TestDictionaryCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => TestDictionary()
                };
            }
        }

        /// <summary>
        /// Runs dictionary fixing on the sample text, logs the results
        /// </summary>
        private void TestDictionary()
        {
            // Any failure while loading or searching is shown in a message box and leaves
            // MatchResult unchanged.
            try
            {
                // Try to set the dictionary from the editor first
                if (IndexField.DictStore && IndexField.DictValues.Count > 0)
                {
                    // Values stored in the job win over a dictionary file. Whenever stored values
                    // exist they are copied into the matcher on every test, so edits are picked up
                    // at once.
                    IndexField.DictMatcher.OCRDict = IndexField.DictValues.ToArray();
                }
                else if (!IndexField.DictMatcher.DictLoaded)
                {
                    // A file or database dictionary is loaded only when the matcher reports
                    // nothing loaded. Once loaded, changing DictFile does not reload it here;
                    // LoadOCRDictCommand calls IndexField.GetDict for that.
                    IndexField.DictMatcher.LoadDict(
                        IndexField.DictFile,
                        WizardReferences.UserSettingsRef.ConfigFile.Job.Database.DataSource,
                        WizardReferences.UserSettingsRef.ConfigFile.Job.Autofill.MatchSource,
                        WizardReferences.UserSettingsRef.ConfigFile.Job.Database.DataTable,
                        WizardReferences.UserSettingsRef.ConfigFile.Job.Autofill.MatchTable,
                        "", "",
                        WizardReferences.UserSettingsRef.ConfigFilePath);
                }
                // The job's OCR separator and field length, together with the field's own error
                // setting, control how SampleText is split and matched.
                MatchResult = IndexField.DictMatcher.SearchDict(
                    SampleText,
                    WizardReferences.UserSettingsRef.ConfigFile.Job.Ocr.OcrDictSeparator,
                    IndexField.DictError,
                    WizardReferences.UserSettingsRef.ConfigFile.Job.Ocr.OcrFieldLength,
                    false, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Dictionary Matching Error");
            }
        }
        #endregion Template Testing

        #region Template Select

        public ICommand AddTemplateCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => AddTemplate()
                };
            }
        }

        /// <summary>
        /// Append selected template to the index template box
        /// This is where a list of common templates are converted to their
        /// actual template values and appended to the Index template
        /// </summary>
        private void AddTemplate()
        {
            // Null or blank selections are ignored, so the template is left untouched.
            if (SelectedTemplate == null || SelectedTemplate.Trim().Length == 0)
            { return; }
            // Read before the change so it can be checked for blank content below.
            string newTemplate = IndexField.Template;
            string addedString = string.Empty;
            // Add sample text, everything but the parenthetical stuff
            if (SelectedTemplate.Contains('('))
            {
                // Everything from '(' onward is dropped and the rest trimmed. For example
                // "ABC-123 (Invoice)" gives "ABC-123", and "(Any text)" adds nothing.
                addedString = SelectedTemplate.Substring(0, SelectedTemplate.IndexOf('(')).Trim();
            }
            else
            {
                addedString = SelectedTemplate;
            }
            // The addition is appended directly with no separator. For example "INV-" plus "####
            // (digits)" gives "INV-####".
            if (newTemplate.Trim().Length > 0)
            {
                IndexField.Template = string.Format("{0}{1}", newTemplate, addedString);
            }
            else
            {
                // A template of whitespace only is replaced rather than appended to, so leading
                // blanks are not kept.
                IndexField.Template = addedString;
            }
            // The same IndexField reference is announced again so that bindings to its
            // sub-properties, such as Template, refresh.
            NotificationExtensions.Notify(PropertyChanged, () => IndexField);
        }
        #endregion Template Select

        #region OCR Zone options
        /// <summary>
        /// An empty value means no sample has been chosen yet, and the getter then tries to find
        /// one.
        /// </summary>
        private string _SampleImage = string.Empty;
        public string SampleImage
        {
            get
            {
                // Do a blank search of the input folder for 1 image if there isn't a sample selected
                if (string.IsNullOrEmpty(_SampleImage)
                    && !string.IsNullOrEmpty(WizardReferences.UserSettingsRef.ConfigFile.Job.Batch.Input)
                    )
                {
                    {
                        try
                        {
                            // Folder keywords in the input setting are expanded against the config
                            // file location before listing.
                            string folder = Folders.ReplaceDefaultSpecialFolders(
                                                WizardReferences.UserSettingsRef.ConfigFile.Job.Batch.Input,
                                                WizardReferences.UserSettingsRef.ConfigFilePath);
                            // Directory.GetFiles does not promise an order, so "first" is
                            // whichever file the file system lists first.
                            string[] filestack = Directory.GetFiles(folder);
                            if (filestack.Count() > 0)
                            {
                                _SampleImage = filestack[0];
                            }
                            else
                            {
                                // With an empty folder, the input path itself becomes the sample.
                                // SetZone then finds it is not a file and asks for one.
                                _SampleImage = WizardReferences.UserSettingsRef.ConfigFile.Job.Batch.Input;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                // Any exception while expanding or listing is swallowed, leaving the sample empty
                // and the getter usable.
                return _SampleImage;
            }
            set
            {
                _SampleImage = value;
            }
        }

        /// <summary>
        /// Opens the zone drawing window on a sample image, starting from the field's current zone,
        /// then writes the drawn zone and page back to the field.
        /// </summary>
        private void SetZone()
        {
            try
            {
                DrawFieldZone dfz = new DrawFieldZone(
                    IndexField.ZoneX, IndexField.ZoneY,
                    IndexField.ZoneW, IndexField.ZoneH,
                    WizardReferences.UserSettingsRef.ConfigFile.Job.Advanced.PdfX);
                // The window is sized from the primary screen. On 1920 by 1080 it is 1440 by 972.
                dfz.Width = SystemParameters.PrimaryScreenWidth * 0.75;
                dfz.Height = SystemParameters.PrimaryScreenHeight * 0.9;
                dfz.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                string sample = SampleImage;
                // A missing or non-file sample, such as the folder fallback from SampleImage,
                // leads to a file prompt that starts in the default input folder.
                if (string.IsNullOrEmpty(sample) || !File.Exists(sample))
                {
                    // Ask for a sample file when none exists
                    sample = Simple.ControlLibrary.Dialogs.OpenDialog(Folders.GetDefaultFolder(Folders.DefaultFolders.Input), "", "");
                }
                dfz.ImageFile = sample;
                dfz.ShowDialog();
                // Zone, page and image are copied back from the window once ShowDialog returns.
                // The dialog result is not checked before the copy.
                IndexField.ZoneX = dfz.ZoneX;
                IndexField.ZoneY = dfz.ZoneY;
                IndexField.ZoneH = dfz.ZoneH;
                IndexField.ZoneW = dfz.ZoneW;
                IndexField.OcrPagenum = dfz.PageNumber;
                // Storing the image makes later SetZone calls open the same file without
                // prompting.
                SampleImage = dfz.ImageFile;
            }
            catch (Exception ex)
            {
                // Failures are logged and shown to the user rather than rethrown, so the command
                // never propagates them.
                Diag.Warn("Set Zone failed to open: " + ex);
                System.Windows.MessageBox.Show("Could not open the zone editor: " + ex.Message, "Set Zone",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// -1 means no row is selected. RemoveReplaceCommand can execute only for values of 0 or
        /// more.
        /// </summary>
        private int _SelectedReplacement = -1;
        public int SelectedReplacement
        {
            get
            {
                return _SelectedReplacement;
            }
            set
            {
                _SelectedReplacement = value;
                NotificationExtensions.Notify(PropertyChanged, () => SelectedReplacement);
            }
        }

        public ICommand AddReplaceCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        // The chosen common fix label selects a preset. Its pairs are appended
                        // without checking for existing ones, so choosing the same preset twice
                        // adds them twice.
                        switch (IndexField.OcrReplaceErrors)
                        {
                            case "Letters to Numbers":
                                IndexField.OcrReplaceText.Add(new ReplacePair("I", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("l", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("i", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("o", "0"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("O", "0"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("B", "8"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("j", "1"));
                                break;
                            case "Numbers to Letters":
                                IndexField.OcrReplaceText.Add(new ReplacePair("1", "I"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("0", "O"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("5", "S"));
                                break;
                            case "Symbols to Numbers":
                                IndexField.OcrReplaceText.Add(new ReplacePair("{", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("}", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("(", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair(")", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("|", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("!", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("$", "5"));
                                break;
                            case "Symbols to Letters":
                                IndexField.OcrReplaceText.Add(new ReplacePair("{", "I"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("}", "I"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("(", "C"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("|", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("!", "1"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("$", "S"));
                                break;
                            case "Dates":
                                IndexField.OcrReplaceText.Add(new ReplacePair("'", "-"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("`", "-"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("~", "-"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("_", "-"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("|", "-"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("2U2", "202"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("2O2", "202"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("2Ò2", "202"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("2o2", "202"));
                                break;
                            case "Month Abbreviation":
                                IndexField.OcrReplaceText.Add(new ReplacePair("3an", "Jan"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("abr", "apr"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("mai", "may"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("maj", "may"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("Ju1", "Jul"));
                                IndexField.OcrReplaceText.Add(new ReplacePair("0ct", "Oct"));
                                break;
                            default:
                                // The empty label, or any label not listed above, opens a dialog
                                // for a single custom pair.
                                IndexField.OcrReplaceText.Add(Dialogs.EditReplacement(string.Empty, string.Empty));
                                break;
                        }
                    }
                };
            }
        }

        public ICommand RemoveReplaceCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => SelectedReplacement >= 0,
                    ExecuteDelegate = x =>
                    {
                        // Removes by index, so SelectedReplacement must point inside
                        // OcrReplaceText at the time of the call.
                        IndexField.OcrReplaceText.RemoveAt(SelectedReplacement);
                    }
                };
            }
        }

        public ICommand SetZoneCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        SetZone();
                    }
                };
            }
        }

        public ICommand SetOCRDictCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        //Dict Prompt
                        string file = Simple.ControlLibrary.Dialogs.OpenDialog("", "Text Files (*.txt)|*.txt|All Files (*.*)|*.*", "txt");
                        // An empty path from the dialog means cancelled, and DictFile stays
                        // unchanged.
                        if (file.Length > 0)
                        {
                            // The path is stored with default folder keywords inserted. Readers
                            // expand it back with ReplaceDefaultSpecialFolders.
                            IndexField.DictFile = Folders.InsertKeywordsForDefaultFolders(file, WizardReferences.UserSettingsRef.ConfigFilePath);
                        }
                    }
                };
            }
        }

        public ICommand OpenOCRDictCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => File.Exists(Folders.ReplaceDefaultSpecialFolders(IndexField.DictFile, WizardReferences.UserSettingsRef.ConfigFilePath)),
                    ExecuteDelegate = x =>
                    {
                        string file = Folders.ReplaceDefaultSpecialFolders(IndexField.DictFile, WizardReferences.UserSettingsRef.ConfigFilePath);
                        // Checked again at execution, because the file may have gone since
                        // CanExecute was evaluated.
                        if (File.Exists(file))
                        {
                            Files.OpenWithDefaultProgram(file);
                        }
                    }
                };
            }
        }

        public ICommand LoadOCRDictCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => !string.IsNullOrWhiteSpace(IndexField.DictFile),
                    ExecuteDelegate = x =>
                    {
                        // Reloads the dictionary from DictFile through the field itself. This is
                        // how a file change reaches the matcher after it has already been loaded.
                        IndexField.GetDict();
                    }
                };
            }
        }

        public ICommand AddOCRDictCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => IndexField.DictStore,
                    ExecuteDelegate = x =>
                    {
                        string newValue = Dialogs.GetInputBox(_dictDialog, "");
                        // Empty input, including a cancelled box, adds nothing.
                        if (!string.IsNullOrEmpty(newValue))
                        {
                            IndexField.DictValues.Add(newValue);
                        }
                    }
                };
            }
        }

        public ICommand ClearOCRDictCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => IndexField.DictValues.Count > 0,
                    ExecuteDelegate = x =>
                    {
                        IndexField.DictValues.Clear();
                    }
                };
            }
        }

        /// <summary>
        /// Shared prompt for adding and editing entries. It describes the pipe separated form with
        /// ^ marking negative keywords.
        /// </summary>
        string _dictDialog = "Enter text for this item, or blank to remove. Match multiple values with\n" +
                             "OutputValue|Keyword1|Keyword2|^Negative1|^Negative2";

        public ICommand EditOCRDictCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        EditDictionary();
                    }
                };
            }
        }

        /// <summary>
        /// Opens the dictionary editor for this index field. Works for both kinds of
        /// dictionary (file based or stored in the job), reads file based dictionaries
        /// and saves them by their configured absolute path.
        /// </summary>
        private void EditDictionary()
        {
            // The job and config path are captured once. The save callback below uses them after
            // the dialog has opened.
            JalnoNixJob job = WizardReferences.UserSettingsRef.ConfigFile.Job;
            string configPath = WizardReferences.UserSettingsRef.ConfigFilePath;
            string title = ToolTips.GetString("DictEditor_Title");
            // Stays null for stored dictionaries and for new file dictionaries. The save callback
            // assigns it on the first save of a new file.
            string path = null;               // absolute path of the file based dictionary
            // Passed by reference to DictionaryFile.Read and reused by Write, so a saved file
            // keeps the encoding it was read with. It stays null for new files.
            Encoding encoding = null;
            List<string> terms;
            string source;
            try
            {
                // There are three sources. Values stored in the job come first; then a blank
                // DictFile starts a new, empty file dictionary; otherwise the configured file is
                // read.
                if (IndexField.DictStore)
                {
                    terms = IndexField.DictValues.ToList();
                    source = ToolTips.GetString("DictEditor_StoredInJob");
                }
                else if (string.IsNullOrWhiteSpace(IndexField.DictFile))
                {
                    terms = new List<string>();
                    source = ToolTips.GetString("DictEditor_NewFile");
                }
                else
                {
                    path = Folders.ReplaceDefaultSpecialFolders(IndexField.DictFile, configPath);
                    // A DictFile that does not expand to a full path is treated as a database
                    // source. It cannot be edited here, so the method stops after an information
                    // message.
                    if (!Files.IsFullPath(path))
                    {
                        MessageBox.Show(ToolTips.GetString("DictEditor_DatabaseSource"),
                            title, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // A full path that does not exist yet opens as an empty list and is created on
                    // save.
                    terms = File.Exists(path)
                        ? DictionaryFile.Read(path, ref encoding)
                        : new List<string>();
                    source = string.Format(ToolTips.GetString("DictEditor_SavedToFile"), path);
                }
            }
            catch (Exception ex)
            {
                // Load failures stop here, before the dialog is shown.
                MessageBox.Show(string.Format(ToolTips.GetString("DictEditor_LoadFailed"), ex.Message),
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Saved takes the dictionary values and returns whether saving succeeded
            Func<IList<string>, bool> save = saved =>
            {
                try
                {
                    if (IndexField.DictStore)
                    {
                        // Stored dictionaries are written back into the field, and no file is
                        // involved.
                        IndexField.SetDictValues(saved);
                        return true;
                    }

                    // The closure shares path with the code above, so once a new file is chosen,
                    // later saves from the same dialog reuse it without asking again.
                    if (path == null)
                    {
                        // New, unsaved, file based dictionary
                        string folder = string.IsNullOrEmpty(configPath) ? string.Empty : Path.GetDirectoryName(configPath);
                        char[] invalid = Path.GetInvalidFileNameChars();
                        // Characters invalid in file names are replaced with '_'. A field named
                        // "Inv:No" suggests "Inv_No.txt" beside the config file, and a blank name
                        // suggests "Dictionary.txt".
                        string letter = new string((IndexField.Name ?? string.Empty)
                            .Select(c => invalid.Contains(c) ? '_' : c).ToArray());
                        string suggested = Path.Combine(folder ?? string.Empty,
                            (letter.Trim().Length > 0 ? letter.Trim() : "Dictionary") + ".txt");
                        path = Dialogs.SaveDialog(suggested, "Text Files (*.txt)|*.txt|All Files (*.*)|*.*", "txt");
                        if (string.IsNullOrEmpty(path))
                        {
                            return false;
                        }
                        // The chosen path is recorded in the field with folder keywords inserted,
                        // matching how SetOCRDictCommand stores paths.
                        IndexField.DictFile = Folders.InsertKeywordsForDefaultFolders(path, configPath);
                    }

                    DictionaryFile.Write(path, saved, encoding);
                    // Reloads the field's dictionary so the saved contents are used straight away.
                    IndexField.GetDict();
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(ToolTips.GetString("DictEditor_SaveFailed"), ex.Message),
                        title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            };

            // Sorting is requested only for dictionaries stored in the job, and only when the
            // job's SortLists option is on.
            DictionaryEditorDialog dlg = new DictionaryEditorDialog(
                terms, SampleText, IndexField.DictError, job.Ocr.OcrFieldLength,
                job.Ocr.OcrDictSeparator, source,
                IndexField.DictStore && job.Search.SortLists, save);
            Window owner = Dialogs.GetCurrentWindow();
            if (owner != null)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Applied after the owner is set, so an icon can be taken from that owner.
            DialogIcon.ApplyFromOwner(dlg);
            dlg.ShowDialog();
            // The dialog may have changed the sample while testing, so its text is copied back
            // afterwards.
            SampleText = dlg.SampleText;
        }

        public ICommand EditDictEntryCommand
        {
            get
            {
                return new SimpleCommandParam<object>
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        // The command parameter is the entry's text. Null or empty parameters do
                        // nothing.
                        var origItem = x as string;
                        if (!string.IsNullOrEmpty(origItem))
                        {
                            string newValue;
                            if (!Dialogs.TryGetInputBox(_dictDialog, origItem, out newValue))
                            {
                                //cancelled
                                return;
                            }
                            // Leaving the text unchanged writes nothing, so no collection change
                            // is raised.
                            if (newValue == origItem)
                            {
                                return;
                            }
                            if (string.IsNullOrEmpty(newValue))
                            {
                                // Blank input removes the entry. With duplicate texts, only the
                                // first equal entry is removed.
                                IndexField.DictValues.Remove(origItem);
                            }
                            else
                            {
                                // Replaces in place at the first index holding the original text,
                                // keeping the entry's position in the list.
                                IndexField.DictValues[IndexField.DictValues.IndexOf(origItem)] = newValue;
                            }
                        }
                    }
                };
            }
        }

        #endregion OCR Zone options

        #region Table specs

        /// <summary>
        /// Null until first read, then held for this object's lifetime. It is not parsed again if
        /// the template changes elsewhere.
        /// </summary>
        private ObservableCollection<TableFieldSpec> _TableSpecs;
        /// <summary>
        /// The spec rows for the selected Table index field, parsed from and kept
        /// in sync with the IndexField.Template text.
        /// </summary>
        public ObservableCollection<TableFieldSpec> TableSpecs
        {
            get
            {
                if (_TableSpecs == null)
                {
                    // Built from the current template on first access, then wired so that edits to
                    // any row, or added and removed rows, rewrite the template.
                    _TableSpecs = TableFieldSpec.Parse(IndexField.Template);
                    foreach (TableFieldSpec spec in _TableSpecs)
                    {
                        spec.PropertyChanged += TableSpecChanged;
                    }
                    _TableSpecs.CollectionChanged += TableSpecsCollectionChanged;
                }
                return _TableSpecs;
            }
        }

        private void TableSpecsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // New rows are subscribed and removed rows unsubscribed before committing, so only
            // rows in the collection drive the template.
            if (e.NewItems != null)
            {
                foreach (TableFieldSpec spec in e.NewItems)
                {
                    spec.PropertyChanged += TableSpecChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (TableFieldSpec spec in e.OldItems)
                {
                    spec.PropertyChanged -= TableSpecChanged;
                }
            }
            CommitTableSpecs();
        }

        private void TableSpecChanged(object sender, PropertyChangedEventArgs e)
        {
            CommitTableSpecs();
        }

        /// <summary>
        /// Recomposes the table template from the spec rows and raises the dependent
        /// notifications. Does nothing while invoice line items are captured.
        /// </summary>
        private void CommitTableSpecs()
        {
            // While the key value line item template is active, the spec rows must not overwrite
            // it.
            if (CaptureInvoiceLineItems)
            {
                return;
            }
            // The template is rebuilt from every row. Then the column count and preview are
            // re-raised because both derive from it.
            IndexField.Template = TableFieldSpec.Compose(_TableSpecs);
            NotificationExtensions.Notify(PropertyChanged, () => TableColumnCount);
            NotificationExtensions.Notify(PropertyChanged, () => TableTemplatePreview);
        }

        #region Invoice line item capture

        private const string InvoiceLineItemsKey = "LINETABLE";
        /// <summary>
        /// The full template that CaptureInvoiceLineItems detects and writes.
        /// </summary>
        public const string InvoiceLineItemsTemplate = "%LLM%|" + InvoiceLineItemsKey;

        /// <summary>
        /// True when the table template is the line item key value template
        /// (%LLM%|LINETABLE).
        /// </summary>
        public bool CaptureInvoiceLineItems
        {
            get
            {
                // A null template is read as empty. Only templates that
                // OCRMatch.IsKeyValueTemplate accepts go on to the key check.
                string template = (IndexField.Template ?? string.Empty).Trim();
                if (!OCRMatch.IsKeyValueTemplate(template))
                {
                    return false;
                }
                string[] parts = template.Split('|');
                // The template must have exactly two pipe separated parts with the key second,
                // compared without regard to case. "%LLM%|linetable" counts, and
                // "%LLM%|LINETABLE|X" does not.
                return parts.Length == 2
                    && string.Equals(parts[1].Trim(), InvoiceLineItemsKey, StringComparison.OrdinalIgnoreCase);
            }
            set
            {
                // Assigning the current state does nothing and raises no events.
                if (value == CaptureInvoiceLineItems)
                {
                    return;
                }
                if (value)
                {
                    // Key value match uses its own template, the spec rows do not apply
                    IndexField.Template = InvoiceLineItemsTemplate;
                }
                else
                {
                    // The template is cleared before committing, so CaptureInvoiceLineItems
                    // already reads false and the guard in CommitTableSpecs lets the spec rows be
                    // composed.
                    IndexField.Template = string.Empty;
                    CommitTableSpecs();
                }
                // The preview and the spec enable state both follow this flag, so all three are
                // announced together.
                NotificationExtensions.Notify(PropertyChanged, () => CaptureInvoiceLineItems);
                NotificationExtensions.Notify(PropertyChanged, () => TableSpecsEnabled);
                NotificationExtensions.Notify(PropertyChanged, () => TableTemplatePreview);
            }
        }

        /// <summary>
        /// The spec rows only apply when invoice line items are not captured.
        /// </summary>
        public bool TableSpecsEnabled
        {
            get { return !CaptureInvoiceLineItems; }
        }
        #endregion Invoice line item capture

        /// <summary>
        /// The composed template shown beneath the spec rows.
        /// </summary>
        public string TableTemplatePreview
        {
            // Returns the live template, so it also reflects the key value template while line
            // items are captured.
            get { return IndexField.Template; }
        }

        /// <summary>
        /// Column count computed from the spec rows.
        /// </summary>
        public int TableColumnCount
        {
            // Reading this builds TableSpecs from the template if it has not been built yet.
            get { return TableFieldSpec.MaxColumns(TableSpecs); }
        }

        public ICommand AddTableSpecCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => TableSpecs.Add(new TableFieldSpec())
                };
            }
        }

        public ICommand RemoveTableSpecCommand
        {
            get
            {
                return new SimpleCommandParam<object>
                {
                    CanExecuteDelegate = x => x is TableFieldSpec,
                    ExecuteDelegate = x =>
                    {
                        TableFieldSpec spec = x as TableFieldSpec;
                        if (spec != null)
                        {
                            TableSpecs.Remove(spec);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Null until first read or until RefreshTableFieldMapping assigns a list.
        /// </summary>
        private ObservableCollection<string> _TableFieldMapping;

        /// <summary>
        /// The selected table's own column names (set by RefreshTableFieldMapping).
        /// </summary>
        public ObservableCollection<string> TableFieldMapping
        {
            get
            {
                if (_TableFieldMapping == null)
                {
                    // An empty list is created on demand, so bindings always get a collection even
                    // before any table is loaded.
                    _TableFieldMapping = new ObservableCollection<string>();
                }
                return _TableFieldMapping;
            }
            set
            {
                // Every assignment is announced, even of the same list, so a refresh always
                // reaches bindings.
                _TableFieldMapping = value;
                NotificationExtensions.Notify(PropertyChanged, () => TableFieldMapping);
            }
        }

        /// <summary>
        /// Refreshes TableFieldMapping for the index's TableName.
        /// </summary>
        public void RefreshTableFieldMapping()
        {
            // A null TableName is passed as the empty string.
            TableFieldMapping = UserSettings.GetFieldMapping(IndexField.TableName ?? string.Empty);
        }

        /// <summary>
        /// Loads the database source into the table control and then loads the
        /// field mapping list for the table chosen in IndexField.TableName.
        /// </summary>
        public void LoadTableFields(DatabaseTableFields tableControl)
        {
            try
            {
                string src = DatabaseField.DataSource;
                // A blank data source leaves both the table control and the mapping untouched.
                if (string.IsNullOrWhiteSpace(src))
                {
                    return;
                }
                // The table name is passed so the control can load the chosen table's fields. A
                // null result keeps the previously stored data source mapping.
                Dictionary<string, List<string>> dict = WizardReferences.LoadDataSource(
                    src.Trim(), tableControl, IndexField.TableName);
                if (dict != null)
                {
                    WizardReferences.FieldMappingsDatasource = dict;
                }
                // The mapping is refreshed even when the load returned null, so it reflects
                // whatever UserSettings now reports for TableName.
                RefreshTableFieldMapping();
            }
            catch (Exception ex)
            {
                // Load errors are only logged here. The user sees no message, and the mapping
                // stays as it was.
                Diag.Warn("Could not load table fields: " + ex.Message);
            }
        }

        public ICommand EditTableMappingCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => !string.IsNullOrWhiteSpace(IndexField.TableName),
                    ExecuteDelegate = x =>
                    {
                        // The mapping is refreshed before the dialog opens, so it shows the
                        // columns of the current TableName.
                        RefreshTableFieldMapping();
                        // The dialog receives this object, so edits made in it go to the same
                        // IndexField and settings.
                        TableFieldMappingDialog dialog = new TableFieldMappingDialog(this);
                        Window owner = Dialogs.GetCurrentWindow();
                        if (owner != null)
                        {
                            dialog.Owner = owner;
                            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        }
                        else
                        {
                            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        }
                        dialog.ShowDialog();
                    }
                };
            }
        }
        #endregion Table specs
    }
}
