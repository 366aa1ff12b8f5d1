using System;
using Microsoft.Win32;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Reads the program's settings from the 32-bit view of the registry, under
	/// <c>HKEY_LOCAL_MACHINE\SOFTWARE\&lt;root&gt;\&lt;section&gt;</c>.
	/// </summary>
	public static class Reg32
	{
		/// <summary>
		/// A machine setting, e.g. <c>GetLMSetting("JalnoNix", "Misc", "InstallScope", "")</c>;
		/// <paramref name="defaultValue"/> when the key or value is missing or cannot be read.
		/// </summary>
		public static string GetLMSetting(string root, string section, string key, string defaultValue = "")
		{
			try
			{
				using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
				using (RegistryKey settings = hklm.OpenSubKey(SettingsPath(root, section)))
				{
					object value = settings == null ? null : settings.GetValue(key);
					return value == null ? defaultValue : value.ToString();
				}
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// The name a product is sold under: the <c>Misc\OEMName</c> machine setting of
		/// <paramref name="product"/>, or the product's own name when none is set.
		/// </summary>
		public static string GetOEMName(string product)
		{
			string name = GetLMSetting(product, "Misc", "OEMName", string.Empty);
			return string.IsNullOrWhiteSpace(name) ? product : name.Trim();
		}

		/// <summary>
		/// A user setting kept the way Visual Basic's SaveSetting keeps it, under
		/// <c>HKEY_CURRENT_USER\Software\VB and VBA Program Settings\JalnoNix\&lt;section&gt;</c>
		/// ("Settings" when no section is given); <paramref name="defaultValue"/> when it is missing.
		/// </summary>
		public static string GetVBSetting(string key, string section, string defaultValue)
		{
			try
			{
				using (RegistryKey settings = Registry.CurrentUser.OpenSubKey(VBSettingsPath(section)))
				{
					object value = settings == null ? null : settings.GetValue(key);
					return value == null ? defaultValue : value.ToString();
				}
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Stores a user setting read by <see cref="GetVBSetting"/>.
		/// </summary>
		public static void SetVBSetting(string key, string section, string value)
		{
			using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(VBSettingsPath(section)))
			{
				settings.SetValue(key, value ?? string.Empty);
			}
		}

		private static string VBSettingsPath(string section)
		{
			return "Software\\VB and VBA Program Settings\\JalnoNix\\" + (string.IsNullOrEmpty(section) ? "Settings" : section);
		}

		private static string SettingsPath(string root, string section)
		{
			return string.IsNullOrEmpty(section) ? "SOFTWARE\\" + root : "SOFTWARE\\" + root + "\\" + section;
		}

		/// <summary>A default folder as set at install time (<c>JalnoNix\DefaultFolders\&lt;name&gt;</c>), as stored.</summary>
		public static string GetDefaultFolder(string name)
		{
			return GetLMSetting("JalnoNix", "DefaultFolders", name, string.Empty);
		}
	}
}
