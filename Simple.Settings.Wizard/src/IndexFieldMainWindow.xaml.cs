/*
 * Builds and hosts a six-step wizard for creating or editing an index field. The constructor
 * places the index field and database on one shared settings object, and every step view model is
 * built from it, so all pages read and write the same state. Edit mode is chosen from the field's
 * name and changes both how the wizard can finish and how the starting match type is set. When the
 * wizard asks to close, the window records whether it was canceled and closes, leaving IsCanceled
 * for the caller to read.
 */
using Simple.ControlLibrary.Wizard;
using Simple.ControlLibrary.Wizard.Models;
using Simple.ControlLibrary.Wizard.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for IndexFieldMainWindow.xaml
    /// </summary>
    public partial class IndexFieldMainWindow : Window
    {
        /// <summary>
        /// False until ExitWizard runs; after that it is true only if the wizard view model
        /// reported Canceled, so read it once the window has closed.
        /// </summary>
        public bool IsCanceled { get; private set; }
        /// <summary>
        /// Holds the steps and the shared IndexFieldSettings that every page view model below is
        /// built from.
        /// </summary>
        public WizardViewModel<IndexFieldSettings> wizModel;
        public IndexFieldMainWindow(IndexField indexField, Database databaseField)
        {
            // Show tooltips for 10 seconds instead of the default duration.
            try
            {
                // WPF allows OverrideMetadata only once per type, so a second window in the same
                // process throws here; the empty catch lets construction go on with the duration
                // already set.
                ToolTipService.ShowDurationProperty.OverrideMetadata(
                    typeof(System.Windows.DependencyObject),
                    new FrameworkPropertyMetadata(10000));
            }
            catch { }

            InitializeComponent();

            wizModel = new WizardViewModel<IndexFieldSettings>() { };

            wizModel.BusinessObject.IndexField = indexField;
            wizModel.BusinessObject.DatabaseField = databaseField;
            // Back-reference so the settings object can reach the wizard that holds it.
            wizModel.BusinessObject.WizModel = wizModel;
            // A non-empty field name turns on edit mode, which changes how the wizard can finish
            // and how MatchType is set below.
            if(!string.IsNullOrEmpty(wizModel.BusinessObject.IndexField.Name))
            {
                wizModel.BusinessObject.IsEditMode = true;
            }

            // The order of the additions below is the order of the list handed to ProvideSteps,
            // and each step view model shares wizModel.BusinessObject.
            List<CompleteStep<IndexFieldSettings>> steps = new List<CompleteStep<IndexFieldSettings>>();
            IndexFieldPage1VM indexFieldPage1 = new IndexFieldPage1VM(wizModel.BusinessObject);
            RouteOptionGroupViewModel<FieldType> wizList = indexFieldPage1.WizardTypes;//create the ddl so we can use it
            // Only this first step starts with Visited set to true.
            CompleteStep<IndexFieldSettings> completeStep = new CompleteStep<IndexFieldSettings>() { ViewModel = indexFieldPage1, ViewType = typeof(IndexFieldPage1), Visited = true };
            steps.Add(completeStep);
            IndexFieldPage2VM indexFieldPage2VM = new IndexFieldPage2VM(wizModel.BusinessObject);
            CompleteStep<IndexFieldSettings> completeStep2 = new CompleteStep<IndexFieldSettings>() { ViewModel = indexFieldPage2VM, ViewType = typeof(IndexFieldPage2), Visited = false };
            steps.Add(completeStep2);

            IndexFieldZonesVM indexFieldZonesVM = new IndexFieldZonesVM(wizModel.BusinessObject);
            CompleteStep<IndexFieldSettings> completeStep3 = new CompleteStep<IndexFieldSettings>() { ViewModel = indexFieldZonesVM, ViewType = typeof(IndexFieldZones), Visited = false };
            steps.Add(completeStep3);

            IndexFieldTemplateVM indexFieldTemplateVM = new IndexFieldTemplateVM(wizModel.BusinessObject);
            CompleteStep<IndexFieldSettings> completeStep4 = new CompleteStep<IndexFieldSettings>() { ViewModel = indexFieldTemplateVM, ViewType = typeof(IndexFieldTemplate), Visited = false };
            steps.Add(completeStep4);

            IndexFieldDictVM indexFieldDictVM = new IndexFieldDictVM(wizModel.BusinessObject);
            CompleteStep<IndexFieldSettings> completeStep5 = new CompleteStep<IndexFieldSettings>() { ViewModel = indexFieldDictVM, ViewType = typeof(IndexFieldDict), Visited = false };
            steps.Add(completeStep5);

            // TABLE PUBLISHING step
            IndexFieldTableVM indexFieldTableVM = new IndexFieldTableVM(wizModel.BusinessObject);
            CompleteStep<IndexFieldSettings> completeStepTable = new CompleteStep<IndexFieldSettings>() { ViewModel = indexFieldTableVM, ViewType = typeof(IndexFieldTable), Visited = false };
            steps.Add(completeStepTable);
            // END TABLE PUBLISHING step

            wizModel.ProvideSteps(steps);

            // A close request always ends the window through ExitWizard; in edit mode an apply
            // request does too.
            wizModel.RequestClose += ExitWizard;
            if(wizModel.BusinessObject.IsEditMode)
            {
                wizModel.RequestApply += ExitWizard;
                wizModel.RecalculateLists(false);
                wizModel.ShowStepButtons();
                // MatchType follows from the two flags: dictionary and pattern give Both,
                // dictionary alone gives Dictionary, pattern alone gives Template, and neither
                // gives None. For example, UseDictionary true and UsePattern false gives
                // Dictionary.
                if (indexField.UseDictionary.Value == true)
                {
                    if (indexField.UsePattern.Value == true)
                    {
                        wizModel.BusinessObject.MatchType = MatchingType.Both;
                    }
                    else
                    {
                        wizModel.BusinessObject.MatchType = MatchingType.Dictionary;
                    }
                }
                else if (indexField.UsePattern.Value == true)
                {
                    wizModel.BusinessObject.MatchType = MatchingType.Template;
                }
                else
                {
                    wizModel.BusinessObject.MatchType = MatchingType.None;
                }
            }
            else
            {
                // A new field always starts with no matching.
                wizModel.BusinessObject.MatchType = MatchingType.None;
            }

            // The wizard view is bound to wizModel, sized to 770 by 580, and placed in the
            // window's wizardHost panel.
            WizardView WizView = new WizardView() { DataContext = wizModel, Width = 770.0, Height = 580.0 };
            this.wizardHost.Children.Add(WizView);
            try
            {
                // The icon comes from logo.ico beside the executable only when that file exists;
                // any load failure is ignored and the default icon stays.
                if (File.Exists(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logo.ico")))
                {
                    var ico = new Uri(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logo.ico"));
                    this.Icon = BitmapFrame.Create(ico);
                }
            }
            catch { }
        }
        /// <summary>
        /// The sender is cast straight to the wizard view model, so it must be that object;
        /// IsCanceled copies its Canceled flag before the window closes.
        /// </summary>
        public void ExitWizard(object sender, EventArgs e)
        {
            WizardViewModel<IndexFieldSettings> senderObj = (WizardViewModel<IndexFieldSettings>)sender;
            if (!senderObj.Canceled)
            {
                IsCanceled = false;
            }
            else
            {
                IsCanceled = true;
            }
            this.Close();
        }
    }
}
