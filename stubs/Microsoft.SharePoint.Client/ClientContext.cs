// Stand-in for the SharePoint client object model (CSOM, Microsoft.SharePoint.Client): instead of sending
// requests to an on-premises farm, it does the server's work over a local folder. The folder is named by the
// SHAREPOINT_STANDIN_ROOT environment variable (default: <temp>/sharepoint-standin); a server-relative URL of
// host h maps to <root>/h/<path>. Site collections are the host root and existing /sites/<x> or /teams/<x>
// folders; the folders directly inside a site are its lists. Loads and updates are queued and run by
// ExecuteQuery, as with CSOM. Only the members Simple.SharePoint calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;

namespace Microsoft.SharePoint.Client
{
	public class ServerException : Exception
	{
		public ServerException(string message) : base(message) { }
	}

	/// <summary>An object whose properties are filled when a queued load runs.</summary>
	public abstract class ClientObject
	{
		internal readonly ClientContext Context;

		internal ClientObject(ClientContext context)
		{
			Context = context;
		}

		internal virtual void Retrieve() { }
	}

	public class ClientContext : IDisposable
	{
		private readonly List<Action> _queue = new List<Action>();
		private ClientRequest _pending;

		public ClientContext(string webFullUrl)
		{
			Url = webFullUrl;
			Web = new Web(this);
		}

		public string Url { get; }
		public ICredentials Credentials { get; set; }
		public int RequestTimeout { get; set; } = 180000;
		public Web Web { get; }

		public ClientRequest PendingRequest
		{
			get { return _pending ?? (_pending = new ClientRequest(this)); }
		}

		public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
		{
			_queue.Add(clientObject.Retrieve);
		}

		internal void Enqueue(Action action)
		{
			_queue.Add(action);
		}

		/// <summary>Runs the queued loads and updates in order; the first failure drops the rest.</summary>
		public void ExecuteQuery()
		{
			var actions = _queue.ToArray();
			_queue.Clear();
			_pending = null;
			string web = ServerRelative(Url).TrimEnd('/');
			if (!IsWeb(web) || !Directory.Exists(PathOf(web)))
				throw new WebException("The remote server returned an error: (404) Not Found.");
			foreach (var action in actions)
				action();
		}

		public void Dispose() { }

		internal static string Root
		{
			get
			{
				var root = Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT");
				return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "sharepoint-standin") : root;
			}
		}

		/// <summary>The decoded server-relative form of a full or server-relative URL.</summary>
		internal static string ServerRelative(string url)
		{
			if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
				url = new Uri(url).AbsolutePath;
			url = Uri.UnescapeDataString(url);
			return url.StartsWith("/") ? url : "/" + url;
		}

		internal string PathOf(string url)
		{
			var parts = ServerRelative(url).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			return Path.Combine(new[] { Root, new Uri(Url).Host }.Concat(parts).ToArray());
		}

		private static string[] Segments(string serverRelativeUrl)
		{
			return serverRelativeUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
		}

		private static bool IsManagedPath(string segment)
		{
			return segment.Equals("sites", StringComparison.OrdinalIgnoreCase) || segment.Equals("teams", StringComparison.OrdinalIgnoreCase);
		}

		internal static bool IsWeb(string serverRelativeUrl)
		{
			var segs = Segments(serverRelativeUrl);
			return segs.Length == 0 || (segs.Length == 2 && IsManagedPath(segs[0]));
		}

		/// <summary>The server-relative URL of the list (document library) holding an item, e.g. /sites/a/Docs.</summary>
		internal static string ListUrlOf(string serverRelativeUrl)
		{
			var segs = Segments(ServerRelative(serverRelativeUrl));
			int web = segs.Length > 2 && IsManagedPath(segs[0]) ? 2 : 0;
			if (segs.Length <= web + 1)
				throw new ServerException("The item is not in a list: " + serverRelativeUrl);
			return "/" + string.Join("/", segs.Take(web + 1));
		}
	}

	public class ClientRequest
	{
		internal ClientRequest(ClientContext context)
		{
			RequestExecutor = new WebRequestExecutor(context);
		}

		public WebRequestExecutor RequestExecutor { get; }
	}

	public class WebRequestExecutor
	{
		private readonly ClientContext _context;
		private HttpWebRequest _request;

		internal WebRequestExecutor(ClientContext context)
		{
			_context = context;
		}

		/// <summary>The request ExecuteQuery would send; created but never sent.</summary>
		public HttpWebRequest WebRequest
		{
			get { return _request ?? (_request = (HttpWebRequest)System.Net.WebRequest.Create(_context.Url.TrimEnd('/') + "/_vti_bin/client.svc/ProcessQuery")); }
		}
	}

	public class Web : ClientObject
	{
		internal Web(ClientContext context) : base(context)
		{
			Lists = new ListCollection(context);
		}

		public ListCollection Lists { get; }

		public File GetFileByServerRelativeUrl(string serverRelativeUrl)
		{
			return new File(Context, serverRelativeUrl);
		}

		public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
		{
			return new Folder(Context, serverRelativeUrl);
		}
	}
}
