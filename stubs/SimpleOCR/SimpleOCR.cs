// Stand-in for the native OCR engine (ocrdll.dll, the "SimpleOCR" engine) and its managed class.
// The engine can't be had, so this is a plain one: it recognises no text on any page or zone.
using System.Drawing;
using Atalasoft.Imaging;

namespace Simple.OCREdit
{
	public class SimpleOCR
	{
		public bool Despeckle { get; set; }

		public string OCRPage(AtalaImage image)
		{
			return string.Empty;
		}

		public string OCRZone(AtalaImage image, Rectangle zone)
		{
			return string.Empty;
		}
	}
}
