namespace Simple.OCREdit
{
	/// <summary>
	/// The kinds of value an OCR index field holds (OCR_DATA_TYPE is the index into these names).
	/// </summary>
	public enum OCRDataTypes
	{
		Text,
		Integer,
		Decimal,
		Currency,
		Uppercase,
		Lowercase,
		Letters,
		DateNumbers,
		DateWords,
		Alphanumeric
	}
}
