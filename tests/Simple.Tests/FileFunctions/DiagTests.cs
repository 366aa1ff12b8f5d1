/*
 * Checks the process-wide Diag logger. Command-line switches choose a level and a dated log file
 * in the folder named by the Log machine setting, and raw numeric levels map to named levels. A
 * failed re-attach leaves no file attached, and errors go to the event log when no file is
 * attached. Dispose puts the logger, DebugLog and the machine setting back after each test.
 */
using System;
using System.IO;
using System.Linq;
using Simple.FileFunctions;
using Xunit;

namespace Simple.Tests.FileFunctions
{
	[Collection("FileFunctions")]
	public class DiagTests : IDisposable
	{
		/// <summary>
		/// Each test gets a new empty folder, because xUnit builds a fresh instance for every test.
		/// </summary>
		private readonly string _folder = Scratch.Folder();

		/// <summary>
		/// Enabled and IncludeMemorySize are not reset here, so the tests that change them put them
		/// back themselves.
		/// </summary>
		public void Dispose()
		{
			Diag.Detach();
			Diag.Level = DiagLevel.Off;
			Diag.LogSizeLimit = 1024 * 1024;
			DebugLog.Enabled = false;
			Scratch.MachineSetting("DefaultFolders", "Log", null);
		}

		[Fact]
		public void CommandLineLevelWritesTheDaysFileAndRollsOver()
		{
			Scratch.MachineSetting("DefaultFolders", "Log", _folder);
			// At 400 bytes the lines written below cannot fit in one file, which forces at least
			// one rollover.
			Diag.LogSizeLimit = 400;

			Assert.True(Diag.ApplyCommandLine(new[] { "/c:job.sic", "/D3" }, "JalnoNix"));
			string file = Path.Combine(_folder, "Process_" + DateTime.Now.ToString("yyyy-MM-dd") + "_JalnoNix.txt");
			Assert.Equal(file, Diag.LogFile);

			Diag.Info("info line");
			Diag.Verbose("verbose line");
			Diag.Warn("warn line");
			Diag.Error("error line");
			new Log { LogFile = file }.Append("process log line", "", DiagLevel.Notice);
			DebugLog.Enabled = true;
			DebugLog.FileName = file;
			DebugLog.AddToLog("debug log line");
			for (int i = 0; i < 10; i++)
				Diag.Info("filler line " + i);

			// All files are read together because lines written before the rollover now sit in the
			// -1 file, not in today's file.
			string text = string.Join("\n", Directory.GetFiles(_folder).Select(File.ReadAllText));
			Assert.Contains("info line", text);
			Assert.DoesNotContain("verbose line", text);
			Assert.Contains("WARNING - warn line", text);
			Assert.Contains("ERROR - error line", text);
			Assert.Contains("process log line", text);
			Assert.Contains("debug log line", text);
			Assert.True(File.Exists(Path.Combine(_folder, Path.GetFileNameWithoutExtension(file) + "-1.txt")));
			Assert.True(new FileInfo(file).Length <= 400);
		}

		[Fact]
		public void ZeroLevelSwitchesLoggingOffAndOtherDSwitchesAreIgnored()
		{
			// Only a D switch that carries a level counts: /Demo leaves nothing attached, and -D:0
			// turns logging off, and both calls return false.
			Assert.False(Diag.ApplyCommandLine(new[] { "/Demo" }, "JalnoNix"));
			Assert.False(Diag.IsAttached);

			Assert.False(Diag.ApplyCommandLine(new[] { "-D:0" }, "JalnoNix"));
			Assert.False(Diag.Enabled);
			Diag.Enabled = true;
		}

		[Fact]
		public void RawLevelsAboveOneHundredAreReducedAndTenTurnsOnMemory()
		{
			Diag.SetLevel(103);
			Assert.Equal(DiagLevel.Info, Diag.Level);
			Assert.False(Diag.IncludeMemorySize);

			Diag.SetLevel(10);
			Assert.Equal(DiagLevel.Verbose, Diag.Level);
			Assert.True(Diag.IncludeMemorySize);
			Diag.IncludeMemorySize = false;
		}

		[Fact]
		public void SwitchingToAFileWhoseFolderCannotBeMadeLeavesNoFileAttached()
		{
			Diag.Attach(Path.Combine(_folder, "first.txt"));
			Assert.True(Diag.IsAttached);

			string blocker = Path.Combine(_folder, "blocker");
			File.WriteAllText(blocker, "a file, not a folder");
			Diag.Attach(Path.Combine(blocker, "logs", "second.txt"));

			Assert.False(Diag.IsAttached);
		}

		[Fact]
		public void ProblemsGoToTheEventLogWhenNoFileIsAttached()
		{
			// Mono keeps the event log in files under this folder.
			string previous = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _folder);
			try
			{
				Diag.Detach();
				Diag.Error("event log error line");

				string entry = Directory.GetFiles(_folder, "*.log", SearchOption.AllDirectories)
					.Select(File.ReadAllText).Single(t => t.Contains("event log error line"));
				Assert.Contains("InstanceID: 5000", entry);
				Assert.Contains("Source: JalnoNix", entry);
			}
			finally
			{
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previous);
			}
		}
	}
}
