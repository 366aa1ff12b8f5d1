using Atalasoft.Imaging;

namespace Simple.OCREdit
{
	/// <summary>
	/// The pages OCR reads from a list of files, in order: every frame of each file, or only the
	/// first with <c>allFrames</c> false. Each page is freed as soon as it is released.
	/// </summary>
	public class OCRImageSource : FileSystemImageSource
	{
		public OCRImageSource(string[] FileNames, bool allFrames) : base(FileNames, allFrames)
		{
			ImmediateUnload = true;
		}
	}
}
