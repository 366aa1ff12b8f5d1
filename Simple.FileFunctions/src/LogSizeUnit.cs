namespace Simple.FileFunctions
{
	/// <summary>
	/// The unit a log size limit is given in.
	/// </summary>
	public enum LogSizeUnit
	{
		Bytes,
		Kilobytes,
		Megabytes
	}
}
