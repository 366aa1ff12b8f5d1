/*
 * Holds machine-wide application settings such as folders, viewer, character set and security
 * options, for editing and binding. Most fields are initialized from Reg32 lookups when an
 * instance is created, before the constructor body runs. The constructor then loads the admin
 * password and decrypts it when it is Base64. Folder getters fall back lazily to defaults derived
 * from ConfigFolder and cache them. Setters raise PropertyChanged through OnPropertyChanged or
 * Notify, and nothing here writes values back to Reg32.
 */
using System;
using Simple.FileFunctions;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;

namespace Simple.Settings
{
    public class Globals : SettingsBase, INotifyPropertyChanged
    {
        public Globals()
        {
            // This goes through the AdminPW setter, whose notification fires before any subscriber
            // can be attached. Decryption then writes the field directly.
            AdminPW = Reg32.GetLMSetting("JalnoNix", "Security", "AdminPW");
            if(Strings.IsBase64String(_AdminPW))
                _AdminPW = EncryptionUtility.DecryptString(ref _AdminPW);
            // The confirmation starts equal to the loaded password, so an unedited pair matches.
            _AdminPWConfirm = _AdminPW;
        }

        /// <summary>
        /// Static, so it is read once when the type is first used and shared by all instances.
        /// </summary>
        public static string installPath = Reg32.GetDefaultFolder("Install");
        private bool _IsOEM;
        /// <summary>
        /// Exposed only through a getter, so callers fill or clear this same collection rather than
        /// replacing it.
        /// </summary>
        private ObservableCollection<string> _JalnoNixJobs = new ObservableCollection<string>();

        public ObservableCollection<string> JalnoNixJobs
        {
            get
            {
                return _JalnoNixJobs;
            }
        }

        private string _SelectedJob = string.Empty;
        public string SelectedJob
        {
            get
            {
                return _SelectedJob;
            }
            set
            {
                if (value != _SelectedJob)
                {
                    _SelectedJob = value;
                    OnPropertyChanged("SelectedJob");
                }
            }
        }

        /// <summary>
        /// SelectedViewer maps the stored code to a two-choice index. Stored 4 reads as 0 and any
        /// other stored value reads as 1. Setting 0 stores 4 and any other index stores 2. With the
        /// default "4" the index is 0.
        /// </summary>
        private int _SelectedViewer = Strings.CInt(Reg32.GetLMSetting("JalnoNix", "Misc", "DefaultViewer", "4"), 0);
        public int SelectedViewer
        {
            get
            {
                if (_SelectedViewer == 4)
                    return 0;
                else
                    return 1;
            }
            set
            {
                if (value == 0)
                    _SelectedViewer = 4;
                else
                    _SelectedViewer = 2;
                // Unlike the other setters, this one notifies on every set, even when the value is
                // unchanged.
                OnPropertyChanged("SelectedViewer");
            }
        }
        /// <summary>
        /// Parsed with int.Parse; "0" is used when the setting is absent.
        /// </summary>
        private int _DefaultCharSet = int.Parse(Reg32.GetLMSetting("JalnoNix", "Misc", "CharSet", "0"));
        public int DefaultCharSet
        {
            get { 
                return _DefaultCharSet;
            }
            // The setter raises no change notification.
            set { _DefaultCharSet = value; }
        }

        public Dictionary<int, string> LanguageList
        {
            get
            {
                // A new dictionary is built on each get, so edits to the returned instance are not
                // kept.
                return new Dictionary<int, string>() { 
                    {1,"Default"},{129,"Korean"},{134,"Simplified Chinese"},
                    {136,"Traditional Chinese"},{161,"Greek"},{162,"Turkish"},
                    {177,"Hebrew"},{178,"Arabic"},{186,"Baltic"},
                    {204,"Russian"},{222,"Thai"},{238,"Eastern European"},
                    {0,"Western European"}};
            }

        }

        public bool IsOEM
        {
            get
            {
                // Re-read from the registry on each get. Any OEM name other than "JalnoNix",
                // compared ignoring case, counts as OEM.
                if (string.Compare(Reg32.GetOEMName("JalnoNix"), "JalnoNix", true) == 0)
                    _IsOEM = false;
                else
                    _IsOEM = true;
                return _IsOEM;
            }
        }

        private string _ConfigFolder = Reg32.GetDefaultFolder("Config");
        public string ConfigFolder
        {
            get
            {
                // When the Config folder setting is empty, per-machine installs use c:\Images and
                // per-user installs use the user's Personal folder. The fallback is cached without
                // a change notification.
                if (string.IsNullOrEmpty(_ConfigFolder))
                    _ConfigFolder = InstallScope.IsPerMachine ? @"c:\Images" : System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                return _ConfigFolder;
            }
            set
            {
                if (value != _ConfigFolder)
                {
                    _ConfigFolder = value;
                    OnPropertyChanged("ConfigFolder");
                }
            }
        }

        private string _InputFolder = Reg32.GetDefaultFolder("Input");
        public string InputFolder
        {
            get
            {
                // Derived from ConfigFolder on first read, so ConfigFolder c:\Images gives
                // c:\Images\Input. Once cached, it does not follow later changes to ConfigFolder.
                if (string.IsNullOrEmpty(_InputFolder))
                    _InputFolder = Path.Combine(ConfigFolder, @"Input");
                return _InputFolder;
            }
            set
            {
                if (value != _InputFolder)
                {
                    _InputFolder = value;
                    OnPropertyChanged("InputFolder");
                }
            }
        }

        private string _OutputFolder = Reg32.GetDefaultFolder("Output");
        public string OutputFolder
        {
            get
            {
                // Same lazy fallback as InputFolder, under an "Output" subfolder.
                if (string.IsNullOrEmpty(_OutputFolder))
                    _OutputFolder = Path.Combine(ConfigFolder, @"Output");
                return _OutputFolder;
            }
            set
            {
                if (value != _OutputFolder)
                {
                    _OutputFolder = value;
                    OnPropertyChanged("OutputFolder");
                }
            }
        }

        private string _LogFolder = Reg32.GetDefaultFolder("Log");
        public string LogFolder
        {
            get
            {
                // Same lazy fallback, under a "Logs" subfolder of ConfigFolder.
                if (string.IsNullOrEmpty(_LogFolder))
                    _LogFolder = Path.Combine(ConfigFolder, @"Logs");
                return _LogFolder;
            }
            set
            {
                if (value != _LogFolder)
                {
                    _LogFolder = value;
                    OnPropertyChanged("LogFolder");
                }
            }
        }

        private string _BackupFolder = Reg32.GetDefaultFolder("Backup");
        public string BackupFolder
        {
            get
            {
                // Same lazy fallback, under a "Backup" subfolder of ConfigFolder.
                if (string.IsNullOrEmpty(_BackupFolder))
                    _BackupFolder = Path.Combine(ConfigFolder, @"Backup");
                return _BackupFolder;
            }
            set
            {
                if (value != _BackupFolder)
                {
                    _BackupFolder = value;
                    OnPropertyChanged("BackupFolder");
                }
            }
        }

        private string _TempFolder = Reg32.GetDefaultFolder("Temp");
        public string TempFolder
        {
            get
            {
                // Unlike the other folders, the fallback is a fixed path rather than one under
                // ConfigFolder.
                if (string.IsNullOrEmpty(_TempFolder))
                    _TempFolder = @"c:\Temp";
                return _TempFolder;
            }
            set
            {
                if (value != _TempFolder)
                {
                    _TempFolder = value;
                    OnPropertyChanged("TempFolder");
                }
            }
        }

        /// <summary>
        /// Read with Strings.CBool from the stored text; "0" is used when the setting is absent.
        /// </summary>
        private bool _GuidBatchNames = Strings.CBool(Reg32.GetLMSetting("JalnoNix", "Misc", "GUIDBatchNames", "0"));
        public bool GuidBatchNames
        {
            get
            {
                return _GuidBatchNames;
            }
            set
            {
                if (_GuidBatchNames != value)
                {
                    _GuidBatchNames = value;
                    // This raises its event through the Notify extension with a property
                    // expression, not through OnPropertyChanged.
                    PropertyChanged.Notify(() => this.GuidBatchNames);
                }
            }
        }

        private string _AdminPW = string.Empty;
        public string AdminPW
        {
            get
            {
                return _AdminPW;
            }
            set
            {
                if (value != _AdminPW)
                {
                    _AdminPW = value;
                    OnPropertyChanged("AdminPW");
                }
            }
        }

        private string _AdminPWConfirm = string.Empty;
        public string AdminPWConfirm
        {
            get
            {
                return _AdminPWConfirm;
            }
            set
            {
                if (value != _AdminPWConfirm)
                {
                    _AdminPWConfirm = value;
                    OnPropertyChanged("AdminPWConfirm");
                }
            }
        }

        private bool _DisableSend = Strings.CBool(Reg32.GetLMSetting("JalnoNix", "Security", "DisableSend", "0"));
        public bool DisableSend
        {
            get
            {
                return _DisableSend;
            }
            set
            {
                if (value != _DisableSend)
                {
                    _DisableSend = value;
                    OnPropertyChanged("DisableSend");
                }
            }
        }

        private int _MakePermanent = Strings.CInt(Reg32.GetLMSetting("JalnoNix", "Security", "MakePermanent", "0"), 0);
        public int MakePermanent
        {
            get
            {
                return _MakePermanent;
            }
            set
            {
                if (value != _MakePermanent)
                {
                    _MakePermanent = value;
                    OnPropertyChanged("MakePermanent");
                }
            }
        }

        private bool _ShowOpen = Strings.CBool(Reg32.GetLMSetting("JalnoNix", "DefaultFolders", "ShowOpen", "0"));
        public bool ShowOpen
        {
            get
            {
                return _ShowOpen;
            }
            set
            {
                if (value != _ShowOpen)
                {
                    _ShowOpen = value;
                    OnPropertyChanged("ShowOpen");
                }
            }
        }

        private bool _SetDisplayPDFInReader = Strings.CBool(Reg32.GetLMSetting("JalnoNix", "Misc", "UsePDFApp", "0"));
        public bool SetDisplayPDFInReader
        {
            get
            {
                return _SetDisplayPDFInReader;
            }
            set
            {
                if (value != _SetDisplayPDFInReader)
                {
                    _SetDisplayPDFInReader = value;
                    OnPropertyChanged("SetDisplayPDFInReader");
                }
            }
        }


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // The delegate is copied to a local first, so a handler removed on another thread
            // between the check and the call cannot cause a null invocation.
            PropertyChangedEventHandler propertyChangedHandler = PropertyChanged;
            if (propertyChangedHandler != null)
                propertyChangedHandler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
