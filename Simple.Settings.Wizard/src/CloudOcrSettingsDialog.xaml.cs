using System;
using System.Collections.Generic;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Textract;
using Amazon.Textract.Model;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Simple.ControlLibrary;
using Simple.FileFunctions;

namespace Simple.Settings.Wizard
{
    public partial class CloudOcrSettingsDialog : Window
    {
        // Regions commonly hosting Textract; the field is an editable list so
        // any other AWS region can still be typed.
        private static readonly string[] Regions = new string[]
        {
            "us-east-1", "us-east-2", "us-west-1", "us-west-2", "ca-central-1",
            "eu-west-1", "eu-west-2", "eu-west-3", "eu-central-1", "eu-north-1",
            "ap-south-1", "ap-southeast-1", "ap-southeast-2", "ap-northeast-1",
            "ap-northeast-2",
        };

        // Where a Document AI processor can live.
        private static readonly string[] GoogleLocations = new string[]
        {
            "us", "eu", "asia1",
        };

        // Service account fields, not found in CloudOcrCredential: the key
        // file's own name, so it can be shown beside the box on later opens.
        const string KeyFileSetting = "keyfile";

        private readonly Ocr _settings;
        private readonly CloudOcrDialogRole _role;

        // One processor per OCR model, any of which can be active, so edits are
        // held until OK rather than written out as the box changes.
        private readonly Dictionary<string, string> _processorEdits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _processorModel;
        private string _processorsFetchedFor;

        // The key file as typed, held until OK like the processors: writing it
        // out as the user browses would leave a dialog cancelled half-saved.
        private string _pendingServiceAccountJson;

        public CloudOcrSettingsDialog(Ocr settings, CloudOcrDialogRole role)
        {
            InitializeComponent();
            _settings = settings;
            _role = role;

            ProviderBox.ItemsSource = WizardCollections.GetCloudOcrProviders();
            ProviderBox.SelectedItem = role == CloudOcrDialogRole.CloudOcrEngine
                ? ProviderForEngine()
                : ProviderForTextEngine();

            RegionBox.ItemsSource = Regions;

            RefreshModelList();
            ApplyCredentialKind();
            LoadCredentials();
            BucketBox.Text = _settings.OcrBucket ?? string.Empty;

            ApplyRole();
        }

        // A box with only one choice has nothing to pick, so it is disabled.
        private void ApplyRole()
        {
            // A box with a single item is disabled because it offers no choice. Provider and model
            // are each judged on their own list.
            ProviderBox.IsEnabled = ProviderBox.Items.Count > 1;
            ModelBox.IsEnabled = ModelBox.Items.Count > 1;
        }

        // The active OCR engine - a cloud one if it is set to a known provider,
        // otherwise the first so the dialog always opens on something usable.
        private string ProviderForEngine()
        {
            string current = _settings.CloudProvider;
            // A provider with no OCR models is treated as unknown, so the first provider is used
            // instead.
            if (WizardCollections.GetCloudOcrModels(current).Count > 0)
            {
                return current;
            }
            List<string> providers = WizardCollections.GetCloudOcrProviders();
            // With no providers at all, the result is null and the model list is filled for a null
            // provider.
            return providers.Count > 0 ? providers[0] : null;
        }

        private string ProviderForTextEngine()
        {
            string provider;
            string model;
            if (CloudOcrTarget.TryParse(_settings.LlmTextEngine, out provider, out model))
            {
                return provider;
            }
            List<string> providers = WizardCollections.GetCloudOcrProviders();
            return providers.Count > 0 ? providers[0] : null;
        }

        // Repopulates the model list for the selected provider - the OCR engine
        // list or the text engine list, which differ.
        private void RefreshModelList()
        {
            string provider = ProviderBox.SelectedItem as string;
            List<string> models = _role == CloudOcrDialogRole.TextEngine
                ? WizardCollections.GetCloudOcrTextModels(provider)
                : WizardCollections.GetCloudOcrModels(provider);
            ModelBox.ItemsSource = models;

            string current = _role == CloudOcrDialogRole.CloudOcrEngine
                ? _settings.CloudModel
                : CurrentTextEngineModel();
            // A saved model that is missing from this provider's list is replaced by the first
            // model. With an empty list, the saved value is still tried.
            if (string.IsNullOrEmpty(current) || !models.Contains(current))
            {
                if (models.Count > 0)
                {
                    current = models[0];
                }
            }
            ModelBox.SelectedItem = current;
        }

        private string CurrentTextEngineModel()
        {
            string provider;
            string model;
            return CloudOcrTarget.TryParse(_settings.LlmTextEngine, out provider, out model)
                ? model
                : string.Empty;
        }

        // AWS keys are picked up from the user profile's credentials file, so
        // the current user's own profile folder is pre-filled.
        private void LoadCredentials()
        {
            string provider = ProviderBox.SelectedItem as string;
            if (WizardCollections.GetCloudOcrCredentialKind(provider) == CloudOcrCredentialKind.AwsProfileFiles)
            {
                string folder = AwsCredentialsFile.CurrentUserProfileFolder();
                ProfilePathBox.Text = folder;

                AwsCredentials saved = AwsCredentialsFile.Read(folder);
                // An empty saved region falls back to the first entry in the list.
                RegionBox.Text = string.IsNullOrEmpty(saved.Region) ? Regions[0] : saved.Region;
                KeyIdBox.Text = saved.AccessKeyId;
            }
            else if (WizardCollections.GetCloudOcrCredentialKind(provider) == CloudOcrCredentialKind.ServiceAccountJson)
            {
                LocationBox.ItemsSource = GoogleLocations;
                LocationBox.Text = CloudOcrCredentials.ReadSetting(provider, "location");
                // An empty location defaults to "us".
                if ((LocationBox.Text ?? string.Empty).Length == 0)
                {
                    LocationBox.Text = "us";
                }
                KeyFileBox.Text = CloudOcrCredentials.ReadSetting(provider, KeyFileSetting);
                LoadProcessorForModel();
            }
            else
            {
                CloudOcrCredential credential = CloudOcrCredentials.Read(provider);
                EndpointBox.Text = credential.Endpoint;
                // The key is a secret, so it is never echoed back into the box -
                // a blank box is how the user replaces it.
                ApiKeyBox.Password = string.Empty;
            }
            UpdateSecretStatus();
        }

        // Never echoes a stored secret into the box - a blank box is how the
        // user replaces it - but says so plainly instead.
        private void UpdateSecretStatus()
        {
            string provider = ProviderBox.SelectedItem as string;
            CloudOcrCredentialKind kind = WizardCollections.GetCloudOcrCredentialKind(provider);
            if (kind == CloudOcrCredentialKind.ServiceAccountJson)
            {
                string saved = CloudOcrCredentials.Read(provider).Key;
                // The status reads the stored key, not one picked this session, so it describes
                // what is saved.
                SecretStatusText.Text = saved.Length > 0
                    ? "A service account key is saved - browse only to replace it."
                    : "No service account key is saved yet.";
                return;
            }
            if (kind != CloudOcrCredentialKind.AwsProfileFiles)
            {
                return;
            }
            // The AWS status follows the profile folder in the box, so it changes as the folder is
            // edited.
            bool saved2 = !string.IsNullOrEmpty(AwsCredentialsFile.Read((ProfilePathBox.Text ?? string.Empty).Trim()).SecretAccessKey);
            SecretStatusText.Text = saved2
                ? "A secret key is already saved - leave blank to keep it."
                : "No secret key is saved for this profile yet.";
        }

        private void ProfilePathBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The TextChanged handler can fire while InitializeComponent is still building the
            // tree. It updates only once the status text exists.
            if (IsLoaded || SecretStatusText != null)
            {
                UpdateSecretStatus();
            }
        }

        private void ProviderBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Setting ProviderBox.SelectedItem in the constructor raises this event before the
            // window has loaded. The constructor makes the same refresh calls itself, so they are
            // skipped here until then.
            if (!IsLoaded)
            {
                return;
            }
            RefreshModelList();
            ApplyCredentialKind();
            LoadCredentials();
            // The bucket list belongs to one account, so it is fetched again on
            // demand rather than left in place for the provider just switched to.
            BucketBox.ItemsSource = null;
            // Clearing the cache key forces a fresh listing on the next drop-down open, even if
            // the same keys are entered again.
            _bucketsFetchedFor = null;
        }

        // AWS takes keys, the Azure-shaped providers an endpoint and a key, and
        // Google takes a service account file. Each kind has its own fields, so
        // show only what the selected provider needs rather than every credential
        // ever entered.
        private void ApplyCredentialKind()
        {
            CloudOcrCredentialKind kind = WizardCollections.GetCloudOcrCredentialKind(ProviderBox.SelectedItem as string);
            bool aws = kind == CloudOcrCredentialKind.AwsProfileFiles;
            bool google = kind == CloudOcrCredentialKind.ServiceAccountJson;
            bool azureShaped = kind == CloudOcrCredentialKind.EndpointAndKey;

            Show(aws, RegionLabel, RegionBox,
                 KeyIdLabel, KeyIdBox,
                 SecretLabel, SecretStatusSpacer, SecretStatusText, SecretRow,
                 ProfilePathLabel, ProfilePathRow,
                 BucketLabel, BucketBox);

            Show(azureShaped, EndpointLabel, EndpointBox,
                 ApiKeyLabel, ApiKeyRow);

            Show(google, KeyFileLabel, KeyFileRow,
                 LocationLabel, LocationBox,
                 ProcessorLabel, ProcessorBox);

            // This runs after the AWS call that also set these two elements. The last call wins,
            // so the status line shows for AWS and for service accounts.
            Show(aws || google, SecretStatusSpacer, SecretStatusText);
        }

        private static void Show(bool visible, params UIElement[] elements)
        {
            foreach (UIElement element in elements)
            {
                element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void ModelBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only Google has a processor per model. Switching them changes which
            // processor is active, so the one being left is remembered first.
            if (ProcessorBox != null && ProcessorBox.Visibility == System.Windows.Visibility.Visible)
            {
                // The processor for the model being left must be saved before
                // LoadProcessorForModel overwrites the box and _processorModel.
                RememberProcessor();
                LoadProcessorForModel();
            }
        }

        // Each model has its own processor, so the box shows the one edited or
        // saved for the selected model rather than carrying the previous id across.
        private void LoadProcessorForModel()
        {
            string provider = ProviderBox.SelectedItem as string;
            string model = ModelBox.SelectedItem as string;
            // _processorModel records which model the box text belongs to, so RememberProcessor
            // files the text under that model rather than under whatever is selected later.
            _processorModel = model;
            // The list belongs to this model, so it is fetched again for the next.
            ProcessorBox.ItemsSource = null;
            // Clearing both the items and the fetched-for key makes the next drop-down fetch the
            // list for this model.
            _processorsFetchedFor = null;
            string edited;
            // An edit made this session wins over the saved value for that model.
            if (model != null && _processorEdits.TryGetValue(model, out edited))
            {
                ProcessorBox.Text = edited;
                return;
            }
            ProcessorBox.Text = model == null
                ? string.Empty
                : CloudOcrCredentials.ReadSetting(provider, CloudOcrSetting.Processor(model));
        }

        private void RememberProcessor()
        {
            if (string.IsNullOrEmpty(_processorModel))
            {
                return;
            }
            _processorEdits[_processorModel] = (ProcessorBox.Text ?? string.Empty).Trim();
        }

        private void BrowseKeyFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Select the Google service account key",
                Filter = "Service account key (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true,
            };
            // ShowDialog returns null or false when the user cancels, and any result other than
            // true leaves the current key untouched.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            // The type is checked as it is read, so a wrong file is caught now
            // rather than at the first scan.
            try
            {
                GoogleServiceAccount account = GoogleServiceAccount.Load(dialog.FileName);
                KeyFileBox.Text = dialog.FileName;
                // The file is read again here for its text. The box and the pending key are set
                // only after Load has succeeded, so a rejected file changes nothing.
                _pendingServiceAccountJson = File.ReadAllText(dialog.FileName);
                ShowTestResult(true, string.Format("Read the key for {0} in project {1}.",
                    account.ClientEmail, account.ProjectId));
            }
            catch (Exception ex)
            {
                ShowTestResult(false, ex.Message);
            }
        }

        private void SaveServiceAccount(string provider)
        {
            // The box still holds the current model's processor, which is not yet in
            // _processorEdits. It is captured before the edits are written.
            RememberProcessor();
            CloudOcrCredentials.Write(provider, string.Empty, _pendingServiceAccountJson);
            CloudOcrCredentials.WriteSetting(provider, "location", (LocationBox.Text ?? string.Empty).Trim());
            // The file name is rewritten only when a new key was picked this session, so the name
            // saved with an older key stays in place.
            if (_pendingServiceAccountJson != null)
            {
                CloudOcrCredentials.WriteSetting(provider, KeyFileSetting, (KeyFileBox.Text ?? string.Empty).Trim());
            }
            // Only models whose processor was shown or edited this session are written. The others
            // keep their saved values.
            foreach (KeyValuePair<string, string> edit in _processorEdits)
            {
                CloudOcrCredentials.WriteSetting(provider, CloudOcrSetting.Processor(edit.Key), edit.Value);
            }
        }

        // The key typed this session, or the one already saved - so the
        // processor list can be checked and fetched without re-picking the file.
        private GoogleServiceAccount CurrentServiceAccount(string provider)
        {
            // The key picked this session takes precedence over the stored one.
            string json = _pendingServiceAccountJson;
            if (string.IsNullOrEmpty(json))
            {
                json = CloudOcrCredentials.Read(provider).Key;
            }
            return string.IsNullOrEmpty(json) ? null : GoogleServiceAccount.Parse(json);
        }

        private void BrowseProfileButton_Click(object sender, RoutedEventArgs e)
        {
            string chosen = Dialogs.BrowseFolder(ProfilePathBox.Text, "Select the user profile folder to save AWS credentials in");
            if (!string.IsNullOrEmpty(chosen))
            {
                ProfilePathBox.Text = chosen;
            }
        }

        // Opens the provider's key dashboard explaining how to obtain a key, so
        // the user isn't left staring at empty key fields.
        private void GetKeysButton_Click(object sender, RoutedEventArgs e)
        {
            string url = WizardCollections.GetCloudOcrKeyUrl(ProviderBox.SelectedItem as string);
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            // UseShellExecute hands the address to the default browser. With an empty address,
            // nothing is opened.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void CurrentCredentials(out string keyId, out string secret, out string region)
        {
            keyId = (KeyIdBox.Text ?? string.Empty).Trim();
            region = (RegionBox.Text ?? string.Empty).Trim();

            // A secret typed this session takes precedence; otherwise fall back
            // to whatever is already saved for the chosen folder.
            secret = SecretBox.Password;
            // When the secret box is blank, the secret saved under the chosen profile folder is
            // used, so tests and bucket listing work without retyping it.
            if (secret.Length == 0)
            {
                secret = AwsCredentialsFile.Read((ProfilePathBox.Text ?? string.Empty).Trim()).SecretAccessKey;
            }
        }

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            string provider = ProviderBox.SelectedItem as string;
            CloudOcrCredentialKind kind = WizardCollections.GetCloudOcrCredentialKind(provider);
            bool aws = kind == CloudOcrCredentialKind.AwsProfileFiles;

            // The inputs are checked here; the call itself runs off the UI thread.
            Func<string> work;
            switch (kind)
            {
                case CloudOcrCredentialKind.AwsProfileFiles:
                    work = PrepareAwsTest();
                    break;
                case CloudOcrCredentialKind.ServiceAccountJson:
                    work = PrepareServiceAccountTest(provider);
                    break;
                default:
                    work = PrepareEndpointTest(provider);
                    break;
            }
            // A null work item means the input check failed and has already shown its message, so
            // the button is left enabled.
            if (work == null)
            {
                return;
            }

            // The button is disabled while a test runs, so two tests cannot overlap. It is
            // re-enabled in the Invoke below.
            TestButton.IsEnabled = false;
            ShowTestResult(null, "Testing...");
            // The success text reads RegionBox here, before the await, because controls cannot be
            // read from the pool thread the method resumes on.
            string success = aws
                ? string.Format("Connected to {0} in {1}.", provider, (RegionBox.Text ?? string.Empty).Trim())
                : string.Format("Connected to {0}.", provider);

            // ConfigureAwait(false) lets the rest of this method run on a pool thread, so every
            // control update below must go back through Dispatcher.Invoke. Removing that Invoke
            // would throw a cross-thread exception.
            string error = await System.Threading.Tasks.Task.Run(work).ConfigureAwait(false);
            Dispatcher.Invoke(() =>
            {
                TestButton.IsEnabled = true;
                ShowTestResult(error == null, error ?? success);
            });
        }

        // AWS - inputs are read here, then the static call runs off the UI thread.
        private Func<string> PrepareAwsTest()
        {
            string region;
            string keyId;
            string secret;
            CurrentCredentials(out keyId, out secret, out region);
            // The key ID and the secret are each required, whether typed or saved. The region is
            // checked separately so each message names the field that is missing.
            if (keyId.Length == 0 || secret.Length == 0)
            {
                ShowTestResult(false, "Enter an access key ID and secret key first.");
                return null;
            }
            if (region.Length == 0)
            {
                ShowTestResult(false, "Enter a region first.");
                return null;
            }
            // The probe image is built with WPF imaging on the UI thread. Only the finished bytes
            // go into the closure, so the background call touches no UI objects.
            byte[] probe = ProbePng();
            return () => TryTextractCall(region, keyId, secret, probe);
        }

        // Azure-shaped - the endpoint and key as typed, or the saved key when the
        // box was left blank. Google has its own fields and its own check, below.
        private Func<string> PrepareEndpointTest(string provider)
        {
            string endpoint = (EndpointBox.Text ?? string.Empty).Trim();
            string key = ApiKeyBox.Password;
            // A blank key box falls back to the saved key, matching the rule that blank means
            // keep.
            if (key.Length == 0)
            {
                key = CloudOcrCredentials.Read(provider).Key;
            }
            if (endpoint.Length == 0)
            {
                ShowTestResult(false, "Enter the endpoint first.");
                return null;
            }
            if (key.Length == 0)
            {
                ShowTestResult(false, "Enter the API key first.");
                return null;
            }
            return () => TryListModels(endpoint, key);
        }

        // Google - the account is read and the location checked here, then the
        // API call runs off the UI thread.
        private Func<string> PrepareServiceAccountTest(string provider)
        {
            GoogleServiceAccount account;
            try
            {
                account = CurrentServiceAccount(provider);
            }
            catch (Exception ex)
            {
                ShowTestResult(false, ex.Message);
                return null;
            }
            if (account == null)
            {
                ShowTestResult(false, "Select a service account key file first.");
                return null;
            }
            string location = (LocationBox.Text ?? string.Empty).Trim();
            if (location.Length == 0)
            {
                ShowTestResult(false, "Enter the region the processors are in - \"us\" or \"eu\".");
                return null;
            }
            return () => TryListProcessors(account, location);
        }

        /// <summary>
        /// Confirms the key reaches the service: a token is minted, then the
        /// project is asked for its processors.
        ///
        /// This authenticates and nothing more - it does not prove a processor
        /// exists of the type wanted.
        /// </summary>
        private static string TryListProcessors(GoogleServiceAccount account, string location)
        {
            try
            {
                string token = account.GetAccessToken("https://www.googleapis.com/auth/cloud-platform");
                string region = location.ToLowerInvariant();

                // The region is both the API host and part of the resource path.
                string url = "https://" + region + "-documentai.googleapis.com/v1/projects/" +
                             Uri.EscapeDataString(account.ProjectId) + "/locations/" + Uri.EscapeDataString(region) + "/processors";

                using (HttpClient client = new HttpClient())
                {
                    // A hung host should not leave this waiting indefinitely.
                    client.Timeout = TimeSpan.FromSeconds(30);
                    // The token is fetched inside the try, so a failure to mint one is reported as
                    // a message and not thrown.
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult();
                    // Any 2xx status counts as a pass. The body is not read.
                    if (response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    switch ((int)response.StatusCode)
                    {
                        case 401: return "The service account key was rejected. Check it has not been deleted, and that this machine's clock is correct.";
                        case 403: return "That service account cannot list processors. It needs the Document AI API User role, and the Document AI API must be enabled on the project.";
                        case 404: return "No Document AI project was found in region \"" + location + "\". Check the region.";
                        case 429: return "Google is throttling this project. The credentials are fine - try again in a moment.";
                        default: return "Google answered " + ((int)response.StatusCode) + " " + response.StatusCode + ".";
                    }
                }
            }
            catch (Exception ex)
            {
                // Network failures usually arrive wrapped, for example a timeout inside an
                // aggregate. The inner message is the one worth showing.
                Exception inner = ex.InnerException ?? ex;
                return inner.Message;
            }
        }

        // Fills the processor box with the processors that exist in the project,
        // filtered to the selected OCR model so a receipt model is not offered a
        // processor for something else.
        private async void ProcessorBox_DropDownOpened(object sender, System.EventArgs e)
        {
            string provider = ProviderBox.SelectedItem as string;
            if (WizardCollections.GetCloudOcrCredentialKind(provider) != CloudOcrCredentialKind.ServiceAccountJson)
            {
                return;
            }
            string model = ModelBox.SelectedItem as string;
            // The list is reused only when it was fetched for this same model and is still loaded.
            if (_processorsFetchedFor == model && ProcessorBox.ItemsSource != null)
            {
                return;
            }
            GoogleServiceAccount account;
            try
            {
                account = CurrentServiceAccount(provider);
            }
            catch (Exception ex)
            {
                ShowTestResult(false, ex.Message);
                return;
            }
            if (account == null)
            {
                return;
            }
            string location = (LocationBox.Text ?? string.Empty).Trim();
            if (location.Length == 0)
            {
                return;
            }
            ShowTestResult(null, "Listing processors...");
            // The model is captured before the await. If the user changes the model while the list
            // is loading, the result is still filed under the model it was fetched for.
            List<string> ids = await System.Threading.Tasks.Task.Run(() => ListProcessorIds(account, location, model)).ConfigureAwait(false);
            Dispatcher.Invoke(() =>
            {
                // The typed text is read before ItemsSource is replaced, because swapping the
                // items of an editable box can change its Text. It is put back on the next line
                // but one.
                string current = (ProcessorBox.Text ?? string.Empty).Trim();
                ProcessorBox.ItemsSource = ids;
                ProcessorBox.Text = current;
                // The cache key is set only once a list has actually arrived. A failed request
                // returns an empty list, so the next open will still read as already fetched for
                // this model.
                _processorsFetchedFor = model;
                ShowTestResult(ids.Count > 0, ids.Count > 0
                    ? "Found " + ids.Count + " " + model + " processor(s)."
                    : "No " + model + " processor exists in this project and region. Create one in the Google Cloud console.");
            });
        }

        // Just the bare ids, for the completion list.
        private static List<string> ListProcessorIds(GoogleServiceAccount account, string location, string model)
        {
            List<string> ids = new List<string>();
            try
            {
                string region = location.ToLowerInvariant();
                string url = "https://" + region + "-documentai.googleapis.com/v1/projects/" +
                             Uri.EscapeDataString(account.ProjectId) + "/locations/" + Uri.EscapeDataString(region) + "/processors?pageSize=100";
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new AuthenticationHeaderValue(
                        "Bearer", account.GetAccessToken("https://www.googleapis.com/auth/cloud-platform"));
                    HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        // A refused request gives an empty list. The caller then reports that no
                        // processor of this model exists, the same message as a genuinely empty
                        // project.
                        return ids;
                    }
                    // Pull each processor's (name, type) pair out of the document, then
                    // keep the model this dialog is being set up for - a receipt box
                    // offered an invoice processor would only fail at scan time.
                    foreach (string name in GoogleProcessorNames(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), model))
                    {
                        // Only the last path segment is kept. For example,
                        // "projects/p/locations/us/processors/abc" becomes "abc". A name with no
                        // slash, or one ending in a slash, is kept whole.
                        int slash = name.LastIndexOf('/');
                        ids.Add(slash >= 0 && slash + 1 < name.Length ? name.Substring(slash + 1) : name);
                    }
                }
            }
            catch
            {
                // No list can be offered, so whatever was gathered is returned.
            }
            return ids;
        }

        /// <summary>
        /// The processor names whose type is <paramref name="model"/>, read from
        /// the ListProcessors document.
        ///
        /// Its processors are a JSON array of objects, each holding a "name" and a
        /// "type". The two are scanned as a pair because a name alone cannot say
        /// what sort of processor it is.
        /// Read as text rather than deserialised: this project does not reference
        /// Json.NET, and a list dialog is not worth a dependency.
        /// </summary>
        private static List<string> GoogleProcessorNames(string body, string model)
        {
            List<string> names = new List<string>();
            if (string.IsNullOrEmpty(body))
            {
                return names;
            }
            string name = null;
            int next = 0;
            while (next < body.Length)
            {
                int at = body.IndexOf("\"name\"", next, StringComparison.Ordinal);
                int type = body.IndexOf("\"type\"", next, StringComparison.Ordinal);
                if (at < 0 && type < 0)
                {
                    // The loop ends when neither key is found again. Because each read advances
                    // next past a closing quote, the loop always makes progress.
                    break;
                }
                // Whichever of "name" or "type" appears next in the text is read next, so the pair
                // is matched in document order. For example,
                // {"name":"projects/p/locations/us/processors/abc","type":"OCR_PROCESSOR"} yields
                // the name first, then its type.
                bool isName = at >= 0 && (type < 0 || at < type);
                int start = isName ? at : type;
                // next moves past the value just read, so the following search starts after this
                // pair member.
                string value = GoogleJsonStringAfter(body, start, out next);
                if (isName)
                {
                    name = value;
                }
                else if (name != null)
                {
                    // An empty model keeps every processor. Otherwise the type must equal the
                    // model, ignoring case.
                    if (string.IsNullOrEmpty(model) || string.Equals(value, model, StringComparison.OrdinalIgnoreCase))
                    {
                        names.Add(name);
                    }
                    // The name is cleared after each type, so a type is paired only with the name
                    // read just before it. A type with no preceding name is skipped.
                    name = null;
                }
            }
            return names;
        }

        /// <summary>
        /// The quoted string after the first colon following <paramref name="at"/>.
        /// <paramref name="next"/> is where reading stopped.
        /// </summary>
        private static string GoogleJsonStringAfter(string body, int at, out int next)
        {
            // The search starts at the key itself, so the colon found is the one after the key.
            // The value is then the first quoted run after it.
            int colon = body.IndexOf(':', at);
            if (colon < 0)
            {
                // When any of the colon, the opening quote or the closing quote is missing, the
                // result is an empty value and next jumps to the end, which stops the caller's
                // loop.
                next = body.Length;
                return string.Empty;
            }
            int start = body.IndexOf('"', colon);
            if (start < 0)
            {
                next = body.Length;
                return string.Empty;
            }
            int end = body.IndexOf('"', start + 1);
            if (end < 0)
            {
                next = body.Length;
                return string.Empty;
            }
            // For "name": "abc", start is the quote before a and end the quote after c. The result
            // is "abc", and reading resumes just past that closing quote.
            next = end + 1;
            return body.Substring(start + 1, end - start - 1);
        }

        /// <summary>
        /// Asks the resource for its document models with the key attached.
        ///
        /// This proves the endpoint and key without processing any document.
        /// </summary>
        private static string TryListModels(string endpoint, string key)
        {
            try
            {
                // Trailing slashes are removed so the path joins with exactly one slash.
                string url = endpoint.TrimEnd('/') + "/documentintelligence/documentModels?api-version=2024-11-30";
                using (HttpClient client = new HttpClient())
                {
                    // A hung host should not leave this waiting indefinitely.
                    client.Timeout = TimeSpan.FromSeconds(30);
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Add("Ocp-Apim-Subscription-Key", key);
                    HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult();
                    if (response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    switch ((int)response.StatusCode)
                    {
                        case 401:
                        case 403:
                            return "The API key was rejected. Check it, and that it belongs to this endpoint's resource.";
                        case 404:
                            return "That endpoint has no Document Intelligence service. Check the URL - it should be the resource endpoint, not a portal address.";
                        case 429:
                            return "The service is throttling this resource. The credentials are fine - try again in a moment.";
                        default:
                            return "The endpoint answered " + ((int)response.StatusCode) + " " + response.StatusCode + ".";
                    }
                }
            }
            catch (UriFormatException)
            {
                return "That endpoint is not a valid URL.";
            }
            catch (Exception ex)
            {
                // The useful detail is usually one level down.
                Exception inner = ex.InnerException ?? ex;
                return inner.GetType().Name + ": " + inner.Message;
            }
        }

        private static string TryTextractCall(string region, string keyId, string secret, byte[] probe)
        {
            try
            {
                RegionEndpoint endpoint = RegionEndpoint.GetBySystemName(region);
                using (AmazonTextractClient client = new AmazonTextractClient(new BasicAWSCredentials(keyId, secret), endpoint))
                {
                    DetectDocumentTextRequest request = new DetectDocumentTextRequest
                    {
                        Document = new Document { Bytes = new MemoryStream(probe) }
                    };
                    client.DetectDocumentText(request);
                }
                return null;
            }
            catch (Amazon.Textract.Model.AccessDeniedException)
            {
                return "The key is valid but this account is not allowed to call Textract. Add the Textract permission to its IAM policy.";
            }
            catch (AmazonServiceException ex)
            {
                switch (ex.ErrorCode)
                {
                    case "InvalidSignatureException":
                    case "SignatureDoesNotMatch":
                        return "The secret key was rejected. Check it for typos, or paste it again.";
                    case "InvalidClientTokenId":
                    case "UnrecognizedClientException":
                        return "The access key ID was not recognised. Check it, or confirm the key is still active in IAM.";
                    case "AccessDeniedException":
                        return "The key is valid but this account is not allowed to call Textract. Add the Textract permission to its IAM policy.";
                    case "ThrottlingException":
                        return "AWS is throttling this account. The credentials are fine - try again in a moment.";
                    default:
                        // Anything else is a real signed response with a reason
                        // attached, which is more useful than a generic message.
                        return (string.IsNullOrEmpty(ex.ErrorCode) ? ex.GetType().Name : ex.ErrorCode) + ": " + ex.Message;
                }
            }
            catch (Exception ex)
            {
                // Not reaching AWS at all - DNS, proxy, offline.
                return ex.GetType().Name + ": " + ex.Message;
            }
        }

        // Lists the account's buckets into the bucket box, so a bucket is picked
        // rather than remembered. Listing them needs extra S3 permission the
        // account may not have, in which case the box stays free-typed.
        private string _bucketsFetchedFor;

        private async void BucketBox_DropDownOpened(object sender, System.EventArgs e)
        {
            string provider = ProviderBox.SelectedItem as string;
            if (WizardCollections.GetCloudOcrCredentialKind(provider) != CloudOcrCredentialKind.AwsProfileFiles)
            {
                return;
            }
            string region;
            string keyId;
            string secret;
            CurrentCredentials(out keyId, out secret, out region);
            if (keyId.Length == 0 || secret.Length == 0 || region.Length == 0)
            {
                ShowTestResult(false, "Enter the region and keys first to list this account's buckets.");
                return;
            }
            // The secret enters the key only as a hash. Changing the key ID, the region or the
            // secret forces a new listing, while reopening with the same three reuses the list
            // already loaded.
            string key = keyId + "|" + region + "|" + secret.GetHashCode();
            if (_bucketsFetchedFor == key)
            {
                return;
            }
            string typed = (BucketBox.Text ?? string.Empty).Trim();
            ShowTestResult(null, "Listing buckets...");
            // The region, keys and typed name are all read before this await. The background
            // listing sees only plain strings.
            BucketListing listed = await System.Threading.Tasks.Task.Run(() => ListBuckets(region, keyId, secret)).ConfigureAwait(false);
            Dispatcher.Invoke(() =>
            {
                if (listed.Error != null)
                {
                    ShowTestResult(false, listed.Error);
                    return;
                }
                // The key is recorded only after a successful listing. After an error the next
                // drop-down open tries again instead of showing a stale or empty list.
                _bucketsFetchedFor = key;
                List<string> buckets = listed.Buckets;
                // A bucket name the user typed that is not in the account's list is put first.
                // Replacing ItemsSource then does not lose it, and it stays selectable.
                if (typed.Length > 0 && !buckets.Contains(typed))
                {
                    buckets.Insert(0, typed);
                }
                BucketBox.ItemsSource = buckets;
                BucketBox.Text = typed;
                ShowTestResult(true, buckets.Count == 0
                    ? "This account has no S3 buckets."
                    : "Found " + buckets.Count + " bucket" + (buckets.Count == 1 ? "" : "s") + ".");
            });
        }

        private class BucketListing
        {
            public string Error;
            public List<string> Buckets = new List<string>();
        }

        private static BucketListing ListBuckets(string region, string keyId, string secret)
        {
            try
            {
                using (AmazonS3Client client = new AmazonS3Client(new BasicAWSCredentials(keyId, secret), RegionEndpoint.GetBySystemName(region)))
                {
                    // The bucket list is account-wide, so the region only chooses which endpoint
                    // answers.
                    ListBucketsResponse response = client.ListBuckets(new ListBucketsRequest());
                    List<string> buckets = new List<string>();
                    foreach (S3Bucket bucket in response.Buckets)
                    {
                        buckets.Add(bucket.BucketName);
                    }
                    // The list is sorted ignoring case, so names appear in a stable order.
                    buckets.Sort(StringComparer.OrdinalIgnoreCase);
                    return new BucketListing { Buckets = buckets };
                }
            }
            catch (AmazonServiceException ex)
            {
                switch (ex.ErrorCode)
                {
                    case "InvalidAccessKeyId":
                    case "InvalidClientTokenId":
                    case "UnrecognizedClientException":
                        return new BucketListing { Error = "The access key ID was not recognised." };
                    case "SignatureDoesNotMatch":
                    case "InvalidSignatureException":
                        return new BucketListing { Error = "The secret key was rejected." };
                    case "AccessDenied":
                        return new BucketListing { Error = "This account is not allowed to list buckets. Type the bucket name instead - writing to it may still be permitted." };
                    default:
                        return new BucketListing { Error = (string.IsNullOrEmpty(ex.ErrorCode) ? ex.GetType().Name : ex.ErrorCode) + ": " + ex.Message };
                }
            }
            catch (Exception ex)
            {
                return new BucketListing { Error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        private void ShowTestResult(bool? ok, string message)
        {
            // A null ok means in progress and shows gray. True shows green and false shows red.
            TestResultText.Text = message;
            TestResultText.Foreground = ok == null
                ? System.Windows.Media.Brushes.Gray
                : (ok == true ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Firebrick);
        }

        // A blank image, so a real detection returns an empty page rather
        // than being rejected for having no content.
        private static byte[] ProbePng()
        {
            const int Size = 64;
            // Gray8 is one byte per pixel, so 64 x 64 gives 4096 bytes. Setting every byte to 255
            // makes the image all white.
            byte[] pixels = new byte[Size * Size];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = 255;
            }
            // The stride is Size because each Gray8 row is exactly 64 bytes with no padding.
            BitmapSource source = BitmapSource.Create(Size, Size, 96d, 96d, System.Windows.Media.PixelFormats.Gray8, null, pixels, Size);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Settings are applied before DialogResult is set, so a caller that sees true finds
            // them already saved.
            ApplySettings();
            DialogResult = true;
            Close();
        }

        private void ApplySettings()
        {
            if (_role == CloudOcrDialogRole.CloudOcrEngine)
            {
                string provider = ProviderBox.SelectedItem as string;
                string model = ModelBox.SelectedItem as string;
                // The engine changes only when both a provider and a model are selected. Otherwise
                // the previous target remains.
                if (!string.IsNullOrEmpty(provider) && !string.IsNullOrEmpty(model))
                {
                    _settings.SetCloudTarget(provider, model);
                }
            }
            else
            {
                _settings.LlmTextEngine = CloudOcrTarget.Format(ProviderBox.SelectedItem as string, ModelBox.SelectedItem as string);
            }

            _settings.OcrBucket = (BucketBox.Text ?? string.Empty).Trim();
            // The bucket is also written to the registry setting, alongside _settings.
            Reg32.SetVBSetting("AWSDefaultBucket", "", _settings.OcrBucket);

            SaveCredentials();
        }

        private void SaveCredentials()
        {
            string provider = ProviderBox.SelectedItem as string;
            CloudOcrCredentialKind kind = WizardCollections.GetCloudOcrCredentialKind(provider);
            if (kind == CloudOcrCredentialKind.ServiceAccountJson)
            {
                SaveServiceAccount(provider);
                return;
            }
            if (kind != CloudOcrCredentialKind.AwsProfileFiles)
            {
                SaveEndpointAndKey(provider);
                return;
            }

            string keyId = (KeyIdBox.Text ?? string.Empty).Trim();
            string secret = SecretBox.Password;
            string region = (RegionBox.Text ?? string.Empty).Trim();
            string folder = (ProfilePathBox.Text ?? string.Empty).Trim();

            // Nothing typed and nothing to rewrite - leave any existing file alone.
            if (keyId.Length == 0 && secret.Length == 0)
            {
                return;
            }

            try
            {
                AwsCredentialsFile.Write(folder, region, keyId, secret);
            }
            catch (Exception ex)
            {
                // A failed write is reported, but the dialog still closes with OK.
                Dialogs.MsgBox("Could not save the AWS credentials to " + AwsCredentialsFile.AwsFolder(folder) + ":" + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Cloud OCR Settings", true);
            }
        }

        private void SaveEndpointAndKey(string provider)
        {
            string endpoint = (EndpointBox.Text ?? string.Empty).Trim();
            // PasswordBox never reveals its contents, so a key already saved is
            // kept by leaving the box blank rather than by echoing it back.
            string key = ApiKeyBox.Password;
            // The same applies here: with both fields blank, any saved endpoint and key stay as
            // they are.
            if (endpoint.Length == 0 && key.Length == 0)
            {
                return;
            }
            try
            {
                CloudOcrCredentials.Write(provider, endpoint, key);
            }
            catch (Exception ex)
            {
                Dialogs.MsgBox(ex.Message, "Cloud OCR Settings", true);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written on cancel. The processor edits and the picked key file are held
            // only in fields and are dropped with the window.
            DialogResult = false;
            Close();
        }
    }
}
