/*
 * Holds a job's log settings as an object that is serialized to XML and raises change
 * notifications for data binding. Each setter compares the incoming value with the stored one and,
 * only on a change, stores it and raises PropertyChanged. Several setters also ask the settings
 * root to recompute its output, which is skipped while no root is attached. Properties marked
 * XmlIgnore are derived or display-only: LogEnableFilePath inverts LogDisableFilePath, and
 * LogEncoding is rebuilt from the numeric LogEncodingInt. Defaults for most fields come from the
 * initializers at the end of the class.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Xml.Serialization;
using Simple.ControlLibrary;


namespace Simple.Settings
{
	public class Log : SettingsBase, INotifyPropertyChanged
	{
		/// <summary>
		/// The bool and int fields without initializers start as false and 0 until a setter or the
		/// deserializer writes them.
		/// </summary>
		private bool _EnableIndexLog;
		private bool _EnableBatchLog;
		private bool _LogFullPath;
		private bool _LogStripSlash;
		private bool _LogFieldNames;
		private bool _LogDisableFilePath;
		private bool _LogFilePathFirst;
		private bool _RequireLogon;
		private int _BatchInterval;
		private bool _ShowLog;
		private int _LogEncodingInt;
		private bool _ExpandTable;
		/// <summary>
		/// Left null until the UserList getter first reads it.
		/// </summary>
		private ObservableCollection<string> _UserList;

		/// <summary>
		/// Passed to NotificationExtensions.Notify after the backing field is assigned, so a
		/// handler that reads the property sees the new value.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		[XmlElement("ENABLE_INDEX_LOG")]
		public bool EnableIndexLog
		{
			get { return _EnableIndexLog; }
			set
			{
				if (_EnableIndexLog != value)
				{
					_EnableIndexLog = value;
					NotificationExtensions.Notify(PropertyChanged, () => EnableIndexLog);
				}
			}
		}

		[XmlElement("ENABLE_BATCH_LOG")]
		public bool EnableBatchLog
		{
			get { return _EnableBatchLog; }
			set
			{
				if (_EnableBatchLog != value)
				{
					_EnableBatchLog = value;
					NotificationExtensions.Notify(PropertyChanged, () => EnableBatchLog);
				}
			}
		}

		[XmlElement("BATCH_ID_FIELD")]
		public string BatchLogIdField
		{
			get { return _BatchLogIdField; }
			set
			{
				if (_BatchLogIdField != value)
				{
					_BatchLogIdField = value;
					// Unlike the extension, interval, id-field and source setters, this one
					// recalculates output before the notification is raised.
					SettingsRoot?.CalculateOutput();
					NotificationExtensions.Notify(PropertyChanged, () => BatchLogIdField);
				}
			}
		}

		[XmlElement("BATCH_LOG_TABLE")]
		public string BatchLogTable
		{
			get { return _BatchLogTable; }
			set
			{
				if (_BatchLogTable != value)
				{
					_BatchLogTable = value;
					NotificationExtensions.Notify(PropertyChanged, () => BatchLogTable);
				}
			}
		}

		[XmlElement("COLUMN_DELIMITER")]
		public string ColumnDelimiter
		{
			get { return _ColumnDelimiter; }
			set
			{
				if (_ColumnDelimiter != value)
				{
					_ColumnDelimiter = value;
					NotificationExtensions.Notify(PropertyChanged, () => ColumnDelimiter);
				}
			}
		}

		[XmlElement("LOG_QUOTES")]
		public bool LogQuotes
		{
			get { return _LogQuotes; }
			set
			{
				if (_LogQuotes != value)
				{
					_LogQuotes = value;
					NotificationExtensions.Notify(PropertyChanged, () => LogQuotes);
				}
			}
		}

		[XmlElement("LOG_FULL_PATH")]
		public bool LogFullPath
		{
			get { return _LogFullPath; }
			set
			{
				if (_LogFullPath != value)
				{
					_LogFullPath = value;
					NotificationExtensions.Notify(PropertyChanged, () => LogFullPath);
				}
			}
		}

		[XmlElement("LOG_STRIP_SLASH")]
		public bool LogStripSlash
		{
			get { return _LogStripSlash; }
			set
			{
				if (_LogStripSlash != value)
				{
					_LogStripSlash = value;
					NotificationExtensions.Notify(PropertyChanged, () => LogStripSlash);
				}
			}
		}

		[XmlElement("LOG_FIELD_NAMES")]
		public bool LogFieldNames
		{
			get { return _LogFieldNames; }
			set
			{
				if (_LogFieldNames != value)
				{
					_LogFieldNames = value;
					NotificationExtensions.Notify(PropertyChanged, () => LogFieldNames);
				}
			}
		}

		[XmlElement("LOG_BATCH_INFO")]
		public bool LogBatchInfo
		{
			get { return _LogBatchInfo; }
			set
			{
				if (_LogBatchInfo != value)
				{
					_LogBatchInfo = value;
					NotificationExtensions.Notify(PropertyChanged, () => LogBatchInfo);
				}
			}
		}

		[XmlElement("LOG_DISABLE_FILE_PATH")]
		public bool LogDisableFilePath
		{
			get { return _LogDisableFilePath; }
			set
			{
				if (_LogDisableFilePath != value)
				{
					_LogDisableFilePath = value;
					NotificationExtensions.Notify(PropertyChanged, () => LogDisableFilePath);
				}
			}
		}

		[XmlIgnore]
		public bool LogEnableFilePath
		{
			// Has no field of its own: it reads and writes the negation of _LogDisableFilePath.
			get { return !_LogDisableFilePath; }
			set
			{
				// Writes the backing field directly with no equality check. The LogEnableFilePath
				// notification is raised on every set, even an unchanged one, and no
				// LogDisableFilePath notification is raised.
				_LogDisableFilePath = !value;
				NotificationExtensions.Notify(PropertyChanged, () => LogEnableFilePath);
			}
		}

		[XmlElement("LOG_FILE_PATH_FIRST")]
		public bool LogFilePathFirst
		{
			get { return _LogFilePathFirst; }
			set
			{
				if (_LogFilePathFirst != value)
				{
					_LogFilePathFirst = value;
					NotificationExtensions.Notify(PropertyChanged, () => LogFilePathFirst);
				}
			}
		}

		[XmlElement("REQUIRE_LOGON")]
		public bool RequireLogon
		{
			get { return _RequireLogon; }
			set
			{
				if (_RequireLogon != value)
				{
					_RequireLogon = value;
					NotificationExtensions.Notify(PropertyChanged, () => RequireLogon);
				}
			}
		}

		[XmlElement("INDEX_EXTENSION")]
		public string IndexExtension
		{
			get { return _IndexExtension; }
			set
			{
				if (_IndexExtension != value)
				{
					_IndexExtension = value;
					NotificationExtensions.Notify(PropertyChanged, () => IndexExtension);
					// Output is recalculated after the notification, and only when a root is
					// attached.
					SettingsRoot?.CalculateOutput();
				}
			}
		}

		[XmlElement("BATCH_EXTENSION")]
		public string BatchExtension
		{
			get { return _BatchExtension; }
			set
			{
				if (_BatchExtension != value)
				{
					_BatchExtension = value;
					NotificationExtensions.Notify(PropertyChanged, () => BatchExtension);
					SettingsRoot?.CalculateOutput();
				}
			}
		}

		[XmlElement("INDEX_INTERVAL")]
		public string IndexInterval
		{
			get { return _IndexInterval; }
			set
			{
				if (_IndexInterval != value)
				{
					_IndexInterval = value;
					NotificationExtensions.Notify(PropertyChanged, () => IndexInterval);
					SettingsRoot?.CalculateOutput();
				}
			}
		}

		[XmlElement("BATCH_INTERVAL")]
		public int BatchInterval
		{
			get { return _BatchInterval; }
			set
			{
				if (_BatchInterval != value)
				{
					_BatchInterval = value;
					NotificationExtensions.Notify(PropertyChanged, () => BatchInterval);
					SettingsRoot?.CalculateOutput();
				}
			}
		}

		[XmlElement("INDEX_IDFIELD")]
		public int IndexIdfield
		{
			get { return _IndexIdfield; }
			set
			{
				// The equality test uses the incoming value before it is clamped. With the field
				// already -1, setting 7 against a field count of 5 still passes the test, stores
				// -1 again and notifies.
				if (_IndexIdfield != value)
				{
					// Strictly greater than the field count is rejected. With 5 fields, 5 is kept
					// and 6 becomes -1. Negative values are not checked, and nothing is checked
					// while SettingsRoot is null.
					if (SettingsRoot != null && value > SettingsRoot.ConfigFile.Job.Index.FieldCount)
					{
						value = -1;
					}
					_IndexIdfield = value;
					NotificationExtensions.Notify(PropertyChanged, () => IndexIdfield);
					SettingsRoot?.CalculateOutput();
				}
			}
		}

		[XmlElement("BATCH_IDFIELD")]
		public int BatchIdfield
		{
			get { return _BatchIdfield; }
			set
			{
				if (_BatchIdfield != value)
				{
					// Uses the same bound as IndexIdfield, the job's index field count, and the
					// same -1 replacement.
					if (SettingsRoot != null && value > SettingsRoot.ConfigFile.Job.Index.FieldCount)
					{
						value = -1;
					}

					_BatchIdfield = value;
					NotificationExtensions.Notify(PropertyChanged, () => BatchIdfield);
					SettingsRoot?.CalculateOutput();
				}
			}
		}

		[XmlElement("INDEX_SOURCE")]
		public string IndexSource
		{
			get { return _IndexSource; }
			set
			{
				if (_IndexSource != value)
				{
					_IndexSource = value;
					NotificationExtensions.Notify(PropertyChanged, () => IndexSource);
					SettingsRoot?.CalculateOutput();
				}
			}
		}

		[XmlElement("BATCH_SOURCE")]
		public string BatchSource
		{
			get { return _BatchSource; }
			set
			{
				if (_BatchSource != value)
				{
					_BatchSource = value;
					NotificationExtensions.Notify(PropertyChanged, () => BatchSource);
					SettingsRoot?.CalculateOutput();
				}
			}
		}

		[XmlElement("SHOW_LOG")]
		public bool ShowLog
		{
			get { return _ShowLog; }
			set
			{
				if (_ShowLog != value)
				{
					_ShowLog = value;
					NotificationExtensions.Notify(PropertyChanged, () => ShowLog);
				}
			}
		}

		[XmlElement("TRANSFORM_LOG")]
		public string TransformLog
		{
			get { return _TransformLog; }
			set
			{
				if (_TransformLog != value)
				{
					_TransformLog = value;
					NotificationExtensions.Notify(PropertyChanged, () => TransformLog);
				}
			}
		}

	
		/// <summary>
		/// Not written to XML. It is set through LogEncodingInt, or directly by code that assigns
		/// it.
		/// </summary>
		[XmlIgnore]
		public Encoding LogEncoding
		{
			get { return _LogEncoding; }
			set
			{
				if (_LogEncoding != value)
				{
					_LogEncoding = value;
					NotificationExtensions.Notify(PropertyChanged, () => LogEncoding);
				}
			}
		}

	
		[XmlElement("LOG_ENCODING")]
		public int LogEncodingInt
		{
			get { return _LogEncodingInt; }
			set
			{
				// Only a changed number runs the mapping, so the default 0 leaves the default
				// encoding in place.
				if (value != _LogEncodingInt)
				{
					_LogEncodingInt = value;
					// Numbers outside 0 to 6 are stored in _LogEncodingInt but leave LogEncoding
					// unchanged. Any notification comes from the LogEncoding setter, and none is
					// raised for LogEncodingInt itself.
					switch (_LogEncodingInt)
					{
						case 0:
							LogEncoding = Encoding.Default;
							break;
						case 1:
							LogEncoding = Encoding.ASCII;
							break;
						case 2:
							LogEncoding = Encoding.UTF8;
							break;
						case 3:
							LogEncoding = Encoding.Unicode;
							break;
						case 4:
							LogEncoding = Encoding.BigEndianUnicode;
							break;
						case 5:
							LogEncoding = Encoding.UTF32;
							break;
						case 6:
							LogEncoding = Encoding.UTF7;
							break;
					}
				}
			}
		}

		[XmlElement("EXPAND_TABLE")]
		public bool ExpandTable
		{
			get { return _ExpandTable; }
			set
			{
				if (_ExpandTable != value)
				{
					_ExpandTable = value;
					NotificationExtensions.Notify(PropertyChanged, () => ExpandTable);
				}
			}
		}

		[XmlArray("USER_LIST")]
		[XmlArrayItem("USER")]
		public ObservableCollection<string> UserList
		{
			get
			{
				// The getter never returns null. It creates an empty collection on first read,
				// including after null was assigned, and raises no notification when it does.
				if (_UserList == null)
				{
					_UserList = new ObservableCollection<string>();
				}
				return _UserList;
			}
			set
			{
				// Reference comparison: replacing the collection notifies, while adding or
				// removing items raises only the collection's own events.
				if (_UserList != value)
				{
					_UserList = value;
					NotificationExtensions.Notify(PropertyChanged, () => UserList);
				}
			}
		}

		/// <summary>
		/// Excluded from XML and raises only its own notification, with no output recalculation.
		/// </summary>
		[XmlIgnore]
		public string OutputPreview
		{
			get { return _OutputPreview; }
			set
			{
				if (_OutputPreview != value)
				{
					_OutputPreview = value;
					NotificationExtensions.Notify(PropertyChanged, () => OutputPreview);
				}
			}
		}


		/// <summary>
		/// Initializers for these fields run at construction, before any setter, so the defaults
		/// apply whenever a value is never set.
		/// </summary>
		private string _BatchLogIdField = string.Empty;

		private string _BatchLogTable = string.Empty;

		/// <summary>
		/// Defaults to a comma, and LogQuotes and LogBatchInfo below default to true, unlike the
		/// other bools, which start false.
		/// </summary>
		private string _ColumnDelimiter = ",";

		private bool _LogQuotes = true;

		private bool _LogBatchInfo = true;
		private string _IndexExtension = "Default";
		private string _BatchExtension = "Default";
		/// <summary>
		/// Held as a string, while BatchInterval is an int.
		/// </summary>
		private string _IndexInterval = "0";
		/// <summary>
		/// -1 is both the starting value and what the id-field setters store for out-of-range
		/// numbers.
		/// </summary>
		private int _IndexIdfield = -1;
		private int _BatchIdfield = -1;
		private string _IndexSource = string.Empty;
		private string _BatchSource = string.Empty;

		private string _TransformLog = string.Empty;

		/// <summary>
		/// Matches LogEncodingInt's starting value of 0, which maps to Encoding.Default, so the two
		/// agree before any value is set.
		/// </summary>
		private Encoding _LogEncoding = Encoding.Default;

		private string _OutputPreview = "";

	}
}
