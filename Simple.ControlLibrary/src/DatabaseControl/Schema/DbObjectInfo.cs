namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// One table, view or synonym found in a catalog.
    /// </summary>
    public sealed class DbObjectInfo
    {
        public DbObjectInfo(DbObjectRef reference, DbObjectType type)
        {
            Reference = reference;
            Type = type;
        }

        public DbObjectRef Reference { get; private set; }

        public DbObjectType Type { get; private set; }
    }
}
