/*
 * Provides the setup wizard's license check and several of its steps. SimpleProgramLicense loads
 * the registration assembly from the application folder. It picks a license file and password pair
 * for the chosen program, then reads the resulting license into a status and feature flags.
 * WizardRegisterVM opens that registration once when its step loads, and WizardPassword accepts
 * the user only after a typed password matches. The remaining step views and view models set their
 * text and titles, and decide whether the wizard may move on.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SimpleRegister;
using System.Security.Cryptography;
using System.Reflection;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Resources;
using Microsoft.Win32;
using Simple.ControlLibrary;
using Simple.ControlLibrary.Wizard.Models;
using Simple.Settings;
using Simple.FileFunctions;
// The registration DLL's own enums, not 004's of the same names.
using SimpleProgram = SimpleRegister.SimpleProgram;
using LicenseType = SimpleRegister.LicenseType;


namespace Simple.Wizard
{
    /// <summary>
    /// Wraps one registration object for one program. The constructor does all the work, so Status
    /// and the flags are settled once it returns unless CheckLicense is called again. The flags are
    /// only ever set to true, so a repeated check can add flags but never clear them.
    /// </summary>
    public class SimpleProgramLicense : IDisposable
    {
        /// <summary>
        /// Null when the program's license file is missing; both public methods check for that and
        /// then do nothing.
        /// </summary>
        private IRegObject fRegister;
        private SimpleProgram _ProgramName;
        /// <summary>
        /// Keeps its default value when no license file was found, because CheckLicense then skips
        /// the mapping entirely.
        /// </summary>
        private LicenseStatus _Status;
        private bool _IsActivated;
        public bool IsServer = false;
        public bool IsOCR = false;
        public bool IsFull = false;
        public bool IsTrial = false;
        private string AssemblyPath = string.Empty;
        /// <summary>
        /// Read from the registry when the object is created; a caller-given folder replaces it
        /// only when that folder exists.
        /// </summary>
        private string InstallPath = Reg32.GetDefaultFolder("Install");
        private string _RegFile = string.Empty;
        public String RegFile
        {
            get { return _RegFile; }
        }
        public SimpleProgram ProgramName
        {
            get
            {
                return _ProgramName;
            }
        }
        public LicenseStatus Status
        {
            get
            {
                return _Status;
            }
        }
        public Boolean IsActivated
        {
            get { return _IsActivated; }
        }
        public SimpleProgramLicense(SimpleProgram ProgramID, string InstallDir = "")
        {
            _ProgramName = ProgramID;
            if (!string.IsNullOrEmpty(InstallDir) && Directory.Exists(InstallDir))
                InstallPath = InstallDir;
            if (string.IsNullOrEmpty(InstallPath))
                InstallPath = Reg32.GetDefaultFolder("Install");
            // now as a DLL, not an OCX
            AssemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SimpleRegister.Net.dll");
            // The assembly is loaded by path from the application's base folder and its type is
            // created by name. The DLL must therefore sit beside the executable, and a missing
            // file makes LoadFrom throw out of the constructor.
            Assembly CustomAssembly = Assembly.LoadFrom(AssemblyPath);
            fRegister = (IRegObject)CustomAssembly.CreateInstance("SimpleRegister.RegObject");
            string CommonFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Imaging");
            // Each program gets its own license file name and password pair. A program not listed
            // here skips SetLicenseParams, leaving RegFile empty, and CheckLicense then queries
            // the registration object as loaded.
            switch (ProgramID)
            {
                case SimpleProgram.SimpleBackup:
                    SetLicenseParams("scseng04.dll", "<BACKUP_MAIN_PASSWORD>", "<BACKUP_GLOBAL_PASSWORD>");
                    break;
                case SimpleProgram.JalnoNix:
                    SetLicenseParams("seeng03.dll", "<INDEX_MAIN_PASSWORD>", "<INDEX_GLOBAL_PASSWORD>");
                    break;
                case SimpleProgram.SimpleView:
                    // The newest engine file found wins: 09 before 08, then 07, which is taken
                    // without checking that it exists. SetLicenseParams resolves the chosen bare
                    // name under the program's own subfolder, not under the folder tested here.
                    if (File.Exists(Path.Combine(CommonFolder, "JalnoNix\\sieng09.dll")))
                    {
                        SetLicenseParams("sieng09.dll", "<VIEW09_MAIN_PASSWORD>", "<VIEW09_GLOBAL_PASSWORD>");
                    }
                    else if (File.Exists(Path.Combine(CommonFolder, "JalnoNix\\sieng08.dll")))
                    {
                        SetLicenseParams("sieng08.dll", "<VIEW08_MAIN_PASSWORD>", "<VIEW08_GLOBAL_PASSWORD>");
                    }
                    else
                    {
                        SetLicenseParams("sieng07.dll", "<VIEW07_MAIN_PASSWORD>", "<VIEW07_GLOBAL_PASSWORD>");
                    }
                    break;
                case SimpleProgram.SimpleDraw:
                    SetLicenseParams("lieng01.dll", "<DRAW_MAIN_PASSWORD>", "<DRAW_GLOBAL_PASSWORD>");
                    break;
                case SimpleProgram.SimpleQueue:
                    SetLicenseParams("sqbeng03.dll", "<QUEUE_MAIN_PASSWORD>", "<QUEUE_GLOBAL_PASSWORD>");
                    break;
                case SimpleProgram.SimpleQC:
                    string DLLname = "sqceng04.dll";
                    string DLLpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Imaging\\SimpleQC");
                    // Prefers the engine file in the program's own shared folder, then the one in
                    // the viewer's folder. A full path returned here bypasses the folder building
                    // in SetLicenseParams.
                    DLLpath = Files.WhichFileExists(Path.Combine(DLLpath, DLLname), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Imaging\\SimpleView\\" + DLLname), "");
                    SetLicenseParams(DLLpath, "<QC_MAIN_PASSWORD>", "<QC_GLOBAL_PASSWORD>");
                    break;
                case SimpleProgram.SimpleExport:
                    SetLicenseParams("sseng04.dll", "<EXPORT_MAIN_PASSWORD>", "<EXPORT_GLOBAL_PASSWORD>");
                    break;
            }
            // Runs after SetLicenseParams, so the registration object already has its file name
            // and passwords when it is queried.
            CheckLicense();
        }
        /// <summary>
        /// Points the registration object at its license file. A full path is used unchanged. A
        /// bare name is placed under common application data, in a subfolder named after the
        /// program's executable; for example, program string X with sieng08.dll gives
        /// &lt;CommonAppData&gt;\&lt;vendor folder&gt;\X\sieng08.dll. If that file is absent, the
        /// registration object is dropped and nothing else is set.
        /// </summary>
        private void SetLicenseParams(string regFileOrPath, string MainPW, string GlobalPW)
        {
            // _ProgramName is passed by reference, so this call may change it. The returned string
            // names both the shared subfolder and the executable.
            string CurEXE = fRegister.GetProgramString(ref _ProgramName);
            string PrgName = CurEXE + ".exe";
            if (Files.IsFullPath(regFileOrPath))
            {
                _RegFile = regFileOrPath;
            }
            else
                _RegFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Imaging"), CurEXE + "\\" + regFileOrPath);
            if (!File.Exists(_RegFile))
            {
                fRegister = null;
                return;
            }
            fRegister.MainLicenseFilePassword = MainPW;
            fRegister.GlobalAuthorizationCodePassword = GlobalPW;
            // The version is set only when the executable exists in the install folder; otherwise
            // the registration object keeps whatever version it already had.
            PrgName = Path.Combine(InstallPath, PrgName);
            if (File.Exists(PrgName))
                fRegister.ProgramVersion = Files.GetInfo(PrgName);

            // Order matters: any name containing sieng09vm also contains sieng09, so the vm test
            // must come first. Every name that matches none of the listed engines, including full
            // paths from the SimpleQC case, gets the last code.
            if (regFileOrPath.Contains("sieng09vm"))
                fRegister.FingerPrintOptionsCode = 128;
            else if (regFileOrPath.Contains("sieng09"))
                fRegister.FingerPrintOptionsCode = 50331658;
            else if (regFileOrPath.Contains("sieng08vm") || regFileOrPath.Contains("sieng07vm"))
                fRegister.FingerPrintOptionsCode = 16777344;
            else
                fRegister.FingerPrintOptionsCode = 16512;

            // Uses the RegFile property, which now holds the resolved path rather than the bare
            // name passed in.
            fRegister.MainLicenseFileName = RegFile;
            fRegister.ActiveProgram = ProgramName;
        }
        /// <summary>
        /// Force is passed straight through as the activate-now argument; when there is no license
        /// file, this does nothing.
        /// </summary>
        public void ShowRegistration(Boolean Force)
        {
            bool ActivateNow = Force;
            if (fRegister != null)
                fRegister.Show(ActivateNow);
        }
        /// <summary>
        /// Maps the current license to Status and the feature flags in two passes. The first switch
        /// turns the listed non-activated types into their matching status and treats every other
        /// type as activated. The second pass derives IsActivated again from enum order and sets
        /// the flags for specific edition types.
        /// </summary>
        public void CheckLicense()
        {
            if (fRegister != null)
            {
                try
                {
                    fRegister.CheckRegistration();
                    switch ((int)(fRegister.CurrentLicense))
                    {
                        case (int)LicenseType.Expired: // Expired
                            _Status = LicenseStatus.Expired;
                            break;
                        case (int)LicenseType.Invalid: // Invalid
                            _Status = LicenseStatus.Invalid;
                            break;
                        case (int)LicenseType.TransferredTrial: // Transferred
                            _Status = LicenseStatus.Transferred;
                            break;
                        case (int)LicenseType.Trial: // Trial
                            _Status = LicenseStatus.Trial;
                            break;
                        default:
                            _Status = LicenseStatus.Activated;
                            _IsActivated = true;
                            break;
                    }
                }
                catch
                {
                    // A failed check reports Invalid; the flag logic below still runs with
                    // whatever CurrentLicense holds at that point.
                    _Status = LicenseStatus.Invalid;
                }
                // Relies on enum order: any license type numerically above Trial counts as
                // activated, even where the first switch did not set the flag.
                if ((int)fRegister.CurrentLicense > (int)LicenseType.Trial)
                    _IsActivated = true;
                switch ((int)fRegister.CurrentLicense)
                {
                    case (int)LicenseType.Trial: // Trial
                        IsTrial = true;
                        break;
                    case (int)LicenseType.FullSIEng09:
                        IsFull = true;
                        break;
                    case (int)LicenseType.OCRSQCEng04:
                        IsOCR = true;
                        break;
                    // A server license also implies OCR.
                    case (int)LicenseType.ServerSQCEng04:
                        IsServer = true;
                        IsOCR = true;
                        break;
                }    
            }
        }
        /// <summary>
        /// Only drops the reference to the registration object. WizardRegisterVM disposes it right
        /// after use through a using block.
        /// </summary>
        public void Dispose()
        {
            if (fRegister != null)
                fRegister = null;
            GC.SuppressFinalize(this);
        }
    }
    /// <summary>Interaction logic for WizardPassword.xaml</summary>
    public partial class WizardPassword : Window
    {
        /// <summary>
        /// Stays empty with the parameterless constructor, so an empty entry then matches.
        /// </summary>
        string adminPassword = string.Empty;
        public WizardPassword()
        {
            InitializeComponent();
            if (passwordWizard.Focusable)
                passwordWizard.Focus();
            // Uses logo.ico from the application folder when present; any failure to load it is
            // ignored and the window keeps its default icon.
            try
            {
                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico")))
                {
                    Uri iconUri = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico"));
                    this.Icon = BitmapFrame.Create(iconUri);
                }
            }
            catch { }
        }
        /// <summary>
        /// Chains to the parameterless constructor, so the UI is built before the expected password
        /// is stored.
        /// </summary>
        public WizardPassword(string AdminPassword)
            : this()
        {
            adminPassword = AdminPassword;
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Case-sensitive comparison. A mismatch keeps the window open and shows a message; a
            // match closes it with DialogResult true for the code that showed the dialog.
            if (string.Compare(adminPassword, passwordWizard.Password, false) != 0)
            {
                result.Content = "Wrong password!";
            }
            else
            {
                DialogResult = true;
                this.Close();
            }
        }
    }
    /// <summary>
    /// Interaction logic for WizardRegister.xaml
    /// </summary>
    public partial class WizardRegister : UserControl
    {
        public WizardRegister()
        {
            InitializeComponent();
            // Shown, the step opens the registration.
            Loaded += (s, e) => (DataContext as WizardRegisterVM)?.ShowRegistration();
        }
    }
    public partial class WizardRegisterVM : WizardStepViewModelBase<UserSettings>
    {
        /// <summary>
        /// Set on the first ShowRegistration call, so registration opens at most once per view
        /// model even if Loaded fires again when the step is revisited.
        /// </summary>
        private bool _LicenseChecked;
        private bool _SerialWarned;
        private string _InstructionText = "Enter or edit your serial number(s) here.";

        public WizardRegisterVM(UserSettings u)
            : base(u)
        {
        }

        public override string DisplayName
        {
            get
            {
                return "License Activation";
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }
        public string InstructionText
        {
            get { return _InstructionText; }
            set
            {
                _InstructionText = value;
                OnPropertyChanged("InstructionText");
            }
        }

        /// <summary>
        /// Opens this program's registration, where the licence is activated; once per wizard.
        /// </summary>
        public void ShowRegistration()
        {
            if (_LicenseChecked)
                return;
            _LicenseChecked = true;
            // The license object is built, shown and disposed within this call. It always targets
            // JalnoNix, and its Status is not read here.
            using (SimpleProgramLicense license = new SimpleProgramLicense(SimpleProgram.JalnoNix))
                license.ShowRegistration(true);
        }

        /// <summary>
        /// Never blocks the wizard, whether or not activation succeeded.
        /// </summary>
        public override bool IsValid()
        {
            return true;
        }
    }
    /// <summary>
    /// Interaction logic for WizardFileAssociation.xaml
    /// </summary>
    public partial class WizardFileAssociation : UserControl
    {
        public WizardFileAssociation()
        {
            InitializeComponent();
            // The OEM name is looked up for SimpleView and built into each checkbox label.
            string OEMName = Reg32.GetOEMName("SimpleView");
            chkTiffViewer.Content = "Make " + OEMName + " the default TIFF viewer";
            chkPdfViewer.Content = "Make " + OEMName + " the default PDF viewer";
            chkBrowseWith.Content = "Add 'Browse with " + OEMName + "' to Explorer right-click menu";
            Instructions.Text = "Select your preferred image viewer. Manage file associations and right-click extensions to browse images or launch batch processing jobs from Windows Explorer.";
        }

    }
    public partial class WizardFileAssociationVM : WizardStepViewModelBase<UserSettings>
    {
        public WizardFileAssociationVM(UserSettings u)
            : base(u)
        {
        }

        public override string DisplayName
        {
            get
            {
                return "File Association";
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        public override bool IsValid()
        {
            return true;
        }
    }
    /// <summary>
    /// Interaction logic for WizardFinereader.xaml
    /// </summary>
    public partial class WizardFinereader : UserControl
    {
        public WizardFinereader()
        {
            InitializeComponent();
            Instructions.Text = "Tesseract OCR is included with all versions. FineReader requires an OCR license. Use the application installer to add or remove OCR engine files.";
        }
    }
    public partial class WizardFinereaderVM : WizardStepViewModelBase<UserSettings>
    {
        public WizardFinereaderVM(UserSettings u)
            : base(u)
        {
        }

        public override string DisplayName
        {
            get
            {
                return "OCR Languages";
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        public override bool IsValid()
        {
            // Holds the wizard on this step while the settings object reports a download or an
            // install in progress.
            return !BusinessObject.IsDownloading && !BusinessObject.IsInstalling;
        }
    }
    /// <summary>
    /// Interaction logic for WizardDownload.xaml
    /// </summary>
    public partial class WizardDownload : UserControl
    {
        public WizardDownload()
        {
            InitializeComponent();
            Instructions.Text = "Enter the link provided by the system administrator to configure this installation automatically.";
        }
    }
    public partial class WizardDownloadVM : WizardStepViewModelBase<UserSettings>
    {
        public WizardDownloadVM(UserSettings u)
            : base(u)
        {
        }

        public override string DisplayName
        {
            get
            {
                return "Download Setup File";
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        public override bool IsValid()
        {
            return true;
        }
    }
    /// <summary>
    /// Interaction logic for WizardUpdate.xaml
    /// </summary>
    public partial class WizardUpdate : UserControl
    {
        public WizardUpdate()
        {
            InitializeComponent();
            // The text is built once at construction, so a later change to AppBranding.Name is not
            // shown.
            Instructions.Text = "Enter the update key supplied by support to install a newer build of " + AppBranding.Name + ". Updates are not available without a key.";
        }
    }
    public partial class WizardUpdateVM : WizardStepViewModelBase<UserSettings>
    {
        public WizardUpdateVM(UserSettings u)
            : base(u)
        {
        }

        public override string DisplayName
        {
            get
            {
                return "Software Update";
            }
        }
        public override bool IsValid()
        {
            return true;
        }
    }
}
