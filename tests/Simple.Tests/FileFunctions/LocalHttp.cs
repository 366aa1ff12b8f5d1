/*
 * Serves HTTP on a loopback port. Files maps a request's absolute path, such as /manifest.json, to
 * a content type and body, and any other path gets status 503. Requests counts every request
 * served.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Simple.Tests.FileFunctions
{
	/// <summary>A small HTTP server on 127.0.0.1 answering from a table of paths.</summary>
	internal sealed class LocalHttp : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		public readonly Dictionary<string, Tuple<string, byte[]>> Files = new Dictionary<string, Tuple<string, byte[]>>();
		public int Requests;

		public LocalHttp()
		{
			BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
			_listener.Prefixes.Add(BaseUrl);
			_listener.Start();
			// The serving thread runs in the background so it never keeps the test process alive.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public string BaseUrl { get; private set; }

		public static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		private void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				// Dispose closes the listener, which makes GetContext throw and ends the loop.
				try { context = _listener.GetContext(); }
				catch (Exception) { return; }

				// The count is raised with Interlocked because the test thread reads it.
				Interlocked.Increment(ref Requests);
				Tuple<string, byte[]> file;
				if (Files.TryGetValue(context.Request.Url.AbsolutePath, out file))
				{
					context.Response.ContentType = file.Item1;
					context.Response.OutputStream.Write(file.Item2, 0, file.Item2.Length);
				}
				else
				{
					context.Response.StatusCode = 503;
				}
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}
}
