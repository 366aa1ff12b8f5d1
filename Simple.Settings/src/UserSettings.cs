/*
 * Holds the configuration-wizard state for one job. It owns a lazily created SimpleConfig, exposes
 * its values and many pick lists for data binding, and raises PropertyChanged through Notify when
 * bound values change. OpenConfigFile reads a .sic file as text, rewrites booleans, CDATA sections
 * and some OCR values, deserializes it, moves old settings to their newer place, then derives
 * WizType and the barcode checkboxes; SaveConfigFile serializes the same SimpleConfig back.
 * CalculateOutput builds the output-path and index-log previews from the index fields, and
 * GetLogPath supplies that log name. The OCR members rebuild language and output-type lists
 * whenever the engine or cloud provider changes, and other methods browse for paths, edit or copy
 * export templates, and launch the processing executable.
 */
namespace Simple.Settings
{
    using Simple.ControlLibrary;
    using Simple.Export;
    using Simple.FileFunctions;
    using Simple.FileFunctions.LanguagePacks;
    using Simple.OCREdit;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Windows;
    using System.Xml;
    using System.Xml.Serialization;

    public partial class UserSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Normalized text of the last opened config; OpenConfigFile fills it just before parsing,
        /// and it keeps the new text even if parsing then fails.
        /// </summary>
        public string ConfigString = string.Empty;
        private SimpleConfig _ConfigFile;
        /// <summary>
        /// Parsed copy of ConfigString, kept so OpenConfigFile can read the old OCR_REPLACEn nodes
        /// by XPath while moving them onto the index fields.
        /// </summary>
        public XmlDocument ConfigXML;
        private WizardType _WizType;
        private ObservableCollection<ServerSetting> _ServerSettings;
        private DatasourceType _DsType;
        private string _AppName;
        private bool _CheckStateChanged;
        private bool _IsConfigFileLoaded;
        private bool _IsConfigFileSaved;
        private string _Output;
        private int _OutputFolderSelectedIndex;
        private bool _IsFileTypesEnabled;
        private Dictionary<string, IndexField> _OcrFields;
        private ObservableCollection<OcrLanguageChoice> _OcrLanguages;
        /// <summary>
        /// Together with _lastEngine, records the engine and cloud provider the OCR lists were last
        /// built for, so OcrEngineUpdated only rebuilds the output types when one of them differs.
        /// </summary>
        private string _lastCloudProvider;

        /// <summary>
        /// Each of these two exact strings is both a list entry and a stored OcrOutputType value;
        /// AddSpecialFields, NormalizeOcrOutputType and OcrEngineUpdated compare against them, so
        /// editing the text changes how saved configs match.
        /// </summary>
        private const string PdfOutputType = "PDF (pdf)";
        private const string TextOutputType = "Text (txt)";

        private ObservableCollection<string> _OcrFileTypes;
        private ObservableCollection<BarcodeSelect> _BarcodeSelectedTypes;
        private ObservableCollection<string> _DataSourceList;
        /// <summary>
        /// Filled on the first read of CustomImportTemplates and never reset afterwards.
        /// </summary>
        private List<string> _CustomImportTemplates;
        /// <summary>
        /// Cache behind AllFixedStrings; OpenConfigFile sets it to null so the next read rescans
        /// the newly loaded field list.
        /// </summary>
        private List<string> _allFixedStrings;

        private bool _ProLicensed;
        private bool _EmailLicensed;
        private bool _SharePointLicensed;

        /// <summary>
        /// Read from the local-machine registry once, when the object is built; UpdateTransformLog
        /// chooses how to set up logging from this value.
        /// </summary>
        private string _IntegratedMode = Reg32.GetLMSetting("JalnoNix", "Registration", "IntegratedMode", string.Empty);
        /// <summary>
        /// Starts at -1, below any valid list index.
        /// </summary>
        private int _IndexFieldSelectedIndex = -1;
        private string _JalnoNixPID = string.Empty;

        protected string _ConfigFilePath = string.Empty;

        /// <summary>Folder the wizard opens the file save dialog in.</summary>
        public string InitialSaveFolder { get; set; } = string.Empty;
        private string _SelectedUser = string.Empty;

        private string _SelectedFileType = string.Empty;
        /// <summary>
        /// Starts at -1, so the first OcrEngineUpdated call sees a change unless the engine setting
        /// is itself -1.
        /// </summary>
        private int _lastEngine = -1;
        private bool _RunEmptyEnabled = true;

        public UserSettings()
        {
            // Reading ConfigFile here creates the empty SimpleConfig, so Output is filled for a
            // default job before any file is opened.
            this.CalculateOutput();
        }

        /// <summary>
        /// Created on first read and linked back through SettingsRoot. The setter does not set
        /// SettingsRoot, so code that assigns a new config, as OpenConfigFile does, must link it
        /// itself.
        /// </summary>
        public SimpleConfig ConfigFile
        {
            get
            {
                if (this._ConfigFile == null)
                {
                    this._ConfigFile = new SimpleConfig();
                    this._ConfigFile.SettingsRoot = this;
                }

                return this._ConfigFile;
            }

            set
            {
                if (value != this._ConfigFile)
                {
                    this._ConfigFile = value;
                    this.PropertyChanged.Notify(() => this.ConfigFile);
                }
            }
        }

        public WizardType WizType
        {
            get
            {
                return this._WizType;
            }

            set
            {
                // Each wizard type writes its number into Job.ConfigType (Scanner 0, Folder 1,
                // Multi 2, Email 3); any other type leaves ConfigType as it was. OpenConfigFile
                // maps the numbers back the other way.
                if (value != this._WizType)
                {
                    this._WizType = value;
                    if (this._WizType == WizardType.Folder)
                    {
                        this.ConfigFile.Job.ConfigType = 1;
                    }
                    else if (this._WizType == WizardType.Scanner)
                    {
                        this.ConfigFile.Job.ConfigType = 0;
                    }
                    else if (this._WizType == WizardType.Multi)
                    {
                        this.ConfigFile.Job.ConfigType = 2;
                    }
                    else if (this._WizType == WizardType.Email)
                    {
                        this.ConfigFile.Job.ConfigType = 3;
                    }

                    this.PropertyChanged.Notify(() => this.WizType);
                }
            }
        }

        public ObservableCollection<ServerSetting> ServerSettings
        {
            get
            {
                // Created empty on first read; CopyTemplate and UpdateTransformLog read entries by
                // position, so the order of added settings matters.
                if (this._ServerSettings == null)
                {
                    this._ServerSettings = new ObservableCollection<ServerSetting>();
                }

                return this._ServerSettings;
            }

            set
            {
                this._ServerSettings = value;
                this.PropertyChanged.Notify(() => this.ServerSettings);
            }
        }

        public string IntegratedMode
        {
            get
            {
                return this._IntegratedMode;
            }

            set
            {
                // Unlike most setters here, this one notifies even when the value is unchanged.
                this._IntegratedMode = value;
                this.PropertyChanged.Notify(() => this.IntegratedMode);
            }
        }

        /// <summary>
        /// Prepares logging for the integrated mode. The first branch compares the upper-cased mode
        /// with a fixed literal, turns on the index log with the BIF extension, sets IndexInterval
        /// to "5" and points the batch log at the output folder. Otherwise the mode name plus
        /// ".set", then plus ".xslt", is looked up among the export templates and the first one
        /// present becomes TransformLog; when neither exists nothing changes.
        /// </summary>
        public void UpdateTransformLog()
        {
            if (this._IntegratedMode.ToUpper() == "CONTENTVERSE")
            {
                this.ConfigFile.Job.Log.IndexExtension = "BIF";
                this.ConfigFile.Job.Log.IndexInterval = "5";
                this.ConfigFile.Job.Batch.Log = this.ConfigFile.Job.Batch.Output;
                this.ConfigFile.Job.Log.EnableIndexLog = true;

                // The DocType template comes from ServerSettings[0], so at least one server
                // setting must exist before this branch runs. Each call appends both Fixed fields
                // again to the field list.
                IndexField pField = new IndexField();
                pField.Name = "DocType";
                pField.Type = "Fixed";
                pField.Template = this.ServerSettings[0].Value;
                this.ConfigFile.Job.Index.FieldList.Add(pField);

                pField = new IndexField();
                pField.Name = "CVFolder";
                pField.Type = "Fixed";
                this.ConfigFile.Job.Index.FieldList.Add(pField);
            }
            else if (WizardCollections.GetCustomExportTemplates().Contains(this._IntegratedMode + ".set"))
            {
                this.ConfigFile.Job.Log.TransformLog = this._IntegratedMode + ".set";
            }
            else if (WizardCollections.GetCustomExportTemplates().Contains(this._IntegratedMode + ".xslt"))
            {
                this.ConfigFile.Job.Log.TransformLog = this._IntegratedMode + ".xslt";
            }
        }

        public DatasourceType DsType
        {
            get
            {
                return this._DsType;
            }
        
            set
            {
                if (value != this._DsType)
                {
                    this._DsType = value;
                    this.PropertyChanged.Notify(() => this.DsType);
                }
            }
        }

        public string AppName
        {
            get
            {
                // Loaded from the registry OEM name on first read; the setter stores a value
                // without raising a change notification.
                if (this._AppName == null)
                {
                    this._AppName = Reg32.GetOEMName("JalnoNix");
                }

                return this._AppName;
            }

            set
            {
                this._AppName = value;
            }
        }

        public int IndexFieldSelectedIndex
        {
            get
            {
                return this._IndexFieldSelectedIndex;
            }

            set
            {
                if (this._IndexFieldSelectedIndex != value)
                {
                    this._IndexFieldSelectedIndex = value;
                    this.PropertyChanged.Notify(() => this.IndexFieldSelectedIndex);
                }
            }
        }

        public bool CheckStateChanged
        {
            get
            {
                return this._CheckStateChanged;
            }

            set
            {
                if (value != this._CheckStateChanged)
                {
                    // A change to this flag notifies first and then recalculates the output
                    // preview, so bound views see the flag before Output changes.
                    this._CheckStateChanged = value;
                    this.PropertyChanged.Notify(() => this.CheckStateChanged);
                    this.CalculateOutput();
                }
            }
        }

        /// <summary>
        /// The getter returns display text, not the raw id: with a stored id of 4242 it gives
        /// AppName + " PID: 4242", a line break, then "Config file path: " and ConfigFilePath. With
        /// no id it returns an empty string. The setter compares and stores the raw id only.
        /// </summary>
        public string JalnoNixPID
        {
            get
            {
                string ProcessID = string.Empty;
                if (!string.IsNullOrEmpty(this._JalnoNixPID))
                {
                    ProcessID = string.Format(this.AppName + " PID: {0}\r\nConfig file path: {1}", this._JalnoNixPID, this.ConfigFilePath);
                }

                return ProcessID;
            }

            set
            {
                if (value != this._JalnoNixPID)
                {
                    this._JalnoNixPID = value;
                    this.PropertyChanged.Notify(() => this.JalnoNixPID);
                }
            }
        }

        public bool IsConfigFileLoaded
        {
            get
            {
                return this._IsConfigFileLoaded;
            }

            set
            {
                if (value != this._IsConfigFileLoaded)
                {
                    this._IsConfigFileLoaded = value;
                    this.PropertyChanged.Notify(() => this.IsConfigFileLoaded);
                }
            }
        }

        public bool IsConfigFileSaved
        {
            get
            {
                return this._IsConfigFileSaved;
            }

            set
            {
                if (value != this._IsConfigFileSaved)
                {
                    this._IsConfigFileSaved = value;
                    this.PropertyChanged.Notify(() => this.IsConfigFileSaved);
                }
            }
        }

        public string Output
        {
            get
            {
                // Never returns null; a null backing value is replaced by an empty string on read.
                if (this._Output == null)
                {
                    this._Output = string.Empty;
                }

                return this._Output;
            }

            set
            {
                if (this._Output != value)
                {
                    this._Output = value;
                    // The preview is also copied into Batch.OutputPreview, so the serialized
                    // config carries the same text the wizard shows.
                    this.ConfigFile.Job.Batch.OutputPreview = this._Output;
                    this.PropertyChanged.Notify(() => this.Output);
                }
            }
        }

        /// <summary>
        /// Stored as chosen. Other settings keep folder keywords, and the calls to
        /// Folders.ReplaceDefaultSpecialFolders throughout this class resolve them relative to this
        /// path.
        /// </summary>
        public string ConfigFilePath
        {
            get
            {
                return this._ConfigFilePath;
            }

            set
            {
                this._ConfigFilePath = value;
                this.PropertyChanged.Notify(() => this.ConfigFilePath);
            }
        }

        public int OutputFolderSelectedIndex
        {
            get
            {
                return this._OutputFolderSelectedIndex;
            }

            set
            {
                // Like CheckStateChanged, a change here notifies and then reruns CalculateOutput.
                if (value != this._OutputFolderSelectedIndex)
                {
                    this._OutputFolderSelectedIndex = value;
                    this.PropertyChanged.Notify(() => this.OutputFolderSelectedIndex);
                    this.CalculateOutput();
                }
            }
        }

        public bool IsFileTypesEnabled
        {
            get
            {
                return this._IsFileTypesEnabled;
            }

            set
            {
                if (value != this._IsFileTypesEnabled)
                {
                    this._IsFileTypesEnabled = value;
                    this.PropertyChanged.Notify(() => this.IsFileTypesEnabled);
                }
            }
        }

        /// <summary>
        /// Rebuilt on every read: the cached dictionary is cleared and refilled with each field
        /// whose Type equals "OCR" ignoring case, keyed "Number - Name", so field 3 named Total
        /// gives "3 - Total". Two OCR fields with the same number and name make Dictionary.Add
        /// throw. A value given to the setter is cleared and refilled on the next read.
        /// </summary>
        public Dictionary<string, IndexField> OcrFields
        {
            get
            {
                if (this._OcrFields == null)
                {
                    this._OcrFields = new Dictionary<string, IndexField>();
                }

                if (this._OcrFields.Count > 0)
                {
                    this._OcrFields.Clear();
                }

                foreach (IndexField field in this.ConfigFile.Job.Index.FieldList)
                {
                    if (field.Type.ToLower() == FieldType.OCR.ToString().ToLower())
                    {
                        this._OcrFields.Add(string.Format("{0} - {1}", field.Number, field.Name), field);
                    }
                }

                return this._OcrFields;
            }

            set
            {
                if (value != this._OcrFields)
                {
                    this._OcrFields = value;
                    this.PropertyChanged.Notify(() => this.OcrFields);
                }
            }
        }

        public string SelectedUser
        {
            get
            {
                return this._SelectedUser;
            }

            set
            {
                this._SelectedUser = value;
                this.PropertyChanged.Notify(() => this.SelectedUser);
            }
        }

        public string SelectedFileType
        {
            get
            {
                return this._SelectedFileType;
            }

            set
            {
                this._SelectedFileType = value;
                this.PropertyChanged.Notify(() => this.SelectedFileType);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These list properties forward to WizardCollections on every read; none of them keeps a
        /// copy here.
        /// </summary>
        public List<string> Conversions
        {
            get
            {
                return WizardCollections.GetPdfToImageConversions();
            }
        }

        public List<string> Resolutions
        {
            get
            {
                return WizardCollections.GetPdfToImageResolutions();
            }
        }

        public List<string> ImageFileType
        {
            get
            {
                return WizardCollections.GetImageFileTypes();
            }
        }

        public List<string> ExistingFiles
        {
            get
            {
                return WizardCollections.GetExistingFiles();
            }
        }

        /// <summary>
        /// Created empty on first read and filled by RebuildOcrLanguages; OcrEngineUpdated treats a
        /// null backing field as a list that was never built.
        /// </summary>
        public ObservableCollection<OcrLanguageChoice> OcrLanguages
        {
            get
            {
                if (this._OcrLanguages == null)
                {
                    this._OcrLanguages = new ObservableCollection<OcrLanguageChoice>();
                }

                return this._OcrLanguages;
            }

            set
            {
                this._OcrLanguages = value;
                this.PropertyChanged.Notify(() => this.OcrLanguages);
            }
        }

        /// <summary>
        /// For the AWSTextract engine the answer comes from the chosen cloud provider; otherwise
        /// only the engines listed below report PDF support and every other engine returns false.
        /// </summary>
        private bool OcrEngineSupportsPdf()
        {
            int engine = this.ConfigFile.Job.Ocr.OcrEngine;
            if (engine == (int)OCREngines.AWSTextract)
            {
                return WizardCollections.CloudOcrProviderSupportsPdf(this.ConfigFile.Job.Ocr.CloudProvider);
            }

            return engine == (int)OCREngines.FREngine ||
                engine == (int)OCREngines.TesseractCpp ||
                engine == (int)OCREngines.LEADIQRSure ||
                engine == (int)OCREngines.LEADIQRSureJ ||
                engine == (int)OCREngines.TesseractJ ||
                engine == (int)OCREngines.GoogleCloudVision;
        }

        /// <summary>
        /// Runs after a config is opened. The type is left alone when the engine can write PDF or
        /// when the stored type has no "pdf" in it, compared ignoring case; otherwise it becomes
        /// text output and a warning naming the engine goes to Diag.Warn.
        /// </summary>
        private void NormalizeOcrOutputType()
        {
            // A loaded config can carry a PDF output type the engine cannot write;
            // fall back to text output in that case.
            try
            {
                if (this.OcrEngineSupportsPdf())
                {
                    return;
                }

                string current = this.ConfigFile.Job.Advanced.OcrOutputType ?? string.Empty;
                if (current.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return;
                }

                this.ConfigFile.Job.Advanced.OcrOutputType = UserSettings.TextOutputType;
                Diag.Warn("This job asks for " + current + " OCR output, which " +
                    this.DescribeOcrEngine() + " cannot produce. Using " + UserSettings.TextOutputType + ".");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives the cloud provider's name when the engine is AWSTextract and a provider is set,
        /// else a generic phrase, for use inside the warning text.
        /// </summary>
        private string DescribeOcrEngine()
        {
            if (this.ConfigFile.Job.Ocr.OcrEngine == (int)OCREngines.AWSTextract)
            {
                string provider = this.ConfigFile.Job.Ocr.CloudProvider;
                return string.IsNullOrEmpty(provider) ? "this cloud OCR provider" : provider;
            }

            return "this OCR engine";
        }

        /// <summary>
        /// Rebuilds the language list for the current engine from OCREditor.GetLanguageChoices. The
        /// previous language is kept when some choice has that DisplayName, matched ignoring case;
        /// otherwise the job falls back to "English". The stored language is blank while the list
        /// is replaced and written back at the end.
        /// </summary>
        public void RebuildOcrLanguages()
        {
            string lastLanguage = this.ConfigFile.Job.Advanced.OcrLanguage;
            this.ConfigFile.Job.Advanced.OcrLanguage = string.Empty;

            List<OcrLanguageChoice> allLanguages = new OCREditor((OCREngines)this.ConfigFile.Job.Ocr.OcrEngine, true).GetLanguageChoices();
            this.OcrLanguages.Clear();
            foreach (OcrLanguageChoice entry in allLanguages)
            {
                this.OcrLanguages.Add(entry);
            }

            if (!this.OcrLanguages.Any(c => string.Equals(c.DisplayName, lastLanguage, StringComparison.OrdinalIgnoreCase)))
            {
                lastLanguage = "English";
            }

            this.ConfigFile.Job.Advanced.OcrLanguage = lastLanguage;
        }

        /// <summary>
        /// Call after the OCR engine or cloud provider may have changed. Languages are rebuilt when
        /// never built or when the engine differs from _lastEngine; output types also when the
        /// cloud provider differs. Exceptions are swallowed, and the finally block always records
        /// the current engine and provider and calls NotifyOcrListsRebuilt, so a failed rebuild is
        /// not retried until one of those settings changes again.
        /// </summary>
        public void OcrEngineUpdated()
        {
            try
            {
                if (this._OcrLanguages == null || this._lastEngine != this.ConfigFile.Job.Ocr.OcrEngine)
                {
                    this.RebuildOcrLanguages();
                }

                if (this._OcrFileTypes == null || this._lastEngine != this.ConfigFile.Job.Ocr.OcrEngine ||
                    this._lastCloudProvider != this.ConfigFile.Job.Ocr.CloudProvider)
                {
                    // The current type is saved before the list is cleared, so the choice can be
                    // restored below if the new engine still offers it.
                    string lastOutputType = this.ConfigFile.Job.Advanced.OcrOutputType;
                    this.OcrFileTypes.Clear();

                    // FREngine offers twelve output types; every other engine offers text, plus
                    // PDF where supported.
                    if (this.ConfigFile.Job.Ocr.OcrEngine == (int)OCREngines.FREngine)
                    {
                        this.OcrFileTypes.Add(UserSettings.TextOutputType);
                        this.OcrFileTypes.Add(UserSettings.PdfOutputType);
                        this.OcrFileTypes.Add("Word (docx)");
                        this.OcrFileTypes.Add("Rich Text (rtf)");
                        this.OcrFileTypes.Add("Open Office (odt)");
                        this.OcrFileTypes.Add("Excel (xlsx)");
                        this.OcrFileTypes.Add("PowerPoint (pptx)");
                        this.OcrFileTypes.Add("ePub Zip (epub)");
                        this.OcrFileTypes.Add("FictionBook (fb2)");
                        this.OcrFileTypes.Add("HTML (htm)");
                        this.OcrFileTypes.Add("XML (xml)");
                        this.OcrFileTypes.Add("Alto XML (alto.xml)");
                    }
                    else
                    {
                        this.OcrFileTypes.Add(UserSettings.TextOutputType);

                        // Offer PDF only where the engine supports it, otherwise split the input.
                        if (this.OcrEngineSupportsPdf())
                        {
                            this.OcrFileTypes.Add(UserSettings.PdfOutputType);
                        }
                        else
                        {
                            // An engine without PDF support turns SplitInput on; nothing in this
                            // method turns it off again when a PDF-capable engine is chosen later.
                            this.ConfigFile.Job.Batch.SplitInput = true;
                        }
                    }

                    // Restore order: the previous type if still offered, else PDF if offered, else
                    // the first entry. Moving from FREngine with "Word (docx)" to a PDF-capable
                    // engine leaves "PDF (pdf)"; to one without PDF it leaves "Text (txt)".
                    if (this.OcrFileTypes.Contains(lastOutputType))
                    {
                        this.ConfigFile.Job.Advanced.OcrOutputType = lastOutputType;
                    }
                    else if (this.OcrFileTypes.Contains(UserSettings.PdfOutputType))
                    {
                        this.ConfigFile.Job.Advanced.OcrOutputType = UserSettings.PdfOutputType;
                    }
                    else if (this.OcrFileTypes.Count > 0)
                    {
                        this.ConfigFile.Job.Advanced.OcrOutputType = this.OcrFileTypes[0];
                    }
                }
            }
            catch
            {
            }
            finally
            {
                this._lastEngine = this.ConfigFile.Job.Ocr.OcrEngine;
                this._lastCloudProvider = this.ConfigFile.Job.Ocr.CloudProvider;

                this.ConfigFile.Job.Advanced.NotifyOcrListsRebuilt();
            }
        }

        public ObservableCollection<string> OcrFileTypes
        {
            get
            {
                if (this._OcrFileTypes == null)
                {
                    this._OcrFileTypes = new ObservableCollection<string>();
                }

                return this._OcrFileTypes;
            }

            set
            {
                this._OcrFileTypes = value;
                this.PropertyChanged.Notify(() => this.OcrFileTypes);
            }
        }

        /// <summary>
        /// The first read, while languages are still null, runs OcrEngineUpdated, so binding this
        /// list also fills the language and output-type lists.
        /// </summary>
        public List<string> OcrEngines
        {
            get
            {
                if (this._OcrLanguages == null)
                {
                    this.OcrEngineUpdated();
                }

                return WizardCollections.GetOcrEngines();
            }
        }

        public List<string> PagesToDisplay
        {
            get
            {
                return WizardCollections.GetPagesToDisplay();
            }
        }

        public List<string> BarcodeEngines
        {
            get
            {
                return WizardCollections.GetBarcodeEngines();
            }
        }

        /// <summary>
        /// True when any index field's Type equals "Autonumber" exactly, case included.
        /// </summary>
        public bool ShowAutonumber
        {
            get
            {
                bool ShowAutonumber = false;
                foreach (IndexField pField in this.ConfigFile.Job.Index.FieldList)
                {
                    if (pField.Type == FieldType.Autonumber.ToString())
                    {
                        ShowAutonumber = true;
                    }
                }

                if (ShowAutonumber)
                {
                    return true;
                }

                return false;
            }
        }

        public List<string> AutonumberEvents
        {
            get
            {
                return WizardCollections.GetAutoNumberEvents();
            }
        }

        /// <summary>
        /// Loads the barcode types of the current engine into the existing collection and checks
        /// those named in the saved '|' list, so bound views keep the same collection instance.
        /// </summary>
        public void BarcodeSetSelected(string BarcodeList)
        {
            BarcodeEngines engine = (BarcodeEngines)this.ConfigFile.Job.Barcode.BarcodeEngine;
            ObservableCollection<BarcodeSelect> resultTypes = WizardCollections.GetBarcodeEngineTypes(engine.ToString());

            this.BarcodeSelectedTypes.Clear();
            foreach (BarcodeSelect barcode in resultTypes)
            {
                this.BarcodeSelectedTypes.Add(barcode);
            }

            int count = 0;

            if (this.BarcodeSelectedTypes != null && this.BarcodeSelectedTypes.Count > 0)
            {
                // BarcodeType is loaded as a delimited string, walk the entries to assign the checkbox selections
                string[] barcodes = BarcodeList.Split(new char[] { '|' });
                bool selected = false;
                // Names match ignoring case: "Code39|qr" against the entries Code39, QR and EAN
                // checks Code39 and QR, and count becomes 2. Names that match no entry are
                // ignored.
                foreach (string code in barcodes)
                {
                    foreach (BarcodeSelect found in this.BarcodeSelectedTypes)
                    {
                        if (found.Name.ToLower() == code.ToLower())
                        {
                            found.IsSelected = true;
                            selected = true;
                            count++;
                        }
                    }
                }

                if (!selected)
                {
                    // No barcode types selected for this engine; default to the first barcode as selected
                    this.BarcodeSelectedTypes[0].IsSelected = true;
                }
                else
                {
                    // With two or more matches the first entry is unchecked, whether or not it was
                    // one of the names in the list.
                    if (count > 1)
                    {
                        this.BarcodeSelectedTypes[0].IsSelected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Joins the checked names with '|': checked A and C give "|A|C", returned as "A|C"; with
        /// nothing checked the result is empty. SaveConfigFile stores this string and
        /// BarcodeSetSelected reads it back.
        /// </summary>
        public string BarcodeGetSelected()
        {
            StringBuilder Temp = new StringBuilder();
            foreach (BarcodeSelect barcode in this.BarcodeSelectedTypes)
            {
                if (barcode.IsSelected == true)
                {
                    Temp.Append("|" + barcode.Name);
                }
            }

            if (Temp.Length > 1)
            {
                return Temp.ToString().Substring(1);
            }

            return string.Empty;
        }

        public ObservableCollection<BarcodeSelect> BarcodeSelectedTypes
        {
            get
            {
                // First read loads the types for the current barcode engine; later engine changes
                // reach this list only through BarcodeSetSelected or the setter.
                if (this._BarcodeSelectedTypes == null)
                {
                    BarcodeEngines engine = (BarcodeEngines)this.ConfigFile.Job.Barcode.BarcodeEngine;
                    this._BarcodeSelectedTypes = WizardCollections.GetBarcodeEngineTypes(engine.ToString());
                }

                return this._BarcodeSelectedTypes;
            }

            set
            {
                this._BarcodeSelectedTypes = value;
                this.PropertyChanged.Notify(() => this.BarcodeSelectedTypes);
            }
        }

        /// <summary>
        /// Built once on first read from the autofill match source and the database source, each
        /// added only when non-empty; a later config load does not refresh it unless the setter is
        /// used.
        /// </summary>
        public ObservableCollection<string> DataSourceList
        {
            get
            {
                if (this._DataSourceList == null)
                {
                    this._DataSourceList = new ObservableCollection<string>();
                    if (this.ConfigFile.Job.Autofill.MatchSource.Length > 0)
                    {
                        this._DataSourceList.Add(this.ConfigFile.Job.Autofill.MatchSource);
                    }

                    if (this.ConfigFile.Job.Database.DataSource.Length > 0)
                    {
                        this._DataSourceList.Add(this.ConfigFile.Job.Database.DataSource);
                    }
                }

                return this._DataSourceList;
            }

            set
            {
                this._DataSourceList = value;
                this.PropertyChanged.Notify(() => this.DataSourceList);
            }
        }

        public List<string> BarcodeLowConfidence
        {
            get
            {
                return WizardCollections.GetBarcodeLowConfidence();
            }
        }

        public List<string> MinFileSizes
        {
            get
            {
                return WizardCollections.GetMinFileSizes();
            }
        }

        public List<string> BlankThresholds
        {
            get
            {
                return WizardCollections.GetBlankThresholds();
            }
        }

        public List<int> ImageRotate
        {
            get
            {
                return WizardCollections.GetImageRotate();
            }
        }

        public List<string> DatabaseModes
        {
            get
            {
                return WizardCollections.GetDatabaseModes();
            }
        }

        public List<string> RevisionLevels
        {
            get
            {
                return WizardCollections.GetRevLevel();
            }
        }

        public List<string> PagesToProcess
        {
            get
            {
                return WizardCollections.GetPagesToProcess();
            }
        }

        public List<string> IndexFileExtensions
        {
            get
            {
                return WizardCollections.GetIndexFileExtensions();
            }
        }

        public List<string> DefaultFolders
        {
            get
            {
                return WizardCollections.GetDefaultFolders();
            }
        }

        public List<string> PreProcItems
        {
            get
            {
                // Copies the default folder list and appends the "%LIST%" entry; PostProcItems
                // below appends "%CLASSIFY%" the same way.
                List<string> items = WizardCollections.GetDefaultFolders();
                items.Add("%LIST%");
                return items;
            }
        }

        public List<string> PostProcItems
        {
            get
            {
                List<string> items = WizardCollections.GetDefaultFolders();
                items.Add("%CLASSIFY%");
                return items;
            }
        }

        public List<string> BatchFileExtensions
        {
            get
            {
                return WizardCollections.GetBatchFileExtensions();
            }
        }

        public List<string> DateIntervals
        {
            get
            {
                return WizardCollections.GetDateIntervals();
            }
        }

        public List<string> DatesPattern
        {
            get
            {
                return WizardCollections.GetDatesPattern();
            }
        }

        public List<string> ColumnSeparators
        {
            get
            {
                return WizardCollections.GetColumnSeparators();
            }
        }

        public List<string> IndexLogSources
        {
            get
            {
                return WizardCollections.GetIndexLogSource();
            }
        }

        public List<string> BatchLogSources
        {
            get
            {
                return WizardCollections.GetBatchLogSource();
            }
        }

        public List<string> CustomExportTemplates
        {
            get
            {
                return WizardCollections.GetCustomExportTemplates();
            }
        }

        /// <summary>
        /// Export template file names with their extensions removed, built on first read and then
        /// cached.
        /// </summary>
        public List<string> CustomImportTemplates
        {
            get
            {
                if (this._CustomImportTemplates == null)
                {
                    this._CustomImportTemplates = new List<string>();

                    List<string> importFilenames = WizardCollections.GetCustomExportTemplates();
                    string folder = Folders.GetTemplateFolder();

                    foreach (string filename in importFilenames)
                    {
                        this._CustomImportTemplates.Add(System.IO.Path.GetFileNameWithoutExtension(filename));
                    }
                }

                return this._CustomImportTemplates;
            }
        }

        public List<string> FieldSelectList
        {
            get
            {
                // FieldSelectListBlank appends "None", FieldSelectListAll appends "None" and
                // "All", and OcrFullTextFieldList inserts two choices at the front, so its field
                // names start at index 2.
                return WizardCollections.GetFieldSelectList(this.ConfigFile.Job.Index.FieldList);
            }
        }

        public List<string> FieldSelectListBlank
        {
            get
            {
                List<string> temp = WizardCollections.GetFieldSelectList(this.ConfigFile.Job.Index.FieldList);
                temp.Add("None");

                return temp;
            }
        }

        public List<string> FieldSelectListAll
        {
            get
            {
                List<string> temp = WizardCollections.GetFieldSelectList(this.ConfigFile.Job.Index.FieldList);
                temp.Add("None");
                temp.Add("All");

                return temp;
            }
        }

        public List<string> OcrFullTextFieldList
        {
            get
            {
                List<string> temp = WizardCollections.GetFieldSelectList(this.ConfigFile.Job.Index.FieldList);
                temp.Insert(0, "Use Zone OCR");
                temp.Insert(1, "Use Full Page Text");

                return temp;
            }
        }

        public List<string> OcrFieldTypes
        {
            get
            {
                // The order of these entries is the order the choices appear in any list bound to
                // this property.
                List<string> OcrTypes = new List<string>() { "Simple Text", "Character Boxes", "Gray Boxes", "Character Frames", "Comb in Frame", "Simple Comb", "Underlined Text", "General Handprint" };
                return OcrTypes;
            }
        }

        public List<string> OcrDataTypes
        {
            get
            {
                // Built from the OCRDataTypes enum names, in the enum's declared order.
                return Enum.GetNames(typeof(OCRDataTypes)).ToList();
            }
        }

        public List<string> FileTypeDescriptions
        {
            get
            {
                return WizardCollections.GetFileTypeKeys;
            }
        }

        /// <summary>
        /// Gathers the keywords that GetFixedKeywords("%") finds in every field template,
        /// duplicates included. The result is cached until OpenConfigFile clears it, so field edits
        /// made in between are not seen.
        /// </summary>
        public List<string> AllFixedStrings
        {
            get
            {
                if (this._allFixedStrings == null)
                {
                    this._allFixedStrings = new List<string>();
                    foreach (IndexField field in this.ConfigFile.Job.Index.FieldList)
                    {
                        foreach (string item in field.Template.GetFixedKeywords("%"))
                        {
                            this._allFixedStrings.Add(item);
                        }
                    }
                }

                return this._allFixedStrings;
            }
        }

        /// <summary>
        /// Builds the preview path: default output folder, one subfolder per Folder field, the
        /// FileName fields joined by FilenameSeparator, an optional number, then the output type as
        /// extension. With Batch.Output resolving to Out, Folder field Dept, FileName fields Name
        /// and Date, separator "_", ExportType 0, FileNumberLength 4, NumberFirst true and type
        /// "PDF/A", the result is Out\Dept\Name_Date_0001.pdf. It then sets the index-log preview.
        /// Returns early when the job is null.
        /// </summary>
        public void CalculateOutput()
        {
            if (this.ConfigFile.Job == null)
            {
                return;
            }

            // Folders
            IEnumerable<IndexField> folderFields = this.ConfigFile.Job.Index.FieldList.Where(f => f.Folder == true);
            IEnumerable<IndexField> fileNameFields = this.ConfigFile.Job.Index.FieldList.Where(n => n.FileName == true);

            // "PDF/A" is mapped to "PDF" before lowering, so both give the extension "pdf".
            string extension = this.ConfigFile.Job.Batch.OutputType.Replace("PDF/A", "PDF").ToLower();
            string fileName = string.Empty;
            string folder = string.Empty;

            foreach (IndexField field in fileNameFields)
            {
                fileName += string.Format("{0}{1}", field.Name, this.ConfigFile.Job.Index.FilenameSeparator);
            }

            // Drops the separator left after the last FileName field, so "Name_Date_" becomes
            // "Name_Date".
            if (fileName.EndsWith(this.ConfigFile.Job.Index.FilenameSeparator))
            {
                fileName = fileName.Substring(0, fileName.Length - this.ConfigFile.Job.Index.FilenameSeparator.Length);
            }

            foreach (IndexField field in folderFields)
            {
                folder += string.Format("{0}\\", field.Name);
            }

            string defaultfolder = string.Empty;
            // Folder keywords in the output setting are resolved against the config path, and a
            // trailing backslash is ensured before the subfolders are appended.
            defaultfolder = Folders.ReplaceDefaultSpecialFolders(this.ConfigFile.Job.Batch.Output, this.ConfigFilePath);
            if (!defaultfolder.EndsWith("\\"))
            {
                defaultfolder += "\\";
            }

            if (fileName.Length == 0)
            {
                // With no FileName fields the preview uses "InputFile" as the name.
                fileName = "InputFile";
            }

            if (this.ConfigFile.Job.Batch.ExportType == 0)
            {
                fileName += this.ConfigFile.Job.Index.FilenameSeparator;
                // The loop adds FileNumberLength - 1 zeros and then the final digit: length 4
                // gives "0001" when NumberFirst is set and "0002" when it is not; length 1 or less
                // gives just the digit.
                for (int I = 1; I < this.ConfigFile.Job.Advanced.FileNumberLength; I++)
                {
                    fileName += "0";
                }

                if (this.ConfigFile.Job.Advanced.NumberFirst)
                {
                    fileName += "1";
                }
                else
                {
                    fileName += "2";
                }
            }

            this.Output = string.Format("{0}{1}{2}.{3}", defaultfolder, folder, fileName, extension);

            string logFileNamefield = string.Empty;
            // A value of -1 or lower means no field is chosen; any other value is used directly as
            // an index into FieldList.
            if (this.ConfigFile.Job.Log.IndexIdfield >= 0)
            {
                logFileNamefield = this.ConfigFile.Job.Index.FieldList[this.ConfigFile.Job.Log.IndexIdfield].Name;
            }

            // "UserID" and "Filename" are passed as literal text, so the preview shows those words
            // where the real user and file name will appear.
            this.ConfigFile.Job.Log.OutputPreview = this.GetLogPath(LogType.IndexLog, logFileNamefield, DateTime.Now, "UserID", "Filename");
        }

        /// <summary>
        /// Numbers the fields from 1 in list order; OcrFields builds its keys from these numbers.
        /// </summary>
        protected void CalcFieldNumbers()
        {
            int count = 1;
            foreach (IndexField field in this.ConfigFile.Job.Index.FieldList)
            {
                field.Number = count;
                count++;
            }
        }

        protected static bool IsQuickBooksExport(string customExport)
        {
            // Matches only after trimming and ignoring case; null, empty or whitespace input is
            // false.
            return !string.IsNullOrWhiteSpace(customExport) &&
                string.Equals(customExport.Trim(), "QuickBooks (SDK/API)", StringComparison.OrdinalIgnoreCase);
        }

        protected string QuickBooksProcedurePath()
        {
            // Takes the post-process setting, resolves folder keywords, and returns it only when
            // it ends in .siw or .sqb, ignoring case; anything else gives an empty string.
            string procedure = this.ConfigFile == null ? string.Empty : this.ConfigFile.Job.Batch.PostProc;
            if (string.IsNullOrWhiteSpace(procedure))
            {
                return string.Empty;
            }

            string path = Folders.ReplaceDefaultSpecialFolders(procedure.Trim(), this.ConfigFilePath);
            return path.EndsWith(".siw", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".sqb", StringComparison.OrdinalIgnoreCase)
                ? path
                : string.Empty;
        }

        /// <summary>
        /// Opens the job's workflow procedure for editing. A message is shown instead when the
        /// procedure path is empty or the file is absent, or when the workflow executable is not in
        /// the install folder; otherwise that executable starts with the arguments /c:"path" /edit.
        /// </summary>
        protected void EditQuickBooksProcedure()
        {
            string path = this.QuickBooksProcedurePath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Dialogs.MsgBox("This job's QuickBooks workflow job could not be found. Choose QuickBooks again on the Logging page to create or select one.", Simple.FileFunctions.Reg32.GetOEMName("SimpleWorkflow"), false);
                return;
            }

            string executable = Path.Combine(Folders.GetDefaultFolder(Folders.DefaultFolders.Install), "SimpleWorkflow.exe");
            if (!File.Exists(executable))
            {
                Dialogs.MsgBox(Simple.FileFunctions.Reg32.GetOEMName("SimpleWorkflow") + " is not installed on this computer.", Simple.FileFunctions.Reg32.GetOEMName("SimpleWorkflow"), false);
                return;
            }

            Process.Start(executable, "/c:\"" + path + "\" /edit");
        }

        protected bool IsTemplateExists(object commandParameter, bool setFile)
        {
            // Null, empty or whitespace parameters return false; a non-string parameter throws on
            // the cast.
            if (commandParameter == null || ((string)commandParameter).Trim().Length == 0)
            {
                return false;
            }

            string filename = commandParameter as string;
            // For the named export, only the non-setFile check can be true, and only when the
            // resolved procedure file exists.
            if (IsQuickBooksExport(filename))
            {
                return !setFile && File.Exists(this.QuickBooksProcedurePath());
            }

            string folder = Folders.GetTemplateFolder();
            bool found = false;
            // With setFile the name is looked up in the template folder first, then in the install
            // folder; otherwise it is treated as a path with folder keywords and resolved against
            // the config path.
            if (setFile)
            {
                if (File.Exists(Path.Combine(folder, filename)))
                {
                    return true;
                }

                folder = Reg32.GetDefaultFolder("Install");
                if (File.Exists(Path.Combine(folder, filename)))
                {
                    found = true;
                }
            }
            else
            {
                folder = Folders.ReplaceDefaultSpecialFolders(filename, this.ConfigFilePath);
                if (File.Exists(folder))
                {
                    found = true;
                }
            }

            return found;
        }

        // Saves the current wizard state to the .sic file chosen on the Save Path window.
        public bool SaveConfigFile(string configFilePath = "", bool showDialog = true)
        {
            // Returns true only when the XML was written. The path comes from the argument, else
            // ConfigFilePath; the dialog opens when that is empty or when showDialog is true,
            // since the single '|' evaluates both sides. A cancelled dialog leaves saveFile at the
            // earlier path, so a non-empty path is still written; with no path at all nothing is
            // saved and false is returned. Write errors show an error dialog and return false.
            bool result = false;

            // configFilePath is used for project configfles opened from command line
            // ConfigFilePath is used after initial open in UI to preserve the selected file and update options only
            string initialPath = configFilePath;
            if (string.IsNullOrEmpty(configFilePath))
            {
                configFilePath = this.ConfigFilePath;
            }

            // The barcode checkboxes and the field count are copied into the config first, so the
            // written file matches what the wizard shows.
            this.ConfigFile.Job.Barcode.BarcodeType = this.BarcodeGetSelected();
            this.ConfigFile.Job.Index.MaxFields = this.ConfigFile.Job.Index.FieldList.Count;

            // keep stored field lists out of the export
            foreach (IndexField field in this.ConfigFile.Job.Index.FieldList)
            {
                // Clearing DictValues also empties them in memory, not only in the file, for every
                // field whose DictStore is off.
                if (!field.DictStore)
                {
                    field.DictValues.Clear();
                }
            }

            string saveFile = configFilePath;
            if (string.IsNullOrEmpty(configFilePath) | showDialog == true)
            {
                string initialFolder = string.Empty;
                // The dialog starts beside an existing path via FileTypes.SetType(saveFile,
                // "sic"); without a path it tries InitialSaveFolder, then the registry Config
                // folder, then the default Config folder, taking the first that exists.
                if (!string.IsNullOrEmpty(saveFile))
                {
                    initialFolder = FileTypes.SetType(saveFile, "sic");
                }
                else
                {
                    // Start in the folder the wizard handed in when it exists.
                    if (!string.IsNullOrEmpty(this.InitialSaveFolder) && Directory.Exists(this.InitialSaveFolder))
                    {
                        initialFolder = this.InitialSaveFolder;
                    }
                    else
                    {
                        initialFolder = Reg32.GetDefaultFolder("Config");
                        if (string.IsNullOrEmpty(initialFolder) || !Directory.Exists(initialFolder))
                        {
                            initialFolder = Folders.GetDefaultFolder(Folders.DefaultFolders.Config);
                        }
                    }
                }

                // Let the user choose the file and folder on the Save Path window
                string selectedPath = Dialogs.SaveDialog(initialFolder, this.AppName + " configuration files (*.sic)|*.sic|All files (*.*)|*.*", ".sic");
                if (!string.IsNullOrWhiteSpace(selectedPath))
                {
                    saveFile = selectedPath;
                    this.ConfigFilePath = selectedPath;
                }
            }

            if (!string.IsNullOrEmpty(saveFile))
            {
                try
                {
                    // Set again here so a path passed in without a dialog also becomes the current
                    // ConfigFilePath before writing.
                    this.ConfigFilePath = saveFile;

                    // Indented output with the platform newline; CloseOutput lets disposing the
                    // writer close the file, and XmlTextWriterFull2 wraps the writer the
                    // serializer uses.
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.NewLineChars = Environment.NewLine;
                    settings.NewLineOnAttributes = false;
                    settings.NewLineHandling = NewLineHandling.None;
                    settings.CloseOutput = true;
                    settings.Indent = true;

                    using (XmlWriter writer = XmlWriter.Create(saveFile, settings))
                    {
                        using (XmlTextWriterFull2 infoWriter = new XmlTextWriterFull2(writer))
                        {
                            XmlSerializer s = new XmlSerializer(typeof(SimpleConfig));
                            s.Serialize(infoWriter, this.ConfigFile);
                        }
                    }

                    // A successful save also marks the config as loaded, so the wizard treats the
                    // written file as the current one.
                    this.IsConfigFileSaved = true;
                    this.IsConfigFileLoaded = true;

                    result = true;
                }
                catch (Exception ex)
                {
                    Dialogs.ErrorDialog(this.AppName, string.Format("Could not save config file: {0}" + Environment.NewLine + "Error: {1}", saveFile, ex.Message));
                }
            }

            // A temporary .tsic file handed in by name is removed once the job was saved elsewhere.
            if (result && Simple.FileFunctions.FileTypes.IsInType(initialPath, new string[] { "tsic" }) &&
                !string.Equals(initialPath, saveFile, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(initialPath))
            {
                Files.Delete(initialPath, true, false, 2000);
            }

            return result;
        }

        // Loads a .sic config file, converting old values to current values.
        public bool OpenConfigFile(string configFilePath = "")
        {
            // Returns true only when the file was read, parsed and moved to current settings.
            // Without an argument an open dialog is shown, and a cancelled dialog returns false. A
            // missing file returns false with no message. Any exception shows an error dialog and
            // returns false, but values already assigned, such as ConfigString or a new
            // ConfigFile, stay in place.
            bool result = false;
            string filename = configFilePath;

            try
            {
                // changing config files invalidates the cached fixed key lists
                this._allFixedStrings = null;

                if (string.IsNullOrEmpty(configFilePath))
                {
                    string initialFolder = Folders.GetDefaultFolder(Folders.DefaultFolders.Config);
                    if (string.IsNullOrEmpty(initialFolder))
                    {
                        Folders.SpecialFolders personal = Folders.SpecialFolders.MyDocuments;
                        initialFolder = personal.ToString();
                    }

                    filename = Dialogs.OpenDialog(initialFolder, this.AppName + " configuration files (*.sic)|*.sic|All files (*.*)|*.*", ".sic");

                    if (string.IsNullOrEmpty(filename.Trim()))
                    {
                        return false;
                    }
                }

                if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                {
                    return false;
                }

                // ensure boolean values are lowercase true/false and flag presence of the imprint legacy node
                bool legacySet = false;
                StringBuilder normalized = new StringBuilder();
                using (StreamReader sr = File.OpenText(filename))
                {
                    string line = string.Empty;
                    string newLine = string.Empty;

                    // Each line is rewritten on its own, so these rewrites only reach tags that
                    // open and close on the same line.
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!line.Contains("indValue>") && !line.Contains("eplaceValue>"))
                        {
                            if (line.IndexOf(">False<") >= 0)
                            {
                                newLine = line.Replace(">False<", ">false<");
                            }
                            else if (line.IndexOf(">True<") >= 0)
                            {
                                newLine = line.Replace(">True<", ">true<");
                            }
                            else
                            {
                                newLine = line;
                            }
                        }
                        else
                        {
                            newLine = line;
                        }

                        // The legacy node is noted on the raw line, before any rewriting, and used
                        // after deserialization.
                        if (line.Contains("IMPRINT_LEGACY"))
                        {
                            legacySet = true;
                        }

                        // Each of these nodes gets its content wrapped in CDATA, so characters
                        // such as '&' or '<' inside them parse as plain text.
                        newLine = UserSettings.AddCData(newLine, "DATA_SOURCE");
                        newLine = UserSettings.AddCData(newLine, "MATCH_SOURCE");
                        newLine = UserSettings.AddCData(newLine, "PDF_PASSWORD");
                        newLine = UserSettings.AddCData(newLine, "PDF_USER_PASSWORD");
                        newLine = UserSettings.AddCData(newLine, "EMAIL_PASSWORD");

                        // change an empty page number to 0 and boolean full page values to 0 or 1
                        if (newLine.IndexOf("<OCR_PAGENUM></OCR_PAGENUM>") >= 0)
                        {
                            newLine = newLine.Replace("<OCR_PAGENUM></OCR_PAGENUM>", "<OCR_PAGENUM>0</OCR_PAGENUM>");
                            normalized.AppendLine(newLine);
                        }
                        else if (newLine.IndexOf("<OCR_USE_FULL_PAGE>false</OCR_USE_FULL_PAGE>") >= 0)
                        {
                            // These checks run after the True/False lowercasing, so values written
                            // as True or False in the file also end up as 1 or 0; HasZoneField
                            // later tests OcrUseFullPage against 0.
                            newLine = newLine.Replace("<OCR_USE_FULL_PAGE>false</OCR_USE_FULL_PAGE>", "<OCR_USE_FULL_PAGE>0</OCR_USE_FULL_PAGE>");
                            normalized.AppendLine(newLine);
                        }
                        else if (newLine.IndexOf("<OCR_USE_FULL_PAGE>true</OCR_USE_FULL_PAGE>") >= 0)
                        {
                            newLine = newLine.Replace("<OCR_USE_FULL_PAGE>true</OCR_USE_FULL_PAGE>", "<OCR_USE_FULL_PAGE>1</OCR_USE_FULL_PAGE>");
                            normalized.AppendLine(newLine);
                        }
                        else
                        {
                            normalized.AppendLine(newLine);
                        }

                        newLine = string.Empty;
                    }
                }

                normalized.Replace(">True<", ">true<").Replace(">False<", ">false<");
                this.ConfigString = normalized.ToString();

                if (System.IO.Path.GetExtension(configFilePath).ToLower() == "xml" && this.ConfigFile != null)
                {
                    Serializer.ApplyXmlOverrides<SimpleConfig>(this.ConfigFile, this.ConfigString);
                }
                else
                {
                    // The text is parsed twice: into an XmlDocument for the XPath reads below, and
                    // into a new SimpleConfig, which must be linked through SettingsRoot because
                    // the ConfigFile setter does not do it.
                    this.ConfigXML = new XmlDocument();
                    this.ConfigXML.LoadXml(this.ConfigString);

                    this.ConfigFile = Serializer.DeserializeFromStringBuilder<SimpleConfig>(normalized);
                    this.ConfigFile.SettingsRoot = this;
                    this.ConfigFilePath = filename;  // Settings path should not be resolved until saving
                }

                // The preview is rebuilt for the new config before the OCR output type is checked
                // against its engine.
                this.CalculateOutput();
                this.NormalizeOcrOutputType();

                // Migrate configs using the deprecated OCR_REPLACE list to the field settings
                if (this.ConfigFile.Job.Ocr.OcrReplaceCount > 0)
                {
                    ObservableCollection<ReplacePair> pairList = new ObservableCollection<ReplacePair>();
                    string xpath = string.Empty;
                    // Reads OCR_REPLACE1 through OCR_REPLACEn, so a count of 2 reads OCR_REPLACE1
                    // and OCR_REPLACE2. A missing node makes SelectSingleNode return null and
                    // InnerText throw, which the outer catch turns into a failed open.
                    for (int index = 1; index <= this.ConfigFile.Job.Ocr.OcrReplaceCount; index++)
                    {
                        xpath = "/SIMPLE_CONFIG/JALNONIX_JOB/OCR/OCR_REPLACE" + index.ToString();
                        pairList.Add(new ReplacePair(this.ConfigXML.SelectSingleNode(xpath).InnerText));
                    }

                    foreach (IndexField field in this.ConfigFile.Job.Index.FieldList)
                    {
                        // Every field gets the same collection instance, so an edit made through
                        // one field is seen by all of them.
                        field.OcrReplaceText = pairList;
                    }

                    // Zeroing the count stops the next open of a saved copy from reading the old
                    // nodes again.
                    this.ConfigFile.Job.Ocr.OcrReplaceCount = 0;
                }

                // Legacy imprint migration: configs that do not record IMPRINT_LEGACY
                // but have imprinting enabled keep the legacy imprint rendering.
                if (!legacySet && this.ConfigFile.Job.Imprint.ImprintEnable)
                {
                    this.ConfigFile.Job.Imprint.ImprintLegacy = true;
                }

                this.IsConfigFileLoaded = true;

                // WizType is taken from ConfigType; an unknown number falls back to Scanner when
                // ScanInput is set, else Folder. Assigning WizType can write ConfigType back
                // through its setter, so an unknown number may be replaced by the number of the
                // chosen type.
                if (this.ConfigFile.Job.ConfigType == (int)SimpleConfig.ConfigTypes.Multi)
                {
                    this.WizType = WizardType.Multi;
                }
                else if (this.ConfigFile.Job.ConfigType == (int)SimpleConfig.ConfigTypes.Email)
                {
                    this.WizType = WizardType.Email;
                }
                else if (this.ConfigFile.Job.ConfigType == (int)SimpleConfig.ConfigTypes.Folder)
                {
                    this.WizType = WizardType.Folder;
                }
                else if (this.ConfigFile.Job.ConfigType == (int)SimpleConfig.ConfigTypes.Scanner)
                {
                    this.WizType = WizardType.Scanner;
                }
                else if (this.ConfigFile.Job.Batch.ScanInput)
                {
                    this.WizType = WizardType.Scanner;
                }
                else
                {
                    this.WizType = WizardType.Folder;
                }

                // Notified here as well because the WizType setter stays silent when the loaded
                // type equals the previous one.
                this.PropertyChanged.Notify(() => this.WizType);
                // Restores the barcode checkboxes from the loaded '|' list for the loaded engine.
                this.BarcodeSetSelected(this.ConfigFile.Job.Barcode.BarcodeType);

                result = true;
            }
            catch (Exception ex)
            {
                Dialogs.ErrorDialog(this.AppName, string.Format("Could not open config file: {0}" + Environment.NewLine + "Error: {1}", filename, ex.Message));
            }

            return result;
        }

        /// <summary>
        /// Wraps a node's content in CDATA unless the line already has "[CDATA":
        /// "&lt;DATA_SOURCE&gt;a&amp;b&lt;/DATA_SOURCE&gt;" becomes
        /// "&lt;DATA_SOURCE&gt;&lt;![CDATA[a&amp;b]]&gt;&lt;/DATA_SOURCE&gt;". Lines without the
        /// opening tag come back unchanged.
        /// </summary>
        private static string AddCData(string XMLLine, string NodeName)
        {
            if (XMLLine.Contains("<" + NodeName + ">"))
            {
                if (!XMLLine.Contains("[CDATA"))
                {
                    XMLLine = XMLLine.Replace("<" + NodeName + ">", "<" + NodeName + "><![CDATA[").Replace("</" + NodeName + ">", "]]></" + NodeName + ">");
                }
            }

            return XMLLine;
        }

        // Browses for a folder and records the default folder keyword it maps to
        public void SetFolder(object commandParameter)
        {
            // The parameter names the kind of folder ("Input", "Output", "Backup", "Log", "Config"
            // or "Temp"); a null or empty parameter starts in the Config folder, and any other
            // text is used as the start path itself.
            string selected = string.Empty;
            string initialSearch = string.Empty;
            string startupPath = string.Empty;
            Folders.DefaultFolders folderType = Folders.DefaultFolders.Open;

            if (string.IsNullOrEmpty(commandParameter as string))
            {
                // commandParameter is sent from the hyperlink command
                startupPath = Folders.GetDefaultFolder(Folders.DefaultFolders.Config);
            }
            else
            {
                startupPath = commandParameter as string;
            }

            // Input, Output and Log also preselect the job's current folder; Backup, Config and
            // Temp only set where the browse starts.
            switch (startupPath)
            {
                case "Input":
                    startupPath = Folders.GetDefaultFolder(Folders.DefaultFolders.Input);
                    initialSearch = this.ConfigFile.Job.Batch.Input;
                    folderType = Folders.DefaultFolders.Input;
                    break;
                case "Output":
                    startupPath = Folders.GetDefaultFolder(Folders.DefaultFolders.Output);
                    initialSearch = this.ConfigFile.Job.Batch.Output;
                    folderType = Folders.DefaultFolders.Output;
                    break;
                case "Backup":
                    startupPath = Folders.GetDefaultFolder(Folders.DefaultFolders.Back);
                    folderType = Folders.DefaultFolders.Back;
                    break;
                case "Log":
                    startupPath = Folders.GetDefaultFolder(Folders.DefaultFolders.Log);
                    initialSearch = this.ConfigFile.Job.Batch.Log;
                    folderType = Folders.DefaultFolders.Log;
                    break;
                case "Config":
                    startupPath = Folders.GetDefaultFolder(Folders.DefaultFolders.Config);
                    folderType = Folders.DefaultFolders.Config;
                    break;
                case "Temp":
                    startupPath = Folders.GetDefaultFolder(Folders.DefaultFolders.Temp);
                    folderType = Folders.DefaultFolders.Temp;
                    break;
            }

            // The browse opens at the job's current folder when it resolves to an existing
            // directory, otherwise at the start path.
            if (Directory.Exists(Folders.ReplaceDefaultSpecialFolders(initialSearch, this.ConfigFilePath)))
            {
                selected = Dialogs.BrowseFolder(Folders.ReplaceDefaultSpecialFolders(initialSearch, this.ConfigFilePath), "Select a Folder");
            }
            else
            {
                selected = Dialogs.BrowseFolder(startupPath, "Select a Folder");
            }

            // When the choice lies inside a default folder, the user is asked whether to store it
            // with folder keywords. SetFolderPathBindings only stores Backup, Input, Log and
            // Output, so a Config, Temp or unknown choice is not kept.
            if (!string.IsNullOrEmpty(selected))
            {
                if (Folders.ContainsDefaultFolderPath(selected, this.ConfigFilePath))
                {
                    bool insertKeywords = Dialogs.ReplaceFolderDialog();
                    this.SetFolderPathBindings(folderType, selected, insertKeywords);
                }
                else
                {
                    this.SetFolderPathBindings(folderType, selected);
                }
            }
        }

        // Browses for a pre-process or post-process procedure file
        public void SetPrePostProc(object commandParameter)
        {
            // "Pre" or "Post" selects the setting; the dialog starts at the resolved current
            // procedure, or at the config path when that is empty. Any other value still opens the
            // dialog but stores nothing.
            string procType = commandParameter as string;
            string initialFolder = string.Empty;
            string selectedPath = string.Empty;

            switch (procType)
            {
                case "Pre":
                    initialFolder = Folders.ReplaceDefaultSpecialFolders(this.ConfigFile.Job.Batch.PreProc, this.ConfigFilePath);
                    break;
                case "Post":
                    initialFolder = Folders.ReplaceDefaultSpecialFolders(this.ConfigFile.Job.Batch.PostProc, this.ConfigFilePath);
                    break;
            }

            if (string.IsNullOrEmpty(initialFolder))
            {
                initialFolder = this.ConfigFilePath;
            }

            selectedPath = Dialogs.OpenDialog(initialFolder, this.AppName + " configuration files (*.sic)|*.sic|All files (*.*)|*.*|Program Files (*.exe)|*.exe|Batch Files (*.bat)|*.bat|VBScript Files (*.vbs)|*.vbs", "sic");

            if (string.IsNullOrEmpty(selectedPath))
            {
                return;
            }

            switch (procType)
            {
                case "Pre":
                    // Paths under default folders are stored with keywords, so the job keeps
                    // working when those folders move.
                    this.ConfigFile.Job.Batch.PreProc = selectedPath.InsertKeywordsForDefaultFolders(this.ConfigFilePath);
                    break;
                case "Post":
                    this.ConfigFile.Job.Batch.PostProc = selectedPath.InsertKeywordsForDefaultFolders(this.ConfigFilePath);
                    break;
            }
        }

        // Browses for a watermark image for imprinting
        public void SetWatermark(object commandParameter)
        {
            // The dialog starts in the config file's folder, and the chosen image path is stored,
            // with folder keywords, as the imprint text.
            string option = Dialogs.OpenDialog(Files.GetFileFolder(this.ConfigFilePath), "Images|*.jpg;*.png;*.tif", ".jpg");

            if (!string.IsNullOrEmpty(option))
            {
                this.ConfigFile.Job.Imprint.ImprintText = option.InsertKeywordsForDefaultFolders(this.ConfigFilePath);
            }
        }

        /// <summary>
        /// Stores the chosen folder in the job setting that matches folderType, with folder
        /// keywords when insertKeywords is set. Other folder types are ignored, and a null config
        /// changes nothing.
        /// </summary>
        protected void SetFolderPathBindings(Folders.DefaultFolders folderType, string folder, bool insertKeywords = false)
        {
            if (this.ConfigFile == null)
            {
                return;
            }

            switch (folderType)
            {
                case Folders.DefaultFolders.Back:
                    if (insertKeywords)
                    {
                        this.ConfigFile.Job.Advanced.BackupFolder = folder.InsertKeywordsForDefaultFolders(this.ConfigFilePath);
                    }
                    else
                    {
                        this.ConfigFile.Job.Advanced.BackupFolder = folder;
                    }

                    break;
                case Folders.DefaultFolders.Input:
                    if (insertKeywords)
                    {
                        this.ConfigFile.Job.Batch.Input = folder.InsertKeywordsForDefaultFolders(this.ConfigFilePath);
                    }
                    else
                    {
                        this.ConfigFile.Job.Batch.Input = folder;
                    }

                    break;
                case Folders.DefaultFolders.Log:
                    if (insertKeywords)
                    {
                        this.ConfigFile.Job.Batch.Log = folder.InsertKeywordsForDefaultFolders(this.ConfigFilePath);
                    }
                    else
                    {
                        this.ConfigFile.Job.Batch.Log = folder;
                    }

                    break;
                case Folders.DefaultFolders.Output:
                    if (insertKeywords)
                    {
                        this.ConfigFile.Job.Batch.Output = folder.InsertKeywordsForDefaultFolders(this.ConfigFilePath);
                    }
                    else
                    {
                        this.ConfigFile.Job.Batch.Output = folder;
                    }

                    break;
            }
        }

        /// <summary>
        /// Accepts a group name, which expands through GetFileTypeGroups, or a comma list that is
        /// lowered and split: "JPG,TIF" adds "jpg" and "tif". Types already present are skipped,
        /// and UpdateFileTypes runs after the list changes. A null parameter does nothing.
        /// </summary>
        public void AddFileType(object SelectedType)
        {
            string temp = (string)SelectedType;
            string[] outputTypes = null;

            if (temp != null)
            {
                if (WizardCollections.GetFileTypeKeys.Contains(temp))
                {
                    outputTypes = WizardCollections.GetFileTypeGroups[temp].Split(',');
                }
                else
                {
                    outputTypes = temp.ToLower().Split(',');
                }

                foreach (string tbox in outputTypes)
                {
                    // "*" replaces the whole list with the single wildcard and stops, so types
                    // after it in the same input are dropped.
                    if (tbox == "*")
                    {
                        this.ConfigFile.Job.Advanced.SelectedFileTypes.Clear();
                        this.ConfigFile.Job.Advanced.SelectedFileTypes.Add(tbox);
                        break;
                    }
                    else if (!this.ConfigFile.Job.Advanced.SelectedFileTypes.Contains(tbox))
                    {
                        this.ConfigFile.Job.Advanced.SelectedFileTypes.Add(tbox);
                    }
                }

                this.ConfigFile.Job.Advanced.UpdateFileTypes();
            }
        }

        public void RemoveFileType(string SelectedType)
        {
            // Removal needs the exact stored string, which AddFileType lowers unless it came from
            // a group.
            this.ConfigFile.Job.Advanced.SelectedFileTypes.Remove(SelectedType);
            this.ConfigFile.Job.Advanced.UpdateFileTypes();
        }

        public void RunJalnoNix()
        {
            try
            {
                // Both the config file and the executable must exist. The executable path is built
                // by plain concatenation, so the install folder value has to end with a path
                // separator.
                if (!File.Exists(this.ConfigFilePath))
                {
                    Dialogs.ErrorDialog(this.AppName, "File not found: " + this.ConfigFilePath);
                    return;
                }

                string jalnoNix = string.Format("{0}{1}", Reg32.GetDefaultFolder("Install"), "JalnoNix.exe");

                if (!File.Exists(jalnoNix))
                {
                    Dialogs.ErrorDialog(this.AppName, "File not found: " + jalnoNix);
                    return;
                }

                List<string> passedArgs = new List<string>();
                passedArgs.Add(jalnoNix);
                passedArgs.Add(this.ConfigFilePath);

                // Runs on a BackgroundWorker so WaitForExit does not block the UI. JalnoNixPID
                // holds the process id while the program runs and is cleared when the worker
                // completes. Errors inside DoWork do not reach the catch below; they end the
                // worker, and the completed handler still clears the PID.
                BackgroundWorker process = new BackgroundWorker();
                process.DoWork += delegate (object sender, DoWorkEventArgs e)
                {
                    List<string> args = new List<string>();
                    args = e.Argument as List<string>;

                    ProcessStartInfo procInfo = new ProcessStartInfo();
                    procInfo.FileName = args[0];
                    // The executable gets the config path as /c:"path".
                    procInfo.Arguments = "/c:\"" + args[1] + "\"";

                    Process p = new Process();
                    p.StartInfo = procInfo;
                    p.Start();

                    // This runs on the worker thread, so the PropertyChanged notification for the
                    // id is raised from that thread.
                    this.JalnoNixPID = p.Id.ToString();

                    p.WaitForExit();
                };

                process.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
                {
                    this.JalnoNixPID = string.Empty;
                };

                process.RunWorkerAsync(passedArgs);
            }
            catch (Exception ex)
            {
                Dialogs.ErrorDialog(this.AppName, ex.Message);
            }
        }

        protected void EditTemplate(object commandParameter)
        {
            // The named export is routed to the workflow editor; every other value is resolved
            // against the config path and must exist as a file.
            string filename = commandParameter as string;
            if (IsQuickBooksExport(filename))
            {
                this.EditQuickBooksProcedure();
                return;
            }

            string file = Folders.ReplaceDefaultSpecialFolders(filename, this.ConfigFilePath);
            if (!File.Exists(file))
            {
                Dialogs.MsgBox("Export configuration file not found!", string.Empty, false);
                return;
            }

            if (FileTypes.IsInType(file, new string[] { "sej" }))
            {
                // A .sej job is loaded, its field names and types are replaced from the current
                // index fields, saved back to the same file, and then shown in the export editor.
                SimpleExport expD = new SimpleExport();
                expD.JobFile = file;
                this.SetTemplateFields(expD);
                expD.JobFileSave(file, expD.Settings.TemplateType);
                ShowExportWindow(expD, file);
            }
            else if (FileTypes.IsInType(file, new string[] { "set" }))
            {
                // A .set template goes through CopyTemplate, which makes a .sej beside the config
                // and calls EditTemplate again with it.
                this.CopyTemplate(commandParameter);
            }
            else
            {
                // Any other file type opens in Notepad.
                Process.Start("notepad.exe", "\"" + file + "\"");
            }
        }

        // Shows the export configuration editor modally for the supplied job.
        private void ShowExportWindow(Simple.Export.SimpleExport engine, string jobFile)
        {
            // Opens the export editor modally, owned by the active window, and shows any exception
            // in an error dialog.
            try
            {
                Simple.Export.UI.ExportViewModel exportViewModel = new Simple.Export.UI.ExportViewModel(engine.Settings);
                Simple.Export.UI.ExportWindow exportWindow = new Simple.Export.UI.ExportWindow(exportViewModel);
                exportViewModel.JobFile = jobFile;
                exportWindow.Owner = ActiveWindow();
                exportWindow.ShowDialog();
            }
            catch (Exception errs)
            {
                Dialogs.ErrorDialog(this.AppName, errs.Message);
            }
        }

        private static System.Windows.Window ActiveWindow()
        {
            // Returns the active window, else the main window, and null when there is no WPF
            // application or enumeration throws.
            try
            {
                if (Application.Current == null)
                {
                    return null;
                }

                foreach (Window window in Application.Current.Windows)
                {
                    if (window.IsActive)
                    {
                        return window;
                    }
                }

                return Application.Current.MainWindow;
            }
            catch
            {
                return null;
            }
        }

        public string AddSpecialFields(string S, string Delimiter)
        {
            // Example: Delimiter "|", file paths on, full page OCR output on with a type other
            // than PDF, batch info on and S "Name|Date" give
            // "Name|Date|IMAGEPATH|OCRFILE|PAGECOUNT|BATCHID".
            string SpecialFields = Delimiter;
            if (!this.ConfigFile.Job.Log.LogDisableFilePath)
            {
                SpecialFields = SpecialFields + "IMAGEPATH" + Delimiter;
                if (this.ConfigFile.Job.Ocr.EnableFullPage && this.ConfigFile.Job.Ocr.OutputFullPage && this.ConfigFile.Job.Advanced.OcrOutputType != UserSettings.PdfOutputType)
                {
                    SpecialFields = SpecialFields + "OCRFILE" + Delimiter;
                }
            }

            if (this.ConfigFile.Job.Log.LogBatchInfo)
            {
                SpecialFields = SpecialFields + "PAGECOUNT" + Delimiter + "BATCHID";
            }

            // A length of 1 means only the starting delimiter is there, as when file paths and
            // batch info are both off, and S is returned unchanged.
            if (SpecialFields.Length == 1)
            {
                return S;
            }

            // Removes the starting delimiter and, when batch info is off, the one left after the
            // last name.
            SpecialFields = SpecialFields.Substring(1);
            if (SpecialFields.EndsWith(Delimiter))
            {
                SpecialFields = SpecialFields.Substring(0, SpecialFields.Length - Delimiter.Length);
            }

            if (S.Length == 0)
            {
                return SpecialFields;
            }

            // LogFilePathFirst puts the special fields before the index fields: with S "Name" and
            // fields "IMAGEPATH" the result is "IMAGEPATH|Name" rather than "Name|IMAGEPATH".
            if (this.ConfigFile.Job.Log.LogFilePathFirst)
            {
                return SpecialFields + Delimiter + S;
            }
            else
            {
                return S + Delimiter + SpecialFields;
            }
        }

        /// <summary>
        /// A .set template becomes a new .sej job plus its .xslt, which TransformLog then points
        /// at; an .xslt is stored as the transform, made absolute to the install folder when
        /// relative; any other value is stored as given. Errors show in an error dialog.
        /// </summary>
        protected void CopyTemplate(object commandParameter)
        {
            string ExportConfigFile = commandParameter as string;
            string OutputXslt = string.Empty;
            string templateFolder = Folders.GetTemplateFolder();
            string xsltFile = string.Empty;

            try
            {
                // translate a .set file into a paired sej & xslt file for editing
                if (FileTypes.IsInType(ExportConfigFile, new string[] { "set" }))
                {
                    ExportConfigFile = Folders.ReplaceDefaultSpecialFolders(ExportConfigFile, this.ConfigFilePath);

                    // Path.Combine returns the second path unchanged when it is rooted, so a
                    // resolved absolute .set path replaces the template folder.
                    templateFolder = Path.Combine(templateFolder, ExportConfigFile);

                    // With no config path yet the user picks where the .sej goes and the .xslt
                    // sits beside it; otherwise the .sej is named after the config file, made
                    // unique, and the .xslt is stored with the %CONFIGFILEFOLDER% keyword.
                    if (string.IsNullOrEmpty(this.ConfigFilePath))
                    {
                        OutputXslt = Dialogs.SaveDialog(Folders.GetDefaultFolder(Folders.DefaultFolders.Config), Reg32.GetOEMName("SimpleExport") + " Job Files|*.sej", ".sej");
                        xsltFile = OutputXslt.SetType("xslt");
                    }
                    else
                    {
                        OutputXslt = this.ConfigFilePath.SetType("sej");
                        OutputXslt = OutputXslt.UniqueFile();
                        xsltFile = "%CONFIGFILEFOLDER%\\" + OutputXslt.GetFileName().SetType("xslt");
                    }

                    SimpleExport expD = new SimpleExport();
                    expD.JobFile = templateFolder;
                    this.SetTemplateFields(expD);

                    expD.Settings.XsltFile = xsltFile;
                    expD.Settings.ImageFolder = this.ConfigFile.Job.Batch.Output;
                    expD.Settings.mDuplicatesOverwrite = true;
                    expD.Settings.mSourceFilesMove = true;

                    // Variables are matched by position: row i takes ServerSettings[i].Value only
                    // when that row's Name equals the setting's Key.
                    for (int i = 0; i < expD.Settings.TableVariables.Rows.Count; i++)
                    {
                        if (i < this.ServerSettings.Count)
                        {
                            if (expD.Settings.TableVariables.Rows[i]["Name"].ToString() == this.ServerSettings[i].Key)
                            {
                                expD.Settings.TableVariables.Rows[i]["Value"] = this.ServerSettings[i].Value;
                            }
                        }
                    }

                    expD.JobFileSave(OutputXslt, expD.Settings.TemplateType);

                    // Copies the template's own .xslt, overwriting any earlier copy at the
                    // resolved target.
                    File.Copy(templateFolder.SetType("xslt"), Folders.ReplaceDefaultSpecialFolders(xsltFile, this.ConfigFilePath), true);
                    expD = null;

                    // TransformLog points at the new .sej under %CONFIGFILEFOLDER%, and the new
                    // job is then opened in the export editor.
                    this.ConfigFile.Job.Log.TransformLog = "%CONFIGFILEFOLDER%\\" + Simple.FileFunctions.Files.GetFileName(OutputXslt);
                    this.EditTemplate(OutputXslt);
                }
                else if (FileTypes.IsInType(ExportConfigFile, new string[] { "xslt" }))
                {
                    if (!Simple.FileFunctions.Files.IsFullPath(ExportConfigFile))
                    {
                        ExportConfigFile = Path.Combine(Folders.GetDefaultFolder(Folders.DefaultFolders.Install), ExportConfigFile);
                    }

                    this.ConfigFile.Job.Log.TransformLog = ExportConfigFile;
                }
                else
                {
                    this.ConfigFile.Job.Log.TransformLog = ExportConfigFile;
                }
            }
            catch (Exception ex)
            {
                Dialogs.ErrorDialog(this.AppName, ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the export's '|' lists of field names and types from the index fields, skipping
        /// Unused fields and keeping the export's own type for a name found at the matching
        /// position.
        /// </summary>
        private void SetTemplateFields(Simple.Export.SimpleExport export)
        {
            string fn = string.Empty;
            string xsltfn = string.Empty;
            string name = string.Empty;
            string type = string.Empty;

            string[] exportFieldNames = export.Settings.FieldNames.Split(new char[] { '|' });
            string[] exportFieldTypes = export.Settings.FieldTypes.Split(new char[] { '|' });

            int count = 0;

            // Walks FieldCount entries of FieldList, so FieldCount must not exceed the list
            // length. At least one field must not be Unused, since Substring(1) below throws on an
            // empty string.
            for (int i = 0; i < this.ConfigFile.Job.Index.FieldCount; i++)
            {
                IndexField pField = this.ConfigFile.Job.Index.FieldList[i];

                name = pField.Name;
                type = pField.Type;

                if (pField.Type != FieldType.Unused.ToString())
                {
                    // count is the number of Unused fields so far, which keeps positions aligned:
                    // fields A, an Unused field, then B against export names "A|B" compare B at i
                    // = 2 with position 2 - 1 = 1.
                    if ((exportFieldNames.Length > (i - count)) && exportFieldNames[i - count] == name)
                    {
                        type = exportFieldTypes[i - count];
                    }

                    fn = fn + "|" + name;
                    xsltfn = xsltfn + "|" + type;
                }
                else
                {
                    count++;
                }
            }

            // Remove initial delimiter
            fn = fn.Substring(1);
            xsltfn = xsltfn.Substring(1);

            // Both lists get the same special fields, so names and types stay the same length and
            // in step.
            fn = this.AddSpecialFields(fn, "|");
            xsltfn = this.AddSpecialFields(xsltfn, "|");
            export.Settings.FieldNames = fn;
            export.Settings.FieldTypes = xsltfn;
        }

        public string ProcessLogPath()
        {
            // The log folder is resolved against the config path and the file name carries today's
            // date, one process log per day in the form "Process_" plus yyyy-MM-dd plus ".txt".
            return Path.Combine(Folders.ReplaceDefaultSpecialFolders(this.ConfigFile.Job.Batch.Log, this.ConfigFilePath), "Process_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
        }

        public List<string> EncodingList
        {
            get
            {
                return WizardCollections.GetEncodingList();
            }
        }

        /// <summary>
        /// Maps a log source setting to text: with config file Scan.sic, separator "_" and user
        /// "Bob", "Job+User" gives "Scan_Bob". Two spellings each lead to the computer and
        /// user+computer forms, and an unknown setting is returned as it stands.
        /// </summary>
        private string LogSource(string source, string user, string filename)
        {
            switch (source)
            {
                case "UserID":
                    return user;
                case "Computer":
                case "ComputerName":
                    return Environment.MachineName;
                case "User+Computer":
                case "Both":
                    return Environment.MachineName + this.ConfigFile.Job.Index.FilenameSeparator + user;
                case "JobName":
                    return Simple.FileFunctions.Files.GetFileNameNoExt(this.ConfigFilePath);
                case "Job+User":
                    return Simple.FileFunctions.Files.GetFileNameNoExt(this.ConfigFilePath) + this.ConfigFile.Job.Index.FilenameSeparator + user;
                case "Job+User+Computer":
                    return Simple.FileFunctions.Files.GetFileNameNoExt(this.ConfigFilePath) + this.ConfigFile.Job.Index.FilenameSeparator + user + this.ConfigFile.Job.Index.FilenameSeparator + Environment.MachineName;
                case "OutputFile":
                    return Simple.FileFunctions.Files.GetFileName(filename);
                default:
                    return source;
            }
        }

        /// <summary>
        /// Builds the date part of a log name from the interval: none gives an empty string, year
        /// gives the year, month gives year-month. Higher values add the day, then "@" and the
        /// hour, then minutes and seconds, each part padded through L0Pad(2).
        /// </summary>
        private string LogInterval(
            LogInterval interval,
            DateTime batchTime)
        {
            string day = string.Empty;
            switch (interval)
            {
                case Simple.Settings.LogInterval.intlNone:
                    return string.Empty;
                case Simple.Settings.LogInterval.intlYear:
                    return batchTime.Year.ToString();
                default:
                    day = batchTime.Year.ToString() + "-" + batchTime.Month.ToString().L0Pad(2);
                    var enumToInt = (int)interval;
                    if (interval == Simple.Settings.LogInterval.intlMonth)
                    {
                        return day;
                    }

                    if (enumToInt > 2)
                    {
                        day = day + "-" + batchTime.Day.ToString().L0Pad(2);
                    }

                    if (enumToInt > 3)
                    {
                        day = day + "@" + batchTime.Hour.ToString().L0Pad(2);
                    }

                    if (enumToInt > 4)
                    {
                        day = day + batchTime.Minute.ToString().L0Pad(2) + batchTime.Second.ToString().L0Pad(2);
                    }

                    return day;
            }
        }

        /// <summary>
        /// Builds a log name from the source part, fieldValue, the date part and the log file name,
        /// joined with FilenameSeparator. BatchId returns a GUID or a time stamp instead, based on
        /// GuidBatchNames; DateTime.MinValue for batchTime means the current time.
        /// </summary>
        public string GetLogPath(LogType logType, string fieldValue, DateTime batchTime, string user = "", string filename = "")
        {
            string path = string.Empty;
            string sourceFolder = string.Empty;
            string dateString = string.Empty;
            string logFile = string.Empty;
            if (batchTime == DateTime.MinValue)
            {
                batchTime = DateTime.Now;
            }

            // BatchId is built from batchTime or a GUID.
            switch (logType)
            {
                case LogType.BatchId:
                    bool guidBatchNames = this.ConfigFile.Job.GlobalSettings.GuidBatchNames;
                    return guidBatchNames ? System.Guid.NewGuid().ToString() : batchTime.ToString("yyyy-MM-dd@hhmmss");

                case LogType.IndexLog:
                    sourceFolder = this.LogSource(this.ConfigFile.Job.Log.IndexSource, user, filename);
                    dateString = this.LogInterval((Simple.Settings.LogInterval)Strings.CInt(this.ConfigFile.Job.Log.IndexInterval, 0), batchTime);
                    // A "DEFAULT" extension is replaced with the log's own default through
                    // Strings.Replace and the result is lowered; the audit log reads its extension
                    // from IndexExtension too.
                    logFile = "IndexLog." + Strings.Replace(this.ConfigFile.Job.Log.IndexExtension, "DEFAULT", "idx", true, true).ToLower();
                    break;

                case LogType.AuditLog:
                    sourceFolder = this.LogSource(this.ConfigFile.Job.Log.BatchSource, user, filename);
                    dateString = this.LogInterval((Simple.Settings.LogInterval)this.ConfigFile.Job.Log.BatchInterval, batchTime);
                    logFile = "AuditLog." + Strings.Replace(this.ConfigFile.Job.Log.IndexExtension, "DEFAULT", "aud", true, true).ToLower();
                    break;

                case LogType.BatchLog:
                    sourceFolder = this.LogSource(this.ConfigFile.Job.Log.BatchSource, user, filename);
                    dateString = this.LogInterval((Simple.Settings.LogInterval)this.ConfigFile.Job.Log.BatchInterval, batchTime);
                    logFile = "BatchLog." + Strings.Replace(this.ConfigFile.Job.Log.BatchExtension, "DEFAULT", "log", true, true).ToLower();
                    break;
            }

            // Parts are added in the order source, field value, date, file name, each through
            // StringAdd with the separator.
            path = path.StringAdd(sourceFolder, this.ConfigFile.Job.Index.FilenameSeparator);
            path = path.StringAdd(fieldValue, this.ConfigFile.Job.Index.FilenameSeparator);
            path = path.StringAdd(dateString, this.ConfigFile.Job.Index.FilenameSeparator);
            path = path.StringAdd(logFile, this.ConfigFile.Job.Index.FilenameSeparator);
            return path;
        }

        public bool RunEmptyEnabled
        {
            get
            {
                return this._RunEmptyEnabled;
            }

            set
            {
                this._RunEmptyEnabled = value;
                this.PropertyChanged.Notify(() => this.RunEmptyEnabled);
            }
        }

        public bool HasImageProcessing
        {
            get
            {
                // True when any image clean-up option is on or either rotation is non-zero.
                return this.ConfigFile.Job.Batch.Deskew || this.ConfigFile.Job.Batch.Despeckle || this.ConfigFile.Job.Batch.EraseBlackBorders || this.ConfigFile.Job.Batch.AutoRotate || this.ConfigFile.Job.Batch.RotateEven != 0 || this.ConfigFile.Job.Batch.RotateOdd != 0 || this.ConfigFile.Job.Batch.InvertImage || this.ConfigFile.Job.Batch.HolePunch;
            }
        }

        public bool HasBarcodeField
        {
            get
            {
                return this.ConfigFile.Job.Index.FieldList.Any(ftype => (ftype.Type == FieldType.Barcode.ToString()));
            }
        }

        public bool HasOCRField
        {
            get
            {
                return this.ConfigFile.Job.Index.FieldList.Any(ftype => (ftype.Type == FieldType.OCR.ToString()));
            }
        }

        public bool HasOMRField
        {
            get
            {
                return this.ConfigFile.Job.Index.FieldList.Any(ftype => (ftype.Type == FieldType.OMR.ToString()));
            }
        }

        public bool HasICRField
        {
            get
            {
                foreach (IndexField field in this.ConfigFile.Job.Index.FieldList)
                {
                    if (field.OcrHandType)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool HasZoneField
        {
            get
            {
                // A zone field is an OCR field whose OcrUseFullPage is 0, the value OpenConfigFile
                // gives to the old false setting.
                return this.ConfigFile.Job.Index.FieldList.Any(ftype => ftype.Type == FieldType.OCR.ToString() && ftype.OcrUseFullPage == 0);
            }
        }

        public bool HasFixedField
        {
            get
            {
                return this.ConfigFile.Job.Index.FieldList.Any(ftype => (ftype.Type == FieldType.Fixed.ToString()));
            }
        }

        public bool HasFixedReference
        {
            get
            {
                if (this.HasFixedField)
                {
                    // Only checked when a Fixed field exists, but then any field whose template
                    // contains "FIELD", ignoring case, counts, whatever its type.
                    return this.ConfigFile.Job.Index.FieldList.Any(ftemp => (ftemp.Template.ToUpper().Contains("FIELD")));
                }
                else
                {
                    return false;
                }
            }
        }

        public bool HasTableField
        {
            get
            {
                return this.ConfigFile.Job.Index.FieldList.Any(ftype => (ftype.Type == FieldType.Table.ToString()));
            }
        }

        public bool HasFieldType(FieldType fieldType)
        {
            // Compares the field's Type with the enum name exactly, case included.
            return this.ConfigFile.Job.Index.FieldList.Any(ftype => (ftype.Type == fieldType.ToString()));
        }

        // True when a barcode field is used and the scanner runs in process mode.
        public bool ScanBarcode
        {
            get
            {
                return this.HasBarcodeField && this.ConfigFile.Job.Scan.ScanProcess;
            }
        }

        public bool AWSEnabled
        {
            get
            {
                return this.ConfigFile.Job.Ocr.AWSEnabled;
            }
        }

        public bool ProEnabled
        {
            get
            {
                return this.ConfigFile.Job.Ocr.ProEnabled;
            }
        }

        public bool FastSaveAll
        {
            get
            {
                if (this.ConfigFile == null)
                {
                    return false;
                }

                // Allowed only when StopForward is off and no template refers to another field; a
                // null config returns false.
                return !this.ConfigFile.Job.Index.StopForward && !this.HasFixedReference;
            }
        }

        public bool FastExport
        {
            get
            {
                if (this.ConfigFile == null)
                {
                    return false;
                }

                return this.ConfigFile.Job.Batch.FastExport;
            }
        }

        public bool FastCopy
        {
            get
            {
                if (this.ConfigFile == null)
                {
                    return false;
                }

                var batch = this.ConfigFile.Job.Batch;
                var scan = this.ConfigFile.Job.Scan;

                // Copy Files needs a plain file copy: no PDF conversion, no scan
                // resampling or compression, no legacy text.
                return batch.PdfConversion <= 0 &&
                    !scan.ScanResample &&
                    !scan.ScanCompress &&
                    !batch.PdfLegacyText;
            }
        }

        public bool ServerMode { get; set; }

        public bool ProLicensed
        {
            get
            {
                return this._ProLicensed;
            }

            set
            {
                if (this._ProLicensed != value)
                {
                    // Email and SharePoint are also notified because their getters return true
                    // whenever Pro is licensed.
                    this._ProLicensed = value;
                    this.PropertyChanged.Notify(() => this.ProLicensed);
                    this.PropertyChanged.Notify(() => this.EmailLicensed);
                    this.PropertyChanged.Notify(() => this.SharePointLicensed);
                }
            }
        }

        public bool EmailLicensed
        {
            get
            {
                // Reads as licensed when either this flag or the Pro license is set; the setter
                // only stores this flag.
                return this._EmailLicensed || this._ProLicensed;
            }

            set
            {
                if (this._EmailLicensed != value)
                {
                    this._EmailLicensed = value;
                    this.PropertyChanged.Notify(() => this.EmailLicensed);
                }
            }
        }

        public bool SharePointLicensed
        {
            get
            {
                return this._SharePointLicensed || this._ProLicensed;
            }

            set
            {
                if (this._SharePointLicensed != value)
                {
                    this._SharePointLicensed = value;
                    this.PropertyChanged.Notify(() => this.SharePointLicensed);
                }
            }
        }
    }
}
