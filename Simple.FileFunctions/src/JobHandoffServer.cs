/*
 * Runs a per-process named-pipe endpoint through which a workflow step can hand a job to this
 * already-running copy and later collect its result. Each connection sends one tab-separated line:
 * RUN offers a job, which waits in _pending until the host calls TakeRequest to accept or decline
 * it; WAIT reattaches to a job by token. Accepted or attached connections get STARTED, then block
 * until the host calls Report, which writes DONE with the result. Once the listener runs,
 * _pending, _claim and _unclaimedResults are shared across threads and touched only under _lock,
 * and at most one claim exists at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Simple.FileFunctions
{
    /// <summary>
    /// The decision is made before the reply is written.
    /// </summary>
    public sealed class JobHandoffServer
    {
        /// <summary>
        /// The single server for this process, created by Start and guarded by StartLock.
        /// </summary>
        private static JobHandoffServer _current;
        private static readonly object StartLock = new object();

        private readonly string _pipeName;
        private readonly object _lock = new object();
        /// <summary>
        /// Results of token claims that finished while no WAIT connection was attached, keyed by
        /// token. Each is handed to one WAIT and then removed.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> _unclaimedResults =
            new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// The RUN request waiting for the host to decide on it; null when there is none.
        /// </summary>
        private Request _pending;
        /// <summary>
        /// The job this copy currently owns. While it is non-null, further RUN requests are
        /// answered BUSY.
        /// </summary>
        private Claim _claim;

        private JobHandoffServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        public static JobHandoffServer Current
        {
            get { lock (StartLock) return _current; }
        }

        /// <summary>
        /// Idempotent: later calls return the first server. The pipe name is built from the session
        /// and process ids, so each running copy has its own endpoint.
        /// </summary>
        public static JobHandoffServer Start()
        {
            lock (StartLock)
            {
                if (_current != null)
                    return _current;

                int sessionId;
                int processId;
                using (var process = Process.GetCurrentProcess())
                {
                    sessionId = process.SessionId;
                    processId = process.Id;
                }

                var server = new JobHandoffServer(JobHandoff.PipeName(sessionId, processId));

                // Adopt and clear the token now, or the child inherits it to its own
                // children too and can claim one job more than once.
                string inherited = Environment.GetEnvironmentVariable("JALNONIX_HANDOFF_TOKEN");
                if (!string.IsNullOrEmpty(inherited))
                {
                    // A claim adopted from the inherited token starts unattached, so its result is
                    // kept for a later WAIT carrying the same token.
                    server._claim = new Claim(inherited);
                    Environment.SetEnvironmentVariable("JALNONIX_HANDOFF_TOKEN", null);
                }

                // A background thread, so the listener never keeps the process alive at exit.
                var thread = new Thread(server.Listen)
                {
                    IsBackground = true,
                    Name = "Job handoff listener"
                };
                thread.Start();

                _current = server;

                Diag.Info("Job handoff: listening on " + server._pipeName +
                    (server._claim != null ? ", claimed by the workflow step that started this copy" : string.Empty));
                return server;
            }
        }

        /// <summary>True once the workflow step that started this copy has been given its job back.</summary>
        public bool Claimed
        {
            get { lock (_lock) return _claim != null; }
        }

        /// <summary>True while a workflow job is waiting for this copy to come up and take it.</summary>
        public bool HasPendingRequest
        {
            get { lock (_lock) return _pending != null; }
        }

        /// <summary>
        /// hostFree is whether this copy had no job it was handling itself.
        ///
        /// An empty string means there is no workflow job to take.
        /// </summary>
        public string TakeRequest(bool hostFree)
        {
            // Takes the pending request out under the lock, so exactly one caller decides it and
            // ServeRun's timeout recheck sees that decision. On acceptance the result is JobPath,
            // a tab, then Arguments; for example, "a.xml" with "-q" gives "a.xml\t-q".
            lock (_lock)
            {
                var request = _pending;
                if (request == null)
                    return string.Empty;

                _pending = null;

                // Declining still sets Decided, so the waiting RUN connection wakes and answers
                // BUSY at once.
                if (!hostFree || _claim != null)
                {
                    // This copy already has a job. Answering BUSY makes the caller try
                    // the next copy, instead of waiting out the whole pickup timeout.
                    request.State = RequestState.Declined;
                    request.Decided.Set();
                    return string.Empty;
                }

                // A claim made from a RUN has no token and is already attached, since its
                // connection is waiting on it. Report therefore never stores its result.
                _claim = new Claim(null) { Attached = true };
                request.Claim = _claim;
                request.State = RequestState.Accepted;
                request.Decided.Set();

                return request.JobPath + "\t" + request.Arguments;
            }
        }

        /// <summary>
        /// Finishes the current claim with the given result and frees this copy for another job.
        /// Returns false when there is no claim, so a second call for the same job does nothing.
        /// </summary>
        public bool Report(int result)
        {
            lock (_lock)
            {
                var claim = _claim;
                if (claim == null)
                    return false;

                // Clearing the claim here lets the next RUN be accepted instead of answered BUSY.
                _claim = null;

                claim.Result = result;

                // Kept in case the step's connection was lost at just the wrong moment.
                // Only a WAIT request consumes these.
                if (claim.Token != null && !claim.Attached)
                    _unclaimedResults[claim.Token] = result;

                // Wakes the connection blocked in WaitAndReport, which then writes DONE with the
                // result.
                claim.Finished.Set();
            }

            Diag.Info("Job handoff: reported job result " + result + " to the workflow");
            return true;
        }

        /// <summary>
        /// Runs on the listener thread. Each pass creates a fresh pipe instance, waits for one
        /// client and hands it to its own thread. A connection that is blocked until its job ends
        /// therefore does not stop new clients from connecting.
        /// </summary>
        private void Listen()
        {
            int failures = 0;
            while (true)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = CreatePipe();
                    pipe.WaitForConnection();
                    // A successful connection resets the count, so only five failures in a row end
                    // listening.
                    failures = 0;
                }
                catch (Exception ex)
                {
                    if (pipe != null)
                        pipe.Dispose();

                    failures++;
                    if (failures >= 5)
                    {
                        Diag.Warn("Job handoff: stopped listening for workflow jobs: " + ex.Message);
                        break;
                    }

                    // Waits a second between failed attempts. After the fifth consecutive failure
                    // the loop exits, and this copy accepts no more jobs.
                    Thread.Sleep(1000);
                    continue;
                }

                // Ownership of the connected pipe passes to Serve, which disposes it when the
                // exchange ends.
                var connection = pipe;
                var thread = new Thread(() => Serve(connection))
                {
                    IsBackground = true,
                    Name = "Job handoff connection"
                };
                thread.Start();
            }
        }

        /// <summary>
        /// Grants full control only to the current user's account. MaxAllowedServerInstances lets
        /// many instances of the same name exist at once, one per connection.
        /// </summary>
        private NamedPipeServerStream CreatePipe()
        {
            var security = new PipeSecurity();
            using (var identity = WindowsIdentity.GetCurrent())
            {
                security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }

            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None,
                4096, 4096, security);
        }

        /// <summary>
        /// The reader and writer leave the pipe open, and the outer using disposes it. A connection
        /// carries one request line; an unknown command or an immediately closed connection ends
        /// with no reply. IO and disposal errors mean the client went away and are dropped
        /// silently.
        /// </summary>
        private void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            using (var reader = new StreamReader(pipe, JobHandoff.Utf8, false, 1024, true))
            using (var writer = new StreamWriter(pipe, JobHandoff.Utf8, 1024, true) { AutoFlush = true, NewLine = "\n" })
            {
                try
                {
                    string line = reader.ReadLine();
                    if (line == null)
                        return;

                    // Fields are the command, then the job path and optional arguments for RUN, or
                    // the token for WAIT.
                    string[] parts = line.Split('\t');
                    if (parts[0] == "RUN")
                        ServeRun(parts, writer);
                    else if (parts[0] == "WAIT")
                        ServeWait(parts, writer);
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    Diag.Warn("Job handoff: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Queues the job for the host and waits up to JobHandoff.PickupTimeout for a decision. It
        /// replies BUSY on a missing path, when a claim or another request already exists, on
        /// decline or on timeout. On acceptance it replies STARTED, then DONE once the job is
        /// reported.
        /// </summary>
        private void ServeRun(string[] parts, StreamWriter writer)
        {
            if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1]))
            {
                writer.WriteLine("BUSY");
                return;
            }

            var request = new Request(parts[1], parts.Length > 2 ? parts[2] : string.Empty);

            lock (_lock)
            {
                if (_claim != null || _pending != null)
                {
                    writer.WriteLine("BUSY");
                    return;
                }

                _pending = request;
            }

            // The wait happens outside the lock, so TakeRequest can take the lock and decide.
            request.Decided.Wait(JobHandoff.PickupTimeout);

            // Rechecked under the lock because TakeRequest may decide just as the wait times out;
            // whichever takes the lock first wins. A request still Pending is withdrawn, so the
            // host can no longer take it.
            lock (_lock)
            {
                if (request.State == RequestState.Pending)
                {
                    request.State = RequestState.Declined;
                    if (_pending == request)
                        _pending = null;
                }
            }

            if (request.State != RequestState.Accepted)
            {
                writer.WriteLine("BUSY");
                return;
            }

            Diag.Info("Job handoff: accepted " + request.JobPath);
            writer.WriteLine("STARTED");
            WaitAndReport(request.Claim, writer);
        }

        /// <summary>
        /// Reattaches to a job by token. A token matching the current claim attaches and waits for
        /// its result. A token with a stored result gets STARTED and DONE at once, and the result
        /// is removed so only the first WAIT receives it. An empty or unknown token gets BUSY.
        /// </summary>
        private void ServeWait(string[] parts, StreamWriter writer)
        {
            string token = parts.Length > 1 ? parts[1] : string.Empty;
            Claim claim = null;
            int result = 0;
            bool recorded = false;

            lock (_lock)
            {
                if (!string.IsNullOrEmpty(token))
                {
                    if (_claim != null && _claim.Token == token)
                    {
                        claim = _claim;
                        claim.Attached = true;
                    }
                    else if (_unclaimedResults.TryGetValue(token, out result))
                    {
                        _unclaimedResults.Remove(token);
                        recorded = true;
                    }
                }
            }

            if (recorded)
            {
                writer.WriteLine("STARTED");
                writer.WriteLine("DONE\t" + result);
                return;
            }

            if (claim == null)
            {
                writer.WriteLine("BUSY");
                return;
            }

            writer.WriteLine("STARTED");
            WaitAndReport(claim, writer);
        }

        /// <summary>
        /// Blocks this connection's thread, with no timeout, until Report sets Finished.
        /// </summary>
        private static void WaitAndReport(Claim claim, StreamWriter writer)
        {
            claim.Finished.Wait();
            writer.WriteLine("DONE\t" + claim.Result);
        }

        /// <summary>
        /// One RUN offer. Decided is set once, by TakeRequest or never, after State and Claim are
        /// filled in.
        /// </summary>
        private sealed class Request
        {
            public string JobPath { get; }
            public string Arguments { get; }
            public RequestState State { get; set; }
            public Claim Claim { get; set; }

            public ManualResetEventSlim Decided { get; } = new ManualResetEventSlim(false);

            public Request(string jobPath, string arguments)
            {
                JobPath = jobPath;
                Arguments = arguments;
            }
        }

        /// <summary>
        /// A job owned by this copy. Token is set only for claims adopted from the inherited token.
        /// Finished is set once, by Report, after Result is written.
        /// </summary>
        private sealed class Claim
        {
            public string Token { get; }

            /// <summary>True once the step that started this copy has taken it off us,
            /// whether it arrived asking for the job or asking for a result.</summary>
            public bool Attached { get; set; }

            public int Result { get; set; }
            public ManualResetEventSlim Finished { get; } = new ManualResetEventSlim(false);

            public Claim(string token)
            {
                Token = token;
            }
        }

        /// <summary>
        /// Pending until TakeRequest decides, or until ServeRun's timeout declines it.
        /// </summary>
        private enum RequestState
        {
            Pending,
            Accepted,
            Declined
        }
    }
}
