// Stand-in for the SharePoint Online content behind Microsoft Graph (see GraphServer.cs): sites, document
// libraries (drives) and their items over a local folder <root>/<host>/<site path>/<library>/<path>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace GraphHost
{
	internal sealed class Site
	{
		public string Host;
		public string Path;     // "" for the root site, else sites/<x> or teams/<x>
		public string Dir;

		public string Id
		{
			// Graph site ids have three comma-separated parts, the host plus two GUIDs; here the
			// second part is the encoded site path, so a real site id finds no site in SiteById.
			get { return Host + "," + Store.Encode(Path); }
		}

		public string WebUrl
		{
			get { return "https://" + Host + (Path.Length == 0 ? "" : "/" + Uri.EscapeUriString(Path)); }
		}

		public string Name
		{
			get { return Path.Length == 0 ? Host : System.IO.Path.GetFileName(Dir); }
		}
	}

	internal sealed class Drive
	{
		public Site Site;
		public string Name;

		public string Dir
		{
			get { return Path.Combine(Site.Dir, Name); }
		}

		public string Id
		{
			get { return "b!" + Store.Encode(Site.Path + "/" + Name); }
		}

		public string WebUrl
		{
			get { return Site.WebUrl + "/" + Uri.EscapeUriString(Name); }
		}

		public string PathOf(string itemPath)
		{
			return Path.Combine(new[] { Dir }.Concat(itemPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
		}

		private XElement Schema
		{
			get
			{
				var file = Path.Combine(Dir, "Forms", "schema.xml");
				return File.Exists(file) ? XElement.Load(file) : new XElement("List");
			}
		}

		public bool ForceCheckout
		{
			get { return string.Equals((string)Schema.Attribute("ForceCheckout"), "TRUE", StringComparison.OrdinalIgnoreCase); }
		}

		/// <summary>The library's columns as (internal name, display name); every library has Title.</summary>
		public List<KeyValuePair<string, string>> Columns
		{
			get
			{
				var columns = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Title", "Title") };
				columns.AddRange(Schema.Elements("Field").Select(f => new KeyValuePair<string, string>((string)f.Attribute("Name"), (string)f.Attribute("DisplayName"))));
				return columns;
			}
		}

		/// <summary>The item's stored fields and check-out state, kept beside it in ".&lt;name&gt;.item".</summary>
		public XElement ItemData(string itemPath)
		{
			var file = Sidecar(itemPath);
			return File.Exists(file) ? XElement.Load(file) : new XElement("Item");
		}

		public void SaveItemData(string itemPath, XElement data)
		{
			data.Save(Sidecar(itemPath));
		}

		private string Sidecar(string itemPath)
		{
			var path = PathOf(itemPath);
			return Path.Combine(Path.GetDirectoryName(path), "." + Path.GetFileName(path) + ".item");
		}

		/// <summary>Folders and files of a folder, without the hidden item data and the library's Forms folder.</summary>
		public IEnumerable<string> Children(string folderPath)
		{
			return Directory.EnumerateFileSystemEntries(PathOf(folderPath))
				.Select(Path.GetFileName)
				.Where(n => !n.StartsWith(".") && !(folderPath.Length == 0 && n == "Forms"))
				.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
				.Select(n => folderPath.Length == 0 ? n : folderPath + "/" + n);
		}
	}

	internal sealed class Store
	{
		private readonly string _root;
		private readonly string _tenantHost;

		public Store(string root, string tenantHost)
		{
			_root = root;
			_tenantHost = tenantHost;
		}

		public static string Encode(string text)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		public static string ItemId(string path)
		{
			// Item ids are derived from the path, so moving or renaming an item changes its id,
			// unlike Graph's ids, which stay with the item.
			return "i" + Encode(path);
		}

		public static string ItemPath(string id)
		{
			return id.StartsWith("i") ? Decode(id.Substring(1)) : null;
		}

		public static string Decode(string id)
		{
			var b64 = id.Replace('-', '+').Replace('_', '/');
			return Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
		}

		/// <summary>The tenant's site at a server-relative path, or null: the host root, or an existing /sites/x or /teams/x.</summary>
		public Site FindSite(string host, string path)
		{
			var segs = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (!host.Equals(_tenantHost, StringComparison.OrdinalIgnoreCase))
				return null;
			// Only the host root and site collections directly under sites or teams are found;
			// subsites, which real SharePoint allows, are not.
			if (segs.Length != 0 && !(segs.Length == 2 && (segs[0] == "sites" || segs[0] == "teams")))
				return null;
			var dir = Path.Combine(new[] { _root, _tenantHost }.Concat(segs).ToArray());
			return Directory.Exists(dir) ? new Site { Host = _tenantHost, Path = string.Join("/", segs), Dir = dir } : null;
		}

		public Site RootSite
		{
			get { return FindSite(_tenantHost, ""); }
		}

		public Site SiteById(string id)
		{
			var parts = id.Split(',');
			return parts.Length == 2 ? FindSite(parts[0], Decode(parts[1])) : null;
		}

		public IEnumerable<Site> AllSites()
		{
			var root = RootSite;
			if (root == null)
				yield break;
			yield return root;
			foreach (var managed in new[] { "sites", "teams" })
				if (Directory.Exists(Path.Combine(root.Dir, managed)))
					foreach (var dir in Directory.GetDirectories(Path.Combine(root.Dir, managed)).OrderBy(d => d))
						yield return FindSite(_tenantHost, managed + "/" + Path.GetFileName(dir));
		}

		public IEnumerable<Drive> Drives(Site site)
		{
			return Directory.GetDirectories(site.Dir).Select(Path.GetFileName)
				.Where(n => !n.StartsWith(".") && !(site.Path.Length == 0 && (n == "sites" || n == "teams")))
				.OrderBy(n => n)
				.Select(n => new Drive { Site = site, Name = n });
		}

		public Drive DriveById(string id)
		{
			if (!id.StartsWith("b!"))
				return null;
			var path = Decode(id.Substring(2));
			var i = path.LastIndexOf('/');
			var site = FindSite(_tenantHost, path.Substring(0, i));
			return site == null ? null : Drives(site).FirstOrDefault(d => d.Name == path.Substring(i + 1));
		}
	}
}
