using System.Drawing;

namespace Simple.OCREdit
{
	/// <summary>
	/// One area of a page that zone OCR reads, in image pixels.
	/// </summary>
	public class Zone
	{
		public Rectangle Region;
	}
}
