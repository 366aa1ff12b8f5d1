// Stand-in for Microsoft Graph v1.0 (the SharePoint calls Simple.SharePoint makes: sites, drives, drive items,
// list item fields, check-in and upload sessions) and for the sign-in host's client-credentials token endpoint,
// served over HTTP on 127.0.0.1. Content lives in a local folder (Store.cs); a library's columns and check-out
// rule come from <library>/Forms/schema.xml, e.g.
// <List ForceCheckout="TRUE"><Field DisplayName="Due Date" Name="Due_x0020_Date"/></List>.
// Graph requests need a bearer token this server issued to the one app registration it knows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GraphHost
{
	public sealed class GraphServer : IDisposable
	{
		private const long SimpleUploadLimit = 4L * 1024 * 1024;

		private sealed class GraphError : Exception
		{
			public readonly int Status;
			public readonly string Code;

			public GraphError(int status, string code, string message) : base(message)
			{
				Status = status;
				Code = code;
			}
		}

		private sealed class UploadSession
		{
			public Drive Drive;
			public string Path;
			public MemoryStream Data = new MemoryStream();
		}

		private readonly HttpListener _listener = new HttpListener();
		private readonly Store _store;
		private readonly string _clientId;
		private readonly string _clientSecret;
		private readonly HashSet<string> _tokens = new HashSet<string>();
		private readonly Dictionary<string, UploadSession> _sessions = new Dictionary<string, UploadSession>();

		/// <summary>"METHOD raw-url status" of every request, in order.</summary>
		public readonly List<string> Requests = new List<string>();

		/// <param name="root">The content folder: &lt;root&gt;/&lt;tenantHost&gt;/... holds the sites.</param>
		/// <param name="tenantHost">The tenant's SharePoint host, e.g. contoso.sharepoint.com.</param>
		/// <param name="clientId">The app registration that may sign in, with its secret.</param>
		public GraphServer(string root, string tenantHost, string clientId, string clientSecret)
		{
			_store = new Store(root, tenantHost);
			_clientId = clientId;
			_clientSecret = clientSecret;
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_listener.Prefixes.Add(BaseUrl + "/");
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		/// <summary>The sign-in host: tokens at &lt;BaseUrl&gt;/&lt;tenant&gt;/oauth2/v2.0/token.</summary>
		public string BaseUrl { get; }

		public string GraphUrl
		{
			get { return BaseUrl + "/v1.0"; }
		}

		public void Dispose()
		{
			_listener.Close();
		}

		private void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = _listener.GetContext(); }
				catch (Exception) { return; }
				var request = context.Request;
				int status = 200;
				object body;
				try
				{
					byte[] content;
					using (var ms = new MemoryStream())
					{
						request.InputStream.CopyTo(ms);
						content = ms.ToArray();
					}
					body = Handle(request, content, ref status);
				}
				catch (GraphError e)
				{
					status = e.Status;
					body = new JObject { ["error"] = new JObject { ["code"] = e.Code, ["message"] = e.Message } };
				}
				catch (Exception e)
				{
					status = 500;
					body = new JObject { ["error"] = new JObject { ["code"] = "generalException", ["message"] = e.Message } };
				}
				lock (Requests)
					Requests.Add(request.HttpMethod + " " + request.RawUrl + " " + status);
				var response = context.Response;
				response.StatusCode = status;
				var bytes = body as byte[];
				if (body is JToken)
				{
					response.ContentType = "application/json";
					bytes = Encoding.UTF8.GetBytes(body.ToString());
				}
				if (bytes != null)
					response.OutputStream.Write(bytes, 0, bytes.Length);
				response.Close();
			}
		}

		private static GraphError NotFound(string what)
		{
			return new GraphError(404, "itemNotFound", "The resource could not be found: " + what);
		}

		private object Handle(HttpListenerRequest request, byte[] content, ref int status)
		{
			var raw = request.RawUrl.Split('?');
			// Each segment is percent-decoded on its own: an encoded '/' stays inside its segment.
			var segs = raw[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
			var query = raw.Length < 2 ? new Dictionary<string, string>() : raw[1].Split('&').Select(p => p.Split(new[] { '=' }, 2))
				.ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
			var method = request.HttpMethod;
			if (segs.Length == 4 && segs[1] == "oauth2" && segs[3] == "token" && method == "POST")
				return Token(Encoding.UTF8.GetString(content), ref status);
			if (segs.Length == 2 && segs[0] == "upload" && method == "PUT")
				return UploadChunk(segs[1], request.Headers["Content-Range"], content, ref status);
			if (segs.Length < 2 || segs[0] != "v1.0")
				throw NotFound(raw[0]);
			var auth = request.Headers["Authorization"] ?? "";
			lock (_tokens)
				if (!auth.StartsWith("Bearer ") || !_tokens.Contains(auth.Substring(7)))
					throw new GraphError(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
			// Only sites, drives and me are routed; any other Graph v1.0 resource gives 404 here.
			switch (segs[1])
			{
				case "sites":
					return Sites(method, segs.Skip(2).ToArray(), query, content);
				case "drives":
					return Drives(method, segs.Skip(2).ToArray(), content, ref status);
				case "me":
					throw new GraphError(400, "BadRequest", "/me request is only valid with delegated authentication flow.");
			}
			throw NotFound(raw[0]);
		}

		/// <summary>The OAuth 2.0 client-credentials grant for the one registered app.</summary>
		private object Token(string form, ref int status)
		{
			var fields = form.Split('&').Select(p => p.Split(new[] { '=' }, 2))
				.ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
			string value;
			if (!fields.TryGetValue("grant_type", out value) || value != "client_credentials")
				throw new GraphError(400, "unsupported_grant_type", "Only client_credentials is served.");
			if (!fields.TryGetValue("client_id", out value) || value != _clientId || !fields.TryGetValue("client_secret", out value) || value != _clientSecret)
				throw new GraphError(401, "invalid_client", "Invalid client secret provided.");
			var token = Guid.NewGuid().ToString("N");
			lock (_tokens)
				_tokens.Add(token);
			// Each token is kept in _tokens and never removed, so expires_in is not enforced here,
			// while tokens from the real endpoint stop working once they expire.
			return new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["access_token"] = token };
		}

		private object Sites(string method, string[] segs, Dictionary<string, string> query, byte[] content)
		{
			if (segs.Length == 0)
			{
				string search;
				query.TryGetValue("$search", out search);
				search = (search ?? "").Trim('"');
				return List(_store.AllSites().Where(s => s.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).Select(SiteJson));
			}
			Site site;
			if (segs[0] == "root")
				site = _store.RootSite;
			else if (segs[0].Contains(","))
				site = _store.SiteById(segs[0]);
			else
			{
				// "host" or "host:/server-relative-path"
				var key = segs[0].Split(new[] { ':' }, 2);
				site = _store.FindSite(key[0], key.Length > 1 ? key[1] : "");
			}
			if (site == null)
				throw NotFound("site " + segs[0]);
			if (segs.Length == 1)
				return SiteJson(site);
			if (segs.Length == 2 && segs[1] == "drives")
				return List(_store.Drives(site).Select(DriveJson));
			if (segs.Length == 2 && segs[1] == "drive")
			{
				var drives = _store.Drives(site).ToList();
				var drive = drives.FirstOrDefault(d => d.Name == "Shared Documents") ?? drives.FirstOrDefault();
				if (drive == null)
					throw NotFound("drive");
				return DriveJson(drive);
			}
			if (segs.Length >= 3 && segs[1] == "lists")
			{
				// A document library's list has the drive's id.
				var list = _store.DriveById(segs[2]);
				// Graph gives a library's list a GUID id of its own, distinct from the drive id
				// that is accepted here.
				if (list == null || list.Site.Id != site.Id)
					throw NotFound("list " + segs[2]);
				if (segs.Length == 4 && segs[3] == "columns")
					return List(list.Columns.Select(c => new JObject { ["name"] = c.Key, ["displayName"] = c.Value }));
				if (segs.Length == 6 && segs[3] == "items" && segs[5] == "fields" && method == "PATCH")
					return SetFields(list, Store.ItemPath(segs[4]) ?? throw NotFound(segs[4]), JObject.Parse(Encoding.UTF8.GetString(content)));
			}
			throw NotFound(string.Join("/", segs));
		}

		private object Drives(string method, string[] segs, byte[] content, ref int status)
		{
			var drive = segs.Length == 0 ? null : _store.DriveById(segs[0]);
			if (drive == null)
				throw NotFound("drive");
			// root, root:/path:, or items/{id}, then what is asked of that item
			var rest = string.Join("/", segs.Skip(1));
			string path, tail;
			if (rest.StartsWith("root:"))
			{
				var end = rest.IndexOf(':', 5);
				path = rest.Substring(5, end - 5).Trim('/');
				tail = rest.Substring(end + 1);
			}
			else if (rest == "root" || rest.StartsWith("root/"))
			{
				path = "";
				tail = rest.Substring(4);
			}
			else if (segs.Length >= 3 && segs[1] == "items")
			{
				path = Store.ItemPath(segs[2]);
				if (path == null)
					throw NotFound(segs[2]);
				tail = string.Concat(segs.Skip(3).Select(s => "/" + s));
			}
			else
				throw NotFound(rest);
			var local = drive.PathOf(path);
			bool isFolder = Directory.Exists(local), exists = isFolder || File.Exists(local);
			switch (method + " " + tail)
			{
				case "GET ":
					if (!exists)
						throw NotFound(path);
					return ItemJson(drive, path);
				case "GET /children":
					if (!isFolder)
						throw NotFound(path);
					return List(drive.Children(path).Select(p => ItemJson(drive, p)));
				case "POST /children":
					if (!isFolder)
						throw NotFound(path);
					return CreateFolder(drive, path, JObject.Parse(Encoding.UTF8.GetString(content)), ref status);
				case "GET /content":
					if (!File.Exists(local))
						throw NotFound(path);
					// The bytes come back in this response with status 200; Microsoft Graph
					// instead answers this request with a 302 redirect to a pre-authenticated
					// download URL.
					return File.ReadAllBytes(local);
				case "PUT /content":
					if (content.Length > SimpleUploadLimit)
						throw new GraphError(413, "requestTooLarge", "Files over 4 MiB need an upload session.");
					return WriteFile(drive, path, content, ref status);
				case "POST /createUploadSession":
					if (!Directory.Exists(Path.GetDirectoryName(local)))
						throw NotFound(path);
					var id = Guid.NewGuid().ToString("N");
					lock (_sessions)
						_sessions[id] = new UploadSession { Drive = drive, Path = path };
					// The session is not dropped when expirationDateTime passes, unlike Graph's
					// upload sessions, which expire; only the last chunk in UploadChunk removes
					// it.
					return new JObject { ["uploadUrl"] = BaseUrl + "/upload/" + id, ["expirationDateTime"] = DateTime.UtcNow.AddHours(1).ToString("o") };
				case "POST /checkin":
					if (!File.Exists(local))
						throw NotFound(path);
					var data = drive.ItemData(path);
					if (data.Attribute("CheckOutType") == null)
						throw new GraphError(400, "invalidRequest", "The file " + path + " is not checked out.");
					data.SetAttributeValue("CheckOutType", null);
					drive.SaveItemData(path, data);
					status = 204;
					return null;
			}
			throw NotFound(rest);
		}

		private object CreateFolder(Drive drive, string parent, JObject body, ref int status)
		{
			var name = (string)body["name"];
			var path = parent.Length == 0 ? name : parent + "/" + name;
			var local = drive.PathOf(path);
			if (Directory.Exists(local) || File.Exists(local))
			{
				// Any other conflict behavior, rename included, keeps the existing item and
				// answers 201 with it, whereas Graph's rename creates the folder under a new name.
				if ((string)body["@microsoft.graph.conflictBehavior"] == "fail")
					throw new GraphError(409, "nameAlreadyExists", "An item with the name " + name + " already exists.");
			}
			else
				Directory.CreateDirectory(local);
			status = 201;
			return ItemJson(drive, path);
		}

		/// <summary>Stores a file; in a library that requires check-out it is left checked out.</summary>
		private object WriteFile(Drive drive, string path, byte[] content, ref int status)
		{
			var local = drive.PathOf(path);
			if (!Directory.Exists(Path.GetDirectoryName(local)))
				throw NotFound(Path.GetDirectoryName(path));
			status = File.Exists(local) ? 200 : 201;
			File.WriteAllBytes(local, content);
			if (drive.ForceCheckout)
			{
				var data = drive.ItemData(path);
				data.SetAttributeValue("CheckOutType", "Online");
				drive.SaveItemData(path, data);
			}
			return ItemJson(drive, path);
		}

		private object UploadChunk(string id, string contentRange, byte[] content, ref int status)
		{
			UploadSession session;
			lock (_sessions)
				if (!_sessions.TryGetValue(id, out session))
					throw NotFound("upload session");
			// Content-Range: bytes first-last/total; chunks must arrive in order.
			var range = (contentRange ?? "").Replace("bytes ", "").Split('-', '/').Select(long.Parse).ToArray();
			if (range[0] != session.Data.Length || range[1] - range[0] + 1 != content.Length)
				throw new GraphError(416, "invalidRange", "Expected the range starting at " + session.Data.Length);
			session.Data.Write(content, 0, content.Length);
			if (session.Data.Length < range[2])
			{
				status = 202;
				return new JObject { ["nextExpectedRanges"] = new JArray(session.Data.Length + "-") };
			}
			lock (_sessions)
				_sessions.Remove(id);
			return WriteFile(session.Drive, session.Path, session.Data.ToArray(), ref status);
		}

		/// <summary>Sets list item fields by their internal names; a name the library lacks is refused.</summary>
		private object SetFields(Drive drive, string path, JObject fields)
		{
			if (!File.Exists(drive.PathOf(path)) && !Directory.Exists(drive.PathOf(path)))
				throw NotFound(path);
			var columns = drive.Columns.Select(c => c.Key).ToList();
			var unknown = fields.Properties().FirstOrDefault(p => !columns.Contains(p.Name));
			if (unknown != null)
				throw new GraphError(400, "invalidRequest", "Field '" + unknown.Name + "' is not recognized");
			var data = drive.ItemData(path);
			foreach (var field in fields.Properties())
			{
				data.Elements("Field").Where(f => (string)f.Attribute("Name") == field.Name).Remove();
				data.Add(new XElement("Field", new XAttribute("Name", field.Name), field.Value.ToString()));
			}
			drive.SaveItemData(path, data);
			return FieldsJson(drive, path);
		}

		private static JObject FieldsJson(Drive drive, string path)
		{
			var json = new JObject();
			foreach (var f in drive.ItemData(path).Elements("Field"))
				json[(string)f.Attribute("Name")] = f.Value;
			return json;
		}

		private static JObject List(IEnumerable<JObject> items)
		{
			return new JObject { ["value"] = new JArray(items) };
		}

		private static JObject SiteJson(Site site)
		{
			return new JObject { ["id"] = site.Id, ["name"] = site.Name, ["displayName"] = site.Name, ["webUrl"] = site.WebUrl };
		}

		private static JObject DriveJson(Drive drive)
		{
			return new JObject { ["id"] = drive.Id, ["name"] = drive.Name, ["driveType"] = "documentLibrary", ["webUrl"] = drive.WebUrl };
		}

		private static JObject ItemJson(Drive drive, string path)
		{
			var local = drive.PathOf(path);
			var id = Store.ItemId(path);
			// Only these properties are set; Graph's driveItem also carries others such as
			// timestamps, and reports a size for folders too.
			var item = new JObject
			{
				["id"] = id,
				["name"] = path.Length == 0 ? "root" : Path.GetFileName(local),
				["webUrl"] = drive.WebUrl + (path.Length == 0 ? "" : "/" + Uri.EscapeUriString(path)),
				["parentReference"] = new JObject { ["driveId"] = drive.Id, ["driveType"] = "documentLibrary" },
				["sharepointIds"] = new JObject { ["siteId"] = drive.Site.Id, ["listId"] = drive.Id, ["listItemId"] = id }
			};
			if (Directory.Exists(local))
				item["folder"] = new JObject { ["childCount"] = drive.Children(path).Count() };
			else
			{
				item["file"] = new JObject();
				item["size"] = new FileInfo(local).Length;
				item["publication"] = new JObject { ["level"] = drive.ItemData(path).Attribute("CheckOutType") == null ? "published" : "checkout" };
			}
			if (path.Length == 0)
				item["root"] = new JObject();
			return item;
		}
	}
}
