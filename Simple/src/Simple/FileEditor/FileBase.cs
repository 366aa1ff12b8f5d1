using System;
using System.IO;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Pdf;
using Simple.FileFunctions;

namespace Simple.FileEditor
{
    /// <summary>
    /// Reports an error of a file operation: <paramref name="warn"/> marks one the operation went on
    /// after, <paramref name="title"/> names the operation.
    /// </summary>
    public delegate void ErrorHandler(Exception ex, bool warn, string title = "");

    /// <summary>
    /// Called once per page an image source hands on; <paramref name="cancel"/> tells it to stop.
    /// </summary>
    public delegate void PageProgressHandler(out bool cancel);

    /// <summary>
    /// Base of the file editors (FileClient and the editors built on it): the settings the
    /// operations share, their progress and cancel state for the viewer's status bar, error
    /// reporting, and the checks each operation makes before an editor does the work.
    /// </summary>
    public class FileBase
    {
        /// <summary>The process log the operations write to.</summary>
        public Log ProcLog = new Log();

        /// <summary>
        /// Reports errors; by default the error is kept in <see cref="LastException"/>, shown in
        /// <see cref="StatusMessage"/> and logged. A host may hand in its own handler.
        /// </summary>
        public ErrorHandler HandleErr;

        /// <summary>Per-file page counts of the running operation, filled by GetTotalPageCount.</summary>
        protected int[] PageCounts;

        private string[] _progressFiles;
        private int _fileStartProgress;

        public FileBase()
        {
            HandleErr = ReportError;
        }

        #region Settings

        public string PdfPassword { get; set; } = string.Empty;
        public int PDFXResolution { get; set; } = 300;
        public int PDFYResolution { get; set; } = 300;
        public ConvertOption ColorConvert { get; set; } = ConvertOption.None;
        public CompressionType ColorCompression { get; set; } = CompressionType.Advanced;
        public bool AutoBinarize { get; set; }
        public int FileNumberLength { get; set; } = 4;
        public string FileSeparator { get; set; } = "_";
        public bool NumberFirstFile { get; set; } = true;
        /// <summary>Put between the pages of extracted text; "%12%" is a form feed.</summary>
        public string PageSeparator { get; set; } = "%12%";
        /// <summary>Milliseconds the OCR helper is given per page.</summary>
        public int OCRTimeout { get; set; } = 60000;

        public string LogFile
        {
            get { return ProcLog.LogFile; }
            set { ProcLog.LogFile = value; }
        }

        public string LogSegment
        {
            get { return ProcLog.LogSegment; }
            set { ProcLog.LogSegment = value; }
        }

        public void SetPDFResolution(int resX, int resY)
        {
            PDFXResolution = resX;
            PDFYResolution = resY;
        }

        /// <summary>0 keeps the colours, 1 converts to black and white, 2 binarizes, 3 binarizes bilevel pages only.</summary>
        public virtual void SetColorConvertOption(int ColorConvertSetting)
        {
            ColorConvert = (ConvertOption)ColorConvertSetting;
        }

        #endregion

        #region Progress

        public Exception LastException { get; set; }
        public string StatusMessage { get; set; }
        public bool CancelCurrentOp { get; set; }
        public int CurrentProgress { get; set; }
        public int ProgressMax { get; set; }
        public int TotalPages { get; set; }
        public bool ProcessComplete { get; set; } = true;
        public string FileBeingProcessed { get; set; }

        /// <summary>
        /// Starts counting the pages of an operation. False when one is already running, which
        /// then keeps its count (an operation calling another).
        /// </summary>
        public bool StartProgress(int totalPages, string[] files = null, string message = "")
        {
            if (!ProcessComplete)
                return false;
            ProcessComplete = false;
            CancelCurrentOp = false;
            LastException = null;
            TotalPages = totalPages;
            ProgressMax = totalPages;
            CurrentProgress = 0;
            _fileStartProgress = 0;
            _progressFiles = files;
            if (!string.IsNullOrEmpty(message))
                StatusMessage = message;
            return true;
        }

        public void EndProgress()
        {
            ProcessComplete = true;
            _progressFiles = null;
        }

        public void ClearProgress()
        {
            CurrentProgress = 0;
            ProgressMax = 0;
            TotalPages = 0;
            StatusMessage = string.Empty;
            LastException = null;
            CancelCurrentOp = false;
        }

        /// <summary>The operation moves on to file <paramref name="fileIndex"/> of its list.</summary>
        public void UpdateFileProgress(int fileIndex)
        {
            _fileStartProgress = CurrentProgress;
            if (_progressFiles != null && fileIndex >= 0 && fileIndex < _progressFiles.Length)
            {
                FileBeingProcessed = _progressFiles[fileIndex];
                StatusMessage = string.Format("Processing file {0} of {1}: {2}", fileIndex + 1, _progressFiles.Length, Path.GetFileName(FileBeingProcessed));
            }
        }

        /// <summary>One more page is done; <paramref name="cancel"/> tells whether to stop.</summary>
        public void UpdatePageProgress(out bool cancel)
        {
            CurrentProgress += 1;
            cancel = CancelCurrentOp;
        }

        /// <summary><paramref name="pages"/> pages of the current file are done.</summary>
        public void SetPagesDoneInFile(int pages)
        {
            CurrentProgress = _fileStartProgress + pages;
        }

        /// <summary>The share (0 to 1) of the current file that is done.</summary>
        public void SetFileFraction(double fraction)
        {
            int fileIndex = Array.IndexOf(_progressFiles ?? new string[0], FileBeingProcessed);
            if (PageCounts == null || fileIndex < 0 || fileIndex >= PageCounts.Length)
                return;
            CurrentProgress = Math.Max(CurrentProgress, _fileStartProgress + (int)(fraction * PageCounts[fileIndex]));
        }

        private void ReportError(Exception ex, bool warn, string title = "")
        {
            LastException = ex;
            StatusMessage = string.IsNullOrEmpty(title) ? ex.Message : title + ": " + ex.Message;
            ProcLog.Append(StatusMessage, "", warn ? DiagLevel.Warning : DiagLevel.Error);
            if (warn)
                Diag.Warn(Strings.ExMessage(ex, " - "));
            else
                Diag.Error(StatusMessage, ex);
        }

        #endregion

        #region Codecs

        /// <summary>The encoder for a file's type, from its extension; null for a type with none.</summary>
        public ImageEncoder GetImageEncoder(string fileName)
        {
            switch (FileTypes.GetFileType(fileName))
            {
                case FileTypes.DocFileTypes.TIF: return new TiffEncoder();
                case FileTypes.DocFileTypes.PDF:
                case FileTypes.DocFileTypes.PDFA: return new PdfEncoder();
                case FileTypes.DocFileTypes.Jpeg: return new JpegEncoder();
                case FileTypes.DocFileTypes.Png: return new PngEncoder();
                case FileTypes.DocFileTypes.Bmp: return new BmpEncoder();
                case FileTypes.DocFileTypes.Gif: return new GifEncoder();
                default: return null;
            }
        }

        /// <summary>The decoder that reads a file, found from its content.</summary>
        public ImageDecoder GetImageDecoder(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return RegisteredDecoders.GetDecoder(fs);
            }
        }

        #endregion

        #region Checks before an editor works on a file

        /// <summary>True when the file exists; otherwise the error is reported.</summary>
        protected bool SourceExists(string SourceFile, string operation)
        {
            if (!string.IsNullOrEmpty(SourceFile) && File.Exists(SourceFile))
                return true;
            HandleErr(new FileNotFoundException("File not found: " + SourceFile, SourceFile), false, operation);
            return false;
        }

        public virtual bool AppendFiles(string SourceFile, string DestFile)
        {
            return SourceExists(SourceFile, "Append Files");
        }

        public virtual bool ExportSelectedFiles(string[] SourceFiles, string DestFile, bool Overwrite, bool RemoveOriginals)
        {
            foreach (string SourceFile in SourceFiles ?? new string[0])
                if (!SourceExists(SourceFile, "Export Files"))
                    return false;
            return SourceFiles != null && SourceFiles.Length > 0;
        }

        public virtual bool ConvertTiffFile(string SourceFile, string DestFile)
        {
            return SourceExists(SourceFile, "Convert TIFF");
        }

        public virtual bool ConvertFiles(string[] SourceFiles, string FileType)
        {
            return SourceFiles != null && SourceFiles.Length > 0 && !string.IsNullOrEmpty(FileType);
        }

        /// <summary>
        /// Checks a split; the first element is null when the editor is to split the file, else
        /// the split is refused.
        /// </summary>
        public virtual string[] SplitFile(string SourceFile, string DestFile, string Separator = "_", int PageNumberLength = 4, int FileSize = 1)
        {
            if (!SourceExists(SourceFile, "Split File") || FileSize < 1)
                return new string[] { string.Empty };
            return new string[1];
        }

        public virtual bool MergeFile(string[] SourceFiles, string DestFile, bool RemoveSource = true, bool MergeText = false)
        {
            foreach (string SourceFile in SourceFiles ?? new string[0])
                if (!SourceExists(SourceFile, "Merge File"))
                    return false;
            return SourceFiles != null && SourceFiles.Length > 0;
        }

        public virtual bool InsertPages(string SourceFile, string DestFile, int InsertBeforePage)
        {
            return SourceExists(SourceFile, "Insert Pages") && SourceExists(DestFile, "Insert Pages");
        }

        public virtual bool ReplacePDFPage(string SourceFile, string DestFile, int InPageNumber, int OutPageNumber)
        {
            return SourceExists(SourceFile, "Replace Page");
        }

        public virtual int GetPageCount(string SourceFile)
        {
            return File.Exists(SourceFile) ? 1 : 0;
        }

        public virtual bool IsNativePDFPage(string fileName, int PageNum)
        {
            return FileTypes.IsPDF(fileName) && File.Exists(fileName);
        }

        public virtual bool SaveTiffPage(string SourceFile, string DestFile, int PageNumber, int NewDPIX = 0, int NewDPIY = 0, bool ConvertPages = false)
        {
            return SourceExists(SourceFile, "Save TIFF Page");
        }

        public virtual bool SavePDFPage(string SourceFile, string DestFile, int PageNumber)
        {
            return SourceExists(SourceFile, "Save PDF Page");
        }

        public virtual bool SaveImageAs(string SourceFile, string DestFile, int PageNumber)
        {
            return SourceExists(SourceFile, "Save Image");
        }

        public virtual bool SavePagesAs(string SourceFile, string DestFile, int[] PageNumbers)
        {
            return SourceExists(SourceFile, "Save Pages") && PageNumbers != null;
        }

        #endregion
    }
}
