/*
 * Tests HTTP retries against a refused port and against a local server, the cached install-scope
 * probes driven by machine settings, and the handoff to a running copy when none is open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Simple.FileFunctions;
using Xunit;

namespace Simple.Tests.FileFunctions
{
	[Collection("FileFunctions")]
	public class HostTests
	{
		[Fact]
		public void RetryGivesUpOnARefusedPortWithAPlainMessage()
		{
			// FreePort returns a port that was free and has been released, so nothing listens
			// there and each connection is refused.
			string url = "http://127.0.0.1:" + LocalHttp.FreePort() + "/";
			var watch = Stopwatch.StartNew();

			using (var http = new HttpClient())
			{
				var ex = Assert.Throws<WebException>(() =>
					HttpRetry.Send(http, () => new HttpRequestMessage(HttpMethod.Get, url), "the test service", 2));
				Assert.StartsWith("Network error: could not reach the test service (127.0.0.1)", ex.Message);
			}

			// One 500 ms pause between the two attempts.
			Assert.True(watch.ElapsedMilliseconds >= 500);
		}

		[Fact]
		public void RetryReturnsAServersAnswerWithoutRetrying()
		{
			using (var server = new LocalHttp())
			using (var http = new HttpClient())
			using (var response = HttpRetry.Send(http, () => new HttpRequestMessage(HttpMethod.Get, server.BaseUrl + "missing"), "the test service"))
			{
				Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
				// The single request shows that an error status from the server is returned as it
				// is, not retried.
				Assert.Equal(1, server.Requests);
			}
		}

		[Fact]
		public void InstallProbesReadTheMachineSettings()
		{
			try
			{
				Scratch.MachineSetting("Misc", "InstallScope", "peruser");
				InstallCapabilities.Invalidate();
				Assert.True(InstallCapabilities.IsPerUserInstall);

				// InstallCapabilities keeps its first answer until Invalidate is called, so the
				// new value is seen only after the call below.
				Scratch.MachineSetting("Misc", "InstallScope", "PerMachine");
				Assert.True(InstallCapabilities.IsPerUserInstall);
				InstallCapabilities.Invalidate();
				Assert.False(InstallCapabilities.IsPerUserInstall);
				Assert.False(InstallCapabilities.IsisInstalled);
				Assert.False(InstallCapabilities.QuickBooksInstalled);
			}
			finally
			{
				Scratch.MachineSetting("Misc", "InstallScope", null);
				InstallCapabilities.Invalidate();
			}

			// The test host runs from outside the user's profile.
			Assert.True(InstallScope.IsPerMachine);
			Assert.Equal(!InstallScope.IsElevated, InstallScope.NeedsElevation);
		}

		[Fact]
		public void HandoffFindsNoOpenCopy()
		{
			string folder = Scratch.Folder();
			string said = null;

			JobHandoffSession session = JobHandoff.TryRunInExisting("JalnoNix", Scratch.Job(folder, ""), "", s => said = s);

			Assert.Null(session);
			// The callback is never called, so nothing is reported when no open copy is found.
			Assert.Null(said);
		}
	}
}
