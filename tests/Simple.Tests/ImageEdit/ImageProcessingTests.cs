/*
 * Runs image commands through FileClient on a three-page TIFF. First a rotation on one chosen
 * page, then a deskew over the file, checking that sizes and page count come out as expected.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing.Transforms;
using Atalasoft.Imaging.ImageProcessing.Document;
using Simple.FileEditor;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>Image commands run on the pages of a file.</summary>
	public class ImageProcessingTests
	{
		private readonly string _folder = Samples.Folder();
		private readonly FileClient _client = new FileClient();

		[Fact]
		public void RotatesChosenPagesAndRunsACleanupCommand()
		{
			string tif = Samples.Tiff(_folder, "scan.tif", 3);
			// Only frame 1 is rotated. The expected sizes imply page i is 200 + i wide and 300
			// high, so page 1 turns from 201 by 300 into 300 by 201 while page 0 keeps its width
			// of 200.
			_client.ProcessPages(new RotateCommand(90), new[] { new FileFramePair(tif, 1) }, 200, 200);
			Assert.Null(_client.LastException);
			Assert.Equal(3, _client.GetPageCount(tif));
			using (AtalaImage page0 = new AtalaImage(tif, 0, null))
			using (AtalaImage page1 = new AtalaImage(tif, 1, null))
			{
				Assert.Equal(200, page0.Width);
				Assert.Equal(300, page1.Width);
				Assert.Equal(201, page1.Height);
			}

			// With no page list given, the file must still hold all three pages after deskewing.
			_client.ProcessFile(new AutoDeskewCommand(), tif, null, 200, 200);
			Assert.Equal(3, _client.GetPageCount(tif));
		}
	}
}
