/*
 * Runs OCR over image and document files and writes the result as a searchable PDF, a plain-text
 * file, another format produced by the FineReader engine, or per-page line geometry. The engine is
 * created lazily on first use of the OCREngine property, which also hooks the progress handler and
 * the dark-background cleaning step for pages the engine sends off for recognition. OCRImages is
 * the central path: it opens an OCRImageSource over the inputs, picks the PDF, FineReader or text
 * route from the output extension, writes to a temporary file and then moves that file into place.
 * Batch methods call OCRImages once per file with _batchMode set, so a single progress span covers
 * the whole batch.
 */
using Atalasoft.Imaging;
using Atalasoft.Ocr;
using Atalasoft.Ocr.Tesseract;
using Simple.FileFunctions;
using Simple.FileFunctions.LanguagePacks;
using Simple.ImageEdit;
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using System.Reflection;
using Atalasoft.PdfDoc;
using Atalasoft.Imaging.ImageProcessing;
using System.Threading;
using System.Drawing;
using System.Linq;

namespace Simple.OCREdit
{
	/// <summary>
	/// Owns the OCR engine, the current output stream and image source, and the cleaned page
	/// copies; Dispose shuts the engine down and releases all of them.
	/// </summary>
	public class OCREditor : FileClient, IDisposable
	{
		private OcrEngine _OCREngine;
		private OcrEngine _tesseract3;
		private OcrEngine _abbyy;

		private OcrEngine OCREngine
		{
			get
			{
				// Setup runs only while _OCREngine is null; if the engine constructor throws, the
				// error goes to HandleErr and null is returned, so the next access tries the setup
				// again.
				if (_OCREngine == null)
				{
					System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ABBYY");
					try
					{
						if (_OCREngine == null)
						{
							ProcLog.Append("Initializing Tesseract3 OCR Engine", procMod, DiagLevel.DetailedInfo);
							// The language data must be on disk before the engine is built over
							// LanguagePackStore.Root.
							LanguagePackStore.EnsureSeeded();
							_tesseract3 = new Atalasoft.Ocr.Tesseract.Tesseract5Engine(LanguagePackStore.Root);
							_OCREngine = _tesseract3;
						}
						// Document progress drives status and cancel handling in DocumentProgress,
						// and each image the engine sends off passes through CleanDarkBackground
						// first.
						_OCREngine.DocumentProgress += DocumentProgress;
						_OCREngine.ImageSendOff += CleanDarkBackground;

						if (ActiveEngine == OCREngines.Tesseract)
						{
							// The shared _pdfTrans is added only when the engine holds exactly one
							// translator.
							if (_OCREngine.Translators.Count == 1)
							{
                                _OCREngine.Translators.Add(_pdfTrans);
							}
							_pdfTrans.OutputType = PdfTranslatorOutputType.Pdf;
							// Images written into the PDF get a compression chosen per pixel
							// format by SetCompression.
							_pdfTrans.CompressionSelector = SetCompression;
                        }
					}
					catch (Exception Ex)
					{
						HandleErr(Ex, true, "Setup Tesseract OCR Engine");
					}
					// The native engine is created outside the try, so it is still created when
					// the setup above failed.
					if (ActiveEngine == OCREngines.Native && _simpleocr == null)
					{
						_simpleocr = new SimpleOCR();

                        if(Despeckle)
                            _simpleocr.Despeckle = true;
					}
				}
				return _OCREngine;
			}
		}
		public OCREngines ActiveEngine
		{
			get
			{
				return _ActiveEngine;
			}
			set
			{
				_ActiveEngine = value;
			}
		}

		private OCREngines _ActiveEngine = OCREngines.Tesseract;
		private const string procMod = "OCR";

		/// <summary>Whether the engine can run: its language data or its native binaries are on disk.</summary>
		public static bool EngineInstalled(OCREngines engine)
		{
			// All three checks are relative to the folder of the running executable.
			string exeFolder = Path.GetDirectoryName(ApplicationInfo.EXEPath);
			// FineReader counts as installed when FREngine.dll exists in either the Bin64 or the
			// Bin folder.
			if (engine == OCREngines.FineReader)
			{
				string moduleFolder = Path.Combine(exeFolder, "ABBYY");
				// ABBYY ships both a 32-bit and a 64-bit copy of FREngine
				return File.Exists(Path.Combine(Path.Combine(moduleFolder, "Bin64"), "FREngine.dll")) ||
				       File.Exists(Path.Combine(Path.Combine(moduleFolder, "Bin"), "FREngine.dll"));
            }
			if (engine == OCREngines.Tesseract)
			{
				// Tesseract 5 is installed language by language, like any other language pack
				return LanguagePackStore.InstalledCodes().Count > 0;
			}
			// Native engine: the OcrDLL native ships with the module
			if (File.Exists(Path.Combine(exeFolder, "ocrdll.dll"))) return true;
			return false;
		}

		private void SetOCRMode(bool TextOutput = false)
		{
			// Reading OCREngine runs the lazy setup first, and then the engine is initialized
			// before a run.
			OCREngine.Initialize();
		}
		/// <summary>
		/// The preprocessing properties read and write the engine's own options, so touching any of
		/// them creates the engine if it does not exist yet.
		/// </summary>
		public bool AutoRotate
		{
			get
			{
				return OCREngine.PreprocessingOptions.AutoRotate;
			}
			set
			{
				OCREngine.PreprocessingOptions.AutoRotate = value;
			}
		}
		public bool Deskew
		{
			get
			{
				return OCREngine.PreprocessingOptions.Deskew;
			}
			set
			{
				OCREngine.PreprocessingOptions.Deskew = value;
			}
		}
		public bool Despeckle
		{
			get
			{
				return OCREngine.PreprocessingOptions.Despeckle;
			}
			set
			{
				OCREngine.PreprocessingOptions.Despeckle = value;
				// The value is also mirrored to the native engine once it exists, because that
				// engine keeps its own flag.
				if (_simpleocr != null)
					_simpleocr.Despeckle = value;
			}
		}
		public bool Binarize
		{
			get
			{
				return OCREngine.PreprocessingOptions.ToBilevel;
			}
			set
			{
				OCREngine.PreprocessingOptions.ToBilevel = value;
			}
		}
		public bool Invert
		{
			get
			{
				return OCREngine.PreprocessingOptions.Invert;
			}
			set
			{
				OCREngine.PreprocessingOptions.Invert = value;
			}
		}
		public bool Flip
		{
			get
			{
				return OCREngine.PreprocessingOptions.FlipLeftRight;
			}
			set
			{
				OCREngine.PreprocessingOptions.FlipLeftRight = value;
			}
		}
		/// <summary>
		/// Translator added during lazy setup for the Tesseract engine; OCRToPDF can remove it and
		/// put a freshly configured one in its place.
		/// </summary>
		PdfTranslator _pdfTrans = new PdfTranslator();
        SimpleOCR _simpleocr;
        /// <summary>
        /// Zones apply only to text output and only while ZoneMode is on; each zone is recognized
        /// separately on every page.
        /// </summary>
        public List<Zone> Zones = new List<Zone>();
		private bool _ZoneMode;
		private bool _EnableMRC;
		private bool _FastOCR;
		private bool _PDFA;
		public bool ZoneMode
		{
			get
			{
				return _ZoneMode;
			}
			set
			{
				_ZoneMode = value;
			}
		}
		/// <summary>
		/// The default separator is a form feed, written between the entries of multi-entry text
		/// output.
		/// </summary>
		private string _PageBreak = '\f'.ToString();
        private int _FieldType = 0;
		private int _CharCount;
		/// <summary>
		/// iSource and fsOut hold the current run's image source and output stream so Close can
		/// dispose them.
		/// </summary>
		private ImageSource iSource;
		private FileStream fsOut;
		public bool EnableMRC
		{
			get
			{
				return _EnableMRC;
			}
			set
			{
				_EnableMRC = value;
			}
		}
		public bool FastOCR
		{
			get
			{
				return _FastOCR;
			}
			set
			{
				_FastOCR = value;
			}
		}
		public bool PDFA
		{
			get
			{
				return _PDFA;
			}
			set
			{
				_PDFA = value;
			}
		}
		public string PageBreak
		{
			get
			{
				return _PageBreak;
			}
			set
			{
				_PageBreak = Strings.ReplaceAscii(value);
			}
		}
		public int FieldType
		{
			get
			{
				return _FieldType;
			}
			set
			{
				if (_FieldType != value)
				{
					_FieldType = value;
				}
			}
		}
		public int CharCount
		{
			get
			{
				return _CharCount;
			}
			set
			{
				_CharCount = value;
			}
		}
		/// <summary>
		/// Cache for word lookups: the last recognized page and the image it came from, so repeated
		/// lookups on the same image skip recognition.
		/// </summary>
		private OcrPage _LastOCRPage;
		private AtalaImage _LastOCRImage;
		/// <summary>
		/// _batchMode stops OCRImages from starting its own progress and switches the status text
		/// to the batch wording.
		/// </summary>
		private bool _batchMode;
		/// <summary>
		/// True only during the PDF and FineReader translate calls, so DocumentProgress counts
		/// pages only then; the text route reports its own progress.
		/// </summary>
		private bool _translating;
		private CultureInfo _Language = null;
		public CultureInfo Language
		{
			get
			{
				return _Language;
			}
			set
			{
				_Language = value;
				// Setting Language pushes the culture straight into the engine, creating the
				// engine if needed.
				OCREngine.RecognitionCulture = _Language;
			}
		}
		public void SetLanguage(string LanguageString)
		{
			ProcLog.Append("Setting Language to " + LanguageString, procMod, DiagLevel.DetailedInfo);
			// LanguageString may name several languages separated by '|', matched against each
			// culture's English name. Every match assigns Language, so with "English|French"
			// whichever of the two comes later in the engine's supported list is the one left set;
			// a string with no match leaves the previous culture in place.
			List<string> Languages = new List<string>(LanguageString.Split('|'));
			CultureInfo[] supportedLanguages = GetSupportedLanguages();
			// The raw string is kept for OCRToPDF, which compares it with "English".
			_LanguageString = LanguageString;
			foreach (CultureInfo culture in supportedLanguages)
				if (Languages.Contains(culture.EnglishName))
				{
					Language = culture;
				}
		}
		public CultureInfo[] GetSupportedLanguages()
		{
			return OCREngine.GetSupportedRecognitionCultures();
		}
		public List<string> GetLanguageList()
		{
			List<string> Languages = new List<string>();
			// Native engine: English plus one entry per .wdc dictionary file in the Dict folder
			// beside the assembly; any failure while reading that folder leaves just English.
			if (ActiveEngine == OCREngines.Native)
			{
				Languages.Add("English");
				try
				{
					string dictPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Dict");
					if (Directory.Exists(dictPath))
					{
						foreach (string dict in Directory.GetFiles(dictPath, "*.wdc"))
						{
							string LangName = Path.GetFileNameWithoutExtension(dict);
							if (!Languages.Contains(LangName))
								Languages.Add(LangName);
						}
					}
				}
				catch
				{ }
			}
			else if (ActiveEngine >= OCREngines.Tesseract)
			{
				// A fixed list that is not read from the engine's data.
				Languages.Add("English");
				Languages.Add("French");
				Languages.Add("German");
				Languages.Add("Italian");
				Languages.Add("Portugese");
				Languages.Add("Spanish");
			}
			else if (ActiveEngine == OCREngines.FineReader)
			{
				// The FineReader language list comes from a text file in the temp folder. When the
				// file is missing, OCRFineReader.exe is run and waited for, and the file is read
				// only if that run produced it, one language per line with empty lines dropped.
				string FRLanguages = Path.Combine(Folders.TempFolderPath("Fabrikam Labs"), "FRLanguages.txt");
                if (!File.Exists(FRLanguages))
				{
					ProcessStartInfo PSI = new ProcessStartInfo(); 
					PSI.FileName = Path.Combine(Path.Combine(ApplicationInfo.EXEFolder, "ABBYY"), "OCRFineReader.exe");
					PSI.RedirectStandardOutput = true;
                    PSI.RedirectStandardError = true;
                    PSI.UseShellExecute = false;
                    PSI.CreateNoWindow = true;

                    Process p = new Process { StartInfo = PSI };
                    p.Start();
                    p.WaitForExit();
                }
                if (File.Exists(FRLanguages))
				{
					string[] langs = File.ReadAllText(FRLanguages).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string L in langs)
						Languages.Add(L);
				}
            }
			else
			{
				// Other engines: the English names of the cultures the engine reports.
				CultureInfo[] cultures = GetSupportedLanguages();
				foreach (CultureInfo cul in cultures)
				{
					Languages.Add(cul.EnglishName);
				}
			}
			Languages.Sort();
			return Languages;
		}
        public List<OcrLanguageChoice> GetLanguageChoices()
        {
            List<OcrLanguageChoice> Choices = new List<OcrLanguageChoice>();
			// FineReader choices carry pack codes and download sizes, so they are built
			// separately.
			if (ActiveEngine == OCREngines.FineReader)
				return GetFineReaderLanguageChoices();
            // Engines other than Tesseract and FineReader offer every listed language as
            // installed, with no pack code and no size.
            if (ActiveEngine != OCREngines.Tesseract)
            {
                foreach (string Name in GetLanguageList())
                    Choices.Add(new OcrLanguageChoice(Name, string.Empty, true, 0L, false));
                return Choices;
            }
            // Tesseract: the catalogue is the language list; installed/missing merges from disk
            foreach (LanguagePack Pack in LanguageCatalog.Current.SelectablePacks)
                Choices.Add(new OcrLanguageChoice(Pack.DisplayName, Pack.Code,
                    LanguagePackStore.IsInstalled(Pack.Code), Pack.SizeBytes, true));
            // Languages the catalogue lacks are still offered
            foreach (string Name in GetLanguageList())
            {
                // Names are compared case-insensitively with the catalogue's display names, so
                // "english" from the list does not duplicate an "English" pack.
                if (!Choices.Any(c => string.Equals(c.DisplayName, Name, StringComparison.OrdinalIgnoreCase)))
                    Choices.Add(new OcrLanguageChoice(Name, string.Empty, true, 0L, false));
            }
            return Choices.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
		// The cjk pack is several files on the disk but one download; check for it once
		private List<OcrLanguageChoice> GetFineReaderLanguageChoices()
		{
			List<OcrLanguageChoice> Choices = new List<OcrLanguageChoice>();
			var Catalog = LanguageCatalog.CurrentFor(LanguagePackEngine.FineReader);
			List<string> Codes = Catalog.Packs.Select(p => p.Code).ToList();
			LanguagePack CjkPack = Catalog.ByCode("cjk");
			// When the catalogue has no cjk entry, the files on disk decide; see CjkDataPresent.
			bool CjkInstalled = CjkPack != null ? LanguagePackStore.IsInstalled(CjkPack) : CjkDataPresent();
			foreach (string Name in GetLanguageList())
			{
				string PackCode = FineReaderLanguages.DictionaryFor(Name, Codes);
				LanguagePack Pack = PackCode != null ? Catalog.ByCode(PackCode) : null;
				bool NeedsCjk = FineReaderLanguages.RequiresCjk(Name);
				// A language counts as installed when it has no dictionary pack or its pack is
				// installed, and, if it needs CJK data, that data is present.
				bool Installed = (Pack == null || LanguagePackStore.IsInstalled(Pack)) && (!NeedsCjk || CjkInstalled);
				long Size = 0;
				// Size is what still has to be downloaded: a missing 3 MB pack plus a missing 40
				// MB cjk pack gives 43 MB, and an installed pack adds nothing.
				if (Pack != null && !LanguagePackStore.IsInstalled(Pack)) Size += Pack.SizeBytes;
				if (NeedsCjk && !CjkInstalled && CjkPack != null) Size += CjkPack.SizeBytes;
				// The language's own pack is fetched first; the cjk pack is named only when there
				// is no own pack, and an empty code means there is nothing to fetch.
				string CodeToFetch = Pack != null ? Pack.Code : (NeedsCjk && CjkPack != null ? CjkPack.Code : string.Empty);
				Choices.Add(new OcrLanguageChoice(Name, CodeToFetch, Installed, Size, true));
			}
			return Choices.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
		}
		private static bool CjkDataPresent()
		{
			try
			{
				// Every CJK file must exist in the FineReader data folder; one missing file means
				// the data is not present.
				string Folder = LanguagePackStore.DataFolderFor(LanguagePackEngine.FineReader);
				foreach (string F in FineReaderLanguages.CjkFiles)
					if (!File.Exists(Path.Combine(Folder, F))) return false;
				return true;
			}
			catch
			{
				return true; // cannot tell; do not block OCR
			}
		}

		public void OCRImage(string InFile, string OutFile, string Language = "English")
		{
			OCRImages(new string[] { InFile }, OutFile, Language);
		}
		bool SendOffSubscribed;
		bool SentOff;
		AtalaImage RotatedPage;
		public void OCRImages(string[] FileList, string OutFile, string Language = "English")
		{
			// Records whether this call started progress and must therefore end it.
			bool Extended = false;
			try
			{
				ProcLog.Append(string.Format("OCR Images to {0}", OutFile), procMod, DiagLevel.DetailedInfo);
				_ocrPagesDone = 0;
				// Output goes to a temp file with the target extension first and is moved into
				// place only after a usable result.
				string SaveFile = Files.TempFileExt(FileTypes.GetFileExtension(OutFile), "Fabrikam Labs");
				// Reading OCREngine here runs its lazy setup before the handlers below are
				// touched.
				if (OCREngine == null) Thread.Sleep(1);
                // The image-transformation and send-off handlers are detached if a previous run
                // left them attached.
                if (SendOffSubscribed)
                {
					OCREngine.ImageTransformation -= engine_ImageTransformation;
					OCREngine.ImageSendOff -= engine_ImageSendOff;
					SendOffSubscribed = false;
				}
				for (int i = 0; i < FileList.Length; i++)
				{
					// DWG inputs are exported to a PDF beside them, and that PDF replaces the
					// entry in the caller's array; if the export fails, the DWG path is kept.
					if (FileTypes.IsInType(FileList[i], "dwg"))
					{
						string PDFPath = FileTypes.SetType(FileList[i], "pdf");
						if (ExportFile(FileList[i], PDFPath, true, false))
							FileList[i] = PDFPath;
					}
				}
				// In batch mode the caller has already started progress for all files, so progress
				// is started here only for a standalone call.
				if (!_batchMode)
				{
					int[] PageCounts;
					Extended = StartProgress(GetTotalPageCount(FileList, out PageCounts));
					if (Extended && FileList.Length > 0)
						FileBeingProcessed = FileList[0];
				}
				iSource = new OCRImageSource(FileList, true);
				using (iSource)
				{
					// PDF output goes through the engine's PDF translator unless the native engine
					// is active, which falls to the route below.
					if (FileTypes.IsInType(OutFile, "pdf") && ActiveEngine != OCREngines.Native)
					{
						SetOCRMode(false);
						SetLanguage(Language);

						_translating = true;
						OCRToPDF(SaveFile);
					}
					else
					{
						// The route below is chosen by output extension: FineReader writes every
						// non-text extension itself, and all other cases produce plain text.
						SetOCRMode(FileTypes.IsInType(OutFile, "txt,csv,tsv,idx,log,aud,xml,json"));
						SetLanguage(Language);
						if (ActiveEngine == OCREngines.FineReader && !FileTypes.IsInType(OutFile, "txt,csv,tsv,idx,log,aud,xml,json"))
						{
							_translating = true;
							OCRFineReader(SaveFile);
						}
						else
							OCRTextFile(SaveFile);
					}
				}
				// After a cancel nothing is moved, and the temp file is left where it is.
				if (!CancelCurrentOp && File.Exists(SaveFile))
				{
					Files.WaitForFileInUse(SaveFile, 1000, 50);
                    // Carry the source's annotations over to the result
                    if (FileTypes.IsInType(OutFile, "pdf"))
						OcrAnnotations.CarryOver(FileList, SaveFile);
					FileInfo OutputInfo = new FileInfo(SaveFile);
					// A result of one byte or less counts as empty: with a single input, that
					// input is passed to Files.Move as the output instead; with several inputs,
					// nothing is moved.
					if (OutputInfo.Exists && OutputInfo.Length > 1)
						Files.Move(SaveFile, OutFile, true, true);
                    else
						if (FileList.Length == 1)
							Files.Move(FileList[0], OutFile, true, false);
				}
			}
			catch (Exception Error)
			{
				LastException = Error;
				HandleErr(Error, true, "OCR Image");
			}
			finally
			{
				// Cleanup runs on success, error and cancel alike: the translate flag is reset,
				// cleaned page copies are disposed, and progress ends if this call started it.
				_translating = false;
                ReleaseCleanedPages();
                if (Extended)
					EndProgress();
			}
		}
		// Recognition uses a copy of the page with its dark background cleaned;
		// the page itself is never altered.
		private void CleanDarkBackground(object sender, OcrImagePreprocessingEventArgs e)
		{
			// When no cleaned copy is made, ImageOut is left unset and the engine uses the page
			// unchanged.
			AtalaImage cleaned = ForRecognition(e.ImageIn);
			if (cleaned != e.ImageIn)
				e.ImageOut = cleaned;
		}
		private AtalaImage ForRecognition(AtalaImage img)
		{
			if (img == null) return img;
			try
			{
				// The dark-background assessment runs once per page object, compared by reference;
				// a new page first releases the previous page's cleaned image and its copies.
				if (!ReferenceEquals(img, _judgedPage))
				{
					ReleaseCleanedPages();
					_judgedPage = img;

					DarkBackgroundCleaner.Assessment Assessment;
					_cleanedPage = DarkBackgroundCleaner.CleanForRecognition(img, out Assessment);
					if (Assessment.WasDark)
						ProcLog.Append(string.Format("Dark page background ({0}){1}", Assessment,
							_cleanedPage != null ? " - recognizing a cleaned copy" : ""), procMod, DiagLevel.DetailedInfo);
				}
				// Each call hands out its own clone of the cleaned page and records it in
				// _cleanedHandedOut, leaving its disposal to ReleaseCleanedPages.
				if (_cleanedPage == null) return img;
				AtalaImage copy = (AtalaImage)_cleanedPage.Clone();
				_cleanedHandedOut.Add(copy);
				return copy;
			}
			catch (Exception Ex)
			{
				ProcLog.Append("Dark background check failed, recognizing the page as it is: " + Ex.Message, procMod, DiagLevel.DetailedInfo);
				return img;
			}
		}
		private void ReleaseCleanedPages()
		{
			// Disposes every clone handed out, then the cleaned master, and forgets the judged
			// page so the next page is assessed afresh.
			foreach (AtalaImage copy in _cleanedHandedOut)
				copy.Dispose();
			_cleanedHandedOut.Clear();
			if (_cleanedPage != null) _cleanedPage.Dispose();
			_cleanedPage = null;
			_judgedPage = null;
		}
		private AtalaImage _judgedPage, _cleanedPage;
		private readonly List<AtalaImage> _cleanedHandedOut = new List<AtalaImage>();
		/// <summary>
		/// Pages recognized in the current OCRImages call; reset at its start and advanced by
		/// DocumentProgress.
		/// </summary>
		int _ocrPagesDone;
		// Batch OCR where each file is recognised to its own output file.
		public void OCRFilesToOwnOutputs(string[] FileList, Func<string, string> OutFileFor, string Language = "English")
		{
			bool Extended = false;
			try
			{
				ProcLog.Append(string.Format("OCR {0} files to their own outputs", FileList.Length), procMod, DiagLevel.DetailedInfo);
				// Batch mode keeps each OCRImages call from starting its own progress, so one
				// progress span covers the pages of all files.
				_batchMode = true;
				Extended = StartProgress(GetTotalPageCount(FileList, out PageCounts), FileList);
				for (int i = 0; i < FileList.Length; i++)
				{
					// Cancel is checked before each file is started.
					if (CancelCurrentOp)
						break;
					if (Extended)
						UpdateFileProgress(i);
					// OutFileFor supplies each file's output path.
					OCRImages(new string[] { FileList[i] }, OutFileFor(FileList[i]), Language);
				}
			}
			catch (Exception Error)
			{
				HandleErr(Error, false, "OCR Files");
			}
			finally
			{
				_batchMode = false;
				if (Extended)
					EndProgress();
			}
		}
		void ReportOCRStatus()
		{
			// Integer arithmetic: 3 of 12 pages gives 25 percent, and with no known maximum it
			// shows 0.
			int percent = ProgressMax > 0 ? (int)(CurrentProgress * 100 / ProgressMax) : 0;
			if (_batchMode)
				StatusMessage = string.Format("OCR: {0}  Batch: {1}/{2} pages ({3}% Complete)",
					Files.GetFileName(FileBeingProcessed), CurrentProgress, ProgressMax, percent);
			else
				StatusMessage = string.Format("OCR: {0} pages {1}/{2} ({3}% Complete)",
					Files.GetFileName(FileBeingProcessed), CurrentProgress, ProgressMax, percent);
		}
		#region OCR Text File methods
        // Line geometry for a file, with each line box normalised to the page size.
        public Simple.ImageEdit.PdfGeometryDocument OCRLineGeometry(string InFile, string Language = "English")
        {
            Simple.ImageEdit.PdfGeometryDocument Doc = new Simple.ImageEdit.PdfGeometryDocument();
            // The native and FineReader engines report no line geometry
            if (ActiveEngine == OCREngines.Native || ActiveEngine == OCREngines.FineReader)
            {
                ProcLog.Append("Line geometry is not available from the " + ActiveEngine.ToString() + " engine", procMod, DiagLevel.DetailedInfo);
                return Doc;
            }
            try
            {
                ProcLog.Append("OCR line geometry: " + InFile, procMod, DiagLevel.DetailedInfo);
                // Each page is recognized on its own and released in finally even when recognition
                // throws; pages are numbered from 1 in source order.
                iSource = new OCRImageSource(new string[] { InFile }, true);
                using (iSource)
                {
                    SetOCRMode(true);
                    SetLanguage(Language);
                    int PageNumber = 1;
                    while (iSource.HasMoreImages())
                    {
                        AtalaImage img = iSource.AcquireNext();
                        try
                        {
                            AddPageLines(Doc, OCREngine.Recognize(img), PageNumber, img.Width, img.Height);
                        }
                        finally
                        {
                            iSource.Release(img);
                        }
                        PageNumber++;
                    }
                }
            }
            catch (Exception Error)
            {
                HandleErr(Error, false, "OCR Line Geometry");
            }
            finally
            {
                ReleaseCleanedPages();
            }
            return Doc;
        }
        // The OCR result is in image pixels; the boxes are normalised to 0-1. Lines are
        // gathered from text regions and from the cells of table regions.
        private static void AddPageLines(Simple.ImageEdit.PdfGeometryDocument doc, OcrPage page, int pageNumber, int width, int height)
        {
            // Nothing is added for a null page or a zero size, which guards the divisions below.
            if (page == null || page.Regions == null || width <= 0 || height <= 0) return;
            AddRegionLines(doc, page.Regions, pageNumber, width, height);
        }
        private static void AddRegionLines(Simple.ImageEdit.PdfGeometryDocument doc, OcrRegionCollection regions, int pageNumber, int width, int height)
        {
            // Lines come from text regions, table regions are walked recursively through their
            // cells, and other region kinds are skipped.
            foreach (OcrRegion Region in regions)
            {
                OcrTextRegion Text = Region as OcrTextRegion;
                if (Text != null)
                {
                    foreach (OcrLine Line in Text.Lines)
                    {
                        if (string.IsNullOrWhiteSpace(Line.Text)) continue;   // nothing to select or find
                        // Each box is divided by the page size: a line at Left 300 with Width 1200
                        // on a page 2400 pixels wide gives Left 0.125 and Width 0.5.
                        doc.Blocks.Add(new Simple.ImageEdit.PdfLineBlock
                        {
                            Text = Line.Text,
                            Page = pageNumber,
                            Geometry = new Simple.ImageEdit.PdfLineGeometry
                            {
                                BoundingBox = new Simple.ImageEdit.PdfBoundingBox
                                {
                                    Left = (float)Line.Bounds.Left / width,
                                    Top = (float)Line.Bounds.Top / height,
                                    Width = (float)Line.Bounds.Width / width,
                                    Height = (float)Line.Bounds.Height / height
                                }
                            }
                        });
                    }
                    continue;
                }
                OcrTableRegion Table = Region as OcrTableRegion;
                if (Table != null)
                    AddRegionLines(doc, Table.Cells, pageNumber, width, height);
            }
        }
        private void OCRTextFile(string SaveFile)
        {
            // Pages are read one at a time, each producing one text entry, or one entry per zone
            // in zone mode.
            int PageNo = 1;
            List<string> PageTexts = new List<string>();
            while (iSource.HasMoreImages())
            {
                AtalaImage img = iSource.AcquireNext();
                OcrPage page = null;
                if (ZoneMode && Zones.Count > 0)
                    OCRTextZones(PageTexts, img, page);
                else if (ActiveEngine == OCREngines.Native)
                    PageTexts.Add(_simpleocr.OCRPage(ForRecognition(img)));
                else
                    OCRTextPage(PageTexts, img, page);

                // Don't forget to release the image.
                iSource.Release(img);
                // Progress is reported here after each page because _translating is off on this
                // route, so DocumentProgress does not count pages.
                SetPagesDoneInFile(PageNo);
                ReportOCRStatus();
                // On cancel, the pages gathered so far are still joined and written below.
                if (CancelCurrentOp)
                    break;
                PageNo++;
            }
            StringBuilder OCRText = new StringBuilder();
            // Every entry, empty or not, is followed by PageBreak unless there is exactly one
            // entry. For the three entries "A", "" and "B" the result is A, break, break, B,
            // break, each on its own line; a single entry is written with no break.
            foreach (string Text in PageTexts)
            {
                if (!string.IsNullOrEmpty(Text))
                {
                    OCRText.AppendLine(Text);
                    if (PageTexts.Count != 1)
                        OCRText.AppendLine(PageBreak);
                }
                else if (PageTexts.Count != 1)
                    OCRText.AppendLine(PageBreak);
            }
            // The file is written as UTF-16 only when something besides page breaks remains, so an
            // all-blank document leaves SaveFile unwritten here.
            if (!string.IsNullOrWhiteSpace(OCRText.ToString().Replace(_PageBreak, "")))
                File.WriteAllText(SaveFile, OCRText.ToString(), Encoding.Unicode);
        }
        private void OCRTextPage(List<string> ocrResults, AtalaImage img, OcrPage page, int field = -1)
        {
            string Page = string.Empty;
            ProcLog.Append(string.Format("OCR Page Width: {0} Height: {1}",
                img.Width.ToString(), img.Height.ToString()), procMod, DiagLevel.DetailedInfo);

            page = OCREngine.Recognize(img);
            Page = page.GetTextString(false);
            // A blank page still adds an entry, a newline, so it keeps its own page break.
            if (!string.IsNullOrWhiteSpace(Page))
                ocrResults.Add(Page);
            else
                ocrResults.Add("\n");
        }
        private void OCRTextZones(List<string> ocrResults, AtalaImage img, OcrPage page)
        {
            string OCRTextZone = string.Empty;
            // Each zone adds its own entry, so two zones on one page yield two entries, each
            // followed by a page break.
            foreach (Zone zn in Zones)
            {
                ProcLog.Append("OCR Zone: " + zn.Region.ToString(), "", DiagLevel.DetailedInfo);
                if (ActiveEngine == OCREngines.Native)
                    ocrResults.Add(_simpleocr.OCRZone(ForRecognition(img), zn.Region));
                else
                {
                    page = OCREngine.Recognize(img, zn.Region);
                    ocrResults.Add(page.GetTextString(false));
                }
            }
        }
        #endregion OCR Text File methods
        #region OCR PDF methods
        private void OCRToPDF(string SaveFile)
        {
            using (fsOut = new FileStream(SaveFile, FileMode.Create, FileAccess.ReadWrite))
            {
                // A fresh PDF translator is added on every call and replaces any PDF translator
                // the engine already holds.
                if (_abbyy == null || PDFA || _LanguageString != "English")
                {
                    PdfTranslator pdfTrans = new PdfTranslator();
                    pdfTrans.OutputType = PdfTranslatorOutputType.Pdf;
                    pdfTrans.GenerateDefaultColorProfile = true;
                    pdfTrans.CompressionSelector = SetCompression;
                    pdfTrans.AutoPageRotation = AutoRotate;
                    if (PDFA)
                    {
                        pdfTrans.DocumentType = PdfDocumentType.Pdfa;
                        // PDF/A may not use object streams
                        pdfTrans.UseCompressedObjectStreams = false;
                    }
                    else
                    {
                        pdfTrans.DocumentType = PdfDocumentType.Pdf;
                        pdfTrans.UseCompressedObjectStreams = true;
                    }
                    // Existing PDF translators are removed from the end backwards, so RemoveAt
                    // keeps the remaining indexes valid.
                    for (int t = OCREngine.Translators.Count - 1; t >= 0; t--)
                        if (OCREngine.Translators[t] is PdfTranslator)
                            OCREngine.Translators.RemoveAt(t);
                    OCREngine.Translators.Add(pdfTrans);
                    OCREngine.FontMapper = new InternalStaticFontMapper("Fixedsys Regular");
                }
                // The engine pulls pages from iSource itself and writes the PDF into fsOut, with
                // progress and cancel arriving through DocumentProgress.
                OCREngine.Translate(iSource, "application/pdf", fsOut);
            }
        }
        private void OCRFineReader(string SaveFile)
        {
            using (fsOut = new FileStream(SaveFile, FileMode.Create, FileAccess.ReadWrite))
                switch (FileTypes.GetFileExtension(SaveFile))
                {
                    case "html":
                    case "htm":
                        OCREngine.Translate(iSource, "text/html", fsOut);
                        break;
                    case "doc":
                    case "docx":
                        OCREngine.Translate(iSource, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fsOut);
                        break;
                    case "rtf":
                        OCREngine.Translate(iSource, "text/richtext", fsOut);
                        break;
                    case "xls":
                    case "xlsx":
                        OCREngine.Translate(iSource, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fsOut);
                        break;
                    case "ppt":
                    case "pptx":
                        OCREngine.Translate(iSource, "application/vnd.openxmlformats-officedocument.presentationml.presentation", fsOut);
                        break;
                    case "epub":
                        OCREngine.Translate(iSource, "application/epub+zip", fsOut);
                        break;
                    case "odt":
                        OCREngine.Translate(iSource, "application/vnd.oasis.opendocument.text", fsOut);
                        break;
                    case "xps":
                        OCREngine.Translate(iSource, "application/vnd.ms-xpsdocument", fsOut);
                        break;
                    case "xml":
                        OCREngine.Translate(iSource, "text/xml", fsOut);
                        break;
                    case "fb2":
                        OCREngine.Translate(iSource, "application/x-fictionbook+xml", fsOut);
                        break;
                    case "alto":
                        OCREngine.Translate(iSource, "text/xml-alto", fsOut);
                        break;

                }
        }
        #endregion OCR PDF methods
        public void OCRBatch(string[] FileList, string FileType, bool RemoveOriginal = false)
        {
            try
            {
                ProcLog.Append(string.Format("OCR Batch to {0}", FileType), procMod, DiagLevel.DetailedInfo);
                _batchMode = true;
                StartProgress(GetTotalPageCount(FileList, out PageCounts), FileList);
                for(int i = 0; i < FileList.Length; i++)
                {
                    if (CancelCurrentOp) break;
                    UpdateFileProgress(i);
                    // Each output path is the input with its type changed, so scan.tif with
                    // FileType "pdf" becomes scan.pdf.
                    OCRImages(new string[] {FileList[i]}, FileTypes.SetType(FileList[i], FileType));
                    // The original is deleted only after an uncancelled run, and only when its
                    // extension does not contain the target type, so a PDF OCRed to PDF keeps its
                    // file.
                    if (RemoveOriginal && !CancelCurrentOp && !FileTypes.GetFileExtension(FileList[i]).ToLower().Contains(FileType.ToLower()))
                        Files.Delete(FileList[i], true, false, 2000);
                 }
            }
            catch (Exception Error)
            {
                HandleErr(Error, false, "OCR Batch");
            }
            finally
            {
                EndProgress();
                _batchMode = false;
            }
        }
        // Set when the language string changes.
        private string _LanguageString = "English";
        private void DocumentProgress(object sender, OcrDocumentProgressEventArgs e)
        {
            try
            {
                if (_translating)
                {
                    // Only the recognition stage advances the page count; other stages update only
                    // the fraction within the current file.
                    if (e.Stage == OcrDocumentStage.Recognition)
                        SetPagesDoneInFile(++_ocrPagesDone);
                    if (e.ProgressIsValid)
						SetFileFraction(e.Progress / 100.0);
					ReportOCRStatus();
                }
                // Cancel is passed to the engine on every progress event, whether or not a
                // translation is running.
                if (CancelCurrentOp)
                    e.Cancel = true;
            }
            catch (Exception Ex)
            {
                HandleErr(Ex, false, "OCR Progress");
            }
        }
        private PdfImageCompressionType SetCompression(PixelFormat pixelformat)
        {
            // Bilevel images use CCITT G4 and indexed 4- and 8-bit images use JPEG; any other
            // format gets Flate under PDF/A and lossless JPEG 2000 otherwise.
            if (pixelformat == PixelFormat.Pixel1bppIndexed)
                return PdfImageCompressionType.Ccitt4;
            if (pixelformat == PixelFormat.Pixel4bppIndexed || pixelformat == PixelFormat.Pixel8bppIndexed)
                return PdfImageCompressionType.Jpeg;
            if (PDFA)
                return PdfImageCompressionType.Flate;
            return PdfImageCompressionType.Jpeg2000Lossless;
        }
        private string GetWordAtPoint(int x, int y, OcrPage p = null)
        {
            // A supplied page becomes the cached page; with none supplied, the cached page is
            // used, and an empty string comes back when there is none.
            if (p == null)
                p = _LastOCRPage;
            else if (p != _LastOCRPage)
                _LastOCRPage = p;

            if (p == null)
                return string.Empty;
            string finderWord = "";
            foreach (OcrRegion r in p.Regions)
            {
                // Only text regions are searched, and the last word whose box contains the
                // point wins.
                OcrTextRegion tr = r as OcrTextRegion;
                if (tr == null) continue;
                foreach (OcrLine l in tr.Lines)
                    foreach (OcrWord w in l.Words)
                    {
						Rectangle rect = w.Bounds;
                        // The point is in the recognized image's pixel coordinates, the same space
                        // as the word boxes.
                        if(rect.Contains(new Point(x, y)))
						finderWord = w.Text;
                    }
            }
            return finderWord.Replace("'", "~~");
        }
        public string GetWordAtPoint(int x, int y, AtalaImage img)
        {
            try
            {
                // Recognition runs only for a new image or when nothing is cached; otherwise the
                // cached page answers the lookup.
                if (_LastOCRImage != img || _LastOCRPage == null)
                {
                    // A separate short-lived Tesseract 3 engine does the lookup, so the main
                    // engine's settings and its dark-background handler are not involved; deskew
                    // is off so the page is not rotated before recognition.
                    OcrEngine engine = new Tesseract3Engine();
                    AtalaImage converted = null;
                    try
                    {
                        engine.PreprocessingOptions.Deskew = false;
                        engine.Initialize();
                        // Images deeper than 24 bits are converted to 24-bit BGR first, and the
                        // converted copy is disposed right after recognition.
                        if (img.ColorDepth > 24)
                            _LastOCRImage = converted = img.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr);
                        else
                            _LastOCRImage = img;
                        _LastOCRPage = engine.Recognize(_LastOCRImage);
                    }
                    finally
                    {
                        if (converted != null)
                            converted.Dispose();
                        engine.ShutDown();
                        engine.Dispose();
                    }
                }
                // The cache key is set back to the caller's image rather than the converted copy,
                // so the next call with the same image skips recognition.
                _LastOCRImage = img;
                return GetWordAtPoint(x, y, _LastOCRPage);
            }
            catch
            { return string.Empty; }
        }
		void engine_ImageTransformation(object sender, OcrImagePreprocessingEventArgs e)
		{
			// Keeps a clone of each incoming page in RotatedPage; once a send-off has happened,
			// the page handed on is replaced by a blank 10×10 white bilevel image.
			RotatedPage = (AtalaImage)e.ImageIn.Clone();
			if (!SentOff)
			{
				e.ImageOut = e.ImageIn;
			}
			else
			{
				e.ImageOut = new AtalaImage(10, 10, PixelFormat.Pixel1bppIndexed, Color.White);
			}
		}
		void engine_ImageSendOff(object sender, OcrImagePreprocessingEventArgs e)
		{
			// Passes the page through unchanged and records the send-off, which changes what
			// engine_ImageTransformation hands on afterwards.
			e.ImageOut = e.ImageIn;
			SentOff = true;
		}
		public OCREditor()
		{
		}
		public OCREditor(OCREngines EngineType)
		{
			ActiveEngine = EngineType;
		}
		public OCREditor(OCREngines EngineType, bool InitEngine)
		{
			ActiveEngine = EngineType;
			// InitEngine creates and initializes the engine up front instead of on first use.
			if (InitEngine)
				OCREngine.Initialize();
		}
		public void Dispose()
		{
			try
			{
				// The engine is shut down before disposal, and only if it was ever created.
				if (_OCREngine != null)
				{
					ProcLog.Append("Shutting Down OCR Engine", procMod, DiagLevel.DetailedInfo);
					_OCREngine.ShutDown();
					_OCREngine.Dispose();
				}
				return;
			}
			catch
			{
				return;
			}
			finally
			{
				// Cleaned page copies and the run's stream and image source are released even if
				// engine shutdown throws.
				ReleaseCleanedPages();
				Close();
			}
		}
		public void Close()
		{
			// Disposes the last run's output stream and image source, then resets progress and the
			// last error.
			if (fsOut != null)
				fsOut.Dispose();
			if (iSource != null)
				iSource.Dispose();
			CurrentProgress = 0;
			LastException = null;
		}
	}
}
