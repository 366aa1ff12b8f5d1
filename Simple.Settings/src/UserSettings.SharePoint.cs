namespace Simple.Settings
{
    using Simple.ControlLibrary;
    using Simple.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// The SharePoint pickers of the File Output step: sites (all, or those matching the search
    /// text), the document libraries of the chosen site, and the tokens the upload address takes.
    /// </summary>
    public partial class UserSettings
    {
        private ObservableCollection<SharePointPickerItem> _SharePointSites;
        private ObservableCollection<SharePointPickerItem> _SharePointLibraries;
        private string _SharePointSiteSearchText = string.Empty;
        private SimpleSharePoint _SharePointBrowser;

        /// <summary>
        /// One site or library of a picker, from an "id|name|webUrl" entry of SimpleSharePoint.
        /// The combo boxes show its name.
        /// </summary>
        public class SharePointPickerItem
        {
            public SharePointPickerItem(string entry)
            {
                string[] parts = entry.Split('|');
                this.Id = parts[0];
                this.Name = parts.Length > 1 ? parts[1] : string.Empty;
                this.Url = parts.Length > 2 ? parts[2] : string.Empty;
            }

            public string Id { get; private set; }

            public string Name { get; private set; }

            public string Url { get; private set; }

            public override string ToString()
            {
                return this.Name;
            }
        }

        public ObservableCollection<SharePointPickerItem> SharePointSites
        {
            get { return this._SharePointSites ?? (this._SharePointSites = new ObservableCollection<SharePointPickerItem>()); }
        }

        public ObservableCollection<SharePointPickerItem> SharePointLibraries
        {
            get { return this._SharePointLibraries ?? (this._SharePointLibraries = new ObservableCollection<SharePointPickerItem>()); }
        }

        /// <summary>
        /// The text typed into the site picker. A new search text lists the matching sites; the
        /// chosen site's own name (which the picker shows once chosen) lists nothing new.
        /// </summary>
        public string SharePointSiteSearchText
        {
            get
            {
                return this._SharePointSiteSearchText;
            }

            set
            {
                if (this._SharePointSiteSearchText != value)
                {
                    this._SharePointSiteSearchText = value ?? string.Empty;
                    this.PropertyChanged.Notify(() => this.SharePointSiteSearchText);
                    if (this._SharePointSiteSearchText != this.ConfigFile.Job.Advanced.SharePointSiteName)
                    {
                        this.LoadSharePointSites();
                    }
                }
            }
        }

        /// <summary>The keywords the upload address may hold, as the Tags menu inserts them.</summary>
        public List<string> WebUploadTokens
        {
            get { return WizardCollections.GetFixed().Select(t => t.Substring(0, t.IndexOf(" ("))).ToList(); }
        }

        /// <summary>
        /// A SharePoint client with the job's app registration (the machine's where the job sets
        /// none); ServerMode never prompts for a sign-in.
        /// </summary>
        public SimpleSharePoint CreateSharePointClient()
        {
            Advanced advanced = this.ConfigFile.Job.Advanced;
            return new SimpleSharePoint
            {
                ServerMode = this.ServerMode,
                ClientId = advanced.SharePointClientId,
                TenantId = advanced.SharePointTenantId,
                ClientSecret = advanced.SharePointAppOnly ? advanced.SharePointClientSecretValue : string.Empty
            };
        }

        /// <summary>Lists the sites matching the search text, or the root and followed sites without one.</summary>
        public void LoadSharePointSites()
        {
            this.FillPicker(this.SharePointSites, () => this.SharePointBrowser.ListSites(this.SharePointSiteSearchText));
        }

        /// <summary>Lists the document libraries of the chosen site.</summary>
        public void LoadSharePointLibraries()
        {
            string siteId = this.ConfigFile.Job.Advanced.SharePointSiteId;
            if (!string.IsNullOrEmpty(siteId))
            {
                this.FillPicker(this.SharePointLibraries, () => this.SharePointBrowser.ListDocumentLibraries(siteId));
            }
        }

        /// <summary>Keeps the chosen site; its libraries are listed anew.</summary>
        public void SharePointSiteSelected(SharePointPickerItem site)
        {
            if (site == null)
            {
                return;
            }

            this.ConfigFile.Job.Advanced.SharePointSiteId = site.Id;
            this.ConfigFile.Job.Advanced.SharePointSiteName = site.Name;
            this.SharePointLibraries.Clear();
        }

        /// <summary>Keeps the chosen library; its address becomes the job's upload address.</summary>
        public void SharePointLibrarySelected(SharePointPickerItem library)
        {
            if (library == null)
            {
                return;
            }

            this.ConfigFile.Job.Advanced.SharePointDriveId = library.Id;
            this.ConfigFile.Job.Advanced.SharePointLibraryName = library.Name;
            this.ConfigFile.Job.Advanced.SharepointUrl = library.Url;
        }

        /// <summary>
        /// The upload address changed: the sites and libraries listed for the previous one, and
        /// the client that listed them, are dropped.
        /// </summary>
        public void NotifyWebUploadChanged()
        {
            this._SharePointBrowser = null;
            this.SharePointSites.Clear();
            this.SharePointLibraries.Clear();
        }

        private SimpleSharePoint SharePointBrowser
        {
            get { return this._SharePointBrowser ?? (this._SharePointBrowser = this.CreateSharePointClient()); }
        }

        private void FillPicker(ObservableCollection<SharePointPickerItem> list, Func<string[]> entries)
        {
            try
            {
                string[] found = entries();
                list.Clear();
                foreach (string entry in found)
                {
                    list.Add(new SharePointPickerItem(entry));
                }
            }
            catch (Exception ex)
            {
                Dialogs.ErrorDialog(this.AppName, "Could not list SharePoint: " + ex.Message);
            }
        }
    }
}
