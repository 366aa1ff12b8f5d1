/*
 * Contract for the SettingsLink type a plug-in assembly provides. Importer sets the connection
 * values and SelectedType, then calls the two methods, which fill the list properties.
 */
using System;
using System.Collections.Generic;

namespace Simple.Settings.Import
{
    public interface ISettingsLink
    {
        List<DocField> FieldList { get; set; }
        Dictionary<string, string> ServerSettings { get; set; }
        List<DocType> DocTypes { get; set; }
        int SelectedType { get; set; }
        String ServerID { get; set; }
        String DatabaseID { get; set; }
        String UserID { get; set; }
        System.Security.SecureString Password { get; set; }

        /// <summary>
        /// Returns whether the download worked; the result is delivered through DocTypes.
        /// </summary>
        bool GetDocTypeList();

        bool GetFieldList();

    }
}
