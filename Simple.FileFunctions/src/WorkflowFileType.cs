namespace Simple.FileFunctions
{
	/// <summary>The files of workflow procedures (what <see cref="WorkflowJobWriter"/> writes).</summary>
	public static class WorkflowFileType
	{
		/// <summary>The open/save dialog filter for procedure files.</summary>
		public const string FileFilter = "Workflow procedures (*.siw;*.wfs)|*.siw;*.wfs|All files (*.*)|*.*";
	}
}
