/*
 * Checks tag lookup and %tag% substitution for a TIFF and a JPEG, including file-level tags,
 * lookup that ignores case, and unknown names left as typed.
 */
using System.Collections.Generic;
using System.IO;
using Simple.ImageEdit;
using Xunit;

namespace Simple.Tests.ImageEdit
{
	/// <summary>File tags read and put into %tag% text.</summary>
	public class MetadataTests
	{
		private readonly string _folder = Samples.Folder();

		[Fact]
		public void ReadsTiffAndFileTagsIntoPlaceholders()
		{
			string tif = Samples.Tiff(_folder, "scan.tif", 1);
			FileClient client = new FileClient();
			client.SetTagFlag(new List<string> { "ImageWidth", "FileSize" });
			// The expected text shows %ImageLength% replaced even though it is not in the flag
			// list, while %Unknown% is left untouched.
			string text = client.ReplaceTags("%ImageWidth%x%ImageLength% %FileSize% %Unknown%", tif);
			Assert.Equal("200x300 " + new FileInfo(tif).Length + " %Unknown%", text);
			Assert.Equal("200", client.GetTag("imagewidth"));
			Assert.Equal("Not Applicable", client.GetTag("ColorSpecMethod"));
		}

		[Fact]
		public void ReadsJpegImageTags()
		{
			string jpg = Samples.Image(_folder, "photo.jpg");
			FileClient client = new FileClient();
			client.SetTagFlag(new List<string> { "PDFVersion" });
			// Megapixels comes from 200 × 300 = 60000 pixels, shown as 0.06.
			Assert.Equal("200 0.06 24", client.ReplaceTags("%ImageWidth% %Megapixels% %ColorDepth%", jpg));
		}
	}
}
