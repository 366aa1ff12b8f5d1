using Simple.ControlLibrary;
using Simple.ControlLibrary.Wizard.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for WizardPage1.xaml
    /// </summary>
    public partial class WizardPage1 : System.Windows.Controls.UserControl
    {
        public WizardPage1()
        {
            InitializeComponent();
            ApplyText();
            ToolTips.LanguageChanged += OnLanguageChanged;
            // Detaches on unload so the static LanguageChanged event does not keep this control
            // alive or update it after it leaves the screen.
            Unloaded += (s, e) => ToolTips.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            ApplyText();
        }

        private void ApplyText()
        {
            var mode = Simple.FileFunctions.Reg32.GetOEMName("JalnoNix");
            // Only the "TelreFen" OEM name shows the document type caption and hides the combo box,
            // forcing its selection to the first item.
            if (mode == "TelreFen")
            {
                TextBlock_Integrated.Text = ToolTips.GetString("Caption_Page1DocumentType");
                ComboBox_Integrated.SelectedIndex = 0;
                ComboBox_Integrated.Visibility = System.Windows.Visibility.Hidden;
            }
            // The instructions resource takes the OEM name as placeholder {0}; rerun on every
            // language change so the text follows the chosen language.
            Instructions.Text = string.Format(ToolTips.GetString("Instructions_Page1"), mode);
        }
    }

    /// <summary>
    /// This class is the VM for the WizardPage1.xaml
    /// </summary>
    public class WizardPage1VM : WizardStepViewModelBase<UserSettings>
    {
        #region Constructor

        private bool _OptionSelected; // Track Select Routing Option state
        private RouteOptionGroupViewModel<WizardType> _WizardTypes;

        private List<RouteOptionViewModel<WizardType>> routeOptions = new List<RouteOptionViewModel<WizardType>>();

        /// <summary>
        /// Constructor to set preselected controls e.g. CurrentStep
        /// 
        /// This page needs to be the first page in each route, so for you newbies, always check this IsCurrentStep = true.
        /// </summary>
        public WizardPage1VM(UserSettings u) : base(u)
        {
            // Must stay true because this page has to be the first page of every route.
            this.IsCurrentStep = true; // Loads This page when the wizard loads
            // Applies the saved tooltip language at startup; it is empty when no config file is
            // present.
            ToolTips.SetLanguage(ToolTipLanguage);
        }
        #endregion

        #region UI Bindings
        public ReadOnlyCollection<ToolTipLanguage> ToolTipLanguages => ToolTips.AvailableLanguages;

        public string ToolTipLanguage
        {
            get
            {
                // Returns empty while no settings or config file is loaded, so the language combo
                // shows no selection.
                if (BusinessObject == null || BusinessObject.ConfigFile == null)
                    return string.Empty;
                return BusinessObject.ConfigFile.Job.Advanced.ToolTipLanguage;
            }
            set
            {
                if (BusinessObject == null || BusinessObject.ConfigFile == null)
                    return;
                // Skips unchanged values so SetLanguage and the change notice do not fire again
                // when the binding writes back.
                if (BusinessObject.ConfigFile.Job.Advanced.ToolTipLanguage == value)
                    return;
                BusinessObject.ConfigFile.Job.Advanced.ToolTipLanguage = value;
                ToolTips.SetLanguage(value);
                OnPropertyChanged(nameof(ToolTipLanguage));
            }
        }

        #endregion

        public override string DisplayName
        {
            get
            {
                return string.Format(@"{0} Settings Wizard", BusinessObject.AppName);
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }

        public override bool IsValid()
        {
            // False until an input type is picked or restored from a loaded config, which holds
            // the wizard on this page.
            return _OptionSelected;
        }

        /// <summary>
        /// This class returns the logic for displaying the Routing Options if any
        /// </summary>
        public RouteOptionGroupViewModel<WizardType> WizardTypes
        {
            get
            {
                // Builds the options lazily on first binding, so CreateOptions runs against the
                // BusinessObject at that point.
                if (_WizardTypes == null)
                    CreateOptions();

                return _WizardTypes;
            }
        }

        /// <summary>
        /// This method allows the changing of Routing steps for selected option
        /// </summary>
        private void ConfigureRouting()
        {
            // A fresh list is built on each call; earlier option objects stay in the
            // ReadOnlyCollection held by _WizardTypes.
            routeOptions = new List<RouteOptionViewModel<WizardType>>();
            RouteOptionViewModel<WizardType> option = null; // Temp variable
            // Scanner route hides the folder and email pages; the second argument is the option's
            // position, 0 to 3.
            option = new RouteOptionViewModel<WizardType>(WizardType.Scanner, 0)
            {
                ViewTypesToSkip = new List<Type>() { typeof(WizardFileInput), typeof(WizardEmail) }
            };
            if (BusinessObject.WizType == WizardType.Scanner)
                option.IsSelected = true;
            else
                option.IsSelected = false;
            routeOptions.Add(option);

            option = new RouteOptionViewModel<WizardType>(WizardType.Folder, 1)
            {
                ViewTypesToSkip = new List<Type>() { typeof(WizardScanner), typeof(WizardEmail) }
            };
            if (BusinessObject.WizType == WizardType.Folder)
                option.IsSelected = true;
            else
                option.IsSelected = false;
            routeOptions.Add(option);

            // Email route skips only the scanner page, so the folder input page stays in its
            // route.
            option = new RouteOptionViewModel<WizardType>(WizardType.Email, 2)
            {
                ViewTypesToSkip = new List<Type>() { typeof(WizardScanner) }
            };
            if (BusinessObject.WizType == WizardType.Email)
                option.IsSelected = true;
            else
                option.IsSelected = false;
            routeOptions.Add(option);

            // Multi-thread skips no pages, so every input page remains in the route.
            option = new RouteOptionViewModel<WizardType>(WizardType.Multi, 3)
            {
                ViewTypesToSkip = new List<Type>() { }
            };
            if (BusinessObject.WizType == WizardType.Multi)
                option.IsSelected = true;
            else
                option.IsSelected = false;
            routeOptions.Add(option);

            // Wire an event
            foreach (var op in routeOptions)
                op.PropertyChanged += this.OptionChanged;

            List<IRouteOption> list = new List<IRouteOption>();
            for (int i = 0; i < routeOptions.Count; i++)
                list.Add(routeOptions[i]);
            // Passes the new options to the base class so the wizard recomputes which pages each
            // route skips.
            SetRouteOptionGroup(list);
        }

        public void ApplyLicenseOptions()
        {
            if (_WizardTypes == null)
                return;

            foreach (RouteOptionViewModel<WizardType> routeOption in _WizardTypes.RouteOptionViewModels)
            {
                if (routeOption.GetValue().Equals(WizardType.Email))
                {
                    // Email stays enabled for a config already set to Email even without a
                    // license, so an existing job is not locked out of its own input type.
                    routeOption.IsEnabled = BusinessObject.EmailLicensed || BusinessObject.WizType == WizardType.Email;
                    // The reason is cleared when enabled so no stale license message shows.
                    routeOption.DisabledReason = routeOption.IsEnabled ? null : "Importing from email is not included in this license." + Environment.NewLine + "Contact your reseller to add it.";
                }
            }
        }

        public void CreateOptions()
        {
            ConfigureRouting();// Configure routing initially
            string groupName = "Input Type";// Name of the RouteOptionGroupViewModel
            _WizardTypes = new RouteOptionGroupViewModel<WizardType>(groupName)
            {
                RouteOptionViewModels = new ReadOnlyCollection<RouteOptionViewModel<WizardType>>(routeOptions)
            };

            // Restores the saved input type; ConfigType codes are Scanner 0, Folder 1, MultiThread
            // 2, Email 3, matching OptionChanged.
            if (BusinessObject.IsConfigFileLoaded)
            {
                // This method will look for any routing options that applied and update them
                foreach (RouteOptionViewModel<WizardType> routeOption in routeOptions)
                {
                    // Matches on DisplayName text, so these strings must equal the option names,
                    // such as "Multi" for MultiThread.
                    if (routeOption.DisplayName == "Folder" && BusinessObject.WizType == WizardType.Folder)
                    {
                        routeOption.IsSelected = true;
                        _OptionSelected = true;
                        // OptionChanged rebuilds routeOptions through ConfigureRouting while this loop is
                        // still running over the old list; the loop keeps going over the old list
                        // it began with.
                        OptionChanged(routeOption, null); // Run this method to recalculate the route options.
                        BusinessObject.ConfigFile.Job.ConfigType = 1;
                    }
                    if (routeOption.DisplayName == "Scanner" && BusinessObject.WizType == WizardType.Scanner)
                    {
                        routeOption.IsSelected = true;
                        _OptionSelected = true;
                        OptionChanged(routeOption, null); // Run this method to recalculate the route options.
                        BusinessObject.ConfigFile.Job.ConfigType = 0;
                    }
                    if (routeOption.DisplayName == "Email" && BusinessObject.WizType == WizardType.Email)
                    {
                        routeOption.IsSelected = true;
                        _OptionSelected = true;
                        OptionChanged(routeOption, null); // Run this method to recalculate the route options.
                        BusinessObject.ConfigFile.Job.ConfigType = 3;
                    }
                    if (routeOption.DisplayName == "Multi" && BusinessObject.WizType == WizardType.Multi)
                    {
                        routeOption.IsSelected = true;
                        _OptionSelected = true;
                        OptionChanged(routeOption, null); // Run this method to recalculate the route options.
                        BusinessObject.ConfigFile.Job.ConfigType = 2;
                    }
                }
            }
            else
            {
                _OptionSelected = false;
                // With no config loaded, the first option is cleared so nothing appears picked.
                WizardTypes.RouteOptionViewModels[0].IsSelected = false;
            }

            // Applied last so the license state covers the options built just above.
            ApplyLicenseOptions();
        }

        /// <summary>
        /// This method displays the current state of the option.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OptionChanged(object sender, PropertyChangedEventArgs e)
        {
            var routeOption = sender as RouteOptionViewModel<WizardType>; // Me thinks sender is the RouteOptionViewModel<T>.

            // Deselect events are ignored; only the newly selected option updates the settings.
            if (routeOption.IsSelected)
            {

                // WizType has to be stored before ConfigureRouting, which reads it to set each
                // option's IsSelected.
                BusinessObject.WizType = routeOption.GetValue(); // Save the route option
                                                                // Setup the Model for routing

                // Modify Routing here. 
                ConfigureRouting(); // Call the configure routing method
                switch (BusinessObject.WizType)
                {
                    case WizardType.Folder:
                        BusinessObject.ConfigFile.Job.Batch.ScanInput = false;
                        BusinessObject.ConfigFile.Job.ConfigType = 1;
                        break;
                    case WizardType.Scanner:
                        BusinessObject.ConfigFile.Job.Batch.ScanInput = true;
                        BusinessObject.ConfigFile.Job.ConfigType = 0;
                        break;
                    case WizardType.Email:
                        BusinessObject.ConfigFile.Job.Batch.ScanInput = false;
                        BusinessObject.ConfigFile.Job.ConfigType = 3;
                        break;
                    case WizardType.Multi:
                        BusinessObject.ConfigFile.Job.Batch.ScanInput = true;
                        BusinessObject.ConfigFile.Job.ConfigType = 2;
                        break;
                }

                _OptionSelected = true; // This Passes "IsValid" check 
                // Only Email and MultiThread can keep the email batch flags; every other route
                // clears all three.
                if (BusinessObject.WizType != WizardType.Multi && BusinessObject.WizType != WizardType.Email)
                {
                    BusinessObject.ConfigFile.Job.Batch.EmailAttachments = false;
                    BusinessObject.ConfigFile.Job.Batch.EmailBody = false;
                    BusinessObject.ConfigFile.Job.Batch.EmailHtml = false;
                }
                // Enable file page if file type is selected only
                if (routeOption.DisplayName == WizardType.Folder.ToString())
                    BusinessObject.IsFileTypesEnabled = true;
                else
                    BusinessObject.IsFileTypesEnabled = false;

                // Makes the wizard model rebuild its page lists for the new route.
                BusinessObject.WizModel.RecalculateLists(false); // Ensure routes are re-evaluated.


                // Writes the config once if it has not been saved yet, so a new job gets a file as
                // soon as its input type is chosen.
                if (BusinessObject.IsConfigFileSaved == false)
                    BusinessObject.SaveConfigFile(BusinessObject.ConfigFilePath, true);
            }
        }
    }
}
