/*
 * Uploads and browses through SimpleSharePoint in server mode against the local SharePointSite,
 * which keeps each library as a folder and records the requests it receives. Each test connects to
 * a site URL and uploads or lists. It then checks the library folder, the stored field values or
 * the request log. An empty string from UploadAndSetData means success; any other result is the
 * error text.
 */
using System.IO;
using System.Linq;
using Simple.FileFunctions;
using Simple.SharePoint;
using Simple.Tests.ImageEdit;
using Xunit;

namespace Simple.Tests.SharePoint
{
	/// <summary>SharePoint Online through Microsoft Graph, on the Graph stand-in.</summary>
	[Collection("FileFunctions")]
	public class OnlineTests
	{
		private const string Url = SharePointSite.Url;

		[Fact]
		public void UploadStoresTheFileSetsItsFieldsAndCreatesItsFolders()
		{
			using (var site = new SharePointSite())
			{
				var sp = new SimpleSharePoint { ServerMode = true };
				Assert.True(sp.Connect(Url + "/In"));
				var src = site.Source("a.pdf", 1000);

				// The In/2026 folders are created on the way, and Due Date is stored under its
				// internal name Due_x0020_Date.
				Assert.Equal("", sp.UploadAndSetData(src, Url + "/In/2026/a.pdf", "Title=A|Due Date=2026-01-02"));

				var stored = Path.Combine(site.Library(), "In", "2026", "a.pdf");
				Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(stored));
				Assert.Equal("A", SharePointSite.Field(stored, "Title"));
				Assert.Equal("2026-01-02", SharePointSite.Field(stored, "Due_x0020_Date"));
			}
		}

		[Fact]
		public void AppendAddsTheFileToTheServerCopy()
		{
			using (var site = new SharePointSite())
			{
				// A one-page server copy and a one-page local file share the name a.pdf and are
				// told apart by the words server and local.
				Samples.Pdf(site.Library(), "a.pdf", 1, "server");
				var src = Samples.Pdf(Samples.Folder(), "a.pdf", 1, "local");
				var sp = new SimpleSharePoint { ServerMode = true, AppendMode = (int)SrcDestFileOptions.Append };
				Assert.True(sp.Connect(Url));

				Assert.Equal("", sp.UploadAndSetData(src, Url + "/a.pdf", ""));

				using (var doc = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(site.Library(), "a.pdf")))
					Assert.Equal(new[] { "server", "local" }, doc.GetPages().Select(p => p.Text.Contains("server") ? "server" : p.Text.Contains("local") ? "local" : p.Text).ToArray());
			}
		}

		[Fact]
		public void AColumnTheLibraryLacksLeavesTheOtherFieldsSet()
		{
			using (var site = new SharePointSite())
			{
				var sp = new SimpleSharePoint { ServerMode = true };
				Assert.True(sp.Connect(Url));

				// Nope is not a column of the library, yet the upload still succeeds and sets
				// Title and Due Date.
				Assert.Equal("", sp.UploadAndSetData(site.Source("a.pdf", 10), Url + "/a.pdf", "Title=A|Nope=1|Due Date=2026-01-02"));

				var stored = Path.Combine(site.Library(), "a.pdf");
				Assert.Equal("A", SharePointSite.Field(stored, "Title"));
				Assert.Equal("2026-01-02", SharePointSite.Field(stored, "Due_x0020_Date"));
			}
		}

		[Fact]
		public void FileOver4MiBGoesThroughAnUploadSession()
		{
			using (var site = new SharePointSite())
			{
				var sp = new SimpleSharePoint { ServerMode = true };
				Assert.True(sp.Connect(Url));
				// 5 MiB plus 7 bytes is above 4 MiB, so this file has to go through an upload
				// session.
				var src = site.Source("big.tif", 5 * 1024 * 1024 + 7);

				Assert.Equal("", sp.UploadAndSetData(src, Url + "/big.tif", "Title=Big"));

				var stored = Path.Combine(site.Library(), "big.tif");
				Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(stored));
				Assert.Equal("Big", SharePointSite.Field(stored, "Title"));
				// A PUT to /upload/ in the request log shows that the session was used.
				Assert.Contains(site.Server.Requests, r => r.StartsWith("PUT /upload/"));
			}
		}

		[Fact]
		public void UploadIntoALibraryThatChecksFilesOutChecksTheFileIn()
		{
			using (var site = new SharePointSite("ForceCheckout=\"TRUE\""))
			{
				var sp = new SimpleSharePoint { ServerMode = true };
				Assert.True(sp.Connect(Url));

				Assert.Equal("", sp.UploadAndSetData(site.Source("c.pdf", 100), Url + "/c.pdf", ""));

				// No CheckOutType attribute on the stored item means it ended up checked in, and
				// the log holds the checkin call.
				Assert.Null(SharePointSite.Item(Path.Combine(site.Library(), "c.pdf")).Attribute("CheckOutType"));
				Assert.Contains(site.Server.Requests, r => r.Contains("/checkin "));
			}
		}

		[Fact]
		public void BrowsesSitesLibrariesFoldersAndFiles()
		{
			using (var site = new SharePointSite())
			{
				Directory.CreateDirectory(Path.Combine(site.Library(), "In", "2026"));
				File.WriteAllText(Path.Combine(site.Library(), "In", "x.pdf"), "x");
				var sp = new SimpleSharePoint { ServerMode = true };
				Assert.True(sp.Connect(Url));

				// Each entry is pipe-separated with the ID first and the name second; the root
				// site's entry ends with its host and https URL. The filter "team" finds only Team
				// Site.
				Assert.Contains(sp.ListSites(""), s => s.EndsWith("|" + SharePointSite.Host + "|https://" + SharePointSite.Host));
				var found = Assert.Single(sp.ListSites("team")).Split('|');
				Assert.Equal("Team Site", found[1]);
				var library = Assert.Single(sp.ListDocumentLibraries(found[0])).Split('|');
				Assert.Equal("Shared Documents", library[1]);
				// The third field is the folder path relative to the library: In at the top level,
				// In/2026 one level down.
				Assert.Equal("In", Assert.Single(sp.ListFolders(library[0], "")).Split('|')[2]);
				Assert.Equal("In/2026", Assert.Single(sp.ListFolders(library[0], "In")).Split('|')[2]);

				Assert.True(sp.FileExists(Url + "/In/x.pdf"));
				Assert.False(sp.FileExists(Url + "/In/y.pdf"));
				Assert.True(sp.FolderExists(Url + "/In/2026"));
			}
		}

		[Fact]
		public void ConnectingAgainWithAnotherSiteUploadsToThatSite()
		{
			using (var site = new SharePointSite())
			{
				// Another site's Docs library is made under the same host, in the site's root
				// folder.
				var other = Path.Combine(site.Root, SharePointSite.Host, "sites", "Other", "Docs");
				Directory.CreateDirectory(other);
				var sp = new SimpleSharePoint { ServerMode = true };
				Assert.True(sp.Connect(Url));
				// The second Connect replaces the first site, so the upload goes only to
				// Other/Docs.
				Assert.True(sp.Connect("https://" + SharePointSite.Host + "/sites/Other/Docs"));

				Assert.Equal("", sp.UploadAndSetData(site.Source("b.pdf", 10), "https://" + SharePointSite.Host + "/sites/Other/Docs/b.pdf", ""));

				Assert.True(File.Exists(Path.Combine(other, "b.pdf")));
				Assert.False(File.Exists(Path.Combine(site.Library(), "b.pdf")));
			}
		}

		[Fact]
		public void UnknownSiteGivesTheErrorString()
		{
			using (var site = new SharePointSite())
			{
				var sp = new SimpleSharePoint { ServerMode = true };
				// An unknown host cannot be resolved, so Connect fails and the upload returns the
				// error text instead of throwing.
				Assert.False(sp.Connect("https://fabrikam.sharepoint.com/sites/x/Docs"));

				var result = sp.UploadAndSetData(site.Source("a.pdf", 10), "https://fabrikam.sharepoint.com/sites/x/Docs/a.pdf", "Title=A");

				Assert.StartsWith("Could not resolve a SharePoint site", result);
			}
		}
	}
}
