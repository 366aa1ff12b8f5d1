/*
 * Edits the LLM options of an Ocr settings object in a WPF window: provider, model, endpoint, API
 * secret, analysis mode, text engine, translation and skill file. Each change handler calls a
 * small set of helpers. These helpers recompute which controls are enabled and correct settings
 * that no longer fit together, for instance dropping the vision analysis modes to OcrOnly when the
 * endpoint or model can't take images. _suppressModelSelectionChanged keeps code-driven model list
 * updates away from the user's model handler, and _lastAutoModel marks which model was chosen
 * automatically. In per-job scope, a checkbox swaps in the computer's defaults and stashes the
 * job's own provider, endpoint, model and secret, which OK writes back underneath.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary;
using Simple.FileFunctions;

namespace Simple.Settings.Wizard
{
    /// <summary>
    /// Lets the user pick which LLM provider and model to analyze the scan with.
    /// </summary>
    public partial class LlmSettingsDialog : Window
    {
        /// <summary>
        /// Edited in place and used as the DataContext. Handlers write into it as the user works,
        /// not only on OK. It is assigned after InitializeComponent, so handlers that can fire
        /// while controls are built check it for null.
        /// </summary>
        private readonly Ocr _settings;
        /// <summary>
        /// Set by ApplyDefaultModel and EnforceVisionCapableModel. ProviderBox_SelectionChanged
        /// compares it with the current model to decide whether the model may be replaced.
        /// </summary>
        private string _lastAutoModel; // Last model we picked on its own, not the user's
        private bool _suppressModelSelectionChanged; // Set while we ourselves write the model box - real selections never fire while it's true
        private readonly bool _globalScope; // Opened from the Global AI Settings button rather than from a job's AI settings

        // What the job's own settings were, put back when "Use this computer's default"
        // is unchecked, and saved back on OK while the defaults are in use.
        private string _jobProvider;
        /// <summary>
        /// _jobProvider also acts as the marker that a stash exists: null means nothing is saved.
        /// ApplyUseGlobal sets it back to null once the values are restored.
        /// </summary>
        private string _jobEndpoint;
        private string _jobModel;
        private string _jobSecret;

        // Text engine option's Tag value - compared against CurrentTextEngine
        // rather than the visible text so re-wording the items can't silently
        // break the comparison.
        private const string CloudTextEngineValue = "AWSText";

        /// <summary>
        /// The first entry is string.Empty, the same value UpdateTranslateEnabled writes to
        /// LlmTranslateTo when translation is switched off, so the box can show that state.
        /// </summary>
        private static readonly string[] TranslateLanguages =
        {
            string.Empty, "English", "Spanish", "French", "German", "Italian", "Portuguese",
            "Chinese (Simplified)", "Japanese", "Korean", "Arabic"
        };

        /// <summary>
        /// Opens in per-job scope, with the per-job rows and the "Use this computer's default" box
        /// shown.
        /// </summary>
        public LlmSettingsDialog(Ocr settings)
            : this(settings, false)
        {
        }

        /// <summary>
        /// The steps run in order: build controls, bind, fill the model list, pick a default model,
        /// correct any settings that can't run together, refresh enablement, then apply the scope.
        /// </summary>
        public LlmSettingsDialog(Ocr settings, bool globalScope)
        {
            InitializeComponent();

            _globalScope = globalScope;

            TranslateToBox.ItemsSource = TranslateLanguages;

            _settings = settings;
            DataContext = _settings;
            // PasswordBox.Password is not a dependency property and can't be data-bound, so the
            // stored secret is copied in here. OK copies it back out.
            SecretBox.Password = settings.ApiSecret;

            // The list is filled before any default is applied, so the model written to LlmModel
            // is among the items the box can select.
            RefreshModelList(_settings.ApiClient);
            if (string.IsNullOrEmpty(_settings.LlmModel))
            {
                ApplyDefaultModel(_settings.ApiClient);
            }

            // VisionOnly has no OCR text layer, so the text engine is always the
            // LLM itself while that mode is chosen.
            if (_settings.LlmAnalysisMode == "VisionOnly")
            {
                _settings.LlmTextEngine = "LLM";
            }

            // An existing configuration may already reference a model (or use an
            // endpoint) that the currently selected analysis mode can't run -
            // corrected here, at load.
            EnforceVisionCapableModel(_settings.ApiClient);

            // These refreshes run after the VisionOnly and vision-model corrections, so they read
            // the corrected mode and model.
            UpdateTextEngineEnabled();
            UpdateTranslateEnabled();

            UpdateEndpointEnabled(_settings.ApiClient);
            UpdateSkillFileEnabled(_settings.ApiClient);
            UpdateAnalysisModeEnabled(_settings.ApiClient);

            // Runs last because in per-job scope it may call ApplyUseGlobal. That call overwrites
            // provider and model and disables the connection controls, and the earlier Update
            // calls would otherwise re-enable them.
            ApplyScope();
        }

        private void ApplyScope()
        {
            // Per-job settings - not shown on the global-defaults dialog
            Visibility perJob = _globalScope ? Visibility.Collapsed : Visibility.Visible;

            SkillFileLabel.Visibility = perJob;
            SkillFileRow.Visibility = perJob;
            TextEngineLabel.Visibility = perJob;
            TextEngineRow.Visibility = perJob;
            AnalysisModeLabel.Visibility = perJob;
            AnalysisModeBox.Visibility = perJob;
            TranslateToLabel.Visibility = perJob;
            TranslateRow.Visibility = perJob;
            RawOutputBox.Visibility = perJob;
            PromptLabel.Visibility = perJob;
            PromptBox.Visibility = perJob;
            // With the prompt hidden in global scope, an Auto row takes no space. Per-job, the
            // prompt row takes the remaining height.
            PromptRow.Height = _globalScope ? GridLength.Auto : new GridLength(1, GridUnitType.Star);

            // "Use this computer's default" toggle - per-job only, not part of the
            // global defaults dialog.
            UseGlobalBox.Visibility = _globalScope ? Visibility.Collapsed : Visibility.Visible;

            if (_globalScope)
            {
                Title = "Default AI Settings for This Computer";
                // The global dialog shows only the connection fields, so it opens at a fixed
                // smaller height.
                Height = 260;
            }
            else
            {
                UseGlobalBox.IsChecked = _settings.LlmUseGlobal;
                // Called directly because setting IsChecked to the value it already has raises no
                // Checked/Unchecked event. If the handler also ran, the stash is kept, since
                // _jobProvider is already set.
                ApplyUseGlobal();
            }
        }

        // The provider whose model list and API key are shown
        private string CurrentProvider()
            => SelectedItemString(ProviderBox, false) ?? _settings.ApiClient;

        /// <summary>
        /// Order matters here. The list is rebuilt first, then the model is replaced only if it was
        /// auto-picked, then vision is enforced. UpdateEndpointEnabled may then clear the endpoint
        /// before UpdateAnalysisModeEnabled checks vision support against it.
        /// </summary>
        private void ProviderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string provider = CurrentProvider();
            RefreshModelList(provider);

            // Only reset the model if it's still the one we picked automatically.
            // If the user has deliberately chosen one of their own, switching back
            // and forth between providers should not lose that.
            if (string.IsNullOrEmpty(_settings.LlmModel) || _settings.LlmModel == _lastAutoModel)
            {
                ApplyDefaultModel(provider);
            }

            EnforceVisionCapableModel(provider);
            UpdateEndpointEnabled(provider);
            UpdateSkillFileEnabled(provider);
            UpdateAnalysisModeEnabled(provider);
        }

        // Vision-Only/Hybrid need a model and endpoint that can accept images
        private void UpdateAnalysisModeEnabled(string provider)
        {
            // Support is judged from the provider plus the model and endpoint currently stored in
            // settings, not from the combo boxes.
            bool enabled = WizardCollections.SupportsVision(provider, _settings.LlmModel, _settings.ApiEndpoint);
            VisionOnlyItem.IsEnabled = enabled;
            HybridItem.IsEnabled = enabled;

            // Example: if the model can't take images while the mode is Hybrid, the mode becomes
            // OcrOnly and the text-engine box is re-evaluated. An OcrOnly mode is left alone.
            if (!enabled)
            {
                string current = CurrentAnalysisMode();
                if (current == "VisionOnly" || current == "Hybrid")
                {
                    _settings.LlmAnalysisMode = "OcrOnly";
                    UpdateTextEngineEnabled();
                }
            }
        }

        private void EndpointBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }

            // Runs on every keystroke, so typing an endpoint can enable or disable the vision
            // modes at once.
            UpdateAnalysisModeEnabled(CurrentProvider());
        }

        // The endpoint field is only editable for providers without a single
        // well-known address - for every other provider the override is cleared.
        private void UpdateEndpointEnabled(string provider)
        {
            // True only for "Custom", "Azure" and "DeepSeek". Switching to any other provider
            // empties ApiEndpoint.
            bool enabled = EndpointUsesField(provider);
            EndpointBox.IsEnabled = enabled;
            if (!enabled)
            {
                _settings.ApiEndpoint = string.Empty;
            }
        }

        private void UpdateSkillFileEnabled(string provider)
        {
            // The browse button follows the text box, so a path can't be picked for a provider
            // that doesn't take skill files.
            bool enabled = WizardCollections.ProviderSupportsSkillFile(provider);
            SkillFileBox.IsEnabled = enabled;
            BrowseSkillFileButton.IsEnabled = enabled;
        }

        private void BrowseSkillFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Filtered to the skill/context formats first, not a blanket "All files"
            var path = Dialogs.OpenDialog(_settings.LlmSkillFilePath,
                "Skill/Context Files|*.md;*.skill;*.zip|Markdown files|*.md|Skill archives|*.skill;*.zip|All files|*.*"
                , "md");
            // A null or empty result leaves the existing skill file path unchanged.
            if (!string.IsNullOrEmpty(path))
            {
                _settings.LlmSkillFilePath = path;
            }
        }

        private void GetApiKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // With no provider selected, or one with no key URL, the button does nothing.
            string provider = ProviderBox.SelectedValue as string;
            string url = WizardCollections.GetProviderApiKeyUrl(provider);
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // "Custom" gets its own message. For other providers, the provider name is formatted
            // into the shared message template.
            string message = provider == "Custom"
                ? ToolTips.GetString("ApiKey_MessageCustom")
                : string.Format(ToolTips.GetString("ApiKey_Message"), provider);

            if (MessageBox.Show(this, message, ToolTips.GetString("ApiKey_Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                return;
            }

            // UseShellExecute must be true for a URL to open in the default browser; on .NET Core
            // and later its default is false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void RawOutputBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Raw output disables both the text engine and translation, so both states are
            // re-derived.
            UpdateTextEngineEnabled();
            UpdateTranslateEnabled();
        }

        // Translation only applies where OCR text is part of the analysis and the
        // output is structured
        private void UpdateTranslateEnabled()
        {
            string mode = CurrentAnalysisMode();
            // Example: raw output on, or mode VisionOnly, gives false. Raw output off with OcrOnly
            // or Hybrid gives true.
            bool enabled = RawOutputBox.IsChecked != true && (mode == "OcrOnly" || mode == "Hybrid");

            TranslateToBox.IsEnabled = enabled;
            TranslateToLabel.IsEnabled = enabled;
            KeepOriginalBox.IsEnabled = enabled;
            if (!enabled)
            {
                // Cleared so a translation target that can no longer apply is not saved with the
                // job.
                _settings.LlmTranslateTo = string.Empty;
                _settings.LlmKeepOriginal = false;
            }
        }

        private void AnalysisModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Set before UpdateTextEngineEnabled disables the engine box, so the stored engine is
            // "LLM" while VisionOnly is chosen.
            if (CurrentAnalysisMode() == "VisionOnly")
            {
                _settings.LlmTextEngine = "LLM";
            }

            // A switch into VisionOnly or Hybrid may swap in a vision model or fall back to
            // OcrOnly before enablement is recomputed.
            EnforceVisionCapableModel(ProviderBox.SelectedValue as string);
            UpdateTextEngineEnabled();
            UpdateTranslateEnabled();
        }

        /// <summary>
        /// Uses the item's visible Content. It falls back to the stored mode when no ComboBoxItem
        /// is selected, such as while the window is being built.
        /// </summary>
        private string CurrentAnalysisMode()
            => SelectedItemString(AnalysisModeBox, false) ?? _settings.LlmAnalysisMode;

        /// <summary>
        /// Uses the item's Tag, so the result can be compared with CloudTextEngineValue.
        /// </summary>
        private string CurrentTextEngine()
            => SelectedItemString(TextEngineBox, true) ?? _settings.LlmTextEngine;

        /// <summary>
        /// Returns null when the selection is not a ComboBoxItem, or when the chosen Tag or Content
        /// is not a string. Callers then use the stored setting.
        /// </summary>
        private static string SelectedItemString(ComboBox box, bool useTag)
        {
            var item = box.SelectedItem as ComboBoxItem;
            if (item == null)
            {
                return null;
            }

            return (useTag ? item.Tag : item.Content) as string;
        }

        private void UpdateTextEngineEnabled()
        {
            bool visionOnly = CurrentAnalysisMode() == "VisionOnly";
            TextEngineBox.IsEnabled = RawOutputBox.IsChecked != true && !visionOnly;
            // The configure button is enabled only when the engine box itself is enabled and its
            // Tag equals "AWSText".
            ConfigureTextEngineButton.IsEnabled = TextEngineBox.IsEnabled && CurrentTextEngine() == CloudTextEngineValue;
        }

        private void TextEngineBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTextEngineEnabled();
        }

        private void ConfigureTextEngineButton_Click(object sender, RoutedEventArgs e)
        {
            // The child dialog gets the same _settings object, so what it changes lands directly
            // in these settings.
            var dialog = new CloudOcrSettingsDialog(_settings, CloudOcrDialogRole.TextEngine)
            {
                Owner = this,
                Icon = Icon,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dialog.ShowDialog();
        }

        private void RefreshModelList(string provider)
        {
            List<WizardCollections.LlmModelChoice> choices = WizardCollections.GetLlmModelChoices(provider);

            // Keep a model that isn't in the known list selectable
            if (choices.Count == 0 && !string.IsNullOrEmpty(_settings.LlmModel))
            {
                choices.Add(new WizardCollections.LlmModelChoice
                {
                    Model = _settings.LlmModel,
                    Display = _settings.LlmModel
                });
            }

            // Replacing ItemsSource can raise SelectionChanged. The flag makes
            // ModelBox_SelectionChanged ignore it, and finally clears the flag even if the
            // assignment throws.
            _suppressModelSelectionChanged = true;
            try
            {
                ModelBox.ItemsSource = choices;
            }
            finally
            {
                _suppressModelSelectionChanged = false;
            }
        }

        private void ApplyDefaultModel(string provider)
        {
            string model = WizardCollections.GetDefaultLlmModel(provider);
            // Recorded so a later provider switch knows this model may be replaced without losing
            // a user choice.
            _lastAutoModel = model;
            _settings.LlmModel = model;
            ApplyEndpointForModel(provider, model);
            ApplyVisionConstraint(provider, model);
        }

        private void ModelBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only selections made while no code-driven write is running reach the endpoint and
            // vision logic below.
            if (_suppressModelSelectionChanged)
            {
                return;
            }

            var choice = ModelBox.SelectedItem as WizardCollections.LlmModelChoice;
            if (choice == null)
            {
                return;
            }

            string model = choice.Model;
            string provider = ProviderBox.SelectedValue as string;
            // The endpoint is updated first, because the vision checks read _settings.ApiEndpoint.
            ApplyEndpointForModel(provider, model);
            ApplyVisionConstraint(provider, model);
            UpdateAnalysisModeEnabled(provider);
        }

        private void ApplyEndpointForModel(string provider, string model)
        {
            string endpoint = WizardCollections.GetModelEndpoint(provider, model);
            // Models with no endpoint of their own keep the current endpoint rather than clearing
            // it.
            if (!string.IsNullOrEmpty(endpoint))
            {
                _settings.ApiEndpoint = endpoint;
            }
        }

        private void ApplyVisionConstraint(string provider, string model)
        {
            // Unlike UpdateAnalysisModeEnabled, this sets OcrOnly whenever vision is unsupported,
            // whatever the current mode is.
            if (WizardCollections.SupportsVision(provider, model, _settings.ApiEndpoint))
            {
                return;
            }

            _settings.LlmAnalysisMode = "OcrOnly";
            UpdateTextEngineEnabled();
        }

        // Vision modes need both an endpoint and a model that accept images -
        // an endpoint that can't falls back to OCR only, a model that can't is
        // swapped for the provider's default.
        private void EnforceVisionCapableModel(string provider)
        {
            string mode = CurrentAnalysisMode();
            if (mode != "VisionOnly" && mode != "Hybrid")
            {
                return;
            }

            // The endpoint is checked first. If it can't take images, no model swap would help, so
            // the mode drops to OcrOnly.
            if (!WizardCollections.EndpointSupportsVision(_settings.ApiEndpoint))
            {
                _settings.LlmAnalysisMode = "OcrOnly";
                UpdateTextEngineEnabled();
                return;
            }

            if (WizardCollections.ModelSupportsVision(provider, _settings.LlmModel))
            {
                return;
            }

            // The model can't take images but the endpoint can, so the provider's default replaces
            // it and is recorded as auto-picked.
            string model = WizardCollections.GetDefaultLlmModel(provider);
            _lastAutoModel = model;
            _settings.LlmModel = model;
            ApplyEndpointForModel(provider, model);
        }

        private static bool EndpointUsesField(string provider)
            => provider == "Custom" || provider == "Azure" || provider == "DeepSeek";

        private void UseGlobalBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (_settings == null)
            {
                return;
            }

            ApplyUseGlobal();
        }

        private void ApplyUseGlobal()
        {
            bool useGlobal = UseGlobalBox.IsChecked == true;

            if (useGlobal)
            {
                // The job values are captured only once. Checking again without an uncheck in
                // between keeps the original job values instead of the defaults already shown.
                if (_jobProvider == null)
                {
                    _jobProvider = _settings.ApiClient ?? string.Empty;
                    _jobEndpoint = _settings.ApiEndpoint ?? string.Empty;
                    _jobModel = _settings.LlmModel ?? string.Empty;
                    // Taken from the password box rather than ApiSecret, so a key typed but not
                    // yet saved is kept.
                    _jobSecret = SecretBox.Password;
                }

                LlmDefaultSettings defaults = LlmDefaults.Read();
                // Raised while the provider changes, so a model selection event caused by that
                // change does not run ModelBox_SelectionChanged.
                _suppressModelSelectionChanged = true;
                try
                {
                    _settings.ApiClient = defaults.Provider;
                    RefreshModelList(defaults.Provider);
                    _settings.ApiEndpoint = defaults.Endpoint;
                    _settings.LlmModel = defaults.Model;
                }
                finally
                {
                    _suppressModelSelectionChanged = false;
                }

                // The computer's key is never put into the box. The note only says whether one
                // exists.
                SecretBox.Password = string.Empty;
                KeyNote.Text = !string.IsNullOrEmpty(defaults.Key)
                    ? "Using the API key configured for this computer."
                    : "No API key is configured for this computer yet.";

                // The defaults are applied even when not configured. The message only warns the
                // user.
                if (!defaults.IsConfigured)
                {
                    Dialogs.MsgBox(
                        "No AI settings have been configured for this computer yet. Set them up from the Global AI Settings button on the setup wizard's first page, or clear this box and enter the job's own.",
                        "Not Configured", false);
                }
            }
            else if (_jobProvider != null)
            {
                // Restores only when a stash exists. Unchecking with nothing stashed just
                // refreshes control enablement below.
                _suppressModelSelectionChanged = true;
                try
                {
                    _settings.ApiClient = _jobProvider;
                    RefreshModelList(_jobProvider);
                    _settings.ApiEndpoint = _jobEndpoint;
                    _settings.LlmModel = _jobModel;
                }
                finally
                {
                    _suppressModelSelectionChanged = false;
                }

                SecretBox.Password = _jobSecret ?? string.Empty;
                KeyNote.Text = "Encrypted API key is only valid on this machine.";
                // Marks the stash as used, so the next check captures the job's values as they are
                // then.
                _jobProvider = null;
            }

            ProviderBox.IsEnabled = !useGlobal;
            // The endpoint also needs a provider that takes a custom address. Example: "Azure"
            // with defaults off enables it, while any provider enables nothing when defaults are
            // on.
            EndpointBox.IsEnabled = !useGlobal && EndpointUsesField(CurrentProvider());
            ModelBox.IsEnabled = !useGlobal;
            SecretBox.IsEnabled = !useGlobal;
            GetApiKeyButton.IsEnabled = !useGlobal;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_globalScope)
            {
                bool useGlobal = UseGlobalBox.IsChecked == true;
                // The flag is saved, so the job keeps following the computer's defaults after the
                // dialog closes.
                _settings.LlmUseGlobal = useGlobal;
                if (useGlobal)
                {
                    // The job keeps its own settings underneath the computer's defaults
                    _settings.ApiClient = _jobProvider ?? string.Empty;
                    _settings.ApiEndpoint = _jobEndpoint ?? string.Empty;
                    _settings.LlmModel = _jobModel ?? string.Empty;
                    _settings.ApiSecret = _jobSecret ?? string.Empty;
                    DialogResult = true;
                    Close();
                    return;
                }
            }

            // Reached in global scope, or per-job without defaults. The password box is not bound,
            // so the secret is copied here.
            _settings.ApiSecret = SecretBox.Password;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Reports false to ShowDialog. Values the handlers already wrote into _settings are
            // left as they are.
            DialogResult = false;
            Close();
        }
    }
}
