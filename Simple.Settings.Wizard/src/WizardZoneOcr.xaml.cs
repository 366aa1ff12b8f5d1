/*
 * Code-behind for the OCR wizard step, which works on the shared WizardReferences.UserSettingsRef
 * configuration. Choosing an OCR language that still needs a download starts an install for the
 * current engine, then either rebuilds the language list or restores the earlier choice. Buttons
 * open the space-trim dialog and, depending on the engine, an LLM or cloud OCR settings dialog,
 * each centered on the hosting window. WizardZoneOcrVM titles the step "OCR" and always reports it
 * valid.
 */
using Simple.ControlLibrary;
using Simple.FileFunctions.LanguagePacks;
using System.Windows;
using System.Windows.Controls;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Interaction logic for WizardZoneOcr.xaml
    /// </summary>
    public partial class WizardZoneOcr : UserControl
    {
        /// <summary>
        /// True while a language install is in progress; selection changes made in that time,
        /// including the revert below, are ignored.
        /// </summary>
        private bool _downloading;

        public WizardZoneOcr()
        {
            InitializeComponent();
        }
        private void OcrLanguageBox_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (_downloading)
                return;
            var chosen = OcrLanguageBox.SelectedItem as OcrLanguageChoice;
            // A cleared selection or an already installed language needs no action.
            if (chosen is null || !chosen.NeedsDownload)
                return;
            // The item that was deselected is kept so it can be restored; if nothing was selected
            // before, null is restored.
            var preChange = e.RemovedItems.Count > 0
                ? e.RemovedItems[0] as OcrLanguageChoice
                : null;

            _downloading = true;
            try
            {
                // Every engine value other than PaddleOCR gets a Tesseract language pack.
                bool isPaddle = WizardReferences.UserSettingsRef.ConfigFile.Job.Ocr.OcrEngine
                    == (int)OCREngine.PaddleOCR;
                bool installed = LanguageDownloadWindow.EnsureInstalled(
                    Window.GetWindow(this),
                    chosen.DisplayName,
                    isPaddle
                        ? LanguagePackEngine.PaddleOcr
                        : LanguagePackEngine.Tesseract);
                if (installed)
                {
                    // A successful install rebuilds the language list.
                    WizardReferences.UserSettingsRef.RebuildOcrLanguages();
                }
                else
                {
                    // On failure the earlier choice comes back, and _downloading keeps this
                    // assignment from starting the handler again.
                    OcrLanguageBox.SelectedItem = preChange;
                }
            }
            finally { _downloading = false; }
        }
        private void SetTrim_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SpaceTrimDialog(
                WizardReferences.UserSettingsRef.ConfigFile.Job.Advanced.SpaceTrimType)
            { Owner = Window.GetWindow(this), Icon = Window.GetWindow(this).Icon, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            if (dlg.ShowDialog() == true)
            {
                // The trim type changes only when the dialog returns true.
                WizardReferences.UserSettingsRef.ConfigFile.Job.Advanced.SpaceTrimType =
                    dlg.TrimValue;
            }
        }

        private void Configure_Click(object sender, RoutedEventArgs e)
        {
            var settings = WizardReferences.UserSettingsRef.ConfigFile.Job.Ocr;
            var owner = Window.GetWindow(this);

            Window dlg;
            // The LLM engine gets its own dialog, and every other engine value opens the cloud OCR
            // dialog in the CloudOcrEngine role. Both dialogs receive the settings object itself,
            // and the dialog result is not used.
            if (settings.OcrEngine == (int)OCREngine.LLM)
                dlg = new LlmSettingsDialog(settings);
            else
                dlg = new CloudOcrSettingsDialog(settings,
                    CloudOcrDialogRole.CloudOcrEngine);

            dlg.Owner = owner;
            dlg.Icon = owner.Icon;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
        }
    }
    internal class WizardZoneOcrVM :
        ControlLibrary.Wizard.Models.WizardStepViewModelBase<UserSettings>
    {
        public WizardZoneOcrVM(UserSettings u) : base(u)
        {
            IsCurrentStep = true;
        }
        public override string DisplayName => "OCR";

        public override bool IsValid()
        {
            return true;
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
        }
    }
}
