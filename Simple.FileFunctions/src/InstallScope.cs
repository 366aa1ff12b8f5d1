using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Describes where the running application is installed and whether the current
	/// process can write machine-wide state.
	/// </summary>
	/// <remarks>
	/// <para>
	/// JalnoNix must run correctly per-user (HKCU + PerUserData) as well as per-machine
	/// (HKLM + ProgramData). The deciding factor is whether the application folder lives
	/// under the current user's profile rather than the machine-wide Program Files
	/// locations. A per-user install keeps all state under HKCU / the user profile and
	/// therefore never needs elevation.
	/// </para>
	/// </remarks>
	public static class InstallScope
	{
		/// <summary>
		/// Folder that holds the running executable.
		/// </summary>
		/// <remarks>
		/// Uses the entry assembly's location when it is known and falls back to
		/// <c>AppDomain.BaseDirectory</c> otherwise.
		/// </remarks>
		public static string InstallFolder
		{
			// Any failure reading the entry assembly falls through to the base directory, so this
			// getter never throws.
			get
			{
				try
				{
					Assembly entry = Assembly.GetEntryAssembly();

					// The entry assembly can be null when hosted from unmanaged code, and Location
					// is empty for assemblies loaded from bytes.
					if (entry != null && !string.IsNullOrEmpty(entry.Location))
					{
						return Path.GetDirectoryName(entry.Location);
					}
				}
				catch
				{
				}

				return AppDomain.CurrentDomain.BaseDirectory;
			}
		}

		/// <summary>
		/// Whether the current process is installed machine-wide.
		/// </summary>
		/// <remarks>
		/// The install folder's location relative to the current user's profile decides it:
		/// anything outside the profile counts as a per-machine install.
		/// </remarks>
		public static bool IsPerMachine
		{
			get
			{
				try
				{
					string exeDir = InstallFolder;

					// With no folder to compare, the stricter per-machine answer is taken, which
					// makes NeedsElevation true when not elevated.
					if (string.IsNullOrEmpty(exeDir))
					{
						return true;
					}

					string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

					if (string.IsNullOrEmpty(profile))
					{
						return true;
					}

					// Both sides end in a separator before comparing, so a profile "C:\Users\Ann"
					// does not match an install in "C:\Users\Anna\App".
					return !NormalizeFolder(exeDir).StartsWith(NormalizeFolder(profile), StringComparison.OrdinalIgnoreCase);
				}
				catch
				{
					// Any failure counts as per-machine, again the stricter choice.
					return true;
				}
			}
		}
		
		/// <summary>Whether the current process is running with administrator rights.</summary>
		public static bool IsElevated
		{
			get
			{
				try
				{
					using (WindowsIdentity id = WindowsIdentity.GetCurrent())
					{
						return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
					}
				}
				catch
				{
					// If the identity cannot be read, the process is treated as not elevated.
					return false;
				}
			}
		}
		
		/// <summary>
		/// Whether the current process can write machine-wide state
		/// (per-machine install AND elevated).
		/// </summary>
		public static bool CanWriteMachineState
		{
			get { return (IsPerMachine && IsElevated); }
		}
		
		/// <summary>Whether the upgrade prologue must relaunch elevated.</summary>
		public static bool NeedsElevation
		{
			// Per-user installs never report a need for elevation, whatever the token.
			get { return (IsPerMachine && !IsElevated); }
		}
		
		private static string NormalizeFolder(string path)
		{
			string full;
			
			// An unresolvable path is compared as given rather than failing the whole check.
			try { full = Path.GetFullPath(path); } catch { full = path; }
			
			// The trailing separator is what makes StartsWith a folder-prefix test instead of a
			// plain string-prefix test.
			if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				full += Path.DirectorySeparatorChar;
			}
			
			return full;
		}
	}
}
