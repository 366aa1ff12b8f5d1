namespace Simple.FileFunctions
{
	/// <summary>
	/// Verbosity tiers of the diagnostic log; lower numbers are more important.
	/// </summary>
	/// <remarks>
	/// <see cref="Diag"/> works on the five tiers Off (0) to Verbose (4). The other names are
	/// the words the parts use for a tier and share its number.
	/// </remarks>
	public enum DiagLevel
	{
		/// <summary>Nothing is written.</summary>
		Off = 0,
		/// <summary>Errors only.</summary>
		Error = 1,
		/// <summary>Warnings and errors.</summary>
		Warning = 2,
		/// <summary>The tier warnings are tested at (the same as <see cref="Warning"/>).</summary>
		Busy = 2,
		/// <summary>Information, warnings and errors.</summary>
		Info = 3,
		/// <summary>A step of the job worth telling (Information tier).</summary>
		Notice = 3,
		/// <summary>Everything.</summary>
		Verbose = 4,
		/// <summary>Step detail (Verbose tier).</summary>
		DetailedInfo = 4,
		/// <summary>Progress within a step (Verbose tier).</summary>
		Tracking = 4,
		/// <summary>Debugging detail (Verbose tier).</summary>
		Debug = 4,
		/// <summary>Debugging detail (Verbose tier); the lower-case spelling some callers use.</summary>
		debug = 4
	}
}
