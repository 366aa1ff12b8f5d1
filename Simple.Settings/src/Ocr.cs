/*
 * Holds the OCR settings of a job as an XML-serializable object that raises change notifications,
 * together with a thin wrapper for protecting the stored API secret. The integer OcrEngine is the
 * core selector. The string properties OcrEngineStr, OcrProviderStr and OcrModelStr translate
 * names to and from that integer. SetCloudTarget is their common path for cloud choices: it stores
 * CLOUD_PROVIDER and CLOUD_MODEL and then picks an engine number. When the engine changes, every
 * derived property and flag is re-announced, and the settings root is told. The registration-field
 * properties clamp their values against the field list reached through SettingsRoot, so they
 * behave differently before a root is attached.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

using Simple.FileFunctions;
using Simple.Export;

namespace Simple.Settings
{
    /// <summary>
    /// OCR section of the settings tree. Each saved property has an XmlElement key, and the derived
    /// views are marked XmlIgnore, so only the keyed values round-trip through XML. Renaming a key
    /// stops older files from loading that value.
    /// </summary>
    public class Ocr : SettingsBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through the Notify extension with a lambda naming the property. Several setters
        /// raise it for derived properties too, so bindings to computed values refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Provider display names used by OcrProviderStr and stored in CloudProvider. "Tesseract"
        /// and the AWS engine names are accepted by the setters as aliases alongside these.
        /// </summary>
        public const string ProviderStandard = "Standard";
        public const string ProviderProfessional = "Professional";
        public const string ProviderSimpleOcr = "SimpleOCR";
        public const string ProviderCloudOcr = "Cloud OCR";
        public const string ProviderHybridLlm = "Hybrid LLM";
        public const string ProviderAwsTextract = "AWS Textract";
        public const string ProviderAzureDocIntelligence = "Azure Document Intelligence";
        public const string ProviderGoogleDocumentAi = "Google Document AI";

        /// <summary>
        /// Model names for AWS Textract. AwsEngineForModel and ModelForAwsEngine map all of them
        /// except ModelQueries to an engine number. An AWS target with Queries therefore gets the
        /// generic cloud engine 11.
        /// </summary>
        public const string ModelText = "Text";
        public const string ModelTextTables = "Text + Tables";
        public const string ModelForms = "Forms";
        public const string ModelFormsTables = "Forms + Tables";
        public const string ModelInvoice = "Invoice";
        public const string ModelQueries = "Queries";

        /// <summary>
        /// Azure model identifiers. SetCloudTarget stores any non-AWS provider and model as given
        /// and sets engine 11, so these travel only in CloudModel.
        /// </summary>
        public const string AzureModelRead = "prebuilt-read";
        public const string AzureModelLayout = "prebuilt-layout";
        public const string AzureModelInvoice = "prebuilt-invoice";
        public const string AzureModelReceipt = "prebuilt-receipt";
        public const string AzureModelIdDocument = "prebuilt-idDocument";
        public const string AzureModelW2 = "prebuilt-tax.us.w2";

        /// <summary>
        /// Google processor types. Like the Azure names, they are kept only in CloudModel under
        /// engine 11.
        /// </summary>
        public const string GoogleModelOcr = "OCR_PROCESSOR";
        public const string GoogleModelFormParser = "FORM_PARSER_PROCESSOR";
        public const string GoogleModelLayoutParser = "LAYOUT_PARSER_PROCESSOR";
        public const string GoogleModelInvoice = "INVOICE_PROCESSOR";
        public const string GoogleModelCustomExtraction = "CUSTOM_EXTRACTION_PROCESSOR";

        [XmlElement("MATCH_ZONES_TO_TEXT")]
        public bool MatchZonesToText
        {
            get { return _MatchZonesToText; }
            // Like most setters here, this one writes and notifies only when the value actually
            // differs, so assigning the same value raises no event.
            set { if (_MatchZonesToText != value) { _MatchZonesToText = value; PropertyChanged.Notify(() => this.MatchZonesToText); } }
        }
        /// <summary>
        /// Defaults to true; a file without this element keeps true.
        /// </summary>
        private bool _MatchZonesToText = true;

        [XmlElement("ENABLE_FULL_PAGE")]
        public bool EnableFullPage
        {
            get { return _EnableFullPage; }
            set { if (_EnableFullPage != value) { _EnableFullPage = value; PropertyChanged.Notify(() => this.EnableFullPage); } }
        }
        private bool _EnableFullPage;

        [XmlElement("OUTPUT_FULL_PAGE")]
        public bool OutputFullPage
        {
            get { return _OutputFullPage; }
            set { if (_OutputFullPage != value) { _OutputFullPage = value; PropertyChanged.Notify(() => this.OutputFullPage); } }
        }
        private bool _OutputFullPage;

        [XmlElement("FIST_PAGE_ONLY")]
        public bool FirstPageOnly
        {
			get { return _FirstPageOnly; }
            set { if (_FirstPageOnly != value) { _FirstPageOnly = value; PropertyChanged.Notify(() => this.FirstPageOnly); } }
        }
        private bool _FirstPageOnly;

        // OCR engine code IDs and mapping from engine id code in the OCR_ENGINE setting:
        // 0 - SimpleOCR
        // 1 - TextBridge
        // 2 - Professional
        // 4 - Tesseract (this is labeled Standard)
        // 5-9 - AWS Textract engines (AWSText, AWSForms, AWSInvoice, AWSFormsTables, AWSTables)

		[XmlElement("OCR_ENGINE")]
        public int OcrEngine
        {
            // Reads the raw stored number, which may be one of the codes listed above or 10 (LLM)
            // or 11 (generic cloud). Both of those are used by the mapping code below.
            get { return _OcrEngine; }
            set {
                if (_OcrEngine != value)
                {
                    _OcrEngine = value;
                    PropertyChanged.Notify(() => this.OcrEngine);
					// Every property whose getter reads _OcrEngine is re-announced here. A new
					// derived property needs to be added to this list, or bindings to it go stale
					// when the engine changes.
					PropertyChanged.Notify(() => this.OcrEngineStr);
                    PropertyChanged.Notify(() => this.OcrProviderStr);
                    PropertyChanged.Notify(() => this.OcrModelStr);
                    PropertyChanged.Notify(() => this.ProEnabled);
                    PropertyChanged.Notify(() => this.AWSEnabled);
					PropertyChanged.Notify(() => this.LlmEnabled);
					PropertyChanged.Notify(() => this.ConfigureEnabled);
					// The root is notified after the field is written and the events are raised,
					// so it sees the new engine. A standalone Ocr with no root skips this.
					if (SettingsRoot != null) SettingsRoot.OcrEngineUpdated();
                }
            }
        }
        /// <summary>
        /// Starts at 2, which every string view reports as Professional.
        /// </summary>
        private int _OcrEngine = 2;

        [XmlIgnore]
        public string OcrEngineStr
        {
            // There is no case for 1 (TextBridge) or 11 (generic cloud), so both read back as
            // Professional even though the setter can produce 1.
            get {
                switch(_OcrEngine)
                {
                    case 5: return "AWSText";
                    case 6: return "AWSForms";
                    case 7: return "AWSInvoice";
                    case 8: return "AWSFormsTables";
                    case 9: return "AWSTables";
                    case 10: return "LLM";
                    case 4: return ProviderStandard;
                    case 0: return ProviderSimpleOcr;
                    default: return ProviderProfessional;
                }
            }
            set
            {
                // AWS names go through SetCloudTarget, so CloudProvider and CloudModel are filled
                // along with the engine. For example, "AWSTables" stores AWS Textract / "Text +
                // Tables" and sets engine AWSTables.
                switch(value)
                {
                    case "AWSForms": SetCloudTarget(ProviderAwsTextract, ModelForms); break;
                    case "AWSText": SetCloudTarget(ProviderAwsTextract, ModelText); break;
                    case "AWSInvoice": SetCloudTarget(ProviderAwsTextract, ModelInvoice); break;
                    case "AWSFormsTables": SetCloudTarget(ProviderAwsTextract, ModelFormsTables); break;
                    case "AWSTables": SetCloudTarget(ProviderAwsTextract, ModelTextTables); break;
                    case "LLM": OcrEngine = 10; break;
                    case "Tesseract":
                    // "Tesseract" is accepted as an alias for Standard, and both map to 4.
                    case ProviderStandard: OcrEngine = 4; break;
                    case ProviderSimpleOcr: OcrEngine = 0; break;
                    case "TextBridge": OcrEngine = 1; break;
                    // Any unrecognised string, including "Professional" and null, selects engine
                    // 2.
                    default: OcrEngine = 2; break;
                }
                // This is raised even when the engine did not change, so a binding that wrote an
                // unknown name refreshes to the normalised one.
                PropertyChanged.Notify(() => this.OcrEngineStr);
            }
        }

        [XmlElement("CLOUD_PROVIDER")]
        public string CloudProvider
        {
            get
            {
                // A stored provider always wins. The fallback only covers settings that have an
                // AWS engine number but no CLOUD_PROVIDER element, which then still report AWS
                // Textract.
                if (!string.IsNullOrEmpty(_CloudProvider)) return _CloudProvider;
                return IsAwsEngine(_OcrEngine) ? ProviderAwsTextract : string.Empty;
            }
            set {
                // The comparison uses the raw value before null is coalesced. Assigning null over
                // an empty string therefore still stores "" and raises events.
                if (_CloudProvider != value)
                {
                    _CloudProvider = value ?? string.Empty;
                    PropertyChanged.Notify(() => this.CloudProvider);
                    PropertyChanged.Notify(() => this.OcrProviderStr);
                }
            }
        }
        private string _CloudProvider = string.Empty;

        [XmlElement("CLOUD_MODEL")]
        public string CloudModel
        {
            get
            {
                // Same fallback idea as CloudProvider. With _CloudModel empty and engine AWSForms,
                // this returns "Forms". With engine 11 and nothing stored, it returns "".
                if (!string.IsNullOrEmpty(_CloudModel)) return _CloudModel;
                return ModelForAwsEngine(_OcrEngine);
            }
            set {
                if (_CloudModel != value)
                {
                    _CloudModel = value ?? string.Empty;
                    PropertyChanged.Notify(() => this.CloudModel);
                    PropertyChanged.Notify(() => this.OcrModelStr);
                }
            }
        }
        private string _CloudModel = string.Empty;

        /// <summary>
        /// Central way to select a cloud target. Provider and model are written before OcrEngine
        /// changes, so the notifications raised by the engine setter already see the new model.
        /// Examples: (AWS Textract, "Forms") gives engine AWSForms. (AWS Textract, "Queries") gives
        /// 11. (Azure Document Intelligence, "prebuilt-read") gives 11. An empty or null provider
        /// clears both strings and leaves the engine as it was.
        /// </summary>
        public void SetCloudTarget(string provider, string model)
        {
            CloudProvider = provider;
            CloudModel = model;

            if (provider == ProviderAwsTextract)
            {
                int awsEngine = AwsEngineForModel(model);
                if (awsEngine >= 0)
                {
                    OcrEngine = awsEngine;
                    return;
                }
                // The AWS model has no dedicated engine number, so the generic cloud engine is
                // used. CloudModel still carries the exact model.
                OcrEngine = 11;
                return;
            }

            if (!string.IsNullOrEmpty(provider))
            {
                OcrEngine = 11;
            }
        }

        [XmlIgnore]
        public string OcrProviderStr
        {
            get
            {
                // All AWS engines and the generic cloud engine are grouped under one "Cloud OCR"
                // label. The specific service and model are exposed through CloudProvider and
                // OcrModelStr instead.
                switch((OCREngine)_OcrEngine)
                {
                    case OCREngine.SimpleOCR: return ProviderSimpleOcr;
                    case OCREngine.Tesseract: return ProviderStandard;
                    case OCREngine.AWSText:
                    case OCREngine.AWSForms:
                    case OCREngine.AWSInvoice:
                    case OCREngine.AWSFormsTables:
                    case OCREngine.AWSTables:
                    case OCREngine.CloudOCR: return ProviderCloudOcr;
                    case OCREngine.LLM: return ProviderHybridLlm;
                    default: return ProviderProfessional;
                }
            }
            set
            {
                switch(value)
                {
                    case ProviderSimpleOcr:
                        OcrEngine = 0;
                        break;
                    case ProviderStandard:
                    case "Tesseract":
                        OcrEngine = 4;
                        break;
                    case ProviderCloudOcr:
                    case ProviderAwsTextract:
                        // Choosing Cloud OCR keeps an already-chosen cloud target (AWS or 11).
                        // Otherwise it starts from AWS Textract Text. This way, reselecting the
                        // label in a list does not reset the model.
                        if (!IsCloudEngine(_OcrEngine)) SetCloudTarget(ProviderAwsTextract, ModelText);
                        break;
                    case ProviderHybridLlm:
                    case "LLM":
                        OcrEngine = 10;
                        break;
                    case "AWSText":
                        SetCloudTarget(ProviderAwsTextract, ModelText);
                        break;
                    case "AWSForms":
                        SetCloudTarget(ProviderAwsTextract, ModelForms);
                        break;
                    case "AWSInvoice":
                        SetCloudTarget(ProviderAwsTextract, ModelInvoice);
                        break;
                    case "AWSFormsTables":
                        SetCloudTarget(ProviderAwsTextract, ModelFormsTables);
                        break;
                    case "AWSTables":
                        SetCloudTarget(ProviderAwsTextract, ModelTextTables);
                        break;
                    // Any other name, including "Professional", falls back to engine 2, matching
                    // the getter's default.
                    default:
                        OcrEngine = 2;
                        break;
                }
                PropertyChanged.Notify(() => this.OcrProviderStr);
            }
        }

        [XmlIgnore]
        public string OcrModelStr
        {
            // Empty for non-cloud engines, so a model box bound here shows nothing unless
            // AWSEnabled is true.
            get { return IsCloudEngine(_OcrEngine) ? CloudModel : string.Empty; }
            set
            {
                // Empty input is ignored rather than clearing the model.
                if (string.IsNullOrEmpty(value)) return;
                var provider = CloudProvider;
                // With no provider chosen yet, the model is interpreted as an AWS Textract model.
                if (string.IsNullOrEmpty(provider)) provider = ProviderAwsTextract;
                // The model must be known for the provider in WizardCollections. An unknown pair
                // is dropped silently, and no event is raised.
                if (WizardCollections.GetCloudOcrModelFeature(provider, value) == null) return;
                SetCloudTarget(provider, value);
                PropertyChanged.Notify(() => this.OcrModelStr);
            }
        }

        private static bool IsAwsEngine(int engine)
        {
            // Compared by enum member rather than raw number, so this follows the OCREngine
            // definition for the five AWS engines.
            OCREngine e = (OCREngine)engine;
            return e == OCREngine.AWSText
                || e == OCREngine.AWSForms
                || e == OCREngine.AWSInvoice
                || e == OCREngine.AWSFormsTables
                || e == OCREngine.AWSTables;
        }

        private static bool IsCloudEngine(int engine)
        {
            // 11 is the generic cloud engine that SetCloudTarget uses for non-AWS providers and
            // AWS models without their own engine.
            return IsAwsEngine(engine) || engine == 11;
        }

        /// <summary>
        /// Inverse of AwsEngineForModel for the five mapped models. Non-AWS engines give "", which
        /// lets the CloudModel getter fall through to an empty string.
        /// </summary>
        private static string ModelForAwsEngine(int engine)
        {
            switch((OCREngine)engine)
            {
                case OCREngine.AWSText: return ModelText;
                case OCREngine.AWSTables: return ModelTextTables;
                case OCREngine.AWSForms: return ModelForms;
                case OCREngine.AWSFormsTables: return ModelFormsTables;
                case OCREngine.AWSInvoice: return ModelInvoice;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns -1 for any model without an AWS engine, including ModelQueries and null.
        /// SetCloudTarget treats -1 as the signal to use engine 11.
        /// </summary>
        private static int AwsEngineForModel(string model)
        {
            switch(model)
            {
                case ModelText: return (int)OCREngine.AWSText;
                case ModelTextTables: return (int)OCREngine.AWSTables;
                case ModelForms: return (int)OCREngine.AWSForms;
                case ModelFormsTables: return (int)OCREngine.AWSFormsTables;
                case ModelInvoice: return (int)OCREngine.AWSInvoice;
                default: return -1;
            }
        }

        [XmlElement("OCR_BUCKET")]
        public string OcrBucket
		{
            get { return _OcrBucket; }
            // Unlike most properties here, this setter raises no notification.
            set { _OcrBucket = value; }
        }
        /// <summary>
        /// Initialised from a stored setting when the object is constructed. A value read from XML
        /// then overwrites it, and the stored setting is used only when the element is absent.
        /// </summary>
        private string _OcrBucket = Reg32.GetVBSetting("AWSDefaultBucket", "", "");

        [XmlElement("API_CLIENT")]
        public string ApiClient
        {
            get { return _ApiClient; }
            set { if (_ApiClient != value) { _ApiClient = value; PropertyChanged.Notify(() => this.ApiClient); } }
        }
        /// <summary>
        /// The client, endpoint and secret are stored as plain text per section. Only the secret
        /// passes through ApiSecretProtection.
        /// </summary>
        private string _ApiClient = string.Empty;

        [XmlElement("API_ENDPOINT")]
        public string ApiEndpoint
        {
            get { return _ApiEndpoint; }
            set { if (_ApiEndpoint != value) { _ApiEndpoint = value; PropertyChanged.Notify(() => this.ApiEndpoint); } }
        }
        private string _ApiEndpoint = string.Empty;

        [XmlElement("API_SECRET")]
        public string ApiSecretEncrypted
        {
            get { return _ApiSecretEncrypted; }
            set
            {
                if (_ApiSecretEncrypted != value)
                {
                    _ApiSecretEncrypted = value;
                    PropertyChanged.Notify(() => this.ApiSecretEncrypted);
                    PropertyChanged.Notify(() => this.ApiSecret);
                }
            }
        }
        private string _ApiSecretEncrypted = string.Empty;

        [XmlIgnore]
        public string ApiSecret
        {
            // The secret is unprotected on every read. Nothing is cached, so each binding refresh
            // calls into ApiSecretProtection.
            get { return ApiSecretProtection.Unprotect(_ApiSecretEncrypted); }
            set
            {
                // The new text is protected first, and the protected forms are compared, so events
                // fire only when the stored string changes.
                string protectedValue = ApiSecretProtection.Protect(value);
                if (_ApiSecretEncrypted != protectedValue)
                {
                    _ApiSecretEncrypted = protectedValue;
                    PropertyChanged.Notify(() => this.ApiSecretEncrypted);
                    PropertyChanged.Notify(() => this.ApiSecret);
                }
            }
        }

        [XmlElement("LLM_PROMPT")]
        public string LlmPrompt
        {
            get { return _LlmPrompt; }
            set {
                if (_LlmPrompt != value) { _LlmPrompt = value; PropertyChanged.Notify(() => this.LlmPrompt); }
            }
        }
        private string _LlmPrompt = "";

        [XmlElement("LLM_SKILL_FILE")]
        public string LlmSkillFilePath
        {
            get { return _LlmSkillFilePath; }
            set {
                if (_LlmSkillFilePath != value) { _LlmSkillFilePath = value; PropertyChanged.Notify(() => this.LlmSkillFilePath); }
            }
        }
        private string _LlmSkillFilePath = string.Empty;

        [XmlElement("LLM_MODEL")]
        public string LlmModel
        {
            get { return _LlmModel; }
            set {
                if (_LlmModel != value) { _LlmModel = value; PropertyChanged.Notify(() => this.LlmModel); }
            }
        }
        private string _LlmModel = string.Empty;

        [XmlElement("LLM_RAW_OUTPUT")]
        public bool LlmRawOutput
        {
            get { return _LlmRawOutput; }
            set {
				if (_LlmRawOutput != value) { _LlmRawOutput = value; PropertyChanged.Notify(() => this.LlmRawOutput); }
			}
        }
        private bool _LlmRawOutput;
        
        [XmlElement("LLM_TEXT_ENGINE")]
        public string LlmTextEngine
        {
            get { return _LlmTextEngine; }
            set {
                if (_LlmTextEngine != value) { _LlmTextEngine = value; PropertyChanged.Notify(() => this.LlmTextEngine); }
            }
        }
        /// <summary>
        /// Defaults to the "LLM" engine name and "Hybrid" mode; these strings are kept as given and
        /// not checked here.
        /// </summary>
        private string _LlmTextEngine = "LLM";

        [XmlElement("LLM_ANALYSIS_MODE")]
        public string LlmAnalysisMode
        {
            get { return _LlmAnalysisMode; }
            set {
                if (_LlmAnalysisMode != value) { _LlmAnalysisMode = value; PropertyChanged.Notify(() => this.LlmAnalysisMode); }
            }
        }
        private string _LlmAnalysisMode = "Hybrid";

        [XmlElement("LLM_USE_GLOBAL")]
        public bool LlmUseGlobal
        {
            get { return _LlmUseGlobal; }
            set {
                if (_LlmUseGlobal != value) { _LlmUseGlobal = value; PropertyChanged.Notify(() => this.LlmUseGlobal); }
            }
        }
        private bool _LlmUseGlobal;

        [XmlElement("LLM_TRANSLATE_TO")]
        public string LlmTranslateTo
        {
            get { return _LlmTranslateTo; }
            set {
                if (_LlmTranslateTo != value) { _LlmTranslateTo = value; PropertyChanged.Notify(() => this.LlmTranslateTo); }
            }
        }
        private string _LlmTranslateTo = string.Empty;

        [XmlElement("LLM_KEEP_ORIGINAL")]
        public bool LlmKeepOriginal
        {
            get { return _LlmKeepOriginal; }
            set {
                if (_LlmKeepOriginal != value) { _LlmKeepOriginal = value; PropertyChanged.Notify(() => this.LlmKeepOriginal); }
            }
        }
        private bool _LlmKeepOriginal;
        
        [XmlElement("APPEND_OCR")]
        public bool AppendOcr
        {
            get { return _AppendOcr; }
            set {
				if (_AppendOcr != value) { _AppendOcr = value; PropertyChanged.Notify(() => this.AppendOcr); }
			}
        }
        private bool _AppendOcr;

        [XmlElement("FAST_OCR")]
        public bool FastOcr
        {
            get { return _FastOcr; }
            set {
                if (_FastOcr != value) { _FastOcr = value; PropertyChanged.Notify(() => this.FastOcr); }
            }
        }
        private bool _FastOcr;

        [XmlElement("FAST_ROTATE")]
        public bool FastRotate
        {
            get { return _FastRotate; }
            set { if (_FastRotate != value) { _FastRotate = value; PropertyChanged.Notify(() => this.FastRotate); } }
        }
        /// <summary>
        /// FastRotate defaults to on, while FastOcr and AppendOcr default to off.
        /// </summary>
        private bool _FastRotate = true;

        [XmlElement("OCR_FIELD_LENGTH")]
        public string OcrFieldLength
        {
            get { return _OcrFieldLength; }
            set { if (_OcrFieldLength != value) { _OcrFieldLength = value; PropertyChanged.Notify(() => this.OcrFieldLength); } }
        }
        /// <summary>
        /// Kept as a string with default "0", not as a number.
        /// </summary>
        private string _OcrFieldLength = "0";

        [XmlElement("OCR_PIXEL_THRESHOLD")]
        public int OcrPixelThreshold
        {
            get { return _OcrPixelThreshold; }
            set {
                if (_OcrPixelThreshold != value) { _OcrPixelThreshold = value; PropertyChanged.Notify(() => this.OcrPixelThreshold); }
            }
        }
        private int _OcrPixelThreshold;

        [XmlElement("OCR_PIXEL_MARGIN")]
        public int OcrPixelMargin
        {
            get { return _OcrPixelMargin; }
            set {
                if (_OcrPixelMargin != value) { _OcrPixelMargin = value; PropertyChanged.Notify(() => this.OcrPixelMargin); }
            }
        }
        private int _OcrPixelMargin;

        [XmlElement("OCR_PIXEL_START")]
        public int OcrPixelStart
        {
            get { return _OcrPixelStart; }
            set {
                if (_OcrPixelStart != value) { _OcrPixelStart = value; PropertyChanged.Notify(() => this.OcrPixelStart); }
            }
        }
        private int _OcrPixelStart;

        [XmlElement("OCR_TEXT_LINE_BREAKS")]
        public bool OcrTextLineBreaks
        {
            get { return _OcrTextLineBreaks; }
            // This setter raises no notification, so bindings will not see changes made in code.
            set { _OcrTextLineBreaks = value; }
        }
        private bool _OcrTextLineBreaks = true;

        [XmlElement("OCR_DICT_SEPARATOR")]
        public string OcrDictSeparator
        {
            get { return _OcrDictSeparator; }
            set { if (_OcrDictSeparator != value) { _OcrDictSeparator = value; PropertyChanged.Notify(() => this.OcrDictSeparator); } }
        }
        /// <summary>
        /// Default separators are "|" for dictionary entries and "~" for rows.
        /// </summary>
        private string _OcrDictSeparator = "|";

        [XmlElement("OCR_ROW_SEPARATOR")]
        public string OcrRowSeparator
        {
            get { return _OcrRowSeparator; }
            set { if (_OcrRowSeparator != value) { _OcrRowSeparator = value; PropertyChanged.Notify(() => this.OcrRowSeparator); } }
        }
        private string _OcrRowSeparator = "~";

        [XmlElement("OCR_TEXT_TYPE")]
        public int OcrTextType
        {
            get { return _OcrTextType; }
            set {
                if (_OcrTextType != value) { _OcrTextType = value; PropertyChanged.Notify(() => this.OcrTextType); }
            }
        }
        /// <summary>
        /// Defaults to 10.
        /// </summary>
        private int _OcrTextType = 10;

        [XmlElement("MANUAL_OCR")]
        public bool ManualOcr
        { 
            get { return _ManualOcr; }
            set {
                if (_ManualOcr != value) { _ManualOcr = value; PropertyChanged.Notify(() => this.ManualOcr); }
            }
        }
        private bool _ManualOcr;

        [XmlElement("OCR_WINDOW")]
        public string OcrWindow
        {
            get { return _OcrWindow; }
            set {
                if (_OcrWindow != value) { _OcrWindow = value; PropertyChanged.Notify(() => this.OcrWindow); }
            }
        }
        private string _OcrWindow = string.Empty;

        [XmlElement("OCR_REPLACE_COUNT")]
        public int OcrReplaceCount
        {
            get { return _OcrReplaceCount; }
            set {
                if (_OcrReplaceCount != value) { _OcrReplaceCount = value; PropertyChanged.Notify(() => this.OcrReplaceCount); }
            }
        }
        private int _OcrReplaceCount;

        [XmlElement("USE_TEXT")]
        public bool UseText
        { 
            get { return _UseText; }
            set {
                if (_UseText != value) { _UseText = value; PropertyChanged.Notify(() => this.UseText); }
            }
        }
        private bool _UseText = true;

        [XmlElement("TEXT_FILE_TYPE")]
        public string TextFileType
        { 
            get { return _TextFileType; }
            set {
                if (_TextFileType != value) { _TextFileType = value; PropertyChanged.Notify(() => this.TextFileType); }
            }
        }
        /// <summary>
        /// Defaults to "txt".
        /// </summary>
        private string _TextFileType = "txt";

        [XmlElement("OCR_REGISTRATION_FIELD")]
        public int OcrRegistrationField
        {
            get { return _OcrRegistrationField; }
            set {
                // The equality test runs before clamping. An out-of-range value over a stored -1
                // still rewrites -1 and raises both events.
                if (_OcrRegistrationField != value)
                {
                    if (this.SettingsRoot != null)
                    {
                        // Clamping needs the field list, so it only happens once a root is
                        // attached. Without a root, any number is stored as given.
                        if (value >= FieldSelectCount) value = -1;
                    }
                    _OcrRegistrationField = value;
                    PropertyChanged.Notify(() => this.OcrRegistrationField);
                    PropertyChanged.Notify(() => this.OcrRegistrationFieldIndex);
                }
            }
        }
        /// <summary>
        /// -1 means no registration field is selected.
        /// </summary>
        private int _OcrRegistrationField = -1;

        private int FieldSelectCount
        {
            // This is recomputed from the job's field list on every access. It is 0 when there is
            // no root, so every stored value then counts as out of range.
            get
            {
                if (this.SettingsRoot == null) return 0;
                return Simple.Settings.WizardCollections.GetFieldSelectList(this.SettingsRoot.ConfigFile.Job.Index.FieldList).Count;
            }
        }

        [XmlIgnore]
        public int OcrRegistrationFieldIndex
        {
            get 
            {
                // Maps "none" to the position just past the last field. With 3 fields, both -1 and
                // 7 read as 3, while 1 reads as 1. Without a root this always returns 0.
                if (_OcrRegistrationField < 0 || _OcrRegistrationField >= FieldSelectCount) return FieldSelectCount;
                return _OcrRegistrationField;
            }
            set
            {
                // Out-of-range input becomes -1. With 3 fields, writing 3 stores -1 and reads back
                // as 3, so the "none" position round-trips.
                OcrRegistrationField = (value < 0 || value >= FieldSelectCount) ? -1 : value;
            }
        }


        /// <summary>
        /// True only for engine 2. TextBridge (1), though it reads as Professional, does not enable
        /// this.
        /// </summary>
        [XmlIgnore]
        public bool ProEnabled { get { return _OcrEngine == 2; } }

        /// <summary>
        /// Includes the generic cloud engine 11, so Azure and Google targets enable the same cloud
        /// options as AWS.
        /// </summary>
        [XmlIgnore]
        public bool AWSEnabled { get { return IsCloudEngine(_OcrEngine); } }

		[XmlIgnore]
		public bool LlmEnabled { get { return _OcrEngine == 10; } }

		/// <summary>
		/// True for any cloud engine or engine 10, so configuration is available whenever an
		/// external service is selected.
		/// </summary>
		[XmlIgnore]
		public bool ConfigureEnabled { get { return this.AWSEnabled || this.LlmEnabled; } }


    }

    /// <summary>
    /// Static wrapper used by Ocr's secret properties. Both methods pass their argument straight to
    /// the FileFunctions implementation and return its result unchanged.
    /// </summary>
    public static class ApiSecretProtection
    {
        public static string Protect(string plainText)
        {
            return Simple.FileFunctions.ApiSecretProtection.Protect(plainText);
        }

        public static string Unprotect(string storedValue)
        {
            return Simple.FileFunctions.ApiSecretProtection.Unprotect(storedValue);
        }
    }
}
