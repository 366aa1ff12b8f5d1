// Stand-in for Perceptive Document Filters (Perceptive.DocumentFilters), the native text extraction
// library for office documents. Plain: the native engine is not here, so Initialize refuses and no
// extractor can be had; callers fall back to their other text sources.
using System;

namespace Perceptive.DocumentFilters
{
	public static class isys_docfilters
	{
		public const int IGR_BODY_ONLY = 0x00000000;
		public const int IGR_FORMAT_TEXT = 0x00010000;
		public const int IGR_FORMAT_IMAGE = 0x00040000;
	}

	public class DocumentFilters
	{
		public void Initialize(string license, string path)
		{
			throw new InvalidOperationException("Perceptive Document Filters is not installed on this machine.");
		}

		public Extractor GetExtractor(string file)
		{
			throw new InvalidOperationException("Perceptive Document Filters is not initialized.");
		}
	}

	public class Extractor : IDisposable
	{
		private Extractor() { }
		public void Open(int flags, string options) { }
		public bool getEOF() { return true; }
		public string GetText(int maxLength) { return string.Empty; }
		public int GetPageCount() { return 0; }
		public Page GetPage(int index) { throw new ArgumentOutOfRangeException("index"); }
		public void Dispose() { }
	}

	public class Page : IDisposable
	{
		private Page() { }
		public string GetText() { return string.Empty; }
		public void Dispose() { }
	}
}
