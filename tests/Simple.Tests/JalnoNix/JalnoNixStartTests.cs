/*
 * Starts JalnoNix.exe as a child process with a /c:"job" argument and checks its exit code and
 * standard error. The job-run tests use Run to start it too.
 */
using System;
using System.Diagnostics;
using System.IO;
using Simple.Tests.FileFunctions;
using Xunit;

namespace Simple.Tests
{
	/// <summary>JalnoNix.exe as UserSettings.RunJalnoNix starts it: <c>JalnoNix.exe /c:"job"</c>.</summary>
	public class JalnoNixStartTests
	{
		internal static int Run(string job, out string errors)
		{
			// The project reference puts JalnoNix.exe beside the tests; off Windows it runs under Mono.
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalnoNix.exe");
			bool mono = Type.GetType("Mono.Runtime") != null;
			// Under Mono the runtime is the program and the quoted exe path comes first in its
			// arguments, e.g. mono "dir/JalnoNix.exe" /c:"dir/job.sic".
			var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "/c:\"" + job + "\"")
			{
				UseShellExecute = false,
				RedirectStandardError = true
			};
			using (Process process = Process.Start(start))
			{
				// Standard error is read to the end before waiting. Otherwise a full pipe could
				// stall the child while the test waits for it to exit.
				errors = process.StandardError.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		[Fact]
		public void ScannerJobIsRefusedWithItsReason()
		{
			string errors;
			int code = Run(Scratch.Job(Scratch.Folder(), "<BATCH><SCAN_INPUT>1</SCAN_INPUT></BATCH>"), out errors);

			Assert.Equal(global::JalnoNix.Program.ResultRefused, code);
			Assert.Contains("cannot run unattended. Its input is the scanner", errors);
		}
	}
}
