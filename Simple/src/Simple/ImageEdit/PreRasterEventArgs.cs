using System;

namespace Simple.ImageEdit
{
	/// <summary>
	/// Some extra information about the image that about to be rasterized.  
	/// </summary>
	public class PreRasterEventArgs : EventArgs
	{
		///<summary>Resolution at which the image will be rasterized</summary>
		public int Resolution;

		///<summary>Height of the PDF page rasterized in inches</summary>
		public double PdfHeight;
		///<summary>Width of the PDF page rasterized in inches</summary>
		public double PdfWidth;
		///<summary>True if the resolution adjuster changed the resolution</summary>
		public bool ResolutionDetected;

		///<summary>Normal constructor</summary>
		public PreRasterEventArgs(int resolution, double height, double width, bool resolutionDetected)
		{
			this.Resolution = resolution;
			this.PdfHeight = height;
			this.PdfWidth = width;
			this.ResolutionDetected = resolutionDetected;
		}
	}
}
