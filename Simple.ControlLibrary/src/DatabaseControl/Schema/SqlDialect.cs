namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// The SQL dialect of a connection. Unknown is used where the connection does not tell.
    /// </summary>
    public enum SqlDialect
    {
        Unknown,
        SqlServer,
        Access,
        Sqlite,
        PostgreSql,
        MySql
    }
}
