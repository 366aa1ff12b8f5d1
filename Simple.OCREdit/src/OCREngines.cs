namespace Simple.OCREdit
{
	/// <summary>
	/// The OCR engines. The numbers are the engine codes the job settings (OCR_ENGINE) and the
	/// viewer's settings store: 0 SimpleOCR, 2 Professional (FineReader), 4 Standard (Tesseract),
	/// 5 AWS Textract. Names that mean the same engine share its number.
	/// </summary>
	public enum OCREngines
	{
		/// <summary>The native engine (SimpleOCR).</summary>
		Native = 0,
		SimpleOCR = 0,
		Simple = 0,
		/// <summary>ABBYY FineReader (Professional).</summary>
		FineReader = 2,
		Finereader = 2,
		FREngine = 2,
		/// <summary>Tesseract 5 (Standard); every engine from here on reads the Tesseract language list.</summary>
		Tesseract = 4,
		Tesseract500 = 4,
		TesseractCpp = 4,
		/// <summary>AWS Textract, the first cloud engine code.</summary>
		AWSTextract = 5,
		LEADIQRSure = 12,
		LEADIQRSureJ = 13,
		TesseractJ = 14,
		GoogleCloudVision = 15
	}
}
