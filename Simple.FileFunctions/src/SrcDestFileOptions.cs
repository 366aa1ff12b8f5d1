namespace Simple.FileFunctions
{
	/// <summary>
	/// What happens when a destination file already exists; the values are those of the job's
	/// export types (single, append, append at the start, replace).
	/// </summary>
	public enum SrcDestFileOptions
	{
		/// <summary>A new file beside the existing one.</summary>
		Single = 0,
		/// <summary>The source is added after the existing file's pages.</summary>
		Append = 1,
		/// <summary>The existing file's pages are added after the source.</summary>
		Merge = 2,
		/// <summary>The source replaces the existing file.</summary>
		Replace = 3
	}
}
