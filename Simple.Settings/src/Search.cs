/*
 * Holds search and indexing settings serialized by XmlSerializer, with most properties raising
 * PropertyChanged through Notify only when the value differs. PdfPassword is kept encrypted in
 * memory and in the file; PdfPasswordValue decrypts it on each read, and PdfPasswordSaved gives a
 * display message. PersistField reads the job's field count through SettingsRoot from
 * SettingsBase, so its special case applies only once that root has been set.
 */
using Simple.FileFunctions;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Xml.Serialization;
namespace Simple.Settings;

public class Search : SettingsBase, INotifyPropertyChanged
{
    /// <summary>
    /// Raised only through the Notify extension, which takes a lambda naming the property.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    #region Private Fields

    private int _AndOr; // deprecated 2022.11

    [XmlElement("AND_OR")]
    public int AndOr
    {
        get => this._AndOr;
        set
        {
            if (this._AndOr != value)
            {
                this._AndOr = value;
                PropertyChanged.Notify(() => AndOr);
            }
        }
    }

    private int _FileViewer; // deprecated 2020.10

    [XmlElement("FILE_VIEWER")]
    public int FileViewer
    {
        get => this._FileViewer;
        set
        {
            // Unlike most setters here, this one raises PropertyChanged even when the value is
            // unchanged.
            this._FileViewer = value;
            PropertyChanged.Notify(() => FileViewer);
        }
    }

    private bool _MenuVisible; // deprecated 2020.10

    //2025.03.26 Deprecate XmlElement Attribute
    public bool MenuVisible
    {
        // With no XmlElement attribute, XmlSerializer still writes this public property, under the
        // element name MenuVisible.
        get => this._MenuVisible;
        set
        {
            this._MenuVisible = value;
            PropertyChanged.Notify(() => MenuVisible);
        }
    }

    private bool _ShowThumbnails; // deprecated 2025.05.26

    [XmlElement("SHOW_THUMBNAILS")]
    public bool ShowThumbnails
    {
        get => this._ShowThumbnails;
        set
        {
            // Stores the value without raising PropertyChanged, so bound views are not told of the
            // change.
            this._ShowThumbnails = value;
        }
    }

    private bool _ShowPrint = true;

    [XmlElement("SHOW_PRINT")]
    public bool ShowPrint
    {
        get => this._ShowPrint;
        set
        {
            if (this._ShowPrint != value)
            {
                this._ShowPrint = value;
                PropertyChanged.Notify(() => ShowPrint);
            }
        }
    }

    private bool _ShowAdvanced; // deprecated 2025.03.21

    [XmlElement("SHOW_ADVANCED")]
    public bool ShowAdvanced
    {
        get => this._ShowAdvanced;
        set
        {
            if (this._ShowAdvanced != value)
            {
                this._ShowAdvanced = value;
                PropertyChanged.Notify(() => ShowAdvanced);
            }
        }
    }

    /// <summary>
    /// -1 is the default, and it is also what the setter stores when given one past the field
    /// count.
    /// </summary>
    private int _PersistField = -1;

    [XmlElement("PERSIST_FIELD")]
    public int PersistField
    {
        get => this._PersistField;
        set
        {
            if (this._PersistField != value)
            {
                // Example: with a job of 5 index fields, setting 6 stores -1 instead, while
                // setting 5 stores 5. When SettingsRoot is null, the value is stored as given.
                if (this.SettingsRoot != null && value == this.SettingsRoot.ConfigFile.Job.Index.FieldCount + 1)
                {
                    value = -1;
                }

                this._PersistField = value;
                PropertyChanged.Notify(() => PersistField);
            }
        }
    }

    private bool _PromtBeforeAppend;

    [XmlElement("PROMPT_BEFORE_APPEND")]
    public bool PromtBeforeAppend
    {
        get => this._PromtBeforeAppend;
        set
        {
            if (this._PromtBeforeAppend != value)
            {
                this._PromtBeforeAppend = value;
                PropertyChanged.Notify(() => PromtBeforeAppend);
            }
            this._PromtBeforeAppend = value;
        }
    }

    private bool _RemoveEmpty; // deprecated 2020.10

    [XmlElement("REMOVE_EMPTY")]
    public bool RemoveEmpty
    {
        get => this._RemoveEmpty;
        set
        {
            if (this._RemoveEmpty != value)
            {
                this._RemoveEmpty = value;
                PropertyChanged.Notify(() => RemoveEmpty);
            }
        }
    }

    /// <summary>
    /// Starts as empty rather than null, matching what the setter stores when cleared, so
    /// PdfPasswordSaved reads empty for a new object.
    /// </summary>
    private string _PdfPassword = string.Empty;

    [XmlElement("PDF_PASSWORD")]
    public string PdfPassword
    {
        get => this._PdfPassword;
        set
        {
            if (string.IsNullOrEmpty(value)) // prevents Exceptions when user clears value
            {
                // Null is stored as empty, so PdfPasswordSaved and the decrypt check below never
                // see null.
                this._PdfPassword = string.Empty;
            }
            else
            {
                // Text that already decrypts is kept as is, so the encrypted value read back from
                // the file is not encrypted a second time. Any other text, Base64-like or not, is
                // encrypted before it is stored.
                string plain = value;
                // A copy is passed by ref, so whatever DecryptString does with its argument leaves
                // value unchanged for the comparison and for EncryptString.
                if (EncryptionUtility.DecryptString(ref plain) == value) // Not encrypted
                {
                    this._PdfPassword = EncryptionUtility.EncryptString(ref value);
                }
                else // Is encrypted
                {
                    this._PdfPassword = value;
                }
            }

            // These run on every assignment, including clearing. PdfPasswordSaved is notified too,
            // since it is computed from _PdfPassword.
            PropertyChanged.Notify(() => PdfPassword);
            PropertyChanged.Notify(() => PdfPasswordSaved);
        }
    }

    /// <summary>
    /// XmlIgnore keeps the plain text out of the file; only the encrypted PDF_PASSWORD element is
    /// written.
    /// </summary>
    [XmlIgnore]
    public string PdfPasswordValue // Value is encrypted in XML so retrieve original value for use
    {
        get
        {
            // Decrypts the stored text on each read, again through a local copy so the field
            // itself is not passed by ref.
            string stored = this._PdfPassword;
            return EncryptionUtility.DecryptString(ref stored);
        }
    }

    private bool _PdfUserPassword; // deprecated 2020.10

    [XmlElement("PDF_USER_PASSWORD")]
    public bool PdfUserPassword
    {
        get => this._PdfUserPassword;
        set
        {
            if (this._PdfUserPassword != value)
            {
                this._PdfUserPassword = value;
                PropertyChanged.Notify(() => PdfUserPassword);
            }
        }
    }

    /// <summary>
    /// Shows a fixed message rather than the password, and is empty when no password is stored.
    /// </summary>
    [XmlIgnore]
    public string PdfPasswordSaved => string.IsNullOrEmpty(this._PdfPassword) ? string.Empty : "PDF Password is Saved";

    private bool _PdfEncrypt; // deprecated 2020.10

    [XmlElement("PDF_ENCRYPT")]
    public bool PdfEncrypt
    {
        get => this._PdfEncrypt;
        set
        {
            if (this._PdfEncrypt != value)
            {
                this._PdfEncrypt = value;
                PropertyChanged.Notify(() => PdfEncrypt);
            }
        }
    }

    /// <summary>
    /// Empty by default; this class does not check the text as a format string.
    /// </summary>
    private string _DateFormat = string.Empty;

    [XmlElement("DATE_FORMAT")]
    public string DateFormat
    {
        get => this._DateFormat;
        set
        {
            if (this._DateFormat != value)
            {
                this._DateFormat = value;
                PropertyChanged.Notify(() => DateFormat);
            }
        }
    }

    // 2020.07.22 Deprecated
    private bool _SortLists = true;

    [XmlElement("SORT_LISTS")]
    public bool SortLists
    {
        get => this._SortLists;
        set
        {
            if (this._SortLists != value)
            {
                this._SortLists = value;
                PropertyChanged.Notify(() => SortLists);
            }
        }
    }

    private bool _SaveOcrZones = false; // SaveAlways/SaveNever

    [XmlElement("SAVE_OCR_ZONES")]
    public bool SaveOcrZones
    {
        get => this._SaveOcrZones;
        set
        {
            if (this._SaveOcrZones != value)
            {
                this._SaveOcrZones = value;
                PropertyChanged.Notify(() => SaveOcrZones);
            }
        }
    }

    private bool _SaveCropZones = true;

    [XmlElement("SAVE_CROP_ZONES")]
    public bool SaveCropZones
    {
        get => this._SaveCropZones;
        set
        {
            if (this._SaveCropZones != value)
            {
                this._SaveCropZones = value;
                PropertyChanged.Notify(() => SaveCropZones);
            }
        }
    }

    //2020.05.27 SaveAll+Save+SaveFirst>SaveAllFirst; SaveAll+Save+Save>SaveAll; SaveAll+SaveFirst+SaveFirst>SaveFirst;
    private bool _SaveAllFirst = true;

    [XmlElement("SAVE_ALL_FIRST")]
    public bool SaveAllFirst
    {
        get => this._SaveAllFirst;
        set
        {
            if (this._SaveAllFirst != value)
            {
                this._SaveAllFirst = value;
                PropertyChanged.Notify(() => SaveAllFirst);
            }
        }
    }

    /// <summary>
    /// Its setter has no equality check and no change event.
    /// </summary>
    private bool _SkipToNextBlank = false;

    [XmlElement("SKIP_TO_NEXT_BLANK")]
    public bool SkipToNextBlank
    {
        get => this._SkipToNextBlank;
        set => this._SkipToNextBlank = value;
    }

    private bool _BarcodeExact = true;

    [XmlElement("BARCODE_EXACT")]
    public bool BarcodeExact
    {
        get => this._BarcodeExact;
        set
        {
            if (this._BarcodeExact != value)
            {
                this._BarcodeExact = value;
                PropertyChanged.Notify(() => BarcodeExact);
            }
        }
    }

    /// <summary>
    /// Defaults to the text Region; any string, including empty or null, is stored as given.
    /// </summary>
    private string _RegionFile = "Region";

    [XmlElement("REGION_FILE")]
    public string RegionFile
    {
        get => this._RegionFile;
        set
        {
            if (this._RegionFile != value)
            {
                this._RegionFile = value;
                PropertyChanged.Notify(() => RegionFile);
            }
        }
    }

    private bool _DisableMaxRecs = false;

    [XmlElement("DISABLE_MAX_RECS")]
    public bool DisableMaxRecs
    {
        get => this._DisableMaxRecs;
        set
        {
            if (this._DisableMaxRecs != value)
            {
                this._DisableMaxRecs = value;
                PropertyChanged.Notify(() => DisableMaxRecs);
            }
        }
    }

    private bool _DbStreams = true;

    [XmlElement("DB_STREAMS")]
    public bool DbStreams
    {
        get => this._DbStreams;
        set
        {
            if (this._DbStreams != value)
            {
                this._DbStreams = value;
                PropertyChanged.Notify(() => DbStreams);
            }
        }
    }

    private bool _MatchInsert = false;

    [XmlElement("MATCH_INSERT")]
    public bool MatchInsert
    {
        get => this._MatchInsert;
        set
        {
            if (this._MatchInsert != value)
            {
                this._MatchInsert = value;
                PropertyChanged.Notify(() => MatchInsert);
            }
        }
    }

    /// <summary>
    /// Stored as an opaque string with an empty default; this class does not interpret it.
    /// </summary>
    private string _WindowLayout = string.Empty;

    [XmlElement("WINDOW_LAYOUT")]
    public string WindowLayout
    {
        get => this._WindowLayout;
        set
        {
            if (this._WindowLayout != value)
            {
                this._WindowLayout = value;
                PropertyChanged.Notify(() => WindowLayout);
            }
        }
    }

    #endregion Public Properties
}
