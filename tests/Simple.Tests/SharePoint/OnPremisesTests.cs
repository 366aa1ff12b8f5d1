/*
 * Uploads files through SimpleSharePoint's on-premises path to the local SharePointSite and checks
 * what lands in its library folders: the stored bytes, the check-in state, column values and
 * lookups by those values.
 */
using System.IO;
using Simple.SharePoint;
using Xunit;

namespace Simple.Tests.SharePoint
{
	/// <summary>On-premises SharePoint through the client object model, on the CSOM stand-in.</summary>
	[Collection("FileFunctions")]
	public class OnPremisesTests
	{
		private const string Url = SharePointSite.OnPremUrl;

		[Fact]
		public void UploadSetsFieldsAndChecksInAndGetDocumentDataFindsTheFileByThem()
		{
			// The library requires checkout, so the upload has to check the file in itself.
			using (var site = new SharePointSite("ForceCheckout=\"TRUE\""))
			{
				var sp = new SimpleSharePoint();
				Assert.True(sp.Connect(Url + "/In"));
				var src = site.Source("a.pdf", 1000);

				// An empty string means success. Fields are pipe-separated name=value pairs.
				Assert.Equal("", sp.UploadAndSetData(src, Url + "/In/2026/a.pdf", "Title=A|Due Date=2026-01-02"));
				Assert.Equal("", sp.UploadAndSetData(site.Source("b.pdf", 10), Url + "/In/2026/b.pdf", "Title=B|Due Date=2026-01-02"));

				var stored = Path.Combine(site.Library(SharePointSite.OnPremHost), "In", "2026", "a.pdf");
				Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(stored));
				Assert.Null(SharePointSite.Item(stored).Attribute("CheckOutType"));
				// Columns are named by internal name, with the space in Due Date written as
				// _x0020_. The result is a names line and a values line, split on | and matched by
				// position.
				var data = sp.GetDocumentData("Shared Documents", "Due_x0020_Date", "2026-01-02", "Title", "A", null, null);
				var names = data[0].Split('|');
				var values = data[1].Split('|');
				Assert.Equal("a.pdf", values[System.Array.IndexOf(names, "FileLeafRef")]);
				Assert.Equal("2026-01-02", values[System.Array.IndexOf(names, "Due_x0020_Date")]);
			}
		}

		[Fact]
		public void UploadsToTwoLibrariesSetTheSecondLibrarysColumns()
		{
			using (var site = new SharePointSite())
			{
				// A second library, Contracts, sits beside the site's first one, with a schema
				// that defines a Reviewer column.
				var other = Path.Combine(Path.GetDirectoryName(site.Library(SharePointSite.OnPremHost)), "Contracts");
				Directory.CreateDirectory(Path.Combine(other, "Forms"));
				File.WriteAllText(Path.Combine(other, "Forms", "schema.xml"), "<List><Field DisplayName=\"Reviewer\" Name=\"Reviewer\"/></List>");
				var sp = new SimpleSharePoint();
				Assert.True(sp.Connect(Url));

				Assert.Equal("", sp.UploadAndSetData(site.Source("a.pdf", 10), Url + "/a.pdf", "Title=A"));
				// This URL points at the Contracts library, so Reviewer must be set from that
				// library's columns.
				Assert.Equal("", sp.UploadAndSetData(site.Source("b.pdf", 20), "http://" + SharePointSite.OnPremHost + "/sites/Team Site/Contracts/b.pdf", "Reviewer=Kim"));

				Assert.Equal("Kim", SharePointSite.Field(Path.Combine(other, "b.pdf"), "Reviewer"));
			}
		}

		[Fact]
		public void UploadReadsASourceThatAnotherStreamHoldsOpenForReading()
		{
			using (var site = new SharePointSite())
			{
				var sp = new SimpleSharePoint();
				Assert.True(sp.Connect(Url));
				var src = site.Source("a.pdf", 100);

				// Another stream holds the source open for reading during the upload, and the
				// upload still reads the whole file.
				using (new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
					Assert.Equal("", sp.UploadAndSetData(src, Url + "/a.pdf", "Title=A"));

				Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(Path.Combine(site.Library(SharePointSite.OnPremHost), "a.pdf")));
			}
		}
	}
}
