using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GraphHost;
using Simple.Tests.FileFunctions;

namespace Simple.Tests.SharePoint
{
	/// <summary>
	/// A document library "Shared Documents" (columns Title and Due Date) of the site /sites/Team Site in a
	/// scratch folder, served online by the Graph stand-in and on-premises by the CSOM stand-in.
	/// </summary>
	internal sealed class SharePointSite : IDisposable
	{
		public const string Host = "contoso.sharepoint.com";
		public const string Url = "https://" + Host + "/sites/Team Site/Shared Documents";
		public const string OnPremHost = "sp.local";
		public const string OnPremUrl = "http://" + OnPremHost + "/sites/Team Site/Shared Documents";
		private static readonly string[] Settings = { "SharePointGraphUrl", "SharePointLoginUrl", "SharePointTenantId", "SharePointClientId", "SharePointClientSecret" };

		public readonly string Root = Scratch.Folder();
		public readonly GraphServer Server;

		public SharePointSite(string listAttributes = "")
		{
			foreach (var host in new[] { Host, OnPremHost })
			{
				Directory.CreateDirectory(Path.Combine(Library(host), "Forms"));
				File.WriteAllText(Path.Combine(Library(host), "Forms", "schema.xml"),
					"<List " + listAttributes + "><Field DisplayName=\"Due Date\" Name=\"Due_x0020_Date\"/></List>");
			}
			Server = new GraphServer(Root, Host, "app-id", "app-secret");
			string[] values = { Server.GraphUrl, Server.BaseUrl, "contoso", "app-id", "app-secret" };
			for (int i = 0; i < Settings.Length; i++)
				Scratch.MachineSetting("Misc", Settings[i], values[i]);
			Environment.SetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT", Root);
		}

		public string Library(string host = Host)
		{
			return Path.Combine(Root, host, "sites", "Team Site", "Shared Documents");
		}

		/// <summary>A local file of the given size to upload.</summary>
		public string Source(string name, int size)
		{
			var folder = Path.Combine(Root, "local");
			Directory.CreateDirectory(folder);
			var bytes = new byte[size];
			new Random(size).NextBytes(bytes);
			File.WriteAllBytes(Path.Combine(folder, name), bytes);
			return Path.Combine(folder, name);
		}

		/// <summary>The list item data the stand-ins keep beside a stored file.</summary>
		public static XElement Item(string storedFile)
		{
			var sidecar = Path.Combine(Path.GetDirectoryName(storedFile), "." + Path.GetFileName(storedFile) + ".item");
			return File.Exists(sidecar) ? XElement.Load(sidecar) : new XElement("Item");
		}

		public static string Field(string storedFile, string name)
		{
			return Item(storedFile).Elements("Field").Where(f => (string)f.Attribute("Name") == name).Select(f => f.Value).FirstOrDefault();
		}

		public void Dispose()
		{
			Server.Dispose();
			foreach (var name in Settings)
				Scratch.MachineSetting("Misc", name, null);
		}
	}
}
