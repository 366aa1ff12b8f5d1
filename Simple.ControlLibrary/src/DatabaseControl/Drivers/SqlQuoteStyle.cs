namespace Simple.ControlLibrary.DatabaseControl.Drivers
{
    /// <summary>
    /// How table and field names are quoted in SQL: [name], `name` or "name".
    /// </summary>
    public enum SqlQuoteStyle
    {
        None,
        Brackets,
        Backticks,
        QuotedIdentifier
    }
}
