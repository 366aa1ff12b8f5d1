using System;
using System.IO;
using System.Linq;
using Simple.FileFunctions;

namespace JalnoNix
{
	/// <summary>
	/// The job processor's start: <c>JalnoNix.exe /c:"&lt;job.sic&gt;" [/D&lt;n&gt;]</c>.
	/// </summary>
	/// <remarks>
	/// Main touches no WPF type, so a job start runs wherever the job's own parts run.
	/// </remarks>
	public static class Program
	{
		/// <summary>The registry root and the process name of the program.</summary>
		private const string ProductKey = "JalnoNix";

		/// <summary>Exit code when the job was not run: none named, or it needs someone present.</summary>
		public const int ResultRefused = 1;

		[STAThread]
		public static int Main(string[] args)
		{
			Diag.ApplyCommandLine(args, ProductKey);

			string job = JobArgument(args);

			if (string.IsNullOrWhiteSpace(job))
			{
				// Without a job to run, the Settings Wizard edits one.
				return WizardStart.Run(args);
			}

			job = Path.GetFullPath(job);

			string reason;

			if (!UnattendedJob.CanRun(job, out reason))
			{
				return Refuse("The job " + job + " cannot run unattended. " + reason);
			}

			// A copy already open in this desktop session runs the job, and its result is ours.
			using (JobHandoffSession session = JobHandoff.TryRunInExisting(ProductKey, job, string.Join(" ", args.Select(Quote)), Diag.Info))
			{
				if (session != null)
				{
					return session.WaitForResult();
				}
			}

			return JobRun.Run(job);
		}

		/// <summary>The job file of a <c>/c:&lt;job&gt;</c> (or <c>-c:</c>) argument, quotes removed; null when none.</summary>
		private static string JobArgument(string[] args)
		{
			foreach (string arg in args)
			{
				if (arg.Length > 3 && (arg[0] == '/' || arg[0] == '-') && char.ToLowerInvariant(arg[1]) == 'c' && arg[2] == ':')
				{
					return arg.Substring(3).Trim('"');
				}
			}

			return null;
		}

		private static string Quote(string arg)
		{
			return arg.IndexOf(' ') >= 0 ? "\"" + arg + "\"" : arg;
		}

		internal static int Refuse(string message)
		{
			Diag.Error(message);
			Console.Error.WriteLine(message);
			return ResultRefused;
		}
	}
}
