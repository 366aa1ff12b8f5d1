using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Simple.FileFunctions
{
	/// <summary>Names shared by a Simple.* console and the copy already running in the
	/// same desktop session.</summary>
	/// <remarks>
	/// <para>
	/// A scheduled job may start while an operator has the product open. Rather than
	/// letting the two write the same files, the job asks the running copy to do it and
	/// borrows that copy's outcome.
	/// </para>
	/// </remarks>
	public static class JobHandoff
	{
		/// <summary>Asks a copy to run the named job file. The line carries the job path,
		/// then a TAB, then the untouched command-line arguments.</summary>
		public const string RunCommand = "RUN";
		
		/// <summary>Asks a copy that handed a job over to report its outcome.</summary>
		public const string WaitCommand = "WAIT";
		
		/// <summary>Reported when the copy is already running a job.</summary>
		public const string BusyReply = "BUSY";
		
		/// <summary>The job now belongs to that copy; the console should switch to
		/// waiting on it.</summary>
		public const string StartedReply = "STARTED";
		
		/// <summary>Reported when the job has finished, followed by a TAB and the job's
		/// result.</summary>
		public const string DoneReply = "DONE";
		
		/// <summary>Environment variable the console uses to prove a relayed start was the
		/// one it asked for.</summary>
		public const string LaunchTokenVariable = "JALNONIX_HANDOFF_TOKEN";
		
		/// <summary>What is reported when the job's outcome cannot be established.</summary>
		public const int ResultError = 2;
		
		/// <summary>Pipe names start with this, then the session id, then a dot.</summary>
		private const string PipePrefix = "JalnoNix.JobHandoff.";
		
		/// <summary>Long enough to survive a copy that is briefly blocked, short enough
		/// that a hung one does not stall the scheduler when no answer comes at all.</summary>
		private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);
		
		/// <summary>How long a console waits to attach to a copy it just relayed a start to.</summary>
		public static readonly TimeSpan PickupTimeout = TimeSpan.FromSeconds(5);
		
		/// <summary>Pipe text encoding.</summary>
		internal static readonly Encoding Utf8 = new UTF8Encoding(false);
		
		/// <summary>
		/// Pipe path for a copy, keyed by session and process id.
		/// </summary>
		/// <remarks>
		/// The session part confines a handoff to one desktop session.
		/// </remarks>
		public static string PipeName(int sessionId, int processId)
		{
			// Example: session 2, process 4812 gives "JalnoNix.JobHandoff.2.4812"; a running
			// copy must serve this exact name.
			return PipePrefix + sessionId + "." + processId;
		}

		/// <summary>
		/// Offers a job file to a copy that is already running in this desktop session.
		/// </summary>
		/// <param name="exeName">The executable's process name, used to find candidates.</param>
		/// <param name="jobPath">Full path to the job file to run.</param>
		/// <param name="arguments">The untouched command-line arguments to replay.</param>
		/// <param name="log">Receives one line describing what happened. May be null.</param>
		/// <returns>A session to the copy that accepted the job, or null when none did.</returns>
		public static JobHandoffSession TryRunInExisting(string exeName, string jobPath, string arguments, Action<string> log)
		{
			if (string.IsNullOrWhiteSpace(exeName) || string.IsNullOrWhiteSpace(jobPath))
			{
				return null;
			}
			
			Process[] candidates;
			int session;
			int self;
			
			try
			{
				candidates = Process.GetProcessesByName(exeName);
				
				using (Process current = Process.GetCurrentProcess())
				{
					session = current.SessionId;
					self = current.Id;
				}
			}
			catch (Exception ex)
			{
				Say(log, "Could not look for a running copy to reuse: " + ex.Message);
				
				return null;
			}
			
			// Offer the job to the oldest other copy in this session first, and stop at
			// the first one that accepts it.
			JobHandoffSession chosen = null;
			
			try
			{
				// Processes with an unknown start time sort last, and those in another session, or
				// this process itself, are skipped.
				foreach (Process candidate in candidates.OrderBy(StartTimeOrMax))
				{
					if (SessionOf(candidate) != session || candidate.Id == self)
					{
						continue;
					}
					
					chosen = Offer(candidate, session, jobPath, arguments, log);
					
					if (chosen != null)
					{
						break;
					}
				}
			}
			finally
			{
				// Every process object except the one handed to the session is disposed; the
				// session disposes that one.
				foreach (Process process in candidates)
				{
					if (chosen == null || !ReferenceEquals(process, chosen.Process))
					{
						process.Dispose();
					}
				}
			}
			
			return chosen;
		}
		
		/// <summary>
		/// Asks a copy this console has just launched to wait for and report its job's
		/// true outcome.
		/// </summary>
		/// <param name="process">The relayed-to child.</param>
		/// <param name="token">The correlation token placed in the child's environment.</param>
		/// <param name="log">Receives one line describing what happened. May be null.</param>
		/// <returns>A session to wait on, or null when the child is gone / uncorrelatable.</returns>
		public static JobHandoffSession AttachToLaunched(Process process, string token, Action<string> log)
		{
			if (process == null || string.IsNullOrEmpty(token))
			{
				return null;
			}
			
			string pipe;
			
			try
			{
				// Reading SessionId of an exited process throws InvalidOperationException.
				pipe = PipeName(process.SessionId, process.Id);
			}
			catch (InvalidOperationException)
			{
				// The child has already exited; its exit code is all that is left to read.
				return null;
			}
			
			// The child registers its server some time after it starts; poll until it does
			// or the child exits.
			NamedPipeClientStream pipeStream;
			
			// This loop has no time limit of its own and ends only when the child connects, exits
			// or refuses access.
			while (true)
			{
				if (HasExited(process))
				{
					return null;
				}
				
				pipeStream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
				
				try
				{
					// Each attempt waits up to 500 ms, so checking for exit between attempts
					// bounds how long a child that is gone is waited on.
					pipeStream.Connect(500);
				}
				catch (TimeoutException)
				{
					pipeStream.Dispose();
					
					continue;
				}
				catch (IOException)
				{
					// Between the server disconnecting and opening its next instance.
					pipeStream.Dispose();
					
					Thread.Sleep(250);
					
					continue;
				}
				catch (UnauthorizedAccessException)
				{
					pipeStream.Dispose();
					
					Say(log, "The copy just started cannot be reached (it may be running elevated), so its exit code will be used.");
					
					return null;
				}
				
				break;
			}
			
			StreamReader reader;
			// The token proves to the child that this console is the one that started it; any
			// reply other than STARTED drops the attach.
			string reply = Ask(pipeStream, WaitCommand + "\t" + token, out reader);
			
			if (reply == StartedReply)
			{
				return new JobHandoffSession(pipeStream, reader, process);
			}
			
			if (reader != null)
			{
				reader.Dispose();
			}
			
			pipeStream.Dispose();
			
			return null;
		}
		
		private static JobHandoffSession Offer(Process candidate, int session, string jobPath, string arguments, Action<string> log)
		{
			int id;
			
			try
			{
				// Any exception here, usually an exited process, just moves on to the next
				// candidate.
				id = candidate.Id;
				
				// Touching Handle proves the process has not already exited, which would
				// otherwise surface as a slow pipe timeout below.
				IntPtr ignore = candidate.Handle;
			}
			catch (Exception)
			{
				return null;
			}
			
			NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName(session, id), PipeDirection.InOut, PipeOptions.Asynchronous);
			
			try
			{
				// Up to one second per candidate, so several copies that do not answer add up.
				pipe.Connect(1000);
			}
			catch (TimeoutException)
			{
				pipe.Dispose();
				
				return null;
			}
			catch (UnauthorizedAccessException)
			{
				pipe.Dispose();
				
				Say(log, "Copy " + id + " is running with different rights (elevated?), so it was not used.");
				
				return null;
			}
			catch (IOException)
			{
				pipe.Dispose();
				
				return null;
			}
			
			StreamReader reader;
			// Tabs split the fields, so a job path containing a tab would move the field
			// boundaries; arguments go as one last field.
			string reply = Ask(pipe, RunCommand + "\t" + jobPath + "\t" + (arguments ?? string.Empty), out reader);
			
			// BUSY, a timeout or any other reply all mean the copy did not take the job.
			if (reply == StartedReply)
			{
				Say(log, "Running the job in the copy already open (process " + id + ").");
				
				return new JobHandoffSession(pipe, reader, candidate);
			}
			
			if (reader != null)
			{
				reader.Dispose();
			}
			
			pipe.Dispose();
			
			return null;
		}
		
		private static string Ask(NamedPipeClientStream pipe, string request, out StreamReader reader)
		{
			reader = null;
			
			try
			{
				// leaveOpen is true so the writer, which is never disposed, does not close the
				// pipe the session keeps using.
				StreamWriter writer = new StreamWriter(pipe, Utf8, 1024, true);
				writer.AutoFlush = true;
				// "\n" is set explicitly so the line ending does not depend on the platform.
				writer.NewLine = "\n";
				
				writer.WriteLine(request);
				
				reader = new StreamReader(pipe, Utf8, false, 1024, true);
				
				// An async read with a timed wait, because a plain ReadLine on the pipe could
				// block with no limit.
				Task<string> answer = reader.ReadLineAsync();
				
				if (!answer.Wait(ReplyTimeout))
				{
					// A reply already in flight would otherwise surface as an
					// unobserved task exception when the process winds down.
					answer.ContinueWith(delegate(Task<string> task)
					{
						Exception ignore = task.Exception;
					}, TaskContinuationOptions.OnlyOnFaulted);
					
					return null;
				}
				
				return answer.Result;
			}
			catch (Exception)
			{
				return null;
			}
		}
		
		/// <summary>Process start time, with "unknown" sorting last.</summary>
		private static System.DateTime StartTimeOrMax(Process process)
		{
			try
			{
				return process.StartTime;
			}
			catch
			{
				return System.DateTime.MaxValue;
			}
		}
		
		private static int SessionOf(Process process)
		{
			try
			{
				return process.SessionId;
			}
			catch
			{
				return -1;
			}
		}
		
		private static bool HasExited(Process process)
		{
			try
			{
				return process.HasExited;
			}
			catch
			{
				return true;
			}
		}
		
		private static void Say(Action<string> log, string message)
		{
			try
			{
				if (log != null)
				{
					log(message);
				}
			}
			catch
			{
				// A logging failure must not change what the job does.
			}
		}
	}
	
	/// <summary>A live connection to a copy the job was handed to.</summary>
	/// <remarks>
	/// <para>
	/// Holding this open is what tells that copy the handoff is in progress, so it must
	/// stay connected until <see cref="WaitForResult"/> has its DONE line.
	/// </para>
	/// </remarks>
	public sealed class JobHandoffSession : IDisposable
	{
		private readonly NamedPipeClientStream _pipe;
		private readonly StreamReader _reader;
		
		internal JobHandoffSession(NamedPipeClientStream pipe, StreamReader reader, Process process)
		{
			_pipe = pipe;
			_reader = reader;
			this.Process = process;
		}

		/// <summary>The copy that accepted the job.</summary>
		public Process Process { get; }
		
		/// <summary>
		/// Blocks until the accepting copy reports how the job ended, which may be hours.
		/// </summary>
		/// <returns>The job's standard return value, or <see cref="JobHandoff.ResultError"/>
		/// when the result cannot be established.</returns>
		/// <remarks>
		/// The pipe is read first, and the copy's exit code only as a fallback when the pipe
		/// closes without a DONE line.
		/// </remarks>
		public int WaitForResult()
		{
			try
			{
				string line;
				
				while ((line = _reader.ReadLine()) != null)
				{
					// Lines other than DONE are skipped, so the copy may send other lines while
					// the job runs.
					if (line.StartsWith(JobHandoff.DoneReply, StringComparison.Ordinal))
					{
						string[] fields = line.Split('\t');
						int result;
						
						if (fields.Length > 1 && int.TryParse(fields[1], out result))
						{
							return result;
						}
						
						// A DONE line with no number that parses counts as an error, not success.
						return JobHandoff.ResultError;
					}
				}
			}
			catch (IOException)
			{
				// The copy went away without answering; fall back to its exit code.
			}
			catch (ObjectDisposedException)
			{
			}
			
			try
			{
				// Waits at most 10 seconds for the copy to exit; a copy still running after that
				// gives ResultError.
				if (Process.WaitForExit(10000))
				{
					return Process.ExitCode;
				}
			}
			catch (Exception)
			{
			}
			
			return JobHandoff.ResultError;
		}
		
		public void Dispose()
		{
			try
			{
				// Each step has its own try so one failing dispose does not skip the rest.
				_reader.Dispose();
			}
			catch
			{
			}
			
			try
			{
				_pipe.Dispose();
			}
			catch
			{
			}
			
			try
			{
				Process.Dispose();
			}
			catch
			{
			}
		}
	}
}
