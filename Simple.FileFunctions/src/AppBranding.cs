namespace Simple.FileFunctions
{
	/// <summary>
	/// The product name shown to users and used as the event source.
	/// </summary>
	public static class AppBranding
	{
		/// <summary>The OEM name of JalnoNix (see <see cref="Reg32.GetOEMName"/>).</summary>
		public static string Name
		{
			get { return Reg32.GetOEMName("JalnoNix"); }
		}
	}
}
