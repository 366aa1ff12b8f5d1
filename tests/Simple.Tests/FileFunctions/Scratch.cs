using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Simple.Tests.FileFunctions
{
	/// <summary>
	/// Diag, Trace and the machine settings are process-wide, so these tests run one at a time.
	/// </summary>
	[CollectionDefinition("FileFunctions", DisableParallelization = true)]
	public class FileFunctionsCollection
	{
	}

	/// <summary>Scratch folders and machine settings for the tests.</summary>
	internal static class Scratch
	{
		public static string Folder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "p012-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static string Job(string folder, string body)
		{
			string path = Path.Combine(folder, "job.sic");
			File.WriteAllText(path, "<SIMPLE_CONFIG><JALNONIX_JOB>" + body + "</JALNONIX_JOB></SIMPLE_CONFIG>");
			return path;
		}

		/// <summary>Sets (or, with null, removes) a JalnoNix machine setting where Reg32 reads it.</summary>
		public static void MachineSetting(string section, string name, string value)
		{
			using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			using (RegistryKey key = hklm.CreateSubKey("SOFTWARE\\JalnoNix\\" + section))
			{
				if (value == null)
					key.DeleteValue(name, false);
				else
					key.SetValue(name, value);
			}
		}
	}
}
