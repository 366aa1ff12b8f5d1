namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// Kind of a catalog object. Object stands for a type the provider reported but that is not
    /// recognised.
    /// </summary>
    public enum DbObjectType
    {
        Object,
        Table,
        View,
        Synonym
    }
}
