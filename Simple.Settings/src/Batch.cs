/*
 * Holds one batch job's settings: folders, file handling, image processing and email intake.
 * XmlSerializer reads and writes these settings through the XmlElement names, and XmlIgnore marks
 * the UI-only and derived members. Each setter stores a new value and then calls Notify on the
 * PropertyChanged event. A few setters also push changes into the attached SettingsRoot, which
 * recalculates output, switches conversion off or resets the database mode. The email members copy
 * their values into one IMAPClient that is created on first use. The password and OAuth token stay
 * encrypted in their serialized fields and are decrypted only through the *Value properties and
 * when handed to that client.
 */
using Simple.ControlLibrary;
using Simple.ControlLibrary.EML;
using Simple.ControlLibrary.OAuth;
using Simple.FileFunctions;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Simple.Settings
{
	/// <summary>
	/// SettingsRoot comes from SettingsBase, and every setter here checks it for null before using
	/// it. An instance with no root still accepts every value but skips the effects on other
	/// settings.
	/// </summary>
	public class Batch : SettingsBase, INotifyPropertyChanged
	{
        #region Instance Variables
        /// <summary>
        /// The default folders use the %CONFIGFILEFOLDER% placeholder as literal text. Nothing in
        /// this class expands it, so whatever reads these paths must resolve it.
        /// </summary>
        private string _Input = @"%CONFIGFILEFOLDER%\Input";
		private string _Output = @"%CONFIGFILEFOLDER%\Output";
        /// <summary>
        /// _OutputPreview starts empty and is never written to XML. Nothing in this class sets it;
        /// only callers of the public property do.
        /// </summary>
        private string _OutputPreview = "";
        private string _Output2 = "";
        private string _Log = @"%CONFIGFILEFOLDER%\Logs";

		private string _Log2 = "";
		private string _PreProc = string.Empty;
		private bool _PreProcWait = true;
		private string _PostProc = string.Empty;
		private bool _PostProcEmpty;
		private bool _ScanInput;
		/// <summary>
		/// Only "ORIGINAL" gets special treatment from the OutputType setter; this "PDF" default is
		/// handled like any other string.
		/// </summary>
		private string _OutputType = "PDF";
		private bool _KeepOriginals;
        private bool _BackupOriginals;
        private bool _BackupInvalid;
        private bool _RecurseSubfolders;
		private bool _UnzipInput;
        private string _LastBatch = string.Empty;
		/// <summary>
		/// _PreProcWait, _SplitInput and _FixPdf start true, unlike the other flags. XmlSerializer
		/// keeps these defaults when the element is missing from the file.
		/// </summary>
		private bool _SplitInput = true;

		private bool _SplitDataFile;
		private string _DataSplitPath = string.Empty;

		private bool _SortFilesByDate;
        private bool _SortFoldersByDate;

        private bool _ConvertOfficeToPdf;
        private string _ConvertOfficeParams = string.Empty;
		private bool _FixPdf = true;
        private bool _FixPdfAll = false;

        /// <summary>
        /// _ExportType starts at 1, not 0. A file that omits EXPORT_TYPE therefore loads as 1.
        /// </summary>
        private int _ExportType = 1;
        private bool _AutoSave;
        private bool _AutoReset;
		private int _MaxPages;
        private int _MaxFiles;

        private bool _Deskew;
		private bool _Despeckle;
		private bool _HolePunch;
        private bool _AutoRotate;

        private int _RotateOdd;
        private int _RotateEven;

        private int _MinFileSize;
        private decimal _BlankThreshold;
        private bool _InvertImage;
        private bool _MirrorImage;
        private bool _EraseBlackBorders;
        /// <summary>
        /// _ResizeToHeight backs the ResizeImages property, which XML calls RESIZE_IMAGES, so the
        /// field, property and element names all differ.
        /// </summary>
        private int _ResizeToHeight;

        private bool _SetFileProps;
        private bool _ShowGrid;
        private int _PdfConversion;
        private bool _AutoBinarize;
        private bool _PdfLegacyText;
        private bool _FastImport;
        private bool _FastExport;
        /// <summary>
        /// An empty _Stopfile means the stop file is off, as EnableStopFile reports.
        /// _StopFileDefault is the name filled in when the feature is switched on with no name.
        /// </summary>
        private string _Stopfile = string.Empty;
        private const string _StopFileDefault = "STOPFILE.txt";
        #endregion Instance Variables
        #region Public Properties
        
        /// <summary>
        /// Most properties below use one pattern. The setter returns silently when the value is
        /// unchanged; otherwise it stores the value and then notifies under the property's own
        /// name. Comments below cover only where a property departs from this. The XmlElement text,
        /// not the property name, decides the element a settings file uses.
        /// </summary>
        [XmlElement("INPUT")]
		public string Input
		{
			get
			{
				return _Input;
			}
			set
			{
				if (_Input != value)
				{
					_Input = value;
					PropertyChanged.Notify(() => Input);
				}
			}
		}

		[XmlElement("OUTPUT")]
		public string Output
		{
			get
			{
				return _Output;
			}
			set
			{
				if (_Output != value)
				{
					_Output = value;
					// CalculateOutput runs after the new Output is stored, so it sees the new
					// value. Listeners are notified only after that recalculation.
					if (this.SettingsRoot != null) this.SettingsRoot.CalculateOutput();
					PropertyChanged.Notify(() => Output);
				}
			}
		}

        /// <summary>
        /// This property is not serialized and holds a computed value for display. It is never
        /// restored from a settings file.
        /// </summary>
        [XmlIgnore]
        public string OutputPreview
        {
            get
            {
                return _OutputPreview;
            }
            set
            {
                if (_OutputPreview != value)
                {
                    _OutputPreview = value;
                    PropertyChanged.Notify(() => OutputPreview);
                }
            }
        }


        [XmlElement("OUTPUT2")]
		public string Output2
		{
			get
			{
				return _Output2;
			}
			set
			{
				if (_Output2 != value)
				{
					_Output2 = value;
					PropertyChanged.Notify(() => Output2);
				}
			}
		}

		[XmlElement("LOG")]
		public string Log
		{
			get
			{
				return _Log;
			}
			set
			{
				if (_Log != value)
				{
					_Log = value;
					PropertyChanged.Notify(() => Log);
				}
			}
		}

		[XmlElement("LOG2")]
		public string Log2
		{
			get
			{
				return _Log2;
			}
			set
			{
				if (_Log2 != value)
				{
					_Log2 = value;
					PropertyChanged.Notify(() => Log2);
				}
			}
		}

		[XmlElement("PREPROC")]
		public string PreProc
		{
			get
			{
				return _PreProc;
			}
			set
			{
				if (_PreProc != value)
				{
					_PreProc = value;
					PropertyChanged.Notify(() => PreProc);
				}
			}
		}

		[XmlElement("PREPROCWAIT")]
		public bool PreProcWait
		{
			get
			{
				return _PreProcWait;
			}
			set
			{
				if (_PreProcWait != value)
				{
					_PreProcWait = value;
					PropertyChanged.Notify(() => PreProcWait);
				}
			}
		}

		[XmlElement("POSTPROC")]
		public string PostProc
		{
			get
			{
				return _PostProc;
			}
			set
			{
				if (_PostProc != value)
				{
					_PostProc = value;
					PropertyChanged.Notify(() => PostProc);
				}
			}
		}

		[XmlElement("POSTPROCEMPTY")]
		public bool PostProcEmpty
		{
			get
			{
				return _PostProcEmpty;
			}
			set
			{
				if (_PostProcEmpty != value)
				{
					_PostProcEmpty = value;
					PropertyChanged.Notify(() => PostProcEmpty);
				}
			}
		}

		[XmlElement("SCAN_INPUT")]
		public bool ScanInput
		{
			get
			{
				return _ScanInput;
			}
			set
			{
				if (_ScanInput != value)
				{
					_ScanInput = value;
					PropertyChanged.Notify(() => ScanInput);
				}
			}
		}

		[XmlElement("OUTPUT_TYPE")]
		public string OutputType
		{
			get
			{
				return _OutputType;
			}
			set
			{
				if (_OutputType != value)
				{
					_OutputType = value;
					if (this.SettingsRoot != null)
					{
						// The root recalculates output first, then NoConversion is set to match
						// the new type.
						this.SettingsRoot.CalculateOutput();
						// The == comparison is ordinal and case-sensitive. Setting "ORIGINAL" sets
						// NoConversion to true; "original", "PDF" or any other text sets it to
						// false. Every real change of OutputType rewrites NoConversion, even when
						// neither value involved is "ORIGINAL".
						if (value == "ORIGINAL")
						{
							this.SettingsRoot.ConfigFile.Job.Advanced.NoConversion = true;
						}
						else
						{
							this.SettingsRoot.ConfigFile.Job.Advanced.NoConversion = false;
						}
					}
					PropertyChanged.Notify(() => OutputType);
				}
			}
		}

		[XmlElement("KEEP_ORIGINALS")]
		public bool KeepOriginals
		{
			get
			{
				return _KeepOriginals;
			}
			set
			{
				if (_KeepOriginals != value)
				{
					_KeepOriginals = value;
					PropertyChanged.Notify(() => KeepOriginals);
				}
			}
		}

		[XmlElement("BACKUP_ORIGINALS")]
		public bool BackupOriginals
		{
			get
			{
				return _BackupOriginals;
			}
			set
			{
				if (_BackupOriginals != value)
				{
					_BackupOriginals = value;
					PropertyChanged.Notify(() => BackupOriginals);
				}
			}
		}

		[XmlElement("BACKUP_INVALID")]
		public bool BackupInvalid
		{
			get
			{
				return _BackupInvalid;
			}
			set
			{
				if (_BackupInvalid != value)
				{
					_BackupInvalid = value;
					PropertyChanged.Notify(() => BackupInvalid);
				}
			}
		}

		[XmlElement("RECURSE_SUBFOLDERS")]
		public bool RecurseSubfolders
		{
			get
			{
				return _RecurseSubfolders;
			}
			set
			{
				if (_RecurseSubfolders != value)
				{
					_RecurseSubfolders = value;
					// Turning recursion off also turns UnzipInput off. UnzipInput forces recursion
					// only when set to true, so setting it false here does not call back into this
					// setter.
					if (value == false)
                    {
                        // UnzipInput's notification fires inside this setter, before
                        // RecurseSubfolders' own notification.
                        UnzipInput = false;
                    }
					PropertyChanged.Notify(() => RecurseSubfolders);
				}
			}
		}

		[XmlElement("UNZIP_INPUT")]
		public bool UnzipInput
		{
			get
			{
				return _UnzipInput;
			}
			set
			{
				if (_UnzipInput != value)
				{
					_UnzipInput = value;
                    // Unzipping needs recursion, so setting this true forces RecurseSubfolders on.
                    // Trace from both false: UnzipInput = true stores true; the RecurseSubfolders
                    // setter then stores true, skips its false branch and notifies; finally
                    // UnzipInput notifies. The change guards rule out a second round.
                    if (value == true)
                    {
                        RecurseSubfolders = true;
                    }
					PropertyChanged.Notify(() => UnzipInput);
				}
			}
		}

		[XmlElement("LAST_BATCH")]
		public string LastBatch
		{
			get
			{
				return _LastBatch;
			}
			set
			{
				if (_LastBatch != value)
				{
					_LastBatch = value;
					PropertyChanged.Notify(() => LastBatch);
				}
			}
		}

		[XmlElement("SPLIT_INPUT")]
		public bool SplitInput
		{
			get
			{
				return _SplitInput;
			}
			set
			{
				if (_SplitInput != value)
				{
					_SplitInput = value;
					PropertyChanged.Notify(() => SplitInput);
				}
			}
		}

		[XmlElement("SPLIT_DATA_FILE")]
		public bool SplitDataFile
		{
			get
			{
				return _SplitDataFile;
			}
			set
			{
				if (_SplitDataFile != value)
				{
					_SplitDataFile = value;
					PropertyChanged.Notify(() => SplitDataFile);
				}
			}
		}

		[XmlElement("DATA_SPLIT_PATH")]
		public string DataSplitPath
		{
			get
			{
				return _DataSplitPath;
			}
			set
			{
				if (_DataSplitPath != value)
				{
					_DataSplitPath = value;
					PropertyChanged.Notify(() => DataSplitPath);
				}
			}
		}

		[XmlElement("SORT_FILES_BY_DATE")]
		public bool SortFilesByDate
		{
			get
			{
				return _SortFilesByDate;
			}
			set
			{
				if (_SortFilesByDate != value)
				{
					_SortFilesByDate = value;
					PropertyChanged.Notify(() => SortFilesByDate);
				}
			}
		}

		[XmlElement("SORT_FOLDERS_BY_DATE")]
		public bool SortFoldersByDate
		{
			get
			{
				return _SortFoldersByDate;
			}
			set
			{
				if (_SortFoldersByDate != value)
				{
					_SortFoldersByDate = value;
					PropertyChanged.Notify(() => SortFoldersByDate);
				}
			}
		}

		[XmlElement("CONVERT_OFFICE_TO_PDF")]
		public bool ConvertOfficeToPdf
		{
			get
			{
				return _ConvertOfficeToPdf;
			}
			set
			{
				if (_ConvertOfficeToPdf != value)
				{
					_ConvertOfficeToPdf = value;
					PropertyChanged.Notify(() => ConvertOfficeToPdf);
				}
			}
		}

		[XmlElement("CONVERT_OFFICE_PARAMS")]
		public string ConvertOfficeParams
		{
			get
			{
				return _ConvertOfficeParams;
			}
			set
			{
				// This setter has no change check, unlike its neighbours. It stores and notifies
				// on every assignment, even of identical text.
				_ConvertOfficeParams = value;
				PropertyChanged.Notify(() => ConvertOfficeParams);
			}
		}

		[XmlElement("FIX_PDFS")]
		public bool FixPdf
		{
			get
			{
				return _FixPdf;
			}
			set
			{
				if (_FixPdf != value)
				{
					_FixPdf = value;
					PropertyChanged.Notify(() => FixPdf);
				}
			}
        }

        [XmlElement("FIX_ALL_PDFS")]
        public bool FixPdfAll
        {
            get
            {
                return _FixPdfAll;
            }
            set
            {
                if (_FixPdfAll != value)
                {
                    _FixPdfAll = value;
                    PropertyChanged.Notify(() => FixPdfAll);
                }
            }
        }

        [XmlElement("EXPORT_TYPE")]
		public int ExportType
		{
			get
			{
				return _ExportType;
			}
			set
			{
				if (_ExportType != value)
				{
					_ExportType = value;
					// Like Output and OutputType, a new ExportType makes the root recalculate its
					// output before listeners are told.
					if (this.SettingsRoot != null) SettingsRoot.CalculateOutput();
					PropertyChanged.Notify(() => ExportType);
				}
			}
		}

        [XmlElement("AUTO_SAVE")]
        public bool AutoSave
        {
            get
            {
                return _AutoSave;
            }
            set
            {
                if (_AutoSave != value)
                {
                    _AutoSave = value;
                    PropertyChanged.Notify(() => AutoSave);
                }
            }
        }

        [XmlElement("AUTO_RESET")]
        public bool AutoReset
        {
            get
            {
                return _AutoReset;
            }
            set
            {
                if (_AutoReset != value)
                {
                    _AutoReset = value;
                    PropertyChanged.Notify(() => AutoReset);
                }
            }
        }

        [XmlElement("MAX_PAGES")]
		public int MaxPages
		{
			get
			{
				return _MaxPages;
			}
			set
			{
				if (_MaxPages != value)
				{
					_MaxPages = value;
					PropertyChanged.Notify(() => MaxPages);
				}
			}
		}

        [XmlElement("MAX_FILES")]
        public int MaxFiles
        {
            get
            {
                return _MaxFiles;
            }
            set
            {
                if (_MaxFiles != value)
                {
                    _MaxFiles = value;
                    PropertyChanged.Notify(() => MaxFiles);
                    // The root's RunEmptyEnabled follows the file limit. It is updated after the
                    // notification, so listeners reacting to MaxFiles may still see the old flag.
                    if (SettingsRoot != null)
                    {
                        // Example: 0 → 5 enables RunEmptyEnabled, and 5 → 0 disables it. Any
                        // non-zero value, including a negative one, enables it. With no root, only
                        // the value changes.
                        if (_MaxFiles == 0)
                        {
                            SettingsRoot.RunEmptyEnabled = false;
                        }
                        else
                        {
                            SettingsRoot.RunEmptyEnabled = true;
                        }
                    }
                }
            }
        }

        [XmlElement("DESKEW")]
		public bool Deskew
		{
			get
			{
				return _Deskew;
			}
			set
			{
				if (_Deskew != value)
				{
					_Deskew = value;
					PropertyChanged.Notify(() => Deskew);
				}
			}
		}

		[XmlElement("DESPECKLE")]
		public bool Despeckle
		{
			get
			{
				return _Despeckle;
			}
			set
			{
				if (_Despeckle != value)
				{
					_Despeckle = value;
					PropertyChanged.Notify(() => Despeckle);
				}
			}
		}

		[XmlElement("HOLE_PUNCH")]
		public bool HolePunch
		{
			get
			{
				return _HolePunch;
			}
			set
			{
				if (_HolePunch != value)
				{
					_HolePunch = value;
					PropertyChanged.Notify(() => HolePunch);
				}
			}
		}

        [XmlElement("AUTO_ROTATE")]
        public bool AutoRotate
        {
            get
            {
                return _AutoRotate;
            }
            set
            {
                if (_AutoRotate != value)
                {
                    _AutoRotate = value;
                    PropertyChanged.Notify(() => AutoRotate);
                }
            }
        }

        [XmlElement("ROTATE_ODD")]
        public int RotateOdd
        {
            get
            {
                return _RotateOdd;
            }
            set
            {
                if (_RotateOdd != value)
                {
                    _RotateOdd = value;
                    PropertyChanged.Notify(() => RotateOdd);
                }
            }
        }

        [XmlElement("ROTATE_EVEN")]
        public int RotateEven
        {
            get
            {
                return _RotateEven;
            }
            set
            {
                if (_RotateEven != value)
                {
                    _RotateEven = value;
                    PropertyChanged.Notify(() => RotateEven);
                }
            }
        }

        [XmlElement("MIN_FILE_SIZE")]
        public int MinFileSize
        {
            get
            {
                return _MinFileSize;
            }
            set
            {
                if (_MinFileSize != value)
                {
                    _MinFileSize = value;
                    PropertyChanged.Notify(() => MinFileSize);
                }
            }
        }

        [XmlElement("BLANK_THRESHOLD")]
        public decimal BlankThreshold
        {
            get
            {
                return _BlankThreshold;
            }
            set
            {
                if (_BlankThreshold != value)
                {
                    _BlankThreshold = value;
                    PropertyChanged.Notify(() => BlankThreshold);
                }
            }
        }


        [XmlElement("INVERT_IMAGE")]
        public bool InvertImage
        {
            get
            {
                return _InvertImage;
            }
            set
            {
                if (_InvertImage != value)
                {
                    _InvertImage = value;
                    PropertyChanged.Notify(() => InvertImage);
                }
            }
        }


        [XmlElement("MIRROR_IMAGE")]
        public bool MirrorImage
        {
            get
            {
                return _MirrorImage;
            }
            set
            {
                if (_MirrorImage != value)
                {
                    _MirrorImage = value;
                    PropertyChanged.Notify(() => MirrorImage);
                }
            }
        }

        [XmlElement("ERASE_BLACK_BORDERS")]
        public bool EraseBlackBorders
        {
            get
            {
                return _EraseBlackBorders;
            }
            set
            {
                if (_EraseBlackBorders != value)
                {
                    _EraseBlackBorders = value;
                    PropertyChanged.Notify(() => EraseBlackBorders);
                }
            }
        }

        /// <summary>
        /// The RESIZE_IMAGES attribute fixes the XML name. The property or field can be renamed
        /// without breaking saved files, but changing the attribute text cannot.
        /// </summary>
        [XmlElement("RESIZE_IMAGES")]
        public int ResizeImages
        {
            get
            {
                return _ResizeToHeight;

            }
            set
            {
                if (_ResizeToHeight != value)
                {
                    _ResizeToHeight = value;
                    PropertyChanged.Notify(() => ResizeImages);
                }
            }
        }

        [XmlElement("SET_FILE_PROPS")]
        public bool SetFileProps
        {
            get
            {
                return _SetFileProps;
            }
            set
            {
                if (_SetFileProps != value)
                {
                    _SetFileProps = value;
                    PropertyChanged.Notify(() => SetFileProps);
                }
            }
        }

        [XmlElement("SHOW_GRID")]
        public bool ShowGrid
        {
            get
            {
                return _ShowGrid;
            }
            set
            {
                if (_ShowGrid != value)
                {
                    _ShowGrid = value;
                    PropertyChanged.Notify(() => ShowGrid);
                }
            }
        }

        [XmlElement("PDF_CONVERSION")]
        public int PdfConversion
        {
            get
            {
                return _PdfConversion;
            }
            set
            {
                if (_PdfConversion != value)
                {
                    _PdfConversion = value;
                    PropertyChanged.Notify(() => PdfConversion);
                }
            }
        }
        [XmlElement("PDF_AUTOBINARIZE")]
        public bool AutoBinarize
        {
            get
            {
                return _AutoBinarize;
            }
            set
            {
                if (_AutoBinarize != value)
                {
                    _AutoBinarize = value;
                    PropertyChanged.Notify(() => AutoBinarize);
                }
            }
        }
        /// <summary>
        /// Saved files use the element name PDF_TEXT_V9, not the property name.
        /// </summary>
        [XmlElement("PDF_TEXT_V9")]
        public bool PdfLegacyText
        {
            get
            {
                return _PdfLegacyText;
            }
            set
            {
                if (_PdfLegacyText != value)
                {
                    _PdfLegacyText = value;
                    PropertyChanged.Notify(() => PdfLegacyText);
                }
            }
        }

        [XmlElement("FAST_IMPORT")]
        public bool FastImport
        {
            get
            {
                return _FastImport;
            }
            set
            {
                if (_FastImport != value)
                {
                    _FastImport = value;
                    PropertyChanged.Notify(() => FastImport);
                    // EnableImport is computed from FastImport and has no notification of its own.
                    // It must be notified here or bound controls would keep the old state.
                    PropertyChanged.Notify(() => EnableImport);

                }
            }
        }

        [XmlElement("FAST_EXPORT")]
        public bool FastExport
        {
            get
            {
                return _FastExport;
            }
            set
            {
                if (_FastExport != value)
                {
                    _FastExport = value;
                    // Switching fast export on resets the job's DatabaseMode to 0 when a root is
                    // attached. Switching it off leaves DatabaseMode as it is. This runs before
                    // either notification.
                    if (_FastExport == true && this.SettingsRoot != null) this.SettingsRoot.ConfigFile.Job.Database.DatabaseMode = 0;
                    PropertyChanged.Notify(() => FastExport);
                    // EnableExport is derived from FastExport, so it is only refreshed through
                    // this call.
                    PropertyChanged.Notify(() => EnableExport);
                }
            }
        }

        /// <summary>
        /// A read-only inverse of FastExport that is never serialized. EnableImport below follows
        /// FastImport the same way.
        /// </summary>
        [XmlIgnore]
        public bool EnableExport
        {
            get
            {
                return (FastExport == false);
            }
        }

        [XmlIgnore]
        public bool EnableImport
        {
            get
            {
                return (FastImport == false);
            }
        }

        [XmlElement("STOPFILE_NAME")]
        public string StopFile
        {
            get
            {
                return _Stopfile;
            }
            set
            {
                if (_Stopfile != value)
                {
                    _Stopfile = value;
                    PropertyChanged.Notify(() => StopFile);
                }
            }
        }

        /// <summary>
        /// This flag is not stored and is derived from StopFile. Any non-empty name counts as
        /// enabled.
        /// </summary>
        [XmlIgnore]
        public bool EnableStopFile
        {
            get
            {
                return (!string.IsNullOrEmpty(StopFile));
            }
            set
            {
                // Turning the flag on fills in the default name only when StopFile is empty, so a
                // custom name survives. Example: with StopFile "halt.txt", setting true leaves it
                // unchanged. Setting false clears it to "", and the getter then returns false.
                if (value == true && string.IsNullOrEmpty(StopFile))
                {
                    StopFile = _StopFileDefault;
                }
                else if (value == false)
                {
                    StopFile = string.Empty;
                }
            }
        }
        /// <summary>
        /// Filled on first access through EmailClient. The email setters keep it in step with the
        /// server, user, password and authentication values.
        /// </summary>
        private IMAPClient _emailClient;
        
        #region Email Settings
        /// <summary>
        /// Every setter in this class passes this event to Notify, along with a lambda that names
        /// the changed property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private string _emailServer;
        private string _emailUser;
        private string _emailPassword;
        private EmailAuthenticationType _emailAuthType;
        private OAuthProvider _emailOAuthProvider;
        private string _emailOAuthToken;
        private string _emailOAuthAccount;
        /// <summary>
        /// _emailFolder and _emailTime have string defaults; the other email strings start as null.
        /// EmailOAuthToken's setter turns a null token into "", but the field is null until a
        /// setter runs.
        /// </summary>
        private string _emailFolder = "Inbox";
        private bool _emailAttachments;
        private bool _emailBody;
        private bool _emailHtml;
        private bool _emailMSG;
        private bool _emailUnread;
        private bool _emailSaveTime;
        private string _emailTime = "";
        private bool _emailDelete;
        private bool _emailHeaders;
        private bool _emailSend;

        /// <summary>
        /// Creates the client on first access and returns the same one afterwards. Every read of
        /// EmailClient shares this one instance.
        /// </summary>
        private IMAPClient EmailClient
        {
            get
            {
                if (_emailClient == null)
                {
                    _emailClient = new IMAPClient();
                }
                return _emailClient;
            }
        }

        [XmlElement("EMAIL_SERVER")]
        public string EmailServer
        {
            get
            {
                return _emailServer;
            }
            set
            {
                if (_emailServer != value)
                {
                    _emailServer = value;
                    PropertyChanged.Notify(() => EmailServer);
                    // An empty or null server is stored and notified but not passed on, so the
                    // client keeps its previous server.
                    if (!string.IsNullOrEmpty(_emailServer)) EmailClient.Server = _emailServer;
                }
            }
        }

        [XmlElement("EMAIL_USER")]
        public string EmailUser
        {
            get
            {
                return _emailUser;
            }
            set
            {
                if (_emailUser != value)
                {
                    _emailUser = value;
                    PropertyChanged.Notify(() => EmailUser);
                    // As with the server, an empty user is not passed on, and the client keeps the
                    // last non-empty user.
                    if (!string.IsNullOrEmpty(_emailUser)) EmailClient.User = _emailUser;
                }
            }
        }

        /// <summary>
        /// The serialized field always holds what this setter decides is ciphertext, while the
        /// client gets plain text. A base64 check on the incoming value decides which form it is.
        /// </summary>
        [XmlElement("EMAIL_PASSWORD")]
        public string EmailPassword
        {
            get
            {
                return _emailPassword;
            }
            set
            {
                // Clearing stores "" and returns. It does not notify or change the client's
                // password.
                if (string.IsNullOrEmpty(value))
                {
                    _emailPassword = "";
                }
                else if (_emailPassword != value)
                {
                    // A base64 value, such as the encrypted text read back from XML, is stored
                    // as-is and decrypted for the client. Other text is treated as a typed
                    // password, sent to the client as-is and encrypted for storage.
                    if (value.IsBase64String())
                    {
                        _emailPassword = value;
                        // DecryptString gets the local value by ref, not the field. Whatever it
                        // writes into value, _emailPassword keeps the encrypted text assigned just
                        // above.
                        EmailClient.Pwd = EncryptionUtility.DecryptString(ref value);
                    }
                    else
                    {
                        EmailClient.Pwd = value;
                        // The client takes the plain reference before EncryptString receives value
                        // by ref. The field then gets the encrypted result.
                        _emailPassword = EncryptionUtility.EncryptString(ref value);
                    }
                    PropertyChanged.Notify(() => EmailPassword);
                }
            }
        }

        /// <summary>
        /// Plain-text view for the UI, not serialized. Setting it encrypts the value and then goes
        /// through EmailPassword.
        /// </summary>
        [XmlIgnore]
        public string EmailPasswordValue
        {
            get
            {
                // Returns plain text for the UI. A non-base64 stored value comes back unchanged.
                if (_emailPassword.IsBase64String())
                {
                    string encrypt = _emailPassword;
                    // DecryptString gets the field itself by ref. The encrypted text is copied
                    // first and put back afterwards, so the field stays encrypted whatever the
                    // call writes into it.
                    string decrypt =  EncryptionUtility.DecryptString(ref _emailPassword);
                    _emailPassword = encrypt;
                    return decrypt;
                }
                else
                {
                    return _emailPassword;
                }
            }
            set
            {
                // Empty or null goes straight to EmailPassword, which clears the stored value.
                if (string.IsNullOrEmpty(value))
                {
                    EmailPassword = value;
                }
                else
                {
                    string plainText = value;
                    // The text is encrypted here and passed to EmailPassword, whose base64 check
                    // decides whether to store it as-is and decrypt it for the client.
                    EmailPassword = EncryptionUtility.EncryptString(ref plainText);
                }
            }
        }

        [XmlElement("EMAIL_AUTH_TYPE")]
        public EmailAuthenticationType EmailAuthType
        {
            get
            {
                return _emailAuthType;
            }
            set
            {
                if (_emailAuthType != value)
                {
                    _emailAuthType = value;
                    // EmailUseOAuth and EmailUseBasicAuth are computed from the auth type, so both
                    // are notified here along with it.
                    PropertyChanged.Notify(() => EmailAuthType);
                    PropertyChanged.Notify(() => EmailUseOAuth);
                    PropertyChanged.Notify(() => EmailUseBasicAuth);
                    // The client's auth type, provider and token provider are rebuilt after every
                    // real change of auth type.
                    SyncEmailClientAuth();
                }
            }
        }

        /// <summary>
        /// Not serialized. True selects OAuth and false selects Basic. The write goes through
        /// EmailAuthType, so the same notifications and client sync happen.
        /// </summary>
        [XmlIgnore]
        public bool EmailUseOAuth
        {
            get
            {
                return _emailAuthType == EmailAuthenticationType.OAuth;
            }
            set
            {
                EmailAuthType = value ? EmailAuthenticationType.OAuth : EmailAuthenticationType.Basic;
            }
        }

        [XmlIgnore]
        public bool EmailUseBasicAuth
        {
            // Is simply the negation of EmailUseOAuth. Any auth type other than OAuth counts as
            // basic here.
            get
            {
                return !EmailUseOAuth;
            }
        }

        [XmlElement("EMAIL_OAUTH_PROVIDER")]
        public OAuthProvider EmailOAuthProvider
        {
            get
            {
                return _emailOAuthProvider;
            }
            set
            {
                if (_emailOAuthProvider != value)
                {
                    _emailOAuthProvider = value;
                    PropertyChanged.Notify(() => EmailOAuthProvider);
                    // A provider change rebuilds the client's auth state the same way an auth type
                    // change does.
                    SyncEmailClientAuth();
                }
            }
        }

        [XmlElement("EMAIL_OAUTH_TOKEN")]
        public string EmailOAuthToken
        {
            get
            {
                return _emailOAuthToken;
            }
            set
            {
                // Null is normalized to "", so null and "" count as the same token. Because the
                // field starts null, the first assignment of either still counts as a change and
                // triggers a sync.
                string normalized = value ?? "";
                if (_emailOAuthToken != normalized)
                {
                    _emailOAuthToken = normalized;
                    PropertyChanged.Notify(() => EmailOAuthToken);
                    // The field holds the encrypted token, and SyncEmailClientAuth decrypts it
                    // through EmailOAuthTokenValue.
                    SyncEmailClientAuth();
                }
            }
        }

        [XmlIgnore]
        public string EmailOAuthTokenValue
        {
            get
            {
                // An empty or null token is returned without decrypting.
                if (string.IsNullOrEmpty(_emailOAuthToken))
                    return _emailOAuthToken;

                string encryptedValue = _emailOAuthToken;
                // The same save-and-restore as EmailPasswordValue. DecryptString receives the
                // field by ref, so the encrypted text is put back after the call.
                string decryptedValue = EncryptionUtility.DecryptString(ref _emailOAuthToken);
                _emailOAuthToken = encryptedValue;
                return decryptedValue;
            }
            set
            {
                // Unlike EmailPasswordValue, empty input is always passed on as "". Non-empty
                // input is encrypted before it reaches EmailOAuthToken, which stores it without
                // checking its form.
                if (string.IsNullOrEmpty(value))
                {
                    EmailOAuthToken = "";
                }
                else
                {
                    string plainText = value;
                    EmailOAuthToken = EncryptionUtility.EncryptString(ref plainText);
                }
            }
        }

        [XmlElement("EMAIL_OAUTH_ACCOUNT")]
        public string EmailOAuthAccount
        {
            get
            {
                return _emailOAuthAccount;
            }
            set
            {
                if (_emailOAuthAccount != value)
                {
                    _emailOAuthAccount = value;
                    PropertyChanged.Notify(() => EmailOAuthAccount);
                }
            }
        }

        [XmlIgnore]
        public string EffectiveEmailUser
        {
            get
            {
                // Example: with OAuth and account "a@b" this returns "a@b". With OAuth but no
                // account, or with Basic, it falls back to EmailUser.
                return _emailAuthType == EmailAuthenticationType.OAuth && !string.IsNullOrEmpty(_emailOAuthAccount)
                    ? _emailOAuthAccount
                    : EmailUser;
            }
        }

        /// <summary>
        /// Copies the current auth settings into the client. It is called after every real change
        /// of auth type, provider or token. Each call builds the token provider afresh, so the
        /// three values may be set in any order.
        /// </summary>
        private void SyncEmailClientAuth()
        {
            EmailClient.AuthType = _emailAuthType;
            EmailClient.Provider = _emailOAuthProvider;

            // A token provider is built only when OAuth is selected, a provider other than None is
            // set and the decrypted token is non-empty. Any other combination clears it.
            if (_emailAuthType == EmailAuthenticationType.OAuth
                && _emailOAuthProvider != OAuthProvider.None
                && !string.IsNullOrEmpty(EmailOAuthTokenValue))
            {
                try
                {
                    // EmailOAuthTokenValue is read twice here, and each read decrypts the token
                    // again.
                    EmailClient.TokenProvider = EmailOAuthService.CreateTokenProvider(_emailOAuthProvider, EmailOAuthTokenValue);
                }
                catch
                {
                    // Any exception from building the provider is caught and leaves TokenProvider
                    // null, so the setter that called this method does not fail.
                    EmailClient.TokenProvider = null;
                }
            }
            else
            {
                EmailClient.TokenProvider = null;
            }
        }

        [XmlElement("EMAIL_FOLDER")]
        public string EmailFolder
        {
            get
            {
                return _emailFolder;
            }
            set
            {
                if (_emailFolder != value) 
                {
                    _emailFolder = value;
                    PropertyChanged.Notify(() => EmailFolder);
                }
            }
        }

        [XmlElement("EMAIL_ATTACHMENTS")]
        public bool EmailAttachments
        {
            get
            {
                return _emailAttachments;
            }
            set
            {
                if (_emailAttachments != value)
                {
                    _emailAttachments = value;
                    PropertyChanged.Notify(() => EmailAttachments);
                }
            }
        }

        [XmlElement("EMAIL_BODY")]
        public bool EmailBody
        {
            get
            {
                return _emailBody;
            }
            set
            {
                if (_emailBody != value)
                {
                    _emailBody = value;
                    PropertyChanged.Notify(() => EmailBody);
                }
            }
        }

        [XmlElement("EMAIL_HTML")]
        public bool EmailHtml
        {
            get
            {
                return _emailHtml;
            }
            set
            {
                if (_emailHtml != value)
                {
                    _emailHtml = value;
                    PropertyChanged.Notify(() => EmailHtml);
                }
            }
        }

        [XmlElement("EMAIL_MSG")]
        public bool EmailMSG
        {
            get
            {
                return _emailMSG;
            }
            set
            {
                if (_emailMSG != value)
                {
                    _emailMSG = value;
                    PropertyChanged.Notify(() => EmailMSG);
                }
            }
        }

        [XmlElement("EMAIL_UNREAD")]
        public bool EmailUnread
        {
            get
            {
                return _emailUnread;
            }
            set
            {
                if (_emailUnread != value)
                {
                    _emailUnread = value;
                    PropertyChanged.Notify(() => EmailUnread);
                }
            }
        }

        [XmlElement("EMAIL_SAVE_TIME")]
        public bool EmailSaveTime
        {
            get
            {
                return _emailSaveTime;
            }
            set
            {
                if (_emailSaveTime != value)
                {
                    _emailSaveTime = value;
                    PropertyChanged.Notify(() => EmailSaveTime);
                }
            }
        }

        [XmlElement("EMAIL_TIME")]
        public string EmailTime
        {
            get
            {
                return _emailTime;
            }
            set
            {
                if (_emailTime != value)
                {
                    _emailTime = value;
                    PropertyChanged.Notify(() => EmailTime);
                }
            }
        }

        [XmlElement("EMAIL_DELETE")]
        public bool EmailDelete
        {
            get
            {
                return _emailDelete;
            }
            set
            {
                if (_emailDelete != value)
                {
                    _emailDelete = value;
                    PropertyChanged.Notify(() => EmailDelete);
                }
            }
        }

        [XmlElement("EMAIL_HEADERS")]
        public bool EmailHeaders
        {
            get
            {
                return _emailHeaders;
            }
            set
            {
                if (_emailHeaders != value)
                {
                    _emailHeaders = value;
                    PropertyChanged.Notify(() => EmailHeaders);
                }
            }
        }


        [XmlElement("EMAIL_SEND")]
        public bool EmailSend
        {
            get
            {
                return _emailSend;
            }
            set
            {
                if (_emailSend != value)
                {
                    _emailSend = value;
                    PropertyChanged.Notify(() => EmailSend);
                }
            }
        }


        #endregion Email Settings
        #endregion Public Properties
        /// <summary>
        /// Tests the connection with whatever the client holds from earlier setter calls. If no
        /// email setter has run yet, the client is created here with its own defaults.
        /// </summary>
        public void TestMailConnection()
        {
            bool bSuccess;
            
            bSuccess = EmailClient.TestConnection();
            if (bSuccess)
            {
                Simple.ControlLibrary.Dialogs.MsgBox("Great Success!", "", false);
            }
            else
            {
                // On failure the dialog shows the client's StatusMessage after the fixed prefix.
                Simple.ControlLibrary.Dialogs.MsgBox("Connection Failed: " + EmailClient.StatusMessage, "", false);
            }
        }
    }
}
