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

		/// <summary>
		/// The path of the program's executable (of the application's base folder when the process
		/// has no entry assembly).
		/// </summary>
		public static string EXEPath
		{
			get
			{
				Assembly entry = Assembly.GetEntryAssembly();
				return entry == null ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName) : entry.Location;
			}
		}

		/// <summary>The window the user works in (Windows); IntPtr.Zero where there is none to be had.</summary>
		public static IntPtr GetForegroundWindow()
		{
			try
			{
				return NativeGetForegroundWindow();
			}
			catch (Exception)
			{
				return IntPtr.Zero;
			}
		}

		[System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
		private static extern IntPtr NativeGetForegroundWindow();
	}
}
