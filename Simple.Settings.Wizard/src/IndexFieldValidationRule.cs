namespace Simple.Settings.Wizard
{
    /// <summary>
    /// How an index field's entered value is checked; the kinds are named as a field's Type text
    /// gives them (004's FieldType). No Type text names a combo box or a dictionary kind.
    /// </summary>
    public static class IndexFieldValidationRule
    {
        public enum FieldType
        {
            Text,
            List,
            COMBOBOX,
            DICTIONARY,
            Table
        }
    }
}
