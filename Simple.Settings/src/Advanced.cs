/*
 * Holds a block of job settings that are read from and written to XML under fixed element names,
 * and are exposed for data binding through INotifyPropertyChanged. Most setters store a value only
 * when it differs from the current one, then raise PropertyChanged through the Notify extension,
 * which takes the property name and sender from a lambda. Some setters also reach into
 * SettingsRoot to recalculate output or adjust other job options. Several properties are marked
 * XmlIgnore and are derived from stored fields: the zoom inverse, the split file-type list, the
 * upload-mode flags and the decrypted client secret.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Linq.Expressions;
using Simple.FileFunctions;
namespace Simple.Settings
{
    public static class NotificationExtensions
    {
        /// <summary>
        /// Raises PropertyChanged for the property named in a lambda such as () =&gt;
        /// this.DisplayImages, with the object the lambda captures as the sender, so callers never
        /// pass the property name as a string. This is why every setter in this class passes a
        /// lambda instead of a name.
        /// </summary>
        public static void Notify(this PropertyChangedEventHandler eventHandler,
                                  Expression<Func<object>> expression)
        {
            // A null handler means nobody has subscribed, so there is nothing to raise and the
            // expression walk is skipped.
            if(eventHandler == null)
            {
                return;
            }
            // An Expression<Func<object>> is always a LambdaExpression, so this cast cannot yield
            // null for a non-null expression.
            var lambda = expression as LambdaExpression;
            MemberExpression memberExpression;
            // A lambda over a bool or int property has a body of Convert(this.Prop), because the
            // value is boxed to object, so the member is found under the unary node. A string
            // property's lambda has the member access directly as its body.
            if(lambda.Body is UnaryExpression)
            {
                memberExpression=(lambda.Body as UnaryExpression).Operand as MemberExpression;
            }
            else
            {
                memberExpression=lambda.Body as MemberExpression;
            }
            // The member's target must be a constant, which is how a captured this appears in the
            // tree, and the member must be a property. A lambda over a field, a static property or
            // a chain like this.A.B returns quietly without raising anything.
            var constantExpression = memberExpression.Expression as ConstantExpression;
            var propertyInfo = memberExpression.Member as System.Reflection.PropertyInfo;
            if(constantExpression == null || propertyInfo == null)
            {
                return;
            }
            eventHandler(constantExpression.Value,new PropertyChangedEventArgs(propertyInfo.Name));
        }
        
    }
    /// <summary>
    /// The field initializers act as defaults when the XML lacks an element, because XmlSerializer
    /// creates the object first and then assigns only the elements it finds.
    /// </summary>
    public class Advanced:SettingsBase,INotifyPropertyChanged
    {

        /// <summary>
        /// Null until a handler is attached; each setter passes it to Notify, which checks for null
        /// itself.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        bool _DisplayImages;
        [XmlElement("DISPLAY_IMAGES")]
        public bool DisplayImages
        {
            get
            {
                return _DisplayImages;
            }
            set
            {
                // Comparing before assigning keeps a set to the same value from raising
                // PropertyChanged, which stops two-way bindings from echoing changes back and
                // forth.
                if (_DisplayImages != value)
                {
                    _DisplayImages = value;
                    this.PropertyChanged.Notify(() => this.DisplayImages);
                }
            }
        }
        string _ToolTipLanguage=string.Empty;
        [XmlElement("TOOLTIP_LANGUAGE")]
        public string ToolTipLanguage
        {
            get
            {
                return this._ToolTipLanguage;
            }
            set
            {
                if (this._ToolTipLanguage != value)
                {
                    // Null is stored as an empty string. The comparison uses the raw value, so
                    // setting null while the field is empty still counts as a change and notifies.
                    this._ToolTipLanguage = value??string.Empty;
                    this.PropertyChanged.Notify(() => this.ToolTipLanguage);
                }
            }
        }
        bool _SkipAutonumber = true;
        [XmlElement("SKIP_AUTONUMBER")]
        public bool SkipAutonumber
        {
            get
            {
                return _SkipAutonumber;
            }
            set
            {
                if (_SkipAutonumber != value)
                {
                    _SkipAutonumber = value;
                    this.PropertyChanged.Notify(() => this.SkipAutonumber);
                }
            }
        }	
        bool _DisableZoom = true;
        [XmlElement("DISABLE_ZOOM")]
        public bool DisableZoom
        {
            get
            {
                return _DisableZoom;
            }
            set
            {
                if (_DisableZoom != value)
                {
                    _DisableZoom = value;
                    this.PropertyChanged.Notify(() => this.DisableZoom);
                }
            }
        }
        /// <summary>
        /// Inverse view of _DisableZoom for binding. It is not serialized; only DISABLE_ZOOM is
        /// persisted.
        /// </summary>
        [XmlIgnore]
        public bool EnableZoom
        {
       
            get
            {
                return !_DisableZoom;
            }
            set
            {
                // When value equals _DisableZoom, the inverse really changes. For example, with
                // _DisableZoom true, setting EnableZoom to true matches, so _DisableZoom becomes
                // false. Both names are raised so bindings on either property refresh.
                if (value==_DisableZoom)
                {
                    _DisableZoom = !value;
                    this.PropertyChanged.Notify(() => this.DisableZoom);
                    this.PropertyChanged.Notify(() => this.EnableZoom);
                }
            }
        }
        bool _SkipInsert = true;
        [XmlElement("SKIP_INSERT")]
        public bool SkipInsert
        {
            get
            {
                return _SkipInsert;
            }
            set
            {
                if (_SkipInsert != value)
                {
                    _SkipInsert = value;
                    this.PropertyChanged.Notify(() => this.SkipInsert);
                }
            }
        }

        bool _UseRegex;
        [XmlElement("USE_REGEX")]
        public bool UseRegex
        {
            get
            {
                return _UseRegex;
            }
            set
            {
                if (_UseRegex != value)
                {
                    _UseRegex = value;
                    this.PropertyChanged.Notify(() => this.UseRegex);
                }
            }
        }
        bool _IgnoreRegexValidation;
        [XmlElement("IGNORE_REGEX_VALIDATION")]
        public bool IgnoreRegexValidation
        {
            get
            {
                return _IgnoreRegexValidation;
            }
            set
            {
                if (_IgnoreRegexValidation != value)
                {
                    _IgnoreRegexValidation = value;
                    this.PropertyChanged.Notify(() => this.IgnoreRegexValidation);
                }
            }
        }
        bool _StoreBinary;
        [XmlElement("STORE_BINARY")]
        public bool StoreBinary
        {
            get
            {
                return _StoreBinary;
            }
            set
            {
                if (_StoreBinary != value)
                {
                    _StoreBinary = value;
                    this.PropertyChanged.Notify(() => this.StoreBinary);
                }
            }
        }
        bool _RemoveBinary = true;
        [XmlElement("REMOVE_BINARY")]
        public bool RemoveBinary
        {
            get
            {
                return _RemoveBinary;
            }
            set
            {
                if (_RemoveBinary != value)
                {
                    _RemoveBinary = value;
                    this.PropertyChanged.Notify(() => this.RemoveBinary);
                }
            }
        }
        bool _ForwardSlash;
        [XmlElement("FORWARD_SLASH")]
        public bool ForwardSlash
        {
            get
            {
                return _ForwardSlash;
            }
            set
            {
                if (_ForwardSlash != value)
                {
                    _ForwardSlash = value;
                    this.PropertyChanged.Notify(() => this.ForwardSlash);
                }
            }
        }
        bool _NumberFirst = true;
        [XmlElement("NUMBER_FIRST")]
        public bool NumberFirst
        {
            get
            {
                return _NumberFirst;
            }
            set
            {
                if (_NumberFirst != value)
                {
                    _NumberFirst = value;
                    // The recalculation only happens once a SettingsRoot is attached. It runs
                    // before the notification, so subscribers see the updated output.
                    if(SettingsRoot!=null)
                    {
                        SettingsRoot.CalculateOutput();
                    }
                    this.PropertyChanged.Notify(() => this.NumberFirst);
                }
            }
        }
        string _OcrOutputType= "PDF (pdf)";
        [XmlElement("OCR_OUTPUT_TYPE")]
        public string OcrOutputType
        {
            get
            {
                return _OcrOutputType;
            }
            set
            {
                // The check compares against the raw incoming value. A short code such as "PDF"
                // never equals the stored display form "PDF (pdf)", so it always passes the check,
                // is mapped, and notifies.
                if (_OcrOutputType != value)
                {
                    if (SettingsRoot != null)
                    {
                        // OutputFullPage is derived from the raw incoming value before mapping,
                        // ignoring case. "WORD" contains no "pdf", so it sets true; "PDF" or "PDF
                        // (pdf)" sets false. A null value would reach ToLower here.
                        SettingsRoot.ConfigFile.Job.Ocr.OutputFullPage = !value.ToLower().Contains("pdf");
                    }
                    // Short codes become display forms, for example "TEXT" becomes "Text (txt)".
                    // Any other text, including an already formatted name, is stored as given.
                    switch (value)
                    {
                        case "WORD":
                            this._OcrOutputType = "Word (docx)";
                            break;
                        case "HTML":
                            this._OcrOutputType = "HTML (htm)";
                            break;
                        case "PDF":
                            this._OcrOutputType = "PDF (pdf)";
                            break;
                        case "TEXT":
                            this._OcrOutputType = "Text (txt)";
                            break;
                        default:
                            this._OcrOutputType = value;
                            break;
                    }
                    this.PropertyChanged.Notify(() => this.OcrOutputType);
                }
            }
        }
        /// <summary>
        /// Raises change notification for both OCR selections without changing either value, so
        /// anything bound to them reads them again.
        /// </summary>
        public void NotifyOcrListsRebuilt()
        {
            this.PropertyChanged.Notify(() => this.OcrOutputType);
            this.PropertyChanged.Notify(() => this.OcrLanguage);
        }
        string _OcrLanguage ="English";
        [XmlElement("OCR_LANGUAGE")]
        public string OcrLanguage
        {
            get
            {
                return _OcrLanguage;
            }
            set
            {
                if (_OcrLanguage != value)
                {
                    _OcrLanguage = value;
                    this.PropertyChanged.Notify(() => this.OcrLanguage);
                }
            }
        }
        string _OcrLanguageMulti = "";
        [XmlElement("OCR_LANGUAGE_MULTI")]
        public string OcrLanguageMulti
        {
            get
            {
                return _OcrLanguageMulti;
            }
            set
            {
                if (_OcrLanguageMulti != value)
                {
                    _OcrLanguageMulti = value;
                    this.PropertyChanged.Notify(() => this.OcrLanguageMulti);
                }
            }
        }
        /// <summary>
        /// Comma-separated extension list; SelectedFileTypes is its split, cached form.
        /// </summary>
        string _FileTypes= "tif,tiff,pdf,jpg";
        [XmlElement("FILE_TYPES")]
        public string FileTypes
        {
            get
            {
                return _FileTypes;
            }
            set
            {
                if (_FileTypes != value)
                {
                    // The value is lowercased on store, so "PDF,TIF" is kept as "pdf,tif". The
                    // comparison runs before lowercasing, so a value differing only in case still
                    // counts as a change.
                    _FileTypes = value.ToLower();
                    this.PropertyChanged.Notify(() => this.FileTypes);
                    // Dropping the cache and reading the property at once rebuilds the collection
                    // from the new _FileTypes. No SelectedFileTypes notification is raised here.
                    _SelectedFileTypes = null;
                    var clearIt = this.SelectedFileTypes;
                }
            }
        }
        /// <summary>
        /// Null means stale: the next read of SelectedFileTypes rebuilds it from _FileTypes.
        /// </summary>
        ObservableCollection<string> _SelectedFileTypes;
        [XmlIgnore]
        public ObservableCollection<string> SelectedFileTypes
        {
            get
            {
                // Lazy split on commas. The default "tif,tiff,pdf,jpg" gives four items. Empty
                // segments are kept, so "pdf,,jpg" yields three items, one of them empty.
                if (_SelectedFileTypes == null)
                {
                    String[] types=_FileTypes.Split(new char[] { ',' });
                    _SelectedFileTypes = new ObservableCollection<string>(types);
                }
                return _SelectedFileTypes;
            }
            set
            {
                // Replacing the collection does not touch _FileTypes; UpdateFileTypes writes it
                // back.
                _SelectedFileTypes = value;
                this.PropertyChanged.Notify(() => this.SelectedFileTypes);
            }
        }
        /// <summary>
        /// Writes the collection back into _FileTypes by building a string with a leading comma and
        /// dropping the first character. For example, ["pdf","jpg"] becomes ",pdf,jpg" and then
        /// "pdf,jpg". An empty collection leaves _FileTypes unchanged. Items are not lowercased
        /// here, and only SelectedFileTypes is notified, not FileTypes.
        /// </summary>
        public void UpdateFileTypes()
        {
            String fileTypes=string.Empty;
            foreach (var s in SelectedFileTypes)
            {
                fileTypes = fileTypes + "," + s;
            }
            if(fileTypes.Length>0)
            {
                _FileTypes=fileTypes.Substring(1);
            }
            this.PropertyChanged.Notify(() => this.SelectedFileTypes);   
        }
        string _BackupFolder = "%DEFAULTBACKUP%";
        /// <summary>
        /// The XML element name differs from the property name; renaming the element would change
        /// what existing files load into this property.
        /// </summary>
        [XmlElement("BAD_FOLDER")]
        public string BackupFolder
        {
            get
            {
                return _BackupFolder;
            }
            set
            {
                // "DELETE" acts as a command rather than a value. It clears the folder to empty,
                // skips the change check and raises no PropertyChanged, and the literal itself is
                // never stored.
                if (value=="DELETE")
                {
                  _BackupFolder=string.Empty;
                  return;
                }
                if (_BackupFolder != value)
                {
                    _BackupFolder = value;
                    this.PropertyChanged.Notify(() => this.BackupFolder);
                }
            }
        }
        string _PageBreak = "%12%";
        [XmlElement("PAGE_BREAK")]
        public string PageBreak
        {
            get
            {
                return _PageBreak;
            }
            set
            {
                if (_PageBreak != value)
                {
                    _PageBreak = value;
                    this.PropertyChanged.Notify(() => this.PageBreak);
                }
            }
        }
        string _MissingField = "DEFAULT";
        [XmlElement("MISSING_FIELD")]
        public string MissingField
        {
            get
            {
                return _MissingField;
            }
            set
            {
                if (_MissingField != value)
                {
                    _MissingField = value;
                    this.PropertyChanged.Notify(() => this.MissingField);
                }
            }
        }
        bool _MoveBlanks;
        /// <summary>
        /// Serialized as MOVE_MISSING, not under the property's own name.
        /// </summary>
        [XmlElement("MOVE_MISSING")]
        public bool MoveBlanks
        {
            get
            {
                return _MoveBlanks;
            }
            set
            {
                if (_MoveBlanks != value)
                {
                    _MoveBlanks = value;
                    this.PropertyChanged.Notify(() => this.MoveBlanks);
                }
            }
        }
        bool _CopyFirst;
        [XmlElement("COPY_FIRST")]
        public bool CopyFirst
        {
            get
            {
                return _CopyFirst;
            }
            set
            {
                if (_CopyFirst != value)
                {
                    _CopyFirst = value;
                    this.PropertyChanged.Notify(() => this.CopyFirst);
                }
            }
        }
        int _PdfX=300;
        [XmlElement("PDF_X")]
        public int PdfX
        {
            get
            {
                return _PdfX;
            }
            set
            {
                if (_PdfX != value)
                {
                    _PdfX = value;
                    this.PropertyChanged.Notify(() => this.PdfX);
                }
            }
        }
        int _PdfY=300;
        [XmlElement("PDF_Y")]
        public int PdfY
        {
            get
            {
                return _PdfY;
            }
            set
            {
                if (_PdfY != value)
                {
                    _PdfY = value;
                    this.PropertyChanged.Notify(() => this.PdfY);
                }
            }
        }
        string _InvalidFileChar="-";
        [XmlElement("INVALID_FILE_CHAR")]
        public string InvalidFileChar
        {
            get
            {
                return _InvalidFileChar;
            }
            set
            {
                if (_InvalidFileChar != value)
                {
                    _InvalidFileChar = value;
                    this.PropertyChanged.Notify(() => this.InvalidFileChar);
                }
            }
        }
        int _FileNumberLength=4;
        [XmlElement("FILE_NUMBER_LENGTH")]
        public int FileNumberLength
        {
            get
            {
                return _FileNumberLength;
            }
            set
            {
                if (_FileNumberLength != value)
                {
                    _FileNumberLength = value;
                    // Like NumberFirst, this recalculates through SettingsRoot before notifying,
                    // and only when a root is attached.
                    if (SettingsRoot != null)
                    {
                        SettingsRoot.CalculateOutput();
                    }
                    this.PropertyChanged.Notify(() => this.FileNumberLength);
                }
            }
        }
        int _SpaceTrimType=28;
        [XmlElement("SPACE_TRIM_TYPE")]
        public int SpaceTrimType
        {
            get
            {
                return _SpaceTrimType;
            }
            set
            {
                if (_SpaceTrimType != value)
                {
                    _SpaceTrimType = value;
                    this.PropertyChanged.Notify(() => this.SpaceTrimType);
                }
            }
        }
        bool _StopEmptyInput;
        [XmlElement("STOP_EMPTY_INPUT")]
        public bool StopEmptyInput
        {
            get
            {
                return _StopEmptyInput;
            }
            set
            {
                if(_StopEmptyInput!=value)
                {
                    _StopEmptyInput = value;
                    // Turning this on clears KeepOriginals on the root's batch settings when it is
                    // set and a root exists. Turning it off restores nothing, and only
                    // StopEmptyInput is raised from here.
                    if (value && SettingsRoot != null && SettingsRoot.ConfigFile.Job.Batch.KeepOriginals)
                    {
                        SettingsRoot.ConfigFile.Job.Batch.KeepOriginals = false;
                    }
                    this.PropertyChanged.Notify(()=>this.StopEmptyInput); 
                }
            }

        }

        String _SharepointUrl = string.Empty;
        [XmlElement("SHAREPOINT_URL")]
        public string SharepointUrl
        {
            get
            {
                return _SharepointUrl;
            }
            set
            {
                if(_SharepointUrl!=value)
                {
                    _SharepointUrl = value;
                    if (_SharepointUrl.ToLower().EndsWith(".dll"))
                    {
                        // Assigned through the property so the UploadMode, UseSharePoint and
                        // UseCustomExport notifications all fire.
                        UploadMode = 1;
                    }
                    else if (_SharepointUrl.ToLower().StartsWith("ftp://"))
                    {
                        UploadMode = 2;
                    }
                    else if (_SharepointUrl.ToLower().EndsWith(".asmx"))
                    {
                        UploadMode = 3;
                    }
                    else if (_UploadMode == 0)
                    {
                        UploadMode = 4;
                    }

                    this.PropertyChanged.Notify(() => this.SharepointUrl);
                }
            }
        }
        bool _SharepointDelete;
        [XmlElement("SHAREPOINT_DELETE")]
        public bool SharepointDelete
        {
            get
            {
                return _SharepointDelete;
            }
            set
            {
                if(_SharepointDelete!=value)
                {
                    _SharepointDelete = value;
                    this.PropertyChanged.Notify(() => this.SharepointDelete);
                }
            }
        }
        [XmlIgnore]
        public bool UseSharePoint
        {
            get
            {
                // True for mode 0, the unset default, or mode 4. Setting false does nothing;
                // leaving this mode takes another property such as UseCustomExport or UploadMode.
                return UploadMode == 0 || UploadMode == 4;
            }
            set
            {
                if(value)
                {
                    UploadMode = 4;
                }
            }

        }
       
        string _SharePointSiteId = string.Empty;
        [XmlElement("SHAREPOINT_SITE_ID")]
        public string SharePointSiteId
        {
            get
            {
                return _SharePointSiteId;
            }
            set
            {
                if(_SharePointSiteId!=value)
                {
                    _SharePointSiteId = value;
                    this.PropertyChanged.Notify(() => this.SharePointSiteId);
                }
            }
        }
        string _SharePointSiteName = string.Empty;
        [XmlElement("SHAREPOINT_SITE_NAME")]
        public string SharePointSiteName
        {
            get
            {
                return _SharePointSiteName;
            }
            set
            {
                if(_SharePointSiteName!=value)
                {
                    _SharePointSiteName = value;
                    this.PropertyChanged.Notify(() => this.SharePointSiteName);
                }
            }
        }
        string _SharePointDriveId = string.Empty;
        [XmlElement("SHAREPOINT_DRIVE_ID")]
        public string SharePointDriveId
        {
            get
            {
                return _SharePointDriveId;
            }
            set
            {
                if(_SharePointDriveId!=value)
                {
                    _SharePointDriveId = value;
                    this.PropertyChanged.Notify(() => this.SharePointDriveId);
                }
            }
        }
        string _SharePointLibraryName = string.Empty;
        [XmlElement("SHAREPOINT_LIBRARY_NAME")]
        public string SharePointLibraryName
        {
            get
            {
                return _SharePointLibraryName;
            }
            set
            {
                if(_SharePointLibraryName!=value)
                {
                    _SharePointLibraryName = value;
                    this.PropertyChanged.Notify(() => this.SharePointLibraryName);
                }
            }
        }
        string _SharePointFolderPath = string.Empty;
        [XmlElement("SHAREPOINT_FOLDER_PATH")]
        public string SharePointFolderPath
        {
            get
            {
                return _SharePointFolderPath;
            }
            set
            {
                if(_SharePointFolderPath!=value)
                {
                    _SharePointFolderPath = value;
                    this.PropertyChanged.Notify(() => this.SharePointFolderPath);
                }
            }
        }
        bool _SharePointAppOnly;
        [XmlElement("SHAREPOINT_APP_ONLY")]
        public bool SharePointAppOnly
        {
            get
            {
                return _SharePointAppOnly;
            }
            set
            {
                if(_SharePointAppOnly!=value)
                {
                    _SharePointAppOnly = value;
                    this.PropertyChanged.Notify(() => this.SharePointAppOnly);
                }
            }
        }
        string _SharePointClientId = string.Empty;
        [XmlElement("SHAREPOINT_CLIENT_ID")]
        public string SharePointClientId
        {
            get
            {
                return _SharePointClientId;
            }
            set
            {
                if(_SharePointClientId!=value)
                {
                    _SharePointClientId = value;
                    this.PropertyChanged.Notify(() => this.SharePointClientId);
                }
            }
        }
        string _SharePointTenantId = string.Empty;
        [XmlElement("SHAREPOINT_TENANT_ID")]
        public string SharePointTenantId
        {
            get
            {
                return _SharePointTenantId;
            }
            set
            {
                if(_SharePointTenantId!=value)
                {
                    _SharePointTenantId = value;
                    this.PropertyChanged.Notify(() => this.SharePointTenantId);
                }
            }
        }
        string _SharePointClientSecret = string.Empty;
        [XmlElement("SHAREPOINT_CLIENT_SECRET")]
        public string SharePointClientSecret
        {
            get
            {
                return _SharePointClientSecret;
            }
            set
            {
                // Null is normalized to an empty string before comparing, so the field never holds
                // null from this setter.
                string secret = value ?? "";
                if(_SharePointClientSecret!=secret)
                {
                    _SharePointClientSecret = secret;
                    this.PropertyChanged.Notify(() => this.SharePointClientSecret);
                }
            }
        }
        /// <summary>
        /// Plain-text view over the stored SharePointClientSecret, which holds whatever
        /// EncryptionUtility.EncryptString returned. Only the stored form is serialized.
        /// </summary>
        [XmlIgnore]
        public string SharePointClientSecretValue
        {
            get
            {
                // An empty stored value is returned as is, without calling decryption.
                if(string.IsNullOrEmpty(_SharePointClientSecret))
                {
                    return _SharePointClientSecret;
                }
                // The field is passed by ref, so the call may reassign it. It is saved first and
                // written back after, so the getter leaves the stored form untouched.
                string stored=_SharePointClientSecret;
                string decrypted=EncryptionUtility.DecryptString(ref _SharePointClientSecret);
                _SharePointClientSecret=stored;
                return decrypted;
            }
            set
            {
                // Clearing goes through the SharePointClientSecret setter, so a change raises its
                // notification.
                if(string.IsNullOrEmpty(value))
                {
                    SharePointClientSecret="";
                    return;
                }
                string plainText=value;
                // The encrypted result is stored through the public setter, which notifies only if
                // the stored text actually changed.
                SharePointClientSecret=EncryptionUtility.EncryptString(ref plainText);
            }
        }
        [XmlIgnore]
        public bool UseCustomExport
        {
            get
            {
                // True for modes 1 and 3. Setting true picks 3 when the URL ends ".asmx",
                // otherwise 1; setting false is ignored.
                return UploadMode == 1 || UploadMode == 3;
            }
            set
            {
                if(value)
                {
                    if (_SharepointUrl.ToLower().EndsWith(".asmx"))
                    {
                        UploadMode = 3;
                    }
                    else
                    {
                        UploadMode = 1;
                    }
                }
            }

        }
        /// <summary>
        /// Starts at 0. The URL setter and the UseSharePoint and UseCustomExport setters assign
        /// values 1 to 4.
        /// </summary>
        int _UploadMode;
        [XmlElement("UPLOAD_MODE")]
        public int UploadMode
        {
            get
            {
                return _UploadMode;
            }
            set
            {
                if (_UploadMode != value)
                {
                    _UploadMode = value;
                    this.PropertyChanged.Notify(() => this.UploadMode);
                    // The two derived flags read UploadMode in their getters, so they are raised
                    // here for bindings on them to refresh.
                    this.PropertyChanged.Notify(() => this.UseSharePoint);
                    this.PropertyChanged.Notify(() => this.UseCustomExport);
                }
            }
        }
        string _UploadAssembly = string.Empty;
        [XmlElement("UPLOAD_ASSEMBLY")]
        public string UploadAssembly
        {
            get
            {
                return _UploadAssembly;
            }
            set
            {
                // No change check here: every assignment notifies, even with the same value.
                // UploadClass, PDFFormFill, KeepDeleted and AIAPIKey behave the same way.
                _UploadAssembly = value;
                this.PropertyChanged.Notify(() => this.UploadAssembly);
            }
        }
        string _UploadClass = string.Empty;
        [XmlElement("UPLOAD_CLASS")]
        public string UploadClass
        {
            get
            {
                return _UploadClass;
            }
            set
            {
                _UploadClass = value;
                this.PropertyChanged.Notify(() => this.UploadClass);
            }
        }

        bool _PDFFormFill;
        [XmlElement("PDF_FORM_FILL")]
        public bool PDFFormFill
        {
            get
            {
                return _PDFFormFill;
            }
            set
            {
                _PDFFormFill = value;
                this.PropertyChanged.Notify(() => this.PDFFormFill);
            }
        }
        bool _KeepDeleted;
        [XmlElement("KEEP_DELETED")]
        public bool KeepDeleted
        {
            get
            {
                return _KeepDeleted;
            }
            set
            {
                _KeepDeleted=value;
                this.PropertyChanged.Notify(()=>this.KeepDeleted);
            }
        }
        bool _NoConversion;
        [XmlElement("NO_CONVERSION")]
        public bool NoConversion
        {
            get
            {
                return _NoConversion;
            }
            set
            {
                if(_NoConversion!=value)
                {
                    _NoConversion=value;
                    // Turning this on sets the root's batch OutputType to "ORIGINAL" when a root
                    // is attached. Turning it off leaves OutputType as it is.
                    if (_NoConversion && SettingsRoot!=null)
                    {
                        SettingsRoot.ConfigFile.Job.Batch.OutputType= "ORIGINAL";
                    }
                    this.PropertyChanged.Notify(() => this.NoConversion);
                }
            }
        }
        string _AIAPIKey = string.Empty;
        [XmlElement("AI_API_KEY")]
        public string AIAPIKey
        {
            get
            {
                return _AIAPIKey;
            }
            set
            {
                _AIAPIKey = value;
                this.PropertyChanged.Notify(() => this.AIAPIKey);
            }
        }
    }
}
