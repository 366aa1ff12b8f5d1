using Simple.Settings;
using Xunit;

namespace Simple.Tests.SharePoint
{
	/// <summary>The Settings Wizard's SharePoint pickers over UserSettings, on the Graph stand-in.</summary>
	[Collection("FileFunctions")]
	public class PickerTests
	{
		[Fact]
		public void PickersListSitesAndLibrariesAndTheLibraryBecomesTheUploadAddress()
		{
			using (new SharePointSite())
			{
				UserSettings settings = new UserSettings();
				settings.LoadSharePointSites();
				Assert.Contains(settings.SharePointSites, s => s.Name == SharePointSite.Host);

				settings.SharePointSiteSearchText = "team";
				UserSettings.SharePointPickerItem site = Assert.Single(settings.SharePointSites);
				Assert.Equal("Team Site", site.ToString());

				settings.SharePointSiteSelected(site);
				settings.LoadSharePointLibraries();
				UserSettings.SharePointPickerItem library = Assert.Single(settings.SharePointLibraries);
				Assert.Equal("Shared Documents", library.Name);

				settings.SharePointLibrarySelected(library);
				Advanced advanced = settings.ConfigFile.Job.Advanced;
				Assert.Equal(site.Id, advanced.SharePointSiteId);
				Assert.Equal(library.Id, advanced.SharePointDriveId);
				// Comparing as Uri lets an escaped or unescaped space in "Team Site" still match.
				Assert.Equal(new System.Uri(SharePointSite.Url), new System.Uri(advanced.SharepointUrl));
				Assert.Equal((int)UploadMode.upSharePoint, advanced.UploadMode);
			}
		}
	}
}
