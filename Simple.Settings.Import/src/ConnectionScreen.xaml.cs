/*
 * Collects server, database and user connection values in a WPF window, prefilled from the
 * registry, and uses an Importer built from a plug-in assembly path to download document types and
 * then the fields and server settings of the chosen type. The document-type load must produce an
 * Importer before fields can load, and the fields button runs that step itself when needed. Server
 * settings are copied into an observable collection that the window exposes for binding. Only the
 * OK button writes the three text values back to the current user's registry key, and the password
 * is never stored.
 */
using System;
using System.Linq;
using System.Security;
using System.Collections.ObjectModel;
using Microsoft.Win32;

using Simple.ControlLibrary;
using Simple.FileFunctions;

using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace Simple.Settings.Import
{
    public partial class ConnectionScreen : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Created on the first document-type load and reused for the window's lifetime; connection
        /// values are copied into it again on every load.
        /// </summary>
        public Importer Import;

        /// <summary>
        /// Backing store for ServerSettings; the getter recreates it when null, so readers of the
        /// property never get null.
        /// </summary>
        private ObservableCollection<ServerSetting> _ServerSettings;

        // Connection parameters are persisted so the user does not have to re-type them every
        // time the connection screen is opened. They are stored in the ImportConnection
        // subkey (HKCU only).
        const string UserConnectionKey = @"Software\VB and VBA Program Settings\JalnoNix\ImportConnection";
        /// <summary>
        /// Read-only fallback: ReadConnectionSetting consults this key under HKLM when the user key
        /// has no value, but nothing here writes to it.
        /// </summary>
        const string MachineConnectionKey = @"Software\JalnoNix\Registration";

        public ConnectionScreen(string ImportAssemblyPath)
        {
            InitializeComponent();

            // An empty path makes both load buttons do nothing, because no Importer can be built.
            ImportDll = ImportAssemblyPath;
            // Each box gets an empty string when neither registry location holds a value.
            textServer.Text = ReadConnectionSetting("Server");
            textDB.Text = ReadConnectionSetting("Database");
            textUser.Text = ReadConnectionSetting("User");
        }

        /// <summary>
        /// Reads a connection setting from the user key first, then falls back to the machine
        /// registration key.
        /// </summary>
        static string ReadConnectionSetting(string name)
        {
            // HKCU is tried before HKLM, and each hive is paired with its own subkey path, so a
            // per-user value overrides the machine registration.
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey key = root.OpenSubKey(root == Registry.CurrentUser
                        ? UserConnectionKey : MachineConnectionKey))
                    {
                        // A missing subkey gives null and moves on to the next hive; a stored
                        // empty string is treated like a missing value, so HKLM can still supply
                        // it.
                        string val = key?.GetValue(name, null)?.ToString();
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
                catch { /* missing key or unreadable registry – ignore */ }
            }

            return string.Empty;
        }

        /// <summary>
        /// Persists the connection parameters to the current user's registry key.
        /// </summary>
        static void SaveConnectionSettings(string server, string database, string user)
        {
            try
            {
                // CreateSubKey opens the key or creates the whole path, so the first save works on
                // a clean profile; null arguments are written as empty strings.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UserConnectionKey))
                {
                    key.SetValue("Server", server ?? string.Empty);
                    key.SetValue("Database", database ?? string.Empty);
                    key.SetValue("User", user ?? string.Empty);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than shown, so a save error never stops the window
                // from closing.
                Diag.Warn("Could not save the import connection settings: " + ex.Message);
            }
        }


        public ObservableCollection<ServerSetting> ServerSettings
        {
            get
            {
                if (_ServerSettings == null)
                    _ServerSettings = new ObservableCollection<ServerSetting>();
                return _ServerSettings;
            }
            set
            {
                _ServerSettings = value;
                // Reports a new collection reference; additions and removals inside the collection
                // are reported by the collection itself.
                PropertyChanged.Notify(() => ServerSettings);
            }
        }




        private void LoadDocTypes_Click(object sender, RoutedEventArgs e)
        {
            // Without an assembly path no Importer is built, Import stays null and the combo box
            // is left as it is.
            if (!string.IsNullOrEmpty(ImportDll))
            {
                if (Import == null)
                    Import = new Importer(ImportDll);

                Import.ServerID = textServer.Text;
                Import.DatabaseID = textDB.Text;
                Import.UserID = textUser.Text;
                // If the plug-in failed to load, these setters store nothing and the download
                // below has nothing to call.
                Import.Password = this.pwdBox.SecurePassword;

                Import.GetDocumentTypes();

                cboDocTypes.Items.Clear();
                // DocTypes is null when there is no plug-in link or the link did not fill the
                // list, and only then is the error shown.
                if (Import.DocTypes != null)
                {
                    foreach (DocType doct in Import.DocTypes)
                    {
                        cboDocTypes.Items.Add(doct.TypeName);
                    }
                    // Selects the first type so LoadFields_Click has an index to send; combo box
                    // order matches DocTypes, so the position identifies the type.
                    cboDocTypes.SelectedIndex = 0;
                }
                else
                {
                    Dialogs.MsgBox("Unable to download document types. Check connection settings.", "", false);
                }
            }
        }

        private void LoadFields_Click(object sender, RoutedEventArgs e)
        {
            // Builds the Importer on demand; the second check covers an empty assembly path, where
            // that call leaves Import null.
            if (Import == null)
                LoadDocTypes_Click(null, null);
            if (Import == null)
                return;

            // Sends the combo box position, not a DocType number or ID; with nothing selected this
            // is -1.
            Import.SelectedType = cboDocTypes.SelectedIndex;
            Import.GetDocumentFields();

            listFields.Items.Clear();
            // After a failed field download the Importer has set FieldList to null, so the list
            // stays empty.
            if (Import.FieldList != null)
            {
                foreach (DocField fld in Import.FieldList)
                {
                    listFields.Items.Add(fld.FieldName);
                }
            }

            ServerSettings.Clear();
            if (Import.ServerSettings != null)
            {
                // Each pair becomes a new ServerSetting; ElementAt walks the dictionary from its
                // start on every call, so items follow its enumeration order.
                for (int i = 0; i < Import.ServerSettings.Count; i++)
                {
                    ServerSetting item = new ServerSetting();
                    item.Key = Import.ServerSettings.ElementAt(i).Key;
                    item.Value = Import.ServerSettings.ElementAt(i).Value;
                    ServerSettings.Add(item);
                }
            }
            // The collection object itself is unchanged here, so this only prompts bindings to
            // re-read the property.
            PropertyChanged.Notify(() => ServerSettings);
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        string ImportDll = string.Empty;

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Only the three text boxes are stored; the password is not.
            SaveConnectionSettings(textServer.Text, textDB.Text, textUser.Text);
            this.Close();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
        }

    }
}
