namespace Simple.FileFunctions
{
	/// <summary>
	/// How <see cref="ODBCHelper"/> reaches a data source.
	/// </summary>
	public enum EConnectionType
	{
		/// <summary>An Access database file, opened through OLE DB.</summary>
		AccessDBFile,
		/// <summary>An ODBC data source name or driver connection string.</summary>
		ODBC,
		/// <summary>A connection string of either kind: ODBC is tried first, then OLE DB.</summary>
		Custom
	}
}
