/*
 * Holds one field of a source document type: name, type description, length and default value.
 * Strings default to empty and the length to 255, in both constructors. The connection window
 * lists FieldName, and Importer turns each entry into a Text index field.
 */
using System;

namespace Simple.Settings.Import
{
    public class DocField
    {
        string _FieldName = String.Empty;
        string _FieldType = String.Empty;
        int _FieldLength = 255;
        string _DefaultValue = String.Empty;

        public string FieldName { get { return _FieldName; } set { _FieldName = value; } }
        public string FieldType { get { return _FieldType; } set { _FieldType = value; } }
        public int FieldLength { get { return _FieldLength; } set { _FieldLength = value; } }
        public string DefaultValue { get { return _DefaultValue; } set { _DefaultValue = value; } }

        public DocField()
        {
        }

        /// <summary>
        /// Only the name is required; omitted arguments get the same defaults as the field
        /// initialisers.
        /// </summary>
        public DocField(string Name, string TypeDesc = "", int Length = 255, string Default = "")
        {
            FieldName = Name;
            FieldType = TypeDesc;
            FieldLength = Length;
            DefaultValue = Default;
        }
    }
}
