namespace Simple.Settings.Wizard
{
    /// <summary>
    /// How an index field's entered value is checked; the kinds are named as a field's Type text
    /// gives them.
    /// </summary>
    public static class IndexFieldValidationRule
    {
        public enum FieldType
        {
            TEXT,
            DROPDOWN,
            COMBOBOX,
            DICTIONARY,
            TABLEFIELD
        }
    }
}
