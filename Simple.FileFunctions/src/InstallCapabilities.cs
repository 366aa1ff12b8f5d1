using System;
using System.IO;
using Microsoft.Win32;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Lazy, cached probes that decide which optional features are available on this
	/// machine.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Each probe is computed once per process and cached until <see cref="Invalidate"/>
	/// is called.
	/// </para>
	/// </remarks>
	public static class InstallCapabilities
	{
		private static bool? _perUser;
		private static bool? _isis;
		private static bool? _quickBooks;
		
		/// <summary>
		/// True when the application was installed for the current user rather than
		/// machine-wide.
		/// </summary>
		public static bool IsPerUserInstall
		{
			get
			{
				// The cached value lives until Invalidate, so a change made after the first read
				// is not seen without calling it.
				if (_perUser == null)
				{
					try
					{
						// Unlike InstallScope, this reads the recorded scope from the machine
						// settings; only an exact "PerUser" (any case) counts, and a missing value
						// means per-machine.
						string scope = Reg32.GetLMSetting("JalnoNix", "Misc", "InstallScope", "");
						
						_perUser = (string.Equals(scope, "PerUser", StringComparison.OrdinalIgnoreCase));
					}
					catch (Exception)
					{
						// A failed read is cached as false too, so it is not retried until
						// Invalidate.
						_perUser = false;
					}
				}
				
				return _perUser.Value;
			}
		}
		
		/// <summary>
		/// True when PixTran's companion DLLs are present on the machine.
		/// </summary>
		/// <remarks>
		/// Presence is detected by looking for <c>pixdfltn.dll</c> in
		/// <c>%SystemRoot%\PixTran</c>.
		/// </remarks>
		public static bool IsisInstalled
		{
			get
			{
				if (_isis == null)
				{
					try
					{
						string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
						
						// Only the presence of this one file is checked; it is not loaded or
						// version-checked.
						_isis = File.Exists(Path.Combine(windows, "PixTran", "pixdfltn.dll"));
					}
					catch (Exception)
					{
						_isis = false;
					}
				}
				
				return _isis.Value;
			}
		}
		
		/// <summary>
		/// True when the QuickBooks Desktop SDK session manager (QBFC16) is registered.
		/// </summary>
		/// <remarks>
		/// The registry class entry of <c>QBFC16.QBSessionManager</c> is the deployment signal.
		/// </remarks>
		public static bool QuickBooksInstalled
		{
			get
			{
				if (_quickBooks == null)
				{
					try
					{
						// Only the CLSID subkey under the class name is checked; the registered
						// server itself is not opened.
						using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("QBFC16.QBSessionManager\\CLSID"))
						{
							_quickBooks = (key != null);
						}
					}
					catch (Exception)
					{
						_quickBooks = false;
					}
				}
				
				return _quickBooks.Value;
			}
		}
		
		/// <summary>Forgets the cached probes so the next read re-checks the machine.</summary>
		public static void Invalidate()
		{
			// Fields are cleared without locking; a probe that is running at the same moment may
			// store its result again afterwards.
			_perUser = null;
			_isis = null;
			_quickBooks = null;
		}
	}
}
