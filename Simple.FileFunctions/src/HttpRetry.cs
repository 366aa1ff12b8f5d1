using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace Simple.FileFunctions
{
    /// <summary>
    /// Sends an HTTP request, retrying brief network hiccups.
    ///
    /// Only failing to reach the server retries - a DNS failure, a refused connection, a dropped or
    /// timed-out attempt. A server that answers, whatever it answers, comes straight back to the caller,
    /// because sending the same request again cannot change its mind and can change its data.
    ///
    /// The requests are rebuilt for each attempt: a sent request cannot be sent a second time.
    /// </summary>
    public static class HttpRetry
    {
        /// <summary>Three attempts span a momentary hiccup without stalling a real outage.</summary>
        public const int DefaultAttempts = 3;

        // Pauses before the second and later attempts.
        private static readonly int[] BackoffMs = { 500, 2000 };

        /// <summary>
        /// Sends <paramref name="http"/>'s request built by <paramref name="build"/>, retrying an attempt
        /// that was transient (<see cref="IsTransient"/>) up to <paramref name="attempts"/> times in all.
        /// Whatever <paramref name="http"/>'s timeout is applies to each attempt.
        ///
        /// When every attempt failed transiently, what surfaces is a <see cref="WebException"/> naming the
        /// host and the cause in words.
        /// </summary>
        public static HttpResponseMessage Send(HttpClient http, Func<HttpRequestMessage> build,
            string service, int attempts = DefaultAttempts)
        {
            // The only failures thrown before the first attempt are a missing client or builder.
            if (http == null) throw new ArgumentNullException("http");
            if (build == null) throw new ArgumentNullException("build");
            // Any attempts count below 1 still makes one attempt.
            if (attempts < 1) attempts = 1;

            // url is kept outside the loop so that the final message can name the host even when
            // the last attempt failed before its request was built.
            string url = null;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // build is called for every attempt, so it must return a new request each
                    // time, not a cached one.
                    HttpRequestMessage req = build();
                    if (req != null && req.RequestUri != null) url = req.RequestUri.ToString();
                    return http.SendAsync(req).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // Any failure that is not transient, including one thrown by build itself,
                    // propagates unchanged on the first occurrence.
                    if (!IsTransient(ex)) throw;
                    if (attempt >= attempts)
                    {
                        // The full exception goes to the diagnostic log; the caller gets only the
                        // reworded message.
                        Diag.Warn(string.Format("{0} was unreachable after {1} attempts: {2}",
                            HostOf(url) ?? service, attempts, ex));
                        throw new WebException(Describe(ex, service, url));
                    }

                    // The pause is indexed by the attempt that just failed, and the last pause
                    // repeats. With the default 3 attempts the waits are 500ms then 2000ms; with 5
                    // attempts they are 500, 2000, 2000, 2000.
                    int pause = BackoffMs[Math.Min(attempt - 1, BackoffMs.Length - 1)];
                    Diag.Warn(string.Format("{0} could not be reached ({1}); retrying in {2}ms, attempt {3} of {4}.",
                        HostOf(url) ?? service, ReasonOf(ex), pause, attempt + 1, attempts));
                    // This blocks the calling thread, matching the blocking send above.
                    Thread.Sleep(pause);
                }
            }
        }

        /// <summary>
        /// Whether <paramref name="ex"/> says the request never reached a server - the one kind of failure
        /// worth sending again.
        /// </summary>
        public static bool IsTransient(Exception ex)
        {
            // The chain is walked from the outer exception in; the first WebException found
            // decides the result, and inner exceptions after it are not looked at.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                WebException w = e as WebException;
                if (w != null)
                {
                    switch (w.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                        case WebExceptionStatus.PipelineFailure:
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.KeepAliveFailure:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            return true;
                        default:
                            return false;
                    }
                }

                // A socket failure, bare or wrapped in an IOException, is transient too.
                if (e is SocketException) return true;
                // The client's timeout surfaces as a cancellation; a timed-out attempt is transient.
                if (e is OperationCanceledException) return true;
                IOException io = e as IOException;
                // A SocketException is recognised only directly under an IOException, not deeper.
                if (io != null && io.InnerException is SocketException) return true;
            }
            return false;
        }

        /// <summary>A failure to reach <paramref name="service"/> rewritten as a message a user can act
        /// on, naming the host and the reason.</summary>
        public static string Describe(Exception ex, string service, string url)
        {
            string host = HostOf(url);
            // A null or empty service is named "the service". The host is added only when url
            // parses as a URI.
            string where = string.IsNullOrEmpty(service) ? "the service" : service;
            if (host != null) where += " (" + host + ")";
            return "Network error: could not reach " + where + " - " + ReasonOf(ex)
                 + ". The credentials and the job are fine; check this machine's network connection, "
                 + "its DNS and any VPN, then run the job again.";
        }

        private static string ReasonOf(Exception ex)
        {
            // This walks the chain in the same order as IsTransient, so the reason given matches
            // the failure that was judged transient.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                WebException w = e as WebException;
                if (w != null)
                {
                    switch (w.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure: return "the name could not be resolved";
                        case WebExceptionStatus.ProxyNameResolutionFailure: return "the proxy's name could not be resolved";
                        case WebExceptionStatus.ConnectFailure: return "the connection was refused or timed out";
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.KeepAliveFailure: return "the connection was closed unexpectedly";
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                        case WebExceptionStatus.PipelineFailure: return "the connection dropped mid-request";
                        default: return w.Message;
                    }
                }
                if (e is SocketException) return e.Message;
            }
            // This is reached when no WebException or SocketException is in the chain; the outer
            // message is used.
            return ex == null ? "the request failed" : ex.Message;
        }

        private static string HostOf(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            // A relative or malformed url yields null, and callers then fall back to the service
            // name.
            try { return new Uri(url).Host; }
            catch (UriFormatException) { return null; }
        }
    }
}
