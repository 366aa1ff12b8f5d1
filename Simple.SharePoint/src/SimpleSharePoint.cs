/*
 * Uploads files to SharePoint and writes their list metadata through one of two back ends chosen
 * per connection: the client object model with Windows credentials for on-premises farms, or
 * Microsoft Graph with MSAL tokens for SharePoint Online. Connect reads registry settings, picks
 * the back end from an override or from the URL's host, clears the per-connection caches and
 * resolves either a ClientContext or a Graph site and document library. UploadAndSetData then
 * creates missing parent folders, may combine the new file with the copy already on the server,
 * uploads it, applies "Field=Value|..." pairs to the list item and checks it in, reporting
 * failures as a returned string. Graph helpers list sites, libraries and folders for browsing, and
 * on-premises helpers run CAML lookups by metadata and a static REST chunked upload. Connect must
 * run before uploads, while browsing only needs Graph mode.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Net;

using Microsoft.VisualBasic;
using Strings = Microsoft.VisualBasic.Strings;

using System.Runtime.InteropServices.ComTypes;

using Microsoft.SharePoint.Client;
using Microsoft.Graph;

using File = Microsoft.SharePoint.Client.File;

using Newtonsoft.Json.Linq;

using Simple.FileFunctions;

using Simple.FileEditor;

namespace Simple.SharePoint
{
    /// <summary>
    /// One instance holds a single connection. Every public operation reads _useWindowsAuth to
    /// choose between the client object model and the Graph path, and Connect resets the connection
    /// fields and caches that both paths rely on.
    /// </summary>
    public class SimpleSharePoint
    {

        /// <summary>
        /// Set only after a successful probe on the Windows path and left null in Graph mode.
        /// Connected checks it on that path, and UploadFile refuses to run while it is null.
        /// </summary>
        public ClientContext ClientContext;
        /// <summary>
        /// Compared with SrcDestFileOptions.Append and Merge when the destination already exists.
        /// Any other value skips combining, and the upload simply replaces the server file.
        /// </summary>
        private int _AppendMode = 3;

        // Authentication flow:
        //  - On-premises SharePoint (Windows/NTLM authentication): client object model (Microsoft.SharePoint.Client) with the
        //    embedded configurable service account (Properties.Settings).
        //  - SharePoint Online (Microsoft 365): Microsoft Graph, authenticated with a cached/silently-refreshed MSAL
        //    token - interactive on the first sign-in, then fully silent (app-only .default when a client secret is
        //    configured) for every subsequent / unattended job. There is never an interactive prompt for a job.
        private bool _useWindowsAuth;

        // Cached Microsoft.Graph client (SharePoint Online / Microsoft 365 sites)
        private Microsoft.Graph.GraphServiceClient _graphClient;

        // Resolved document library (drive) for Graph uploads
        private string _driveId;
        /// <summary>
        /// Web URL of the resolved library. ToDriveRelativePath cuts it off destination URLs, so
        /// ConnectGraph must have set it before any Graph path conversion.
        /// </summary>
        private string _driveRootUrl;

        private const string DefaultInteractiveClientId = "00000000-0000-0000-0000-000000000000";

        private bool _DebugMode;
        private bool _ServerMode;
        private string _DebugLog;

        /// <summary>
        /// Files larger than this many bytes go through the resumable session. A file of exactly
        /// this size still takes the single PUT.
        /// </summary>
        private const long GraphSimpleUploadLimit = 4194304L;
        /// <summary>
        /// Read size for each PUT in UploadLargeFileGraph. 3276800 is ten times 327680, which is
        /// ten 320 KiB units.
        /// </summary>
        private const int GraphUploadChunkSize = 3276800;

        /// <summary>
        /// Both flags are re-read from the registry on each Connect. UploadFile clears
        /// UseSaveBinaryDirect after an unexpected direct-upload failure, so the fallback stays in
        /// use until the next Connect.
        /// </summary>
        private bool UseSaveBinaryDirect = true;
        private bool CheckInUploads = true;

        public bool Connected
        {
            get
            {
                // Windows mode counts a resolved ClientContext as connected. Graph mode counts a
                // resolved drive id, which ConnectGraph sets only after both the site lookup and
                // the library lookup succeed.
                return _useWindowsAuth ? ClientContext != null : !string.IsNullOrEmpty(_driveId);
            }
        }



        /// <summary>
        ///   Settings    
        /// </summary>

        private string SiteURL;
        private string ConnectURL;
        /// <summary>
        /// WithAuthRetry increments this before each forced reconnect, and nothing in this class
        /// resets it. An instance therefore makes at most two auth-driven reconnects over its
        /// lifetime.
        /// </summary>
        private int LoginFailCount;
        // Cached list of site fields (avoids a round trip for every uploaded file)
        private FieldCollection _cachedFields;
        /// <summary>
        /// Id of the list the cached field collection was loaded from. When an item belongs to a
        /// different parent list, the fields are reloaded.
        /// </summary>
        private Guid _cachedFieldsListId;

        /// <summary>
        /// Applied as ClientContext.RequestTimeout right before each SaveBinaryDirect upload.
        /// Connect replaces it with the registry value.
        /// </summary>
        private int _timeout = 36000000;

        public bool DebugMode
        {
            get { return _DebugMode; }
            set { _DebugMode = value; }
        }

        public bool ServerMode
        {
            get { return _ServerMode; }
            set { _ServerMode = value; }
        }

        public string DebugLog
        {
            get { return _DebugLog; }
            set { _DebugLog = value; }
        }

        public int AppendMode
        {
            get { return _AppendMode; }
            set { _AppendMode = value; }
        }

        public int Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        /// <summary>
        /// Optional overrides for the interactive public client + optional app-only (client credentials) flow.
        /// When empty, values from Registry (JalnoNix/Misc: SharePointClientId/TenantId/ClientSecret) are used,
        /// falling back to the built-in public client and the "organizations" authority.
        /// </summary>
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string ClientSecret { get; set; }

        /// <summary>
        /// Lets explicit property values take precedence over registry values. Whitespace-only
        /// counts as empty, so a ClientId of " " falls back to the registry value.
        /// </summary>
        private static string FirstNonEmpty(string preferred, string fallback)
        {
            return !string.IsNullOrWhiteSpace(preferred) ? preferred : fallback;
        }

        /// <summary>
        /// Logging never throws. Any failure in the diagnostic writer is swallowed, so a log call
        /// inside a catch block cannot replace the error being handled.
        /// </summary>
        private void DebugMsg(string message)
        {
            try
            {
                Simple.FileFunctions.Diag.Write(message, DiagLevel.Debug);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Blocks the caller on async Graph and MSAL work. Task.Run moves the work to a thread-pool
        /// thread, so its awaits do not need the blocked caller's synchronization context and a
        /// blocked UI thread does not deadlock. GetAwaiter().GetResult() rethrows the original
        /// exception rather than an AggregateException, which lets catch filters such as
        /// MsalUiRequiredException match.
        /// </summary>
        private static void RunSync(Func<System.Threading.Tasks.Task> func)
        {
            System.Threading.Tasks.Task.Run(func).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same as the non-generic overload, but returns the task's result.
        /// </summary>
        private static T RunSync<T>(Func<System.Threading.Tasks.Task<T>> func)
        {
            return System.Threading.Tasks.Task.Run(func).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Settings are read first, then all per-connection state is cleared before Reconnect, so a
        /// new site URL never reuses folders, fields or a context from the previous one. Errors
        /// from Reconnect are logged rather than thrown, and the method returns the resulting
        /// Connected state.
        /// </summary>
        public bool Connect(string siteURL)
        {
            try
            {
                // The reads share one try. If a value fails to convert (for example a non-boolean
                // SharePointBinary or a non-numeric SharePointTimeout), the remaining reads are
                // skipped, and the auth mode keeps its previous value, which is Graph on a fresh
                // instance.
                try
                {
                    var log = Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointLog", "");
                    if (!string.IsNullOrWhiteSpace(log))
                        DebugLog = log;
                    UseSaveBinaryDirect = Convert.ToBoolean(Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointBinary", "true"));
                    CheckInUploads = Convert.ToBoolean(Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointCheckIn", "true"));
                    Timeout = Convert.ToInt32(Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointTimeout", "36000000"));
                    // Explicit SharePointAuthMode registry override first, otherwise resolve by URL (hostname-aware)
                    _useWindowsAuth = ResolveUseWindowsAuth(siteURL);
                    // DebugMode is only ever switched on here. A later Connect with no log path
                    // leaves it on.
                    if (!string.IsNullOrWhiteSpace(DebugLog))
                        DebugMode = true;

                }
                catch
                {

                }

                // On the Windows path ConnectURL may later be narrowed to the URL that actually
                // answered. SiteURL keeps the caller's value for messages.
                ConnectURL = siteURL;
                SiteURL = siteURL;
                _folderCache.Clear();
                _graphFolderCache.Clear();
                _cachedFields = null;
                // Clearing ClientContext and _driveId makes Connected false, so Reconnect runs a
                // fresh probe without needing force.
                ClientContext = null;
                _driveId = null;
                Reconnect();

            }
            catch (Exception ex)
            {
                DebugMsg("Error Connecting to SharePoint " + SiteURL + Environment.NewLine + ex.Message);
            }

            return Connected;
        }

        /// <summary>
        /// (Re)establishes the authenticated SharePoint session for the current ConnectURL. Preserves all
        /// connection state so it can be called again to recover from an expired token or transient failure.
        /// </summary>
        private void Reconnect(bool force = false)
        {
            // Without force, an existing connection is kept. WithAuthRetry and UploadAndSetData
            // pass force to rebuild it. A forced rebuild replaces ClientContext only when the new
            // probe succeeds, and replaces _driveId only when ConnectGraph completes.
            if (Connected && !force) return;
            if (_useWindowsAuth)
                ConnectWindowsAuth();
            else
                ConnectGraph();
        }

        private ICredentials GetWindowsCredentials()
        {
            // An empty configured user id falls back to the process identity's default
            // credentials.
            var svcAccount = Simple.SharePoint.Properties.Settings.Default.UserID;
            if (string.IsNullOrEmpty(svcAccount))
                return CredentialCache.DefaultCredentials;
            var svcPassword = SecureIt.ToInsecureString(SecureIt.DecryptString(Simple.SharePoint.Properties.Settings.Default.Password));
            // The stored password is always put through decryption first. A stored value shorter
            // than 20 characters then replaces that result and is used exactly as stored.
            if (Simple.SharePoint.Properties.Settings.Default.Password.Length < 20)
                svcPassword = Simple.SharePoint.Properties.Settings.Default.Password;
            return new NetworkCredential(svcAccount, svcPassword);
        }

        /// <summary>
        /// On-premises SharePoint (Windows / NTLM authentication): connects with the client object model using the
        /// embedded configurable service account. Probes progressively shorter URLs until one connects.
        /// </summary>
        private void ConnectWindowsAuth()
        {
            var requestUri = new Uri(ConnectURL);
            ClientContext context = null;
            ICredentials credentials = GetWindowsCredentials();
            // The probe starts from the full URL and drops path segments until a context answers.
            // ConnectURL is then narrowed to that context's URL, so later reconnects start from
            // the web that worked.
            if (TryResolveNtlmContext(requestUri, credentials, ref context))
            {
                DebugMsg("Successfully Connected to " + context.Url);
                ConnectURL = context.Url;
                ClientContext = context;
            }
        }

        private bool TryResolveNtlmContext(Uri requestUri, ICredentials credentials, ref ClientContext context)
        {
            // Uri.Segments keeps the trailing slashes. For /sites/a/Docs/f.pdf the segments are
            // "/", "sites/", "a/", "Docs/" and "f.pdf". The loop tries the full path, then
            // /sites/a/Docs/, /sites/a/, /sites/, /, and finally the bare authority, stopping at
            // the first ExecuteQuery that succeeds.
            var webUrl = requestUri.GetLeftPart(UriPartial.Authority);
            for (int i = requestUri.Segments.Length; i >= 0; i--)
            {
                string path = string.Join("", requestUri.Segments.Take(i));
                var tryUrl = String.Format("{0}{1}", webUrl, path);
                try
                {
                    // context is assigned before ExecuteQuery, so after a complete failure the ref
                    // argument holds the last failed context. ConnectWindowsAuth uses it only when
                    // true is returned.
                    context = new ClientContext(tryUrl) { Credentials = credentials };
                    context.ExecuteQuery();
                    return true;
                }
                catch (Exception ex)
                {
                    DebugMsg("Connecting (Windows auth): " + ex.Message);
                    continue;
                }
            }
            return false;
        }




        public bool FileExists(string fileUrl)
        {
            // In Graph mode any failure reads as missing, including auth or network errors,
            // because GetGraphItem returns null on every exception. The Windows branch likewise
            // returns false from its catch.
            if (!_useWindowsAuth)
                return GetGraphItem(ToDriveRelativePath(fileUrl)) != null;
            try
            {
                fileUrl = GetRelativePath(fileUrl);
                var folder = ClientContext.Web.GetFileByServerRelativeUrl(fileUrl);
                ClientContext.Load(folder);
                ClientContext.ExecuteQuery();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool FolderExists(string folderUrl)
        {
            // The Graph lookup does not tell files from folders. Any drive item at the path
            // counts, so a file at folderUrl also returns true.
            if (!_useWindowsAuth)
                return GetGraphItem(ToDriveRelativePath(folderUrl)) != null;
            try
            {
                folderUrl = GetRelativePath(folderUrl);
                Folder folder = ClientContext.Web.GetFolderByServerRelativeUrl(folderUrl);
                ClientContext.Load(folder);
                ClientContext.ExecuteQuery();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsAuthFailure(Exception ex)
        {
            // Detection works on the message text only. The comparison is case-sensitive, so
            // "Unauthorized" without a status code in the message is not counted.
            return ex.Message.Contains("unauthorized") || ex.Message.Contains("401") || ex.Message.Contains("403");
        }

        /// <summary>
        /// Runs action once. On an auth-looking failure it forces a reconnect and runs action one
        /// more time. Any other failure, and a failed retry, yields default(T), which is null for
        /// the Folder and File callers. That null, instead of an exception, is what
        /// EnsureParentFolder and UploadAndSetDataNtlm read as "not found".
        /// </summary>
        private T WithAuthRetry<T>(Func<T> action, string context)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                DebugMsg("Error in " + context + ": " + ex.Message);
                if (IsAuthFailure(ex) && LoginFailCount < 2)
                {
                    try
                    {
                        LoginFailCount++;
                        Reconnect(true);
                        return action();
                    }
                    catch { }
                }
                return default(T);
            }
        }

        private Folder GetFolder(string folderUrl)
        {
            folderUrl = GetRelativePath(folderUrl);
            // Returns null when the folder is missing or the request fails. EnsureParentFolder
            // relies on that null to walk upward.
            return WithAuthRetry(() =>
            {
                Folder folder = ClientContext.Web.GetFolderByServerRelativeUrl(folderUrl);
                ClientContext.Load(folder);
                ClientContext.ExecuteQuery();
                return folder;
            }, "GetFolder " + folderUrl);
        }

        private Microsoft.SharePoint.Client.File GetFile(string fileUrl)
        {
            fileUrl = GetRelativePath(fileUrl);
            // A null result means the file could not be loaded. UploadAndSetDataNtlm treats that
            // as a new file.
            return WithAuthRetry(() =>
            {
                var file = ClientContext.Web.GetFileByServerRelativeUrl(fileUrl);
                ClientContext.Load(file);
                ClientContext.ExecuteQuery();
                return file;
            }, "GetFile " + fileUrl);
        }

        private string GetFileFolder(string fileUrl)
        {
            fileUrl = GetRelativePath(fileUrl);
            // Keeps everything up to and including the last slash, so /sites/a/Docs/f.pdf gives
            // /sites/a/Docs/. When the last slash sits at index 2 or lower, as in /a/f.pdf, the
            // path is returned unchanged.
            var nInd = fileUrl.LastIndexOf("/") + 1;
            if (nInd > 3)
            {
                return fileUrl.Substring(0, nInd);
            }
            return fileUrl;
        }

        private string GetRelativePath(string FolderPath)
        {
            if (FolderPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                FolderPath = FolderPath.Substring(FolderPath.IndexOf("//") + 2);
                FolderPath = FolderPath.Substring(FolderPath.IndexOf("/"));
            }

            return FolderPath;
        }

        // Folder caches (one per connection), so parent folders are only looked up once
        private readonly Dictionary<string, Folder> _folderCache = new Dictionary<string, Folder>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Microsoft.Graph.Models.DriveItem> _graphFolderCache = new Dictionary<string, Microsoft.Graph.Models.DriveItem>(StringComparer.OrdinalIgnoreCase);

        private Folder EnsureParentFolder(string destUrl)
        {
            var parentFolderPath = GetFileFolder(destUrl);
            parentFolderPath = GetRelativePath(parentFolderPath);

            // A cache hit skips every server request. A folder deleted on the server after it was
            // cached is still returned here.
            if (_folderCache.TryGetValue(parentFolderPath, out var cached))
                return cached;

            Folder folder;

            DebugMsg("Checking Parent Folder: " + destUrl);

            // Walk up until an existing ancestor is found, then create the remainder
            int nInd = 1;
            string checkFolder = parentFolderPath;
            string newFolder = string.Empty;

            DebugMsg("Checking Folder Path: " + parentFolderPath);

            folder = GetFolder(parentFolderPath);
            if (folder != null)
            {
                _folderCache[parentFolderPath] = folder;
                return folder; // folder already exists
            }

            // Each pass cuts checkFolder at its last slash, taking the substring from
            // parentFolderPath; this works because checkFolder is always a prefix of it. For
            // /sites/a/Docs/x/y/ the first pass only drops the trailing slash, then come
            // /sites/a/Docs/x and /sites/a/Docs. If Docs exists, newFolder below is /x/y/, trimmed
            // to x/y, and x and then y are created under Docs.
            while (nInd > 0 & folder == null)
            {
                nInd = checkFolder.LastIndexOf("/");
                if (nInd > 0)
                {
                    checkFolder = parentFolderPath.Substring(0, nInd);
                }
                folder = GetFolder(checkFolder);
            }

            // None of the ancestors existed: fall back to the site root
            if (folder == null)
            {
                DebugMsg("Getting Root Folder");
                folder = GetFolder("/");
                if (folder == null)
                {
                    throw new Exception("Could not connect to server root folder");
                }
            }

            // When the walk ended with nInd at 0 or below, no shorter prefix was cut, and the
            // whole parent path is created segment by segment under the folder in hand.
            if (nInd > 0)
            {
                newFolder = parentFolderPath.Replace(checkFolder, "");
            }
            else
            {
                newFolder = parentFolderPath;
            }

            if (newFolder.StartsWith("/"))
            {
                newFolder = newFolder.Substring(1);
            }

            if (newFolder.EndsWith("/"))
            {
                newFolder = newFolder.Substring(0, newFolder.Length - 1);
            }

            DebugMsg("Creating Folders: " + newFolder);
            foreach (string folderName in newFolder.Split('/'))
            {
                if (folderName.Length > 0)
                {
                    DebugMsg("Adding Folder: " + folderName);
                    // Folders.Add and Update only queue requests. The single ExecuteQuery after
                    // the loop creates the whole chain in one round trip, and a failure there
                    // throws before anything is cached.
                    folder = folder.Folders.Add(folderName);
                    folder.Update();
                }
            }
            ClientContext.ExecuteQuery();
            _folderCache[parentFolderPath] = folder;
            return folder;
        }

        public void UploadFile(string SrcFile, string DestUrl, Folder fol = null)
        {
            if (ClientContext == null)
                throw new Exception("Not Connected to SharePoint");
            var relativeUrl = GetRelativePath(DestUrl);
            // fol is used only by the fallback path. Callers that already resolved the parent pass
            // it to skip EnsureParentFolder.
            if (fol == null)
            {
                fol = EnsureParentFolder(relativeUrl);
            }

            bool sFail = false;
            using (var FS = new FileStream(SrcFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (UseSaveBinaryDirect)
                {
                    try
                    {
                        DebugMsg("Uploading with SaveBinaryDirect: " + DestUrl);
                        ClientContext.PendingRequest.RequestExecutor.WebRequest.KeepAlive = false;
                        ClientContext.ExecuteQuery();
                        ClientContext.RequestTimeout = Timeout;
                        
                        // SaveBinaryDirect takes the server-relative URL and streams FS with
                        // overwrite set. On success FS is closed, and the fallback below is not
                        // entered.
                        File.SaveBinaryDirect(ClientContext, relativeUrl, FS, true);
                        FS.Close();
                    }
                    catch (Exception ex)
                    {
                        DebugMsg("SaveBinaryDirect Failed: " + ex.Message);
                        // An invalid operation falls back for this file only; any other failure disables the direct path
                        sFail = ex.HResult == -2146233079;
                        if (!sFail)
                            UseSaveBinaryDirect = false;
                    }
                }

                if (sFail || !UseSaveBinaryDirect)
                {
                    DebugMsg("Uploading with File Object: " + DestUrl);
                    try
                    {
                        var fci = new FileCreationInformation();

                        // The fallback buffers the whole file in memory. Convert.ToInt32 throws
                        // for files over int.MaxValue bytes, and that exception is logged and
                        // passed on below.
                        int intSize = Convert.ToInt32(FS.Length);
                        byte[] bytFile = new byte[intSize];
                        // Rewinds the stream because a failed direct upload may already have read
                        // part of it.
                        FS.Seek(0, SeekOrigin.Begin);
                        FS.Read(bytFile, 0, intSize);

                        FS.Close();

                        fci.Content = bytFile;
                        fci.Overwrite = true;
                        fci.Url = DestUrl;

                        // Adding to the parent folder with Overwrite set replaces an existing file
                        // of the same name.
                        var f = fol.Files.Add(fci);
                        ClientContext.Load(f);
                        ClientContext.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        // Failure here is logged and passed on to the caller.
                        DebugMsg("Add File Failed: " + ex.Message);
                        throw;
                    }
                }



            }
        }

        /// <summary>
        /// Finds a field by its title, internal or static name, also trying the encoded ("_x0020_") and
        /// space-less forms of the name.
        /// </summary>
        private Field GetField(ref FieldCollection fl, string fieldName)
        {
            // Nine comparisons are made: title, internal name and static name, each against the
            // raw name, the encoded name and the space-less name. "Doc Type" is tried as Doc Type,
            // Doc_x0020_Type and DocType. The loop does not stop at a match, so the last matching
            // field in the collection wins. A null fieldName makes Replace throw, which is logged
            // and turns into null.
            Field oFound = null;
            try
            {

                var name = fieldName;
                name = name.Replace(" ", "_x0020_");
                name = name.Replace("'", "_x0027_");
                name = name.Replace("/", "_x002f_");

                var nameNoSpace = fieldName.Replace(" ", "");
                // get the fields and search for the correct one
                for (int n = 0, loopTo = fl.Count - 1; n <= loopTo; n++)
                {
                    if ((fl[n].Title ?? "") == (fieldName ?? "") | (fl[n].InternalName ?? "") == (fieldName ?? "") | (fl[n].StaticName ?? "") == (fieldName ?? "") | (fl[n].Title ?? "") == (name ?? "") | (fl[n].InternalName ?? "") == (name ?? "") | (fl[n].StaticName ?? "") == (name ?? "") | (fl[n].Title ?? "") == (nameNoSpace ?? "") | (fl[n].InternalName ?? "") == (nameNoSpace ?? "") | (fl[n].StaticName ?? "") == (nameNoSpace ?? ""))
                    {
                        // found it
                        oFound = fl[n];
                    }
                }
            }
            catch (Exception ex)
            {
                DebugMsg("Error Retrieving Field " + fieldName + ": " + ex.Message);
            }

            return oFound;
        }

        private void CheckInFileNtlm(File oFile, string DestUrl)
        {
            if (!this.CheckInUploads || oFile == null)
                return;
            try
            {

                // Only CheckOutType is loaded. A file that is not checked out is left alone, and
                // any failure is logged without changing the upload result.
                ClientContext.Load(oFile, f => f.CheckOutType);
                ClientContext.ExecuteQuery();
                if (oFile.CheckOutType == CheckOutType.None)
                    return;
                DebugMsg("Checking in: " + DestUrl);
                // Checks in as a major version with an empty comment.
                oFile.CheckIn("", CheckinType.MajorCheckIn);
                ClientContext.ExecuteQuery();

            }
            catch (Exception ex)
            {
                DebugMsg("Check In Failed: " + DestUrl + " - " + ex.Message);
            }
        }

        private string UploadAndSetDataNtlm(string SrcFile, string DestUrl, string FieldVals)
        {
            try
            {

                // Order matters. The parent folder is ensured first. The existing file is read
                // before the upload overwrites it, so it can be combined. The list item is loaded
                // only after the upload, so it reflects the new file. Every exception ends up as
                // the returned message.
                var oFolder = EnsureParentFolder(DestUrl);
                if (oFolder == null)
                {
                    DebugMsg("Parent folder not found" + DestUrl);
                    throw new Exception("Could Not Create Parent Folder: " + DestUrl);
                }

                if (DebugMode)
                {
                    DebugMsg("Checking for File on Server: " + DestUrl);
                }

                // Null means no existing file or a failed lookup. Either way combining is skipped
                // and the file is looked up again after the upload.
                var oFile = GetFile(DestUrl);
                if (oFile != null)
                {
                    // && binds tighter than ||, so Append combines any file type, while Merge
                    // combines only when the source has one of the listed extensions.
                    if (AppendMode == (int)SrcDestFileOptions.Append || AppendMode == (int)SrcDestFileOptions.Merge && FileTypes.IsInType(SrcFile, "tif,pdf,dwg,doc,ppt,xls"))
                    {


                        if (oFile.Exists)
                        {
                            if (DebugMode)
                            {
                                DebugMsg("Retrieving File from Server: " + DestUrl);
                            }

                            var strTempFile = Files.TempFileExt(SrcFile, @"Brightfield Labs");

                            // OpenBinaryDirect streams the server copy from its server-relative
                            // URL. That stream is copied into the temp file and closed before
                            // combining.
                            var fi = File.OpenBinaryDirect(ClientContext, oFile.ServerRelativeUrl);
                            var fileClient = new ImageEdit.FileClient();



                            using (var fs = new FileStream(strTempFile, FileMode.Create, FileAccess.Write, FileShare.Write))
                                fi.Stream.CopyTo(fs);
                            fi.Stream.Close();

                            if (DebugMode)
                            {
                                DebugMsg("Appending File");
                            }


                            // Append passes SrcFile first and the server copy second, then calls
                            // Files.Move with the temp file and SrcFile. Merge passes the server
                            // copy first and SrcFile second, then deletes the temp file. Either
                            // way SrcFile is what UploadFile sends next, and a false result throws
                            // the client's LastException.
                            if (AppendMode == (int)SrcDestFileOptions.Append)
                            {
                                if (!fileClient.AppendFiles(SrcFile, strTempFile))
                                    throw fileClient.LastException;
                                Files.Move(strTempFile, SrcFile, true, true, false);
                            }
                            else
                            {
                                if (!fileClient.AppendFiles(strTempFile, SrcFile))
                                    throw fileClient.LastException;
                                Files.Delete(strTempFile, true, false, 2000);
                            }
                        }
                    }
                }


                // The folder from EnsureParentFolder is passed on, so UploadFile does not resolve
                // it again.
                UploadFile(SrcFile, DestUrl, oFolder);

                if (oFile == null)
                {
                    oFile = GetFile(DestUrl);
                }
                if (oFile == null)
                {
                    throw new Exception("File not found on server after upload");
                }
                // Reloads the file after the upload, so ListItemAllFields refers to the current
                // item.
                ClientContext.Load(oFile);
                ClientContext.ExecuteQuery();

                // FieldVals is a pipe-separated list of Name=Value pairs, e.g. "Title=Invoice
                // 7|Doc Type=Bill". Pairs without '=' are skipped. Only the first two parts of
                // each split are used, so "A=b=c" sets A to b.
                var strFields = Strings.Split(FieldVals, "|");

                var oItem = oFile.ListItemAllFields;
                ClientContext.Load(oItem);
                // Only the parent list's Id is loaded, which is enough to decide whether the
                // cached fields still belong to this item's list.
                ClientContext.Load(oItem.ParentList, l => l.Id);
                ClientContext.ExecuteQuery();

                // Resolve fields against the library's field collection, reloaded when the library changes
                if (_cachedFields == null || _cachedFieldsListId != oItem.ParentList.Id)
                {
                    // Loaded from the list of the item being written and reused while later
                    // uploads go to the same list.
                    _cachedFields = oItem.ParentList.Fields;
                    _cachedFieldsListId = oItem.ParentList.Id;
                    ClientContext.Load(_cachedFields);
                    ClientContext.ExecuteQuery();
                }

                // Accumulate all metadata updates into a single item update, sent in one
                // ExecuteQuery round trip, instead of a Load + Update + ExecuteQuery per field
                var fields = _cachedFields;
                var updates = new Dictionary<string, string>();

                foreach (var strField in strFields)
                {
                    if (strField.Contains("="))
                    {
                        var strData = Strings.Split(strField, "=");

                        try
                        {
                            // Names that match no field resolve to null and are dropped without a
                            // message. Matches are keyed by InternalName, so two names for the
                            // same column keep the later value.
                            var oField = GetField(ref fields, strData[0]);
                            if (oField != null)
                            {
                                updates[oField.InternalName] = strData[1];
                            }
                        }
                        catch (Exception ex)
                        {
                            if (DebugMode)
                            {
                                DebugMsg("Error Resolving Field: " + strField + Environment.NewLine + ex.Message);
                            }
                        }
                    }

                }

                // Every value is assigned as a string. If the batched ExecuteQuery fails, the
                // catch retries field by field.
                if (updates.Count > 0)
                {
                    try
                    {
                        foreach (var kvp in updates)
                            oItem[kvp.Key] = kvp.Value;
                        oItem.Update();
                        ClientContext.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        // Fall back to setting each field individually so a single unknown field value never
                        // discards the rest of the metadata
                        if (DebugMode)
                        {
                            DebugMsg("Batched field update failed, falling back to per-field: " + ex.Message);
                        }
                        // Each field gets its own Update and ExecuteQuery, and errors are only
                        // logged, so the loop carries on past a failing field.
                        foreach (var kvp in updates)
                        {
                            try
                            {
                                oItem[kvp.Key] = kvp.Value;
                                oItem.Update();
                                ClientContext.ExecuteQuery();
                            }
                            catch (Exception exf)
                            {
                                if (DebugMode)
                                {
                                    DebugMsg("Error Setting Field Value: " + kvp.Key + "=" + kvp.Value + " " + exf.Message);
                                }
                            }
                        }
                    }
                }




                // Check-in runs after the metadata is written. A check-in failure is logged, not
                // returned.
                CheckInFileNtlm(oFile, DestUrl);


                // Return empty when no errors
                return "";

            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("Upload Error " + ex.Message);
                    if (ex.InnerException != null)
                    {
                        DebugMsg("Inner Exception " + ex.InnerException.Message);
                    }
                }

                // An empty string is the only success value. Failures come back as the message
                // followed by " File: " and DestUrl.
                return ex.Message + " File: " + DestUrl;
            }

        }

        /// <summary>
        /// True when there is no interactive user available to complete a browser sign-in.
        /// </summary>
        private bool IsUnattended => ServerMode || !Environment.UserInteractive;

        private Simple.ControlLibrary.OAuth.MsalTokenSource BuildTokenSource()
        {
            // Each setting comes from the property first, then the registry, then the built-in
            // default. A non-empty client secret selects the client-credentials flow with the
            // .default scope; otherwise the delegated Sites and Files scopes are requested. The
            // unattended callback given below reports ServerMode only, while PromptForLogin's
            // IsUnattended also counts a non-interactive process.
            var clientId = FirstNonEmpty(ClientId, Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointClientId", DefaultInteractiveClientId));
            var tenantId = FirstNonEmpty(TenantId, Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointTenantId", "organizations"));
            var clientSecret = FirstNonEmpty(ClientSecret, Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointClientSecret", ""));
            bool useAppOnly = !string.IsNullOrEmpty(clientSecret);

            // A new token source is built on every call, so changes to ClientId, TenantId,
            // ClientSecret or the registry take effect on the next token request.
            return new Simple.ControlLibrary.OAuth.MsalTokenSource(
                new Simple.ControlLibrary.OAuth.MsalTokenSourceOptions
                {
                    Instance = Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointLoginUrl", "https://login.microsoftonline.com"),
                    ClientId = clientId,
                    TenantId = tenantId,
                    ClientSecret = clientSecret,
                    Scopes = useAppOnly ? GraphAppOnlyScopes : GraphDelegatedScopes,
                    Cache = Simple.ControlLibrary.OAuth.MsalCacheStrategy.File("SimpleSharePointMsalCache.bin"),
                    IsUnattended = () => ServerMode,
                    Log = DebugMsg,
                    UnattendedFailureMessage = CredentialsExpiredMessage
                });
        }

        private const string CredentialsExpiredMessage =
            "SharePoint sign-in has expired and cannot be renewed without a user present. " +
            "Open the job in the settings wizard and use the SharePoint Login button to sign in again, or " +
            "configure unattended app-only authentication (client id / tenant id / client secret) so no interactive sign-in is required.";

        /// <summary>
        /// Returns a fresh Microsoft Graph access token using the shared library flow: silent refresh
        /// from the cached account, falling back to an interactive sign-in (desktop) or the standard
        /// "sign-in has expired" error (server/unattended). App-only (client credentials) when a client secret
        /// is configured.
        /// </summary>
        internal System.Threading.Tasks.Task<string> AcquireGraphTokenAsync()
        {
            // Every Graph request reaches this through MsalAccessTokenProvider, so each request
            // builds a token source and asks it for a token.
            return BuildTokenSource().GetAccessTokenAsync();
        }

        /// <summary>
        /// True when Microsoft Graph requests are failing with an expired/unauthorized SharePoint sign-in, e.g. a
        /// long-idle station whose cached MSAL refresh token can no longer be used and which must be signed in
        /// again interactively.
        /// </summary>
        public static bool CredentialsExpired
        {
            // Static and read from shared library state, so it reflects token failures anywhere in
            // the process, not only in this instance.
            get { return Simple.ControlLibrary.OAuth.MsalTokenSource.CredentialsExpired; }
        }

        public void PromptForLogin(bool Force = false)
        {
            if (_useWindowsAuth)
                return; // NTLM authentication needs no user sign-in
            // Never throws: every outcome is only logged. Unattended hosts get one silent attempt.
            // Interactive hosts try silently unless Force is set, and they fall back to the
            // interactive sign-in only when MSAL reports that UI is required.
            var source = BuildTokenSource();
            try
            {
                // SharePoint Online (Microsoft 365): Graph with an MSAL cached / silently refreshed token.
                // Interactive on the first sign-in, fully silent afterwards (or app-only when configured).
                // On a server/unattended host an interactive sign-in is never possible, so we only ever
                // acquire a token silently (renewing from the cache, or app-only with a configured secret) -
                // never popping an interactive sign-in.
                if (IsUnattended)
                {
                    try
                    {
                        RunSync(() => source.GetAccessTokenAsync());
                    }
                    catch (Exception exUnattended)
                    {
                        DebugMsg("Unattended sign-in could not be completed: " + exUnattended.Message);
                    }
                    return;
                }
                // Any silent failure other than MsalUiRequiredException skips the interactive step
                // and ends in the outer catch.
                if (!Force)
                {
                    try
                    {
                        RunSync(() => source.GetAccessTokenAsync());
                        return;
                    }
                    catch (Microsoft.Identity.Client.MsalUiRequiredException)
                    {
                        // no cached account (or refresh failed): fall through to an interactive sign-in
                    }
                }
                // IntPtr.Zero passes no parent window handle for the sign-in.
                RunSync(() => source.SignInInteractiveAsync(IntPtr.Zero, false));
            }
            catch (Exception ex)
            {
                DebugMsg("Interactive sign-in failed: " + ex.Message);
            }
        }

        private void EnsureGraphClient()
        {
            // Built once per instance and kept across Connect calls. The token provider calls back
            // into this instance, so credential settings changed later still apply.
            if (_graphClient != null) return;
            try
            {
                // |= adds TLS 1.2 to the protocols already enabled instead of replacing them. A
                // runtime that rejects the value throws NotSupportedException, which is ignored.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException) { }
            var authProvider = new Microsoft.Kiota.Abstractions.Authentication.BaseBearerTokenAuthenticationProvider(
                new MsalAccessTokenProvider(this));
            // Mono lacks winhttp.dll, the SDK's default handler on .NET Framework: there the managed handler sends.
            var httpClient = Microsoft.Graph.GraphClientFactory.Create(finalHandler: Type.GetType("Mono.Runtime") != null ? new System.Net.Http.HttpClientHandler() : null);
            // The registry can override the base URL; otherwise requests go to the v1.0 endpoint.
            _graphClient = new Microsoft.Graph.GraphServiceClient(httpClient, authProvider, Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointGraphUrl", "https://graph.microsoft.com/v1.0"));
        }

        /// <summary>
        /// Makes sure the Graph client is available for browsing; only SharePoint Online sites can be browsed.
        /// </summary>
        public void EnsureGraphSignedIn()
        {
            // Only the mode flag is checked; Connect is not required. Browsing therefore works
            // before any site is resolved, as long as the mode is Graph, which it is by default on
            // a fresh instance.
            if (_useWindowsAuth)
                throw new NotSupportedException("Browsing SharePoint sites, libraries and folders requires a SharePoint Online (Microsoft 365) site - Microsoft Graph cannot reach an on-premises SharePoint farm. Enter the destination URL manually for an on-premises server.");
            EnsureGraphClient();
        }

        /// <summary>
        /// Enumerates SharePoint Online sites the signed-in user can browse, as "id|displayName|webUrl" entries.
        /// </summary>
        public string[] ListSites(string searchText)
        {
            EnsureGraphSignedIn();
            var sites = new List<Microsoft.Graph.Models.Site>();
            if (string.IsNullOrWhiteSpace(searchText))
            {
                // root site plus sites the user follows
                var root = RunSync(() => _graphClient.Sites["root"].GetAsync());
                if (root != null) sites.Add(root);
                try
                {
                    var followed = RunSync(() => _graphClient.Me.FollowedSites.GetAsync());
                    if (followed?.Value != null)
                        foreach (var site in followed.Value)
                            if (site?.Id != null && !sites.Any(s => s.Id == site.Id))
                                sites.Add(site);
                }
                catch { }
            }
            else
            {
                // Otherwise the site search results are returned as given, without adding the root
                // site.
                var found = RunSync(() => _graphClient.Sites.GetAsync((rc) => rc.QueryParameters.Search = searchText));
                if (found?.Value != null) sites.AddRange(found.Value);
            }
            return sites.Select(s => s.Id + "|" + s.DisplayName + "|" + s.WebUrl).ToArray();
        }

        /// <summary>
        /// Returns the document libraries (drives) for a site as "id|displayName|webUrl" entries.
        /// </summary>
        public string[] ListDocumentLibraries(string siteId)
        {
            EnsureGraphSignedIn();
            // A null response gives an empty array, but request failures still throw through
            // RunSync.
            var drives = RunSync(() => _graphClient.Sites[siteId].Drives.GetAsync())?.Value ?? new List<Microsoft.Graph.Models.Drive>();
            return drives.Select(d => d.Id + "|" + d.Name + "|" + d.WebUrl).ToArray();
        }

        /// <summary>
        /// Returns the folders in a document library drive as "id|name|path" entries. parentPath is a drive-relative
        /// path ("" for the drive root); the returned path is the drive-relative path of each folder.
        /// </summary>
        public string[] ListFolders(string driveId, string parentPath)
        {
            EnsureGraphSignedIn();
            Microsoft.Graph.Models.DriveItemCollectionResponse children;
            // The root case needs the root item's id first, so it takes two requests. A non-empty
            // parentPath is addressed directly by path.
            if (string.IsNullOrEmpty(parentPath))
            {
                var root = RunSync(() => _graphClient.Drives[driveId].Root.GetAsync());
                children = RunSync(() => _graphClient.Drives[driveId].Items[root.Id].Children.GetAsync());
            }
            else
            {
                children = RunSync(() => _graphClient.Drives[driveId].Root.ItemWithPath(parentPath).Children.GetAsync());
            }
            // Only items with a Folder facet are kept. A returned path such as "A/B" can be passed
            // back as parentPath to list the next level.
            return (children?.Value ?? new List<Microsoft.Graph.Models.DriveItem>())
                .Where(i => i.Folder != null)
                .Select(f => f.Id + "|" + f.Name + "|" + (string.IsNullOrEmpty(parentPath) ? f.Name : parentPath + "/" + f.Name))
                .ToArray();
        }

        private void ConnectGraph()
        {
            // The site is resolved first and the library second, and _driveId is set last.
            // Connected therefore turns true only when both lookups succeed, and a throw leaves
            // the previous drive fields untouched.
            EnsureGraphClient();
            var uri = new Uri(ConnectURL);
            string host = uri.Host;
            Microsoft.Graph.Models.Site site = null;
            string tried = string.Empty;
            foreach (var path in CandidateSitePaths(uri))
            {
                // Graph addresses a site by path as host:/path, and the host alone gives the root
                // site. tried collects every key attempted, for the error message.
                string key = string.IsNullOrEmpty(path) ? host : host + ":" + path;
                tried = tried + (tried.Length > 0 ? ", " : string.Empty) + key;
                try
                {
                    site = RunSync(() => _graphClient.Sites[key].GetAsync());
                    if (site != null) break;
                }
                catch (Exception ex) { DebugMsg("Resolving site " + key + ": " + ex.Message); }
            }
            if (site == null)
                throw new Exception("Could not resolve a SharePoint site for " + ConnectURL + " (tried: " + tried + ")");

            Microsoft.Graph.Models.Drive drive = null;
            string target = SafeUnescape(ConnectURL).TrimEnd('/');
            try
            {
                var drives = RunSync(() => _graphClient.Sites[site.Id].Drives.GetAsync());
                // Picks the library whose URL is the longest prefix of the target. With libraries
                // .../sites/a/Docs and .../sites/a/Docs2, a target of .../sites/a/Docs2/x matches
                // both by prefix, and Docs2 wins on length. Both URLs are unescaped and compared
                // case-insensitively.
                drive = (drives?.Value ?? new List<Microsoft.Graph.Models.Drive>())
                    .Where(d => !string.IsNullOrEmpty(d.WebUrl) && target.StartsWith(SafeUnescape(d.WebUrl).TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.WebUrl.Length)
                    .FirstOrDefault();
            }
            catch (Exception ex) { DebugMsg("Listing document libraries: " + ex.Message); }
            // When no library URL matches, or listing the libraries failed, the site's default
            // drive is used.
            if (drive == null)
                drive = RunSync(() => _graphClient.Sites[site.Id].Drive.GetAsync());
            if (drive == null)
                throw new Exception("Could not resolve a document library for " + ConnectURL);

            _driveId = drive.Id;
            // When the drive has no WebUrl, the root item's WebUrl is used. ToDriveRelativePath
            // needs one of them to cut destination paths.
            _driveRootUrl = !string.IsNullOrEmpty(drive.WebUrl)
                ? drive.WebUrl
                : RunSync(() => _graphClient.Drives[drive.Id].Root.GetAsync())?.WebUrl;
        }

        // Progressively shorter candidate site paths for a full site URL, most specific first (team/classic sites,
        // then the root site). Mirrors the progressive URL probing the SharePoint CSOM path performs.
        private static System.Collections.Generic.IEnumerable<string> CandidateSitePaths(Uri siteUri)
        {
            // For /sites/team/sub/Docs the candidates are /sites/team/sub/Docs, /sites/team/sub,
            // /sites/team and then the empty root path. A path not under sites or teams, or with
            // fewer than two segments, yields only the root.
            var segs = SafeUnescape(siteUri.AbsolutePath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segs.Length >= 2 && (segs[0].Equals("sites", StringComparison.OrdinalIgnoreCase) || segs[0].Equals("teams", StringComparison.OrdinalIgnoreCase)))
            {
                for (int take = segs.Length; take >= 2; take--)
                    yield return "/" + string.Join("/", segs.Take(take));
            }
            yield return string.Empty;
        }

        // Drive item by drive-relative path (null when missing / on error)
        private Microsoft.Graph.Models.DriveItem GetGraphItem(string relativePath)
        {
            try
            {
                // An empty path means the drive root. Every exception, not only not-found, becomes
                // null, so callers cannot tell a missing item from a failed request.
                return string.IsNullOrEmpty(relativePath)
                    ? RunSync(() => _graphClient.Drives[_driveId].Root.GetAsync())
                    : RunSync(() => _graphClient.Drives[_driveId].Root.ItemWithPath(relativePath).GetAsync());
            }
            catch { return null; }
        }

        // Drive-relative path for a server/web URL, trimmed of the document library (drive root) SharePoint URL
        private string ToDriveRelativePath(string url)
        {
            // Relative input is first made absolute with the connection's authority. With a
            // library root of .../sites/a/Docs, the URL .../sites/a/Docs/x/f.pdf decodes and loses
            // the root prefix, giving x/f.pdf. A URL outside the root falls back to its whole
            // unescaped path, e.g. sites/b/y/f.pdf, which callers still resolve inside the
            // connected drive.
            var u = url;
            if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                var site = new Uri(ConnectURL);
                u = site.GetLeftPart(UriPartial.Authority) + (u.StartsWith("/") ? "" : "/") + u;
            }
            var decoded = SafeUnescape(u);
            var root = SafeUnescape(_driveRootUrl);
            if (!string.IsNullOrEmpty(root) && decoded.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                return decoded.Substring(root.Length).Trim('/');
            DebugMsg("Path is not under the resolved document library root: " + u);
            try { return SafeUnescape(new Uri(decoded).AbsolutePath).Trim('/'); }
            catch { return decoded.Trim('/'); }
        }

        private static string SafeUnescape(string s)
        {
            // Null and empty pass through, and text that cannot be unescaped comes back unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            try { return System.Uri.UnescapeDataString(s); } catch { return s; }
        }

        // Ensures every ancestor folder of destUrl exists, returns the immediate parent folder
        private Microsoft.Graph.Models.DriveItem EnsureParentFolderGraph(string destUrl)
        {
            // A destination of .../Docs/x/y/f.pdf gives x/y/f.pdf, so parentPath is x/y. A file
            // directly in the library gives "", which GetGraphItem maps to the drive root.
            var parent = ToDriveRelativePath(destUrl);
            var idx = parent.LastIndexOf('/');
            var parentPath = idx > 0 ? parent.Substring(0, idx) : string.Empty;
            if (_graphFolderCache.TryGetValue(parentPath, out var cached)) return cached;
            DebugMsg("Checking Parent Folder: " + parentPath);
            // The full parent is checked first, so an existing folder costs one request, and the
            // segment walk runs only when something is missing.
            var existing = GetGraphItem(parentPath);
            if (existing != null) { _graphFolderCache[parentPath] = existing; return existing; }
            var current = RunSync(() => _graphClient.Drives[_driveId].Root.GetAsync());
            var pathSoFar = string.Empty;
            foreach (var seg in parentPath.Split('/'))
            {
                if (seg.Length == 0) continue;
                pathSoFar = string.IsNullOrEmpty(pathSoFar) ? seg : pathSoFar + "/" + seg;
                // Each prefix in turn, x and then x/y, is looked up or created under current, the
                // item for the previous prefix, and then cached. Later uploads to sibling folders
                // reuse those ancestors.
                if (!_graphFolderCache.TryGetValue(pathSoFar, out var next) || next == null)
                {
                    next = GetGraphItem(pathSoFar);
                    if (next == null)
                    {
                        DebugMsg("Adding Folder: " + seg);
                        var newFolder = new Microsoft.Graph.Models.DriveItem
                        {
                            Name = seg,
                            Folder = new Microsoft.Graph.Models.Folder(),
                            AdditionalData = new Dictionary<string, object>
                            {
                                // Create if missing; throws (409) if a folder with this name already exists
                                ["@microsoft.graph.conflictBehavior"] = "fail"
                            }
                        };
                        try
                        {
                            // When creation fails, the re-check below accepts a folder that now
                            // exists. If there is still none, the bare throw rethrows the original
                            // exception with its stack.
                            next = RunSync(() => _graphClient.Drives[_driveId].Items[current.Id].Children.PostAsync(newFolder));
                        }
                        catch (Exception exAdd)
                        {
                            // Concurrent/repeat job runs may race on the same folder: re-check before giving up
                            DebugMsg("Create folder '" + seg + "' failed, re-checking: " + exAdd.Message);
                            next = GetGraphItem(pathSoFar);
                            if (next == null) throw;
                        }
                    }
                    _graphFolderCache[pathSoFar] = next;
                }
                current = next;
            }
            // Returns the immediate parent. UploadFileGraph calls this only for its side effects
            // and ignores the result.
            return current;
        }

        // Uploads (with append-merge support) and returns the uploaded drive item
        private Microsoft.Graph.Models.DriveItem UploadFileGraph(string srcFile, string destUrl)
        {
            // Combining follows the same rules as the on-premises path, including && binding
            // tighter than || in the mode test.
            EnsureParentFolderGraph(destUrl);
            var relPath = ToDriveRelativePath(destUrl);
            var existing = GetGraphItem(relPath);
            if (existing != null)
            {
                if (AppendMode == (int)SrcDestFileOptions.Append || AppendMode == (int)SrcDestFileOptions.Merge && FileTypes.IsInType(srcFile, "tif,pdf,dwg,doc,ppt,xls"))
                {
                    DebugMsg("Retrieving File from Server: " + destUrl);
                    var strTempFile = Files.TempFileExt(srcFile, @"Brightfield Labs");
                    // The server copy is streamed into the temp file, and both streams are
                    // disposed before AppendFiles runs.
                    using (var s = RunSync(() => _graphClient.Drives[_driveId].Items[existing.Id].Content.GetAsync()))
                    using (var fs = new FileStream(strTempFile, FileMode.Create, FileAccess.Write, FileShare.Write))
                        s.CopyTo(fs);
                    var fileClient = new ImageEdit.FileClient();
                    if (AppendMode == (int)SrcDestFileOptions.Append)
                    {
                        if (!fileClient.AppendFiles(srcFile, strTempFile))
                            throw fileClient.LastException;
                        Files.Move(strTempFile, srcFile, true, true, false);
                    }
                    else
                    {
                        if (!fileClient.AppendFiles(strTempFile, srcFile))
                            throw fileClient.LastException;
                        Files.Delete(strTempFile, true, false, 2000);
                    }
                }
            }
            // The size is read after any combining, so a combined file can cross the limit and
            // switch to the session upload.
            if (new FileInfo(srcFile).Length > GraphSimpleUploadLimit)
            {
                DebugMsg("Uploading (resumable session): " + destUrl);
                return UploadLargeFileGraph(srcFile, relPath);
            }
            using (var fs = new FileStream(srcFile, FileMode.Open, FileAccess.Read))
            {
                DebugMsg("Uploading: " + destUrl);
                // A PUT to the path's content creates the file or replaces an existing one, and
                // returns the resulting DriveItem.
                return RunSync(() => _graphClient.Drives[_driveId].Root.ItemWithPath(relPath).Content.PutAsync(fs));
            }
        }

        // Resumable chunked upload for files above the 4 MB simple-upload limit
        private Microsoft.Graph.Models.DriveItem UploadLargeFileGraph(string srcFile, string relPath)
        {
            // conflictBehavior replace makes the chunked path overwrite an existing file, like the
            // PUT in UploadFileGraph.
            var sessionBody = new Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession.CreateUploadSessionPostRequestBody
            {
                Item = new Microsoft.Graph.Models.DriveItemUploadableProperties
                {
                    AdditionalData = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = "replace" }
                }
            };
            var session = RunSync(() => _graphClient.Drives[_driveId].Root.ItemWithPath(relPath).CreateUploadSession.PostAsync(sessionBody));
            if (session == null || string.IsNullOrEmpty(session.UploadUrl))
                throw new Exception("Could not create a Graph upload session for " + relPath);
            // The session URL is called with a plain HttpClient that carries no bearer token. The
            // Graph client is used only to open the session.
            using (var fs = new FileStream(srcFile, FileMode.Open, FileAccess.Read))
            using (var http = new System.Net.Http.HttpClient())
            {
                long total = fs.Length;
                long offset = 0;
                var buffer = new byte[GraphUploadChunkSize];
                string finalBody = null;
                while (offset < total)
                {
                    int read = fs.Read(buffer, 0, (int)Math.Min(GraphUploadChunkSize, total - offset));
                    using (var content = new System.Net.Http.ByteArrayContent(buffer, 0, read))
                    {
                        // Each PUT declares its byte range. For a 10,000,000-byte file the ranges
                        // are 0-3276799, 3276800-6553599, 6553600-9830399 and 9830400-9999999,
                        // each out of 10000000, and the last carries 169600 bytes.
                        content.Headers.Add("Content-Range", $"bytes {offset}-{offset + read - 1}/{total}");
                        content.Headers.ContentLength = read;
                        var response = RunSync(() => http.PutAsync(session.UploadUrl, content));
                        var body = RunSync(() => response.Content.ReadAsStringAsync());
                        // A non-success status stops the upload, with the status code and response
                        // body in the message.
                        if (!response.IsSuccessStatusCode)
                            throw new Exception("Graph upload session failed: " + ((int)response.StatusCode) + " " + body);
                        offset += read;
                        // Only the last response holds the finished item. Its id is the only field
                        // copied into the returned DriveItem, and SetMetadataGraph and
                        // CheckInGraph both look the item up again by that id.
                        if (offset >= total) finalBody = body;
                    }
                }
                var json = JObject.Parse(finalBody ?? "{}");
                return new Microsoft.Graph.Models.DriveItem { Id = json["id"]?.ToString() };
            }
        }

        // Maps "Field=Value" metadata onto SharePoint list columns via the drive item's SharePoint identity
        private void SetMetadataGraph(Microsoft.Graph.Models.DriveItem item, string fieldVals)
        {
            var updates = new Dictionary<string, object>();
            foreach (var strField in Strings.Split(fieldVals, "|"))
            {
                if (strField.Contains("="))
                {
                    var strData = Strings.Split(strField, "=");
                    // Keys are column titles or internal names, resolved to internal names below
                    // as on the on-premises path. A repeated key keeps its last value, and every
                    // value is sent as a string.
                    if (strData.Length >= 2) updates[strData[0]] = strData[1];
                }
            }
            if (updates.Count == 0) return;
            // The item is fetched again with sharepointIds selected, which supplies the site, list
            // and list item ids the fields endpoint needs. If any of the three is missing, the
            // metadata is skipped and only logged.
            var cols = RunSync(() => _graphClient.Drives[_driveId].Items[item.Id].GetAsync(rc => rc.QueryParameters.Select = new[] { "id", "name", "sharepointIds" }));
            var ids = cols?.SharepointIds;
            if (ids == null || string.IsNullOrEmpty(ids.SiteId) || string.IsNullOrEmpty(ids.ListId) || string.IsNullOrEmpty(ids.ListItemId))
            {
                DebugMsg("Could not resolve SharePoint list item identity for metadata update on " + item.Name);
                return;
            }
            var listItemId = ids.ListItemId;
            var columns = RunSync(() => _graphClient.Sites[ids.SiteId].Lists[ids.ListId].Columns.GetAsync())?.Value ?? new List<Microsoft.Graph.Models.ColumnDefinition>();
            // Each key maps to the internal name of the first column whose display name or name
            // equals it; keys that match no column are sent as given. GroupBy then merges keys
            // that land on the same column: "Doc Type=A|DocType=B" both map to DocType, and B is
            // kept.
            updates = updates.GroupBy(kvp => columns.FirstOrDefault(c => c.DisplayName == kvp.Key || c.Name == kvp.Key)?.Name ?? kvp.Key)
                .ToDictionary(g => g.Key, g => g.Last().Value);
            try
            {
                // One PATCH sends all fields. If it fails, each field is patched on its own so
                // that one bad column does not lose the others, and per-field errors are only
                // logged.
                RunSync(() => _graphClient.Sites[ids.SiteId].Lists[ids.ListId].Items[listItemId].Fields.PatchAsync(
                    new Microsoft.Graph.Models.FieldValueSet { AdditionalData = updates }));
            }
            catch (Exception ex)
            {
                if (DebugMode)
                    DebugMsg("Batched field update failed, falling back to per-field: " + ex.Message);
                foreach (var kvp in updates)
                {
                    try
                    {
                        RunSync(() => _graphClient.Sites[ids.SiteId].Lists[ids.ListId].Items[listItemId].Fields.PatchAsync(
                            new Microsoft.Graph.Models.FieldValueSet { AdditionalData = new Dictionary<string, object> { [kvp.Key] = kvp.Value } }));
                    }
                    catch (Exception exf)
                    {
                        if (DebugMode)
                            DebugMsg("Error Setting Field Value: " + kvp.Key + "=" + kvp.Value + " " + exf.Message);
                    }
                }
            }
        }

        // Publishes a checked-out item through the Microsoft Graph item versioning API
        private void CheckInGraph(Microsoft.Graph.Models.DriveItem item, string DestUrl)
        {
            // Only an item whose publication level reads "checkout" is checked in. Any other
            // level, and any failure, leaves the item as it is.
            if (!CheckInUploads || item == null || string.IsNullOrEmpty(item.Id))
                return;
            try
            {
                var latest = RunSync(() => _graphClient.Drives[_driveId].Items[item.Id].GetAsync(rc => rc.QueryParameters.Select = new[] { "id", "publication" }));
                if (!string.Equals(latest?.Publication?.Level, "checkout", StringComparison.OrdinalIgnoreCase))
                    return;
                DebugMsg("Checking in: " + DestUrl);
                RunSync(() => _graphClient.Drives[_driveId].Items[item.Id].Checkin.PostAsync(new Microsoft.Graph.Drives.Item.Items.Item.Checkin.CheckinPostRequestBody
                {
                    Comment = "",
                    CheckInAs = "published"
                }));
            }
            catch (Exception ex)
            {
                DebugMsg("Check In Failed: " + DestUrl + " - " + ex.Message);
            }
        }

        private string UploadAndSetDataGraph(string SrcFile, string DestUrl, string FieldVals)
        {
            try
            {
                // Same contract as UploadAndSetDataNtlm: an empty string on success, otherwise the
                // message followed by " File: " and DestUrl. Here too check-in follows the
                // metadata.
                var item = UploadFileGraph(SrcFile, DestUrl);
                if (item == null)
                    throw new Exception("File not found on server after upload");
                SetMetadataGraph(item, FieldVals);
                CheckInGraph(item, DestUrl);
                return "";
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    DebugMsg("Upload Error " + ex.Message);
                    if (ex.InnerException != null)
                        DebugMsg("Inner Exception " + ex.InnerException.Message);
                }
                return ex.Message + " File: " + DestUrl;
            }
        }

        public string UploadAndSetData(string SrcFile, string DestUrl, string FieldVals)
        {
            // Entry point for both back ends. A lost connection is rebuilt with a forced
            // Reconnect, and its exception text is returned as is. Empty source or destination
            // strings are then rejected before dispatch. Ordinary failures come back as text
            // rather than exceptions.
            if (!Connected)
            {
                try { Reconnect(true); }
                catch (Exception ex) { return ex.Message; }
                if (!Connected)
                    return "Not Connected to SharePoint";
            }
            if (SrcFile.Length == 0)
            {
                return "Missing Source File Parameter";
            }
            if (DestUrl.Length == 0)
            {
                return "Missing Destination URL Parameter";
            }

            return _useWindowsAuth ? UploadAndSetDataNtlm(SrcFile, DestUrl, FieldVals) : UploadAndSetDataGraph(SrcFile, DestUrl, FieldVals);
        }


        #region Service Methods
        // Chunked file upload with progress
        public static void ChunkedFileUpload(string webUrl, ICredentials credentials, string sourcePath, string targetFolderUrl, int chunkSizeBytes, Action<long, long> chunkUploaded)
        {
            // Works apart from the instance connection, with its own web URL and credentials,
            // through the REST files/add and startupload, continueupload and finishupload calls.
            // For 25 MB in 10 MB chunks: files/add creates an empty file, startupload sends bytes
            // 0-10 MB, continueupload sends the next chunk at offset 10 MB, and finishupload sends
            // a 5 MB array at offset 20 MB. chunkUploaded receives the bytes sent so far and the
            // file length after each chunk.
            using (WebClient webClient = new WebClient())
            {
                webClient.BaseAddress = webUrl;
                // If the credentials are used with on-premises ADFS the X-FORMS_BASED_AUTH_ACCEPTED ensures the service use the right authentication mechanism
                webClient.Credentials = credentials;
                webClient.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");

                //Fetch the form digest as writting data requires this type of validation
                string formDigest = RequestFormDigest(webUrl, credentials);
                // The digest comes from a separate POST to contextinfo, and this client sends it
                // on every write request it makes.
                webClient.Headers.Add("X-RequestDigest", formDigest);

                //get the file name from the source path
                string fileName = Path.GetFileName(sourcePath);

                //We first have to create the file so we can add its content later
                string createFileUrl = String.Format("/_api/web/getfolderbyserverrelativeurl('{0}')/files/add(url='{1}',overwrite=true)", targetFolderUrl, fileName);
                webClient.UploadString(createFileUrl, "POST");

                //calculate the file path in SP based on its targetFolderUrl plus the sourcePath
                string filePath = targetFolderUrl.TrimEnd('/') + "/" + fileName;


                var firstChunk = true;
                var uploadId = System.Guid.NewGuid();
                long offset = 0;

                using (FileStream inStream = System.IO.File.OpenRead(sourcePath))
                {
                    byte[] buffer = new byte[chunkSizeBytes];
                    int bytesRead;
                    while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (firstChunk)
                        {
                            string startUploadUrl = String.Format("/_api/web/getfilebyserverrelativeurl('{0}')/startupload(uploadId=guid'{1}')", filePath, uploadId);
                            webClient.UploadData(startUploadUrl, buffer);
                            firstChunk = false;
                        }
                        else if (inStream.Position == inStream.Length)
                        {
                            string finishUploadUrl = String.Format("/_api/web/getfilebyserverrelativeurl('{0}')/finishupload(uploadId=guid'{1}',fileOffset={2})", filePath, uploadId, offset);
                            byte[] chunk = new byte[bytesRead];

                            // we need to ensure the final buffer is exactly the right size
                            // else the leftover bytes are just 0x00
                            Array.Copy(buffer, chunk, chunk.Length);
                            webClient.UploadData(finishUploadUrl, chunk);
                        }
                        else
                        {
                            string continueUploadUrl = String.Format("/_api/web/getfilebyserverrelativeurl('{0}')/continueupload(uploadId=guid'{1}',fileOffset={2})", filePath, uploadId, offset);
                            webClient.UploadData(continueUploadUrl, buffer);
                        }
                        // offset advances after each request, so every continue or finish call
                        // carries the byte position where its data starts.
                        offset = offset + bytesRead;
                        chunkUploaded(offset, inStream.Length);
                    }
                }
            }
        }

        public static string RequestFormDigest(string webUrl, ICredentials credentials)
        {
            using (WebClient webClient = new WebClient())
            {
                webClient.BaseAddress = webUrl;
                webClient.Credentials = credentials;
                webClient.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
                webClient.Headers.Add("Accept", "application/json; odata=verbose");
                string contextUrl = "/_api/contextinfo";
                string result = webClient.UploadString(contextUrl, "POST");
                JObject obj = JObject.Parse(result);
                // In the verbose OData JSON the digest sits under
                // d.GetContextWebInformation.FormDigestValue.
                return obj["d"]["GetContextWebInformation"]["FormDigestValue"].ToString();
            }
        }

        #endregion

        // Get the library data ----------------------------------------------------------
        public string[] GetDocumentData(string libraryName, string field1Name, string field1Value, string field2Name, string field2Value, string field3Name, string field3Value)
        {

            if (!_useWindowsAuth)
                throw new NotSupportedException("SharePoint Autofill lookups currently require Windows authentication (on-premises); Graph-based lookups are not yet implemented.");

            // Filters are keyed by field name. field2 or field3 with an empty name is left out,
            // and a name repeated across pairs makes Dictionary.Add throw ArgumentException.
            var metadataFilters = new Dictionary<string, string>();
            metadataFilters.Add(field1Name, field1Value);
            if (!string.IsNullOrEmpty(field2Name))
                metadataFilters.Add(field2Name, field2Value);
            if (!string.IsNullOrEmpty(field3Name))
                metadataFilters.Add(field3Name, field3Value);
            var listItems = QueryDocumentLibraryByMetadataFields(libraryName, metadataFilters);

            // Column names come from the first matching item's loaded field values. The result has
            // two strings: those names joined with '|' and the first item's values in the same
            // order, e.g. { "Title|Status", "Invoice 7|Open" }.
            var metaFields = listItems[0].FieldValues.Keys.ToList();
            string[] metaValues = new string[listItems.Count];

            metaValues = ConvertListItemsToStringArray(listItems, metaFields);

            return new string[] { string.Join("|", metaFields), metaValues[0] };
        }

        /// <summary>
        /// Delegated sign-ins request these two scopes. App-only tokens use .default, which grants
        /// the application permissions configured for the app registration.
        /// </summary>
        private static readonly string[] GraphDelegatedScopes = { "https://graph.microsoft.com/Sites.ReadWrite.All", "https://graph.microsoft.com/Files.ReadWrite.All" };
        private static readonly string[] GraphAppOnlyScopes = { "https://graph.microsoft.com/.default" };
        // Microsoft 365 public-cloud (and sovereign-cloud) SharePoint host suffixes. Explicit tenant vanity
        // domains can't be matched generically.
        private static readonly string[] SharePointOnlineHostSuffixes = {
            ".sharepoint.com", ".sharepoint.us", ".sharepoint.de", ".sharepoint.cn" };

        // True when url is a SharePoint Online (Microsoft 365) site rather than an on-premises farm
        internal static bool IsSharePointOnlineUrl(string url)
        {
            // Only the host suffix is tested, so x.sharepoint.com matches and a custom vanity
            // domain does not. An unparseable URL returns false, which routes it to Windows
            // authentication.
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                string host = new Uri(url).Host;
                foreach (var suffix in SharePointOnlineHostSuffixes)
                    if (host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        private static bool ResolveUseWindowsAuth(string siteURL)
        {
            // Explicit override always wins
            var explicitMode = Reg32.GetLMSetting("JalnoNix", "Misc", "SharePointAuthMode", "");
            // Override words are trimmed and compared case-insensitively. Any other non-empty
            // value is ignored, and the URL's host decides.
            if (!string.IsNullOrWhiteSpace(explicitMode))
            {
                explicitMode = explicitMode.Trim();
                if (explicitMode.Equals("OnPremises", StringComparison.OrdinalIgnoreCase)
                    || explicitMode.Equals("OnPremise", StringComparison.OrdinalIgnoreCase)
                    || explicitMode.Equals("NTLM", StringComparison.OrdinalIgnoreCase)
                    || explicitMode.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (explicitMode.Equals("Modern", StringComparison.OrdinalIgnoreCase)
                    || explicitMode.Equals("Graph", StringComparison.OrdinalIgnoreCase)
                    || explicitMode.Equals("Online", StringComparison.OrdinalIgnoreCase)
                    || explicitMode.Equals("Cloud", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Hostname-aware: SharePoint Online (*.sharepoint.com) => Graph; everything else => on-premises
            return !IsSharePointOnlineUrl(siteURL);
        }

        private string[] ConvertListItemsToStringArray(ListItemCollection items, List<string> fieldNames)
        {
            if (items == null || items.Count == 0 || fieldNames == null || fieldNames.Count == 0)
                return Array.Empty<string>();

            var result = new List<string>();
            foreach (var item in items)
            {
                // Values follow the order of fieldNames. A '|' inside a value becomes ';' so the
                // joined row still splits into the right number of parts, and a null value becomes
                // empty. Values "A|B" and null give the row "A;B|".
                IEnumerable<string> fieldValues = fieldNames.Select(field => item[field]?.ToString().Replace("|", ";") ?? string.Empty);
                result.Add(string.Join("|", fieldValues));
            }

            return result.ToArray();
        }


        private ListItemCollection QueryDocumentLibraryByMetadataFields(string libraryName, Dictionary<string, string> metadataFilters)
        {

            ClientContext ctx = ClientContext;
            List docLibrary = ctx.Web.Lists.GetByTitle(libraryName);

            // Build the metadata filter string
            string camlWhereClause = BuildCamlWhereClause(metadataFilters);

            // Field names go into FieldRef Name unchanged, so they must be the columns' internal
            // names, and every value is compared as Text. The library is looked up by its title,
            // not its URL.
            CamlQuery query = new CamlQuery
            {
                ViewXml = $@"
                    <View>
                        <Query>
                            <Where>
                                {camlWhereClause}
                            </Where>
                        </Query>
                    </View>"
            };

            var items = docLibrary.GetItems(query);
            ctx.Load(items);
            ctx.ExecuteQuery();

            return items;
        }

        // Create CAML query for multiple metadata fields --------------------------------
        private static string BuildCamlWhereClause(Dictionary<string, string> filters)
        {
            if (filters == null || filters.Count == 0)
                throw new ArgumentException("At least one filter must be provided.");

            // Create a list of all the Eq elements
            List<string> eqElements = filters.Select(kvp => $@"
            <Eq>
                <FieldRef Name='{System.Security.SecurityElement.Escape(kvp.Key)}' />
                <Value Type='Text'>{System.Security.SecurityElement.Escape(kvp.Value)}</Value>
            </Eq>").ToList();

            // Combine the Eq elements with And elements in a hierarchical manner
            while (eqElements.Count > 1)
            {
                // Neighbours are paired on each pass because CAML And takes exactly two
                // conditions. [E1,E2,E3] becomes [And(E1,E2), E3] and then And(And(E1,E2),E3);
                // four filters give And(And(E1,E2),And(E3,E4)). Keys and values were XML-escaped
                // above.
                var newElements = new List<string>();

                for (int i = 0; i < eqElements.Count; i += 2)
                {
                    if (i + 1 < eqElements.Count)
                    {
                        newElements.Add($@"
                        <And>
                            {eqElements[i]}
                            {eqElements[i + 1]}
                        </And>");
                    }
                    else
                    {
                        newElements.Add(eqElements[i]);
                    }
                }

                eqElements = newElements;
            }

            return eqElements[0];
        }

        // Supplies Graph requests with access tokens from the MSAL token source
        private class MsalAccessTokenProvider : Microsoft.Kiota.Abstractions.Authentication.IAccessTokenProvider
        {
            private readonly SimpleSharePoint _owner;

            public Microsoft.Kiota.Abstractions.Authentication.AllowedHostsValidator AllowedHostsValidator { get; } =
                new Microsoft.Kiota.Abstractions.Authentication.AllowedHostsValidator(new[] { "graph.microsoft.com" });

            public MsalAccessTokenProvider(SimpleSharePoint owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Ignores uri and AllowedHostsValidator and returns a token for every request the
            /// Graph client makes.
            /// </summary>
            public System.Threading.Tasks.Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            {
                return _owner.AcquireGraphTokenAsync();
            }
        }
    }
}
