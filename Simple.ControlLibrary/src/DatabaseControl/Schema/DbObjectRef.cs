namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// Schema-qualified name of a catalog object. A null part is kept as an empty string, so an
    /// object of a database without schemas has an empty Schema.
    /// </summary>
    public sealed class DbObjectRef
    {
        public DbObjectRef(string schema, string name)
        {
            Schema = schema ?? string.Empty;
            Name = name ?? string.Empty;
        }

        public string Schema { get; private set; }

        public string Name { get; private set; }
    }
}
