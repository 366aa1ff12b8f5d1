using System;
using System.IO;
using System.Reflection;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Where the running program is installed.
	/// </summary>
	public static class ApplicationInfo
	{
		/// <summary>
		/// The folder of the program's executable, where its helper programs are installed beside it.
		/// </summary>
		public static string EXEFolder
		{
			get
			{
				Assembly entry = Assembly.GetEntryAssembly();
				return entry == null ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(entry.Location);
			}
		}
	}
}
