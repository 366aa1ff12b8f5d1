namespace Simple.FileFunctions.LanguagePacks
{
	/// <summary>The OCR engines that read language packs.</summary>
	public enum LanguagePackEngine
	{
		Tesseract,
		PaddleOcr,
		FineReader
	}

	/// <summary>One language's data for an engine, as the catalogue offers it.</summary>
	public class LanguagePack
	{
		public readonly string Code;
		public readonly string DisplayName;
		public readonly long SizeBytes;
		internal readonly LanguagePackEngine Engine;

		internal LanguagePack(LanguagePackEngine engine, string code, string displayName, long sizeBytes)
		{
			Engine = engine;
			Code = code;
			DisplayName = displayName;
			SizeBytes = sizeBytes;
		}
	}

	/// <summary>A language the OCR settings offer: installed, or with the pack that brings it.</summary>
	public class OcrLanguageChoice
	{
		private readonly string _code;
		private readonly bool _installed;
		private readonly long _sizeBytes;
		private readonly bool _downloadable;

		/// <param name="displayName">The language's name.</param>
		/// <param name="code">The pack that brings it; empty when it has none.</param>
		/// <param name="installed">Whether its data is on this machine.</param>
		/// <param name="sizeBytes">What is still to be fetched.</param>
		/// <param name="downloadable">Whether it comes from the catalogue, so it can be fetched.</param>
		public OcrLanguageChoice(string displayName, string code, bool installed, long sizeBytes, bool downloadable)
		{
			DisplayName = displayName;
			_code = code;
			_installed = installed;
			_sizeBytes = sizeBytes;
			_downloadable = downloadable;
		}

		public string DisplayName { get; private set; }

		/// <summary>Choosing it first fetches its pack.</summary>
		public bool NeedsDownload
		{
			get { return _downloadable && !_installed && !string.IsNullOrEmpty(_code); }
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
