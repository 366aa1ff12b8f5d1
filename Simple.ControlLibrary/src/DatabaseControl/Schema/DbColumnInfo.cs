namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// One column of a table or view. MaxLength is the character length of text columns and
    /// null where the catalog gives none.
    /// </summary>
    public sealed class DbColumnInfo
    {
        public DbColumnInfo(string name, string dataType, int ordinal, bool isNullable, int? maxLength)
        {
            Name = name;
            DataType = dataType;
            Ordinal = ordinal;
            IsNullable = isNullable;
            MaxLength = maxLength;
        }

        public string Name { get; private set; }

        public string DataType { get; private set; }

        public int Ordinal { get; private set; }

        public bool IsNullable { get; private set; }

        public int? MaxLength { get; private set; }
    }
}
