/*
 * Loads a plug-in assembly at run time, creates its SettingsLink object through the ISettingsLink
 * contract, and exposes its values through pass-through properties. Callers set ServerID,
 * DatabaseID, UserID and Password, call GetDocumentTypes, set SelectedType, then call
 * GetDocumentFields and read the lists back. A successful field download also builds a new
 * UserSettings and appends one index field per source field to its configuration. Without a link,
 * each pass-through getter returns null or -1 and the setters store nothing, and exceptions from
 * the two download calls are shown in a dialog instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Reflection;
using System.IO;

using System.Xml.Serialization;

using Simple.ControlLibrary;
using Simple.FileFunctions;
namespace Simple.Settings.Import
{
    public class Importer : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned only when the resolved path exists.
        /// </summary>
        private Assembly ImportAssembly;
        /// <summary>
        /// Null when the assembly file is missing or no type of the expected name is found; every
        /// member below checks it.
        /// </summary>
        private ISettingsLink ImportSettingsLink;
        /// <summary>
        /// Replaced on each successful GetDocumentFields with the ConfigFile of a new UserSettings;
        /// null until the first one.
        /// </summary>
        public SimpleConfig ConfigSettings;
        public UserSettings UserConfig;
        

        public event PropertyChangedEventHandler PropertyChanged;

        public Dictionary<string, string> ServerSettings
        {
            get
            {
                if (ImportSettingsLink != null)
                    return ImportSettingsLink.ServerSettings;
                else
                    return null;
            }
            set
            {
                if (ImportSettingsLink != null)
                    ImportSettingsLink.ServerSettings = value;
                // Notifies even when there is no link and the value was dropped.
                PropertyChanged.Notify(() => ServerSettings);
            }
        }

        public List<DocField> FieldList
        {
            get
            {
                if (ImportSettingsLink != null)
                    return ImportSettingsLink.FieldList;
                else
                    return null;
            }
            set
            {
                if (ImportSettingsLink != null)
                    ImportSettingsLink.FieldList = value;
            }
        }

        public List<DocType> DocTypes
        {
            get
            {
                if (ImportSettingsLink != null)
                    return ImportSettingsLink.DocTypes;
                else 
                    return null;
            }
            set
            {
                if (ImportSettingsLink != null)
                    ImportSettingsLink.DocTypes = value;
            }
        }

        public int SelectedType
        {
            get
            {
                // Without a link this gives -1, the same value the window sends when nothing is
                // selected.
                if (ImportSettingsLink != null)
                    return ImportSettingsLink.SelectedType;
                else
                    return -1;
            }
            set
            {
                if (ImportSettingsLink != null)
                    ImportSettingsLink.SelectedType = value;
            }
        }

        public String ServerID
        {
            get
            {
                if (ImportSettingsLink != null)
                    return ImportSettingsLink.ServerID;
                else
                    return null;
            }
            set
            {
                if (ImportSettingsLink != null)
                    ImportSettingsLink.ServerID = value;
            }
        }
        public String DatabaseID
        {
            get
            {
                if (ImportSettingsLink != null)
                    return ImportSettingsLink.DatabaseID;
                else
                    return null;
            }
            set
            {
                if (ImportSettingsLink != null)
                    ImportSettingsLink.DatabaseID = value;
            }
        }
        public String UserID
        {
            get
            {
                if (ImportSettingsLink != null)
                    return ImportSettingsLink.UserID;
                else
                    return null;
            }
            set
            {
                if (ImportSettingsLink != null)
                    ImportSettingsLink.UserID = value;
            }
        }
        public System.Security.SecureString Password
        {
            get
            {
                if (ImportSettingsLink != null)
                    return ImportSettingsLink.Password;
                else
                    return null;
            }
            set
            {
                if (ImportSettingsLink != null)
                    ImportSettingsLink.Password = value;
            }
        }

        /// <summary>
        /// The name as passed in; ImportAssemblyPath holds the resolved file used for loading.
        /// </summary>
        public string ImportAssemblyName = string.Empty;
        public string ImportAssemblyPath = string.Empty;

        public Importer(string AssemblyName = "")
        {
            ImportAssemblyName = AssemblyName;

            if (!string.IsNullOrEmpty(AssemblyName))
            {
                // A path is used as given only if the file exists and contains a backslash;
                // anything else is treated as a name relative to the application directory.
                if (File.Exists(AssemblyName) && AssemblyName.Contains(@"\"))
                {
                    ImportAssemblyPath = AssemblyName;
                }
                else
                {
                    string ModuleDir = AppDomain.CurrentDomain.BaseDirectory;
                    ImportAssemblyPath = AssemblyName;
                    // For example, Reader becomes Reader.dll in the base directory, and the link
                    // type looked for is then Reader.SettingsLink.
                    ImportAssemblyPath = Path.Combine(ModuleDir, ImportAssemblyPath);

                    if (!ImportAssemblyPath.EndsWith(".dll"))
                        ImportAssemblyPath += ".dll";
                }
            }


            // With an empty name the path stays empty, File.Exists returns false and the not-found
            // message is shown.
            if (File.Exists(ImportAssemblyPath))
            {
                ImportAssembly = Assembly.LoadFrom(ImportAssemblyPath);
                // The type name is the file name without extension plus .SettingsLink, created
                // through its public parameterless constructor; CreateInstance returns null when
                // no such type exists.
                ImportSettingsLink = (ISettingsLink)ImportAssembly.CreateInstance(Path.GetFileNameWithoutExtension(ImportAssemblyPath) + ".SettingsLink");
            }
            else
            {
                Dialogs.MsgBox("Import assembly not found: " + ImportAssemblyPath, "", false);
            }
        }

        public void GetDocumentTypes()
        {
            if (ImportSettingsLink != null)
            {
                try
                {
                    // The bool result is ignored; callers detect failure by DocTypes staying null.
                    ImportSettingsLink.GetDocTypeList();
                }
                catch (Exception ex)
                {
                    Dialogs.MsgBox(ex.Message, "Error Downloading Settings", false);
                }
            }
        }

        public void GetDocumentFields()
        {
            if (ImportSettingsLink != null)
            {
                try
                {
                    // Fields become index settings only on success. Each one is added as a
                    // Text field named after the source field.
                    bool bResult = ImportSettingsLink.GetFieldList();
                    if (bResult)
                    {
                        UserConfig = new UserSettings();
                        // Each successful download starts from this new settings object rather
                        // than the one from the previous call.
                        ConfigSettings = UserConfig.ConfigFile;

                        IndexField fld = null;
                        // FieldList is read back from the link, so GetFieldList must have filled
                        // it; the entries are appended to this configuration's index field list.
                        foreach (DocField myfld in FieldList)
                        {
                            fld = new IndexField();
                            fld.Name = myfld.FieldName;
                            fld.Type = FieldType.Text.ToString();
                            ConfigSettings.Job.Index.FieldList.Add(fld);
                        }

                        // Turn on indexing logs for debugging purposes
                        ConfigSettings.Job.Log.EnableIndexLog = true;
                        // The interval is stored as the string 5, not a number.
                        ConfigSettings.Job.Log.IndexInterval = "5";

                        // These are the only notifications a field download raises; with no
                        // subscribers Notify returns at once.
                        PropertyChanged.Notify(() => FieldList);
                        PropertyChanged.Notify(() => ServerSettings);
                    }
                    else
                    {
                        // Make sure counts don't carry over
                        FieldList = null;
                    }
                }
                catch (Exception ex)
                {
                    // An exception raised partway through the loop leaves the fields added so far
                    // in ConfigSettings.
                    Dialogs.MsgBox(ex.Message, "Error Downloading Settings", false);
                }
            }
        }

    }
}
