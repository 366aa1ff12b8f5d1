/*
 * Edits multi-page PDF and TIFF files page by page using the Atalasoft imaging and PDF libraries:
 * splitting a PDF into pieces, merging files, inserting or replacing pages, cropping a page image,
 * saving one TIFF page, and counting or selecting pages. The insert and replace methods build a
 * new document from pages of the opened inputs, save it to a temporary file, and move that over
 * the destination after the inputs are closed; failures go to HandleErr and return false. A second
 * path reads a PDF's native text: GetPdfLineGeometry walks each page's characters through
 * GetPageLineBlocks, which groups them into lines with ContinuesLine and its extent helpers and
 * stores each line with a box normalized to the page size. MatchZoneToText, HasTextLayer and the
 * JSON export all use that geometry.
 */
using Simple.FileFunctions;
using Simple.FileEditor;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Atalasoft.Imaging;
using Atalasoft.Shared;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.Imaging.Codec.Tiff;
using Atalasoft.PdfDoc;
using Newtonsoft.Json;

namespace Simple.ImageEdit
{
	public partial class FileClient : FileBase
	{
        #region Splitting 
        #region Support Functions
        /// <summary>
        /// Streams the pages of the PDF open in afs into output documents and returns the names
        /// written by this call. The ref arguments carry the caller's split state: PagesLeft is the
        /// pages still owed to the current piece, cPage counts pieces and indexes DestFiles,
        /// SelIndex walks SelPages, and cFile holds the last name used. With SelPages null each
        /// piece holds FileSize pages; otherwise pieces end at the listed positions. Each saved
        /// name is also added to written when that list is given.
        /// </summary>
        private string[] SplitPDF(string SourceFile, string DestFile, string Separator, int PageNumberLength, int FileSize, int[] SelPages, ref int cPage, ref string cFile, ref int PagesLeft, ref int SelIndex, bool progStarted, System.IO.FileStream afs, List<string> written = null)
		{
			string[] DestFiles;
			PdfDocument tdoc = null;

			PdfDocument dDoc = new PdfDocument();
			tdoc = new PdfDocument(afs, _PdfSecPassword, _PdfSecPassword, null, GetPDFRepairOptions());
			// One slot per page at most, since split positions (SelPages) can make more files
			// than FileSize alone; the array is cut to the files written below.
			DestFiles = new string[tdoc.Pages.Count];

			foreach (PdfPage page in tdoc.Pages)
			{
                // A cancel stops taking pages, but pages already gathered into dDoc are still
                // saved by the block after the loop.
                if (CancelCurrentOp)
                    break;
                dDoc.Pages.Add(page);
				PagesLeft -= 1;
				if (progStarted)
					CurrentProgress++;
				// On the last file or a specified boundary or the last page of the document
				if (PagesLeft == 0 )
				{
                    cFile = Files.UniqueFile(DestFile, PageNumberLength, Separator);
					DestFiles[cPage] = cFile;
					dDoc.AllowSavingOfPreviouslySignedDocuments = true;			// Allows saving even if the original file has been signed
					dDoc.Save(cFile);
                    written?.Add(cFile);
                    dDoc.Close();
					// A fresh document is started for the next piece once the finished one is
					// saved and closed.
					dDoc = new PdfDocument();
					PagesLeft = FileSize;
					// With split positions, the next quota is the distance to the next position,
					// or to the end of the document after the last one. For example, with SelPages
					// {2, 5}, SelIndex 0 and an 8-page source, the quota after the first piece
					// becomes 5 - 2 = 3, and after the second 8 - 5 = 3.
					if (SelPages != null)
					{
						SelIndex++;
						if (SelIndex < SelPages.Length)
							PagesLeft = SelPages[SelIndex] - SelPages[SelIndex - 1];
						else
							PagesLeft = tdoc.Pages.Count - SelPages[SelPages.Length - 1];
					}
					cPage++;
				}
			}
			// Saves the final short piece: pages gathered after the last full piece, or before a
			// cancel.
			if ((PagesLeft > 0)&&(dDoc.Pages.Count > 0))
			{
                cFile = Files.UniqueFile(DestFile, PageNumberLength, Separator);

                DestFiles[cPage] = cFile;
				cPage++;
				dDoc.AllowSavingOfPreviouslySignedDocuments = true;			// Allows saving even if the original file has been signed
				dDoc.Save(cFile);
                written?.Add(cFile);
                dDoc.Close();
			}

			tdoc.Close();
			dDoc = null;
			tdoc = null;
			// Cuts the array down to the cPage slots that hold names.
			Array.Resize(ref DestFiles, cPage);
			return DestFiles;
		}

		#endregion

		/// <summary>
		/// Splits into pieces of FileSize pages through the main SplitFile overload and deletes the
		/// source only when that call returns a non-null list.
		/// </summary>
		public string[] SplitFile(string SourceFile, string DestFile, bool DeleteOriginal, int FileSize  = 1)
		{
			string[] Files = SplitFile(SourceFile, DestFile, FileSeparator, FileNumberLength, FileSize, null);

			if (DeleteOriginal && Files != null)
				Simple.FileFunctions.Files.Delete(SourceFile, true, false, 2000);
			return Files;
		}

		/// <summary>
		/// Same as the overload above, but passes SelPages on to the main overload.
		/// </summary>
		public string[] SplitFile(string SourceFile, string DestFile, bool DeleteOriginal, int FileSize = 1, int[] SelPages = null)
		{
			string[] Files = SplitFile(SourceFile, DestFile, FileSeparator, FileNumberLength, FileSize, SelPages);

			if (DeleteOriginal && Files != null)
				Simple.FileFunctions.Files.Delete(SourceFile, true, false, 2000);
			return Files;
		}

		// This is used to extract the pages before a page to a temp file when Select Source is used and the two files are identical
		public bool SplitFileInTwo(string SourceFile, string DestFile, int PageNumber)
		{
			// Pages are numbered from 1 here, so page 1 has no pages before it and nothing is
			// extracted.
			if (PageNumber == 1)		// Nothing to do here
				return false;
			try
			{
				// When the two names match, output goes to a numbered name derived from DestFile
				// so the source is not written over while it is read.
				if (SourceFile == DestFile)
					DestFile = Files.UniqueFile(DestFile, FileNumberLength, FileSeparator, NumberFirstFile);
				// Builds the zero-based indices of every page before PageNumber; for PageNumber 4
				// this is {0, 1, 2}, the first three pages.
				int[] Pages = new int[PageNumber-1];
				for (int i = 0; i < PageNumber - 1; i++)
					Pages[i] = i;
				return ExtractPages(SourceFile, DestFile, Pages, true);
			}
			catch (Exception ex)
			{
				HandleErr(ex, false);
				return false;
			}
		}

		/// <summary>
		/// Merges SourceFiles into DestFile after the base class accepts the request. PDF and TIFF
		/// outputs are combined by the imaging library, a single source is moved into place, and
		/// for any other non-text type each source is moved to its own numbered name beside
		/// DestFile. Companion .txt files are appended into DestFile's .txt when the output is text
		/// or MergeText is set.
		/// </summary>
		public override bool MergeFile(string[] SourceFiles, string DestFile, bool RemoveSource = true, bool MergeText = false)
		{
			try
			{
                ProcLog.Append($"Merging {SourceFiles.Length} Files to: {DestFile} Remove: {RemoveSource}", "", DiagLevel.Tracking);
				if (base.MergeFile(SourceFiles, DestFile, RemoveSource, false))
				{
					// An existing destination is removed first so the move or combine below writes
					// a new file.
					if (System.IO.File.Exists(DestFile))
						Simple.FileFunctions.Files.Delete(DestFile, false, false, 2000);
                    bool isText = FileTypes.IsInType(DestFile, new string[] { "txt" });
                    if (isText || MergeText)
						foreach (string Source in SourceFiles)
							Simple.FileFunctions.TextFiles.AppendTextFiles(FileTypes.SetType(Source, "txt"), FileTypes.SetType(DestFile, "txt"));

					if (SourceFiles.Length == 1)		// Only one selected so it is just moved
						Simple.FileFunctions.Files.Move(SourceFiles[0], DestFile, true, false);
					else
					{ 
						if (FileTypes.IsInType(DestFile, new string[] { "pdf" }))
							PdfDocument.Combine(DestFile, SourceFiles);
						else if (FileTypes.IsInType(DestFile, new string[] { "tif" }))
							TiffDocument.Combine(DestFile, SourceFiles);
						else if (!isText)
							foreach (string File in SourceFiles)
								Files.Move(File, Files.UniqueFile(DestFile, FileNumberLength, FileSeparator, false), true, true, true);
					}

					// With MergeText, each source's companion .txt is removed too, since its text
					// was appended to the destination's .txt above.
					if (RemoveSource)
                        foreach (string File in SourceFiles)
                        {
                            Simple.FileFunctions.Files.Delete(File, true, false, 2000);
							if (MergeText)
								Simple.FileFunctions.Files.Delete(FileTypes.SetType(File, "txt"), true, false, 2000);
                        }

                    return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				HandleErr(ex, false, "Merge File");
				return false;
			}
		}
        /// <summary>
        /// Plain insert: the existing page at InsertBeforePage is kept and shifted after the new
        /// pages.
        /// </summary>
        public override bool InsertPages(string SourceFile, string DestFile, int InsertBeforePage)
        {
            return InsertPages(SourceFile, DestFile, InsertBeforePage, false);
        }

        // Insert a whole file into another file either before or replacing a certain page
		public bool InsertPages(string SourceFile, string DestFile, int InsertBeforePage, bool ReplacePage)
		{
			// A false from the base class ends the call before any document is opened.
			if (!base.InsertPages(SourceFile, DestFile, InsertBeforePage))
				return false;
			try
			{
				string TempFile = Files.TempFileExt(FileTypes.GetFileExtension(DestFile));
				string TempSourceFile = SourceFile;
				// Offset says whether the old page at InsertBeforePage is kept: 1 keeps it, 0
				// skips it so the inserted pages take its place. For example, with a 5-page
				// destination, a 2-page source and InsertBeforePage 3, inserting gives old pages
				// 1-2, the two new pages, then old pages 3-5 (7 pages); replacing drops old page 3
				// and gives 6 pages.
				int Offset = 1;
				if (ReplacePage)
					Offset = 0;
				// Converting to a different type - make a temp file of the new type.  The create a combined file with the temp as the source file and the previous as the dest file
				if (FileTypes.GetFileExtension(SourceFile) != FileTypes.GetFileExtension(DestFile))
				{
					TempSourceFile = Files.TempFileExt(FileTypes.GetFileExtension(DestFile));
					// If the export returns false, SourceFile is left unchanged and is read below
					// as it is.
					if (ExportFile(SourceFile, TempSourceFile, true, true))
						SourceFile = TempSourceFile;
				}
				// Inserting a page into a TIFF file to create a new TIFF document
				if (FileTypes.IsInType(DestFile, new string[] { "tif" }))
				{
					// Pages are copied into a new document and saved to TempFile while both inputs
					// are open; TempFile is moved over DestFile only after the streams on it
					// close.
					TiffDocument dDoc = new TiffDocument();

					using (FileStream fsIn = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
					using (FileStream fs = new FileStream(DestFile, FileMode.Open, FileAccess.Read))
					{
						TiffDocument OldDoc = new TiffDocument(fs);
						TiffDocument InpDoc = new TiffDocument(fsIn);
						for (int i = 0; i < InsertBeforePage - 1; i++)
							dDoc.Pages.Add(OldDoc.Pages[i]);
						for (int i = 0; i < InpDoc.Pages.Count; i++)
							dDoc.Pages.Add(InpDoc.Pages[i]);
						for (int i = InsertBeforePage - Offset; i < OldDoc.Pages.Count ; i++)
							dDoc.Pages.Add(OldDoc.Pages[i]);
						dDoc.Save(TempFile);
					}
				} else // Inserting a page into a PDF or text file. Output destination is a PDF
				{
					// The three documents are closed only after the save, since the new document
					// holds pages taken from the other two.
					PdfDocument dDoc = new PdfDocument();
					PdfDocument OldDoc = new PdfDocument(DestFile, _PdfSecPassword, _PdfSecPassword, GetPDFRepairOptions());
					PdfDocument InpDoc = new PdfDocument(SourceFile, _PdfSecPassword, _PdfSecPassword, GetPDFRepairOptions());
					for (int i = 0; i < InsertBeforePage - 1; i++)
						dDoc.Pages.Add(OldDoc.Pages[i]);
					for (int i = 0; i < InpDoc.Pages.Count; i++)
						dDoc.Pages.Add(InpDoc.Pages[i]);
					for (int i = InsertBeforePage - Offset; i < OldDoc.Pages.Count; i++)
						dDoc.Pages.Add(OldDoc.Pages[i]);
					dDoc.Save(TempFile);
					OldDoc.Close();
					InpDoc.Close();
					dDoc.Close();
                }
				// Replaces the destination with the rebuilt file once every input is closed.
				Simple.FileFunctions.Files.Move(TempFile, DestFile, true, false);
				return true;
			}
			catch (Exception ex)
			{
				HandleErr(ex, false);
				return false;
			}
		}

		/// <summary>
		/// Overwrites chosen destination pages with source pages in order: pages holds zero-based
		/// destination indices, and the k-th listed index gets source page k. The list must be
		/// ascending, because each destination index is compared only with the next unused entry.
		/// For example, pages {1, 3} puts source page 1 at destination page 2 and source page 2 at
		/// destination page 4; with {3, 1} only destination page 4 is replaced.
		/// </summary>
		public bool ReplacePages(string SourceFile, string DestFile, int[] pages)
		{
			try
			{
                ProcLog.Append($"Replacing Pages From {SourceFile} to {DestFile}", "", DiagLevel.Tracking);
                // Can't replace an Image with a word or excel file
                if (FileTypes.GetFileType(SourceFile) != FileTypes.GetFileType(DestFile))
					return false;
				// A missing destination is created by AppendFiles from the whole source, so pages
				// is not used in that case.
				if (!System.IO.File.Exists(DestFile))
					// Destination file doesn't exist so just write out the source file
					return AppendFiles(SourceFile, DestFile);
				else
				{
					int page = 0;
					string TempFile = Files.TempFileExt(SourceFile);
					using (FileStream fsIn = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
					using (FileStream fs = new FileStream(DestFile, FileMode.Open, FileAccess.Read))
					{
						// The source's type picks the reader for both files, relying on the
						// file-type match checked above.
						if (FileTypes.IsPDF(SourceFile))
						{
							PdfDocument IpdDoc = new PdfDocument(fsIn, _PdfSecPassword, _PdfSecPassword, null, GetPDFRepairOptions());
							PdfDocument OpdDoc = new PdfDocument(fs, _PdfSecPassword, _PdfSecPassword, null, GetPDFRepairOptions());
							PdfDocument dpdDoc = new PdfDocument();
							for (int i = 0; i < OpdDoc.Pages.Count; i++)
							{
								// Destination pages past the last listed index are copied
								// unchanged; page counts how many source pages have been used.
								if (page < pages.Length && i == pages[page])
								{
									ProcLog.Append($"Replacing Page {i}", "", DiagLevel.Tracking);
									dpdDoc.Pages.Add(IpdDoc.Pages[page]);
									page++;
								}
								else
									dpdDoc.Pages.Add(OpdDoc.Pages[i]);
							}
							dpdDoc.Save(TempFile);
							IpdDoc.Close();
							OpdDoc.Close();
							dpdDoc.Close();
						}
						else
						{
							TiffDocument InpDoc = new TiffDocument(fsIn);
							TiffDocument OldDoc = new TiffDocument(fs);
							TiffDocument dDoc = new TiffDocument();
							for (int i = 0; i < OldDoc.Pages.Count; i++)
							{
								if (page < pages.Length && i == pages[page])
								{
									ProcLog.Append($"Replacing Page {i}", "", DiagLevel.Tracking);
									dDoc.Pages.Add(InpDoc.Pages[page]);
									page++;
								}
								else
									dDoc.Pages.Add(OldDoc.Pages[i]);
							}
							dDoc.Save(TempFile);
						}
					}
					// The move runs after the using block, once the read streams on DestFile are
					// closed.
					Simple.FileFunctions.Files.Move(TempFile, DestFile, true, false);
				}
				return true;
			}
			catch (Exception ex)
			{
				HandleErr(ex, false, "Replace Pages");
				return false;
			}
		}

		/// <summary>
		/// Replaces destination page OutPageNumber with source page InPageNumber, both numbered
		/// from 1. When the destination is missing, or is too short to hold OutPageNumber and the
		/// source is one page, the source is appended instead. If OutPageNumber is past the end and
		/// the source has several pages, no index matches and the destination is rewritten with its
		/// pages unchanged.
		/// </summary>
		public override bool ReplacePDFPage(string SourceFile, string DestFile, int InPageNumber, int OutPageNumber)
		{
            try
            {
                if (!System.IO.File.Exists(DestFile))
                    return AppendFiles(SourceFile, DestFile);
                else
                {
                    PdfDocument IpdDoc = new PdfDocument(SourceFile, _PdfSecPassword, _PdfSecPassword, GetPDFRepairOptions());
                    PdfDocument OpdDoc = new PdfDocument(DestFile, _PdfSecPassword, _PdfSecPassword, GetPDFRepairOptions());
                    if ((OpdDoc.Pages.Count < OutPageNumber) && (IpdDoc.Pages.Count == 1))
                    {
                        // Both documents are closed before AppendFiles reads the same files.
                        IpdDoc.Close();
                        OpdDoc.Close();
                        return AppendFiles(SourceFile, DestFile);
                    }
                    else
                    {
                        PdfDocument dpdDoc = new PdfDocument();
                        for (int i = 0; i < OpdDoc.Pages.Count; i++)
                            if (i == (OutPageNumber - 1))
                                dpdDoc.Pages.Add(IpdDoc.Pages[InPageNumber - 1]);
                            else
                                dpdDoc.Pages.Add(OpdDoc.Pages[i]);
                        string TempFile = Files.TempFileExt("pdf");

                        dpdDoc.Save(TempFile);
                        dpdDoc.Close();
                        IpdDoc.Close();
                        OpdDoc.Close();
                        Simple.FileFunctions.Files.Move(TempFile, DestFile, true, false);
                    }
                }
                return true;
            }
			catch (Exception ex)
			{
				HandleErr(ex, false);
				return false;
			}

        }

        #endregion
 
		#region Special Processing
        /// <summary>
        /// Crops one page, numbered from 1 and forced to at least 1, to Region and saves it to
        /// DestFile, binarizing it first when asked and when it is not already 1 bit per pixel.
        /// Errors are passed to HandleErr.
        /// </summary>
        public void CropImage(string SourceFile, string DestFile, Rectangle Region, int Page, bool Binarize)
		{
			AtalaImage img = null;
			AtalaImage img2 = null;
			try
			{
                if (Page <= 0)
                    Page = 1;
                img = new AtalaImage(SourceFile, Page -1, null);
                // A zero width or height means the full image extent on that axis.
                if (Region.Width == 0)
					Region.Width = img.Width;
				if (Region.Height == 0)
					Region.Height = img.Height;
				// The origin is clamped to the image and the size cut to what is left. For
				// example, on a 1000 x 800 page, Region (900, 0, 300, 0) becomes (900, 0, 100,
				// 800).
				Region.X = Math.Min(Region.X, img.Width);
				Region.Y = Math.Min(Region.Y, img.Height);
				Region.Width = Math.Min(img.Width - Region.X, Region.Width);
				Region.Height = Math.Min(img.Height - Region.Y, Region.Height);
				// An origin at the right or bottom edge leaves nothing to crop, so nothing is
				// saved.
				if (Region.Width == 0 || Region.Height == 0)
					return;

				CropCommand crpCommand = new CropCommand(Region);
				img2 = crpCommand.Apply(img).Image;
				if(Binarize && img2.PixelFormat!= PixelFormat.Pixel1bppIndexed)
				{
					BinarizeCommand binComm = new BinarizeCommand();
					AtalaImage cropped = img2;
					img2 = binComm.Apply(img2).Image;
					// The cropped intermediate is freed only when binarizing returned a new image
					// and it is not the loaded page, which the finally block frees.
					if (!ReferenceEquals(cropped, img2) && !ReferenceEquals(cropped, img))
						cropped.Dispose();
				}
				AtaFunctions.SaveEncodable(img2, DestFile, GetImageEncoder(DestFile));
			}
			catch (Exception ex)
			{
				HandleErr(ex, true, "OCR Crop");
			}
			finally
			{
				// img2 may be the same object as img, so it is disposed only when distinct,
				// keeping each image from being disposed twice.
				if (img2 != null && !ReferenceEquals(img2, img))
					img2.Dispose();
				img?.Dispose();
			}
		}

		/// <summary>
		/// Fills pageCounts with each file's count in the same order and returns their sum; an
		/// empty list gives 0 and an empty array.
		/// </summary>
		public int GetTotalPageCount(string[] FileNames, out int[] pageCounts)
		{
			int count = 0;
			int[] pgCount = new int[FileNames.Length];
			for (int i = 0; i < FileNames.Length; i++)
			{
				pgCount[i] = GetPageCount(FileNames[i]);
				count += pgCount[i];
			}
			pageCounts = pgCount;
			return count;
		}

		// Get File Page Count
		public override int GetPageCount(string SourceFile)
		{
			// Reads the frame count from ImageInfoCache; a file with no cached info counts as one
			// page.
			var info = ImageInfoCache.Get(SourceFile);
			if (info != null) return info.FrameCount;
			return 1;
		}

		public int GetColorDepth(string SourceFile)
		{
			// Falls back to 24 when no info is available for the file.
			var info = ImageInfoCache.Get(SourceFile);
			if (info != null) return info.ColorDepth;
			return 24;
		}

		/// <summary>
		/// Reads the frame count from the stream and restores its position in every case, so the
		/// caller can read it again; any decoder error yields 0.
		/// </summary>
		public int GetPageCount(FileStream fs)
		{
			long Pos = fs.Position;
			int pageCount = 0;
			try
			{
				pageCount = RegisteredDecoders.GetImageInfo(fs).FrameCount;
			}
			catch { }
			finally
			{
				fs.Position = Pos;
			}
			return pageCount;
		}

		/// <summary>
		/// Returns zero-based page indices: all pages when both flags are set, otherwise
		/// even-numbered pages (indices 1, 3, ...) when EvenPages is set, or odd-numbered pages
		/// (indices 0, 2, ...) when it is not, including both flags false. For TotalPages 5,
		/// EvenPages gives {1, 3} and OddPages gives {0, 2, 4}. One page with only EvenPages
		/// returns null rather than an empty array, so callers must handle null.
		/// </summary>
		public int[] GetPages(int TotalPages, bool EvenPages, bool OddPages)

		{
			int[] Pages = null;
			if (EvenPages & OddPages)
			{
				Pages = new int[TotalPages];
				for (int i = 0; i < TotalPages; i++)
					Pages[i] = i;
			}
			else
			{
				// Sizes the array as the count of matching page numbers; an odd total has one more
				// odd page than even.
				if (TotalPages % 2 == 1) // odd number of pages
					if (EvenPages)
					{
						if (TotalPages > 1)
							Pages = new int[(TotalPages - 1) / 2];
					}
					else
						Pages = new int[(TotalPages + 1) / 2];
				else
					Pages = new int[TotalPages / 2];
				if (Pages != null)
					for (int i = 0; i <= Pages.GetUpperBound(0); i++)
					{
						if (EvenPages)
							Pages[i] = i * 2 + 1;
						else
							Pages[i] = i * 2;
					}
			}
			return Pages;
		}

        /// <summary>
        /// A page is native only when the base checks pass and the inspector, which takes a
        /// zero-based index, does not report it as scanned.
        /// </summary>
        public override bool IsNativePDFPage(string fileName, int PageNum)
        {
            if (!base.IsNativePDFPage(fileName, PageNum))
                return false;

            return PdfPageInspector.PageIsScanned(fileName, PageNum - 1, PdfPassword) == false;
        }

        /// <summary>
        /// A PDF is image-only when no page has any text.
        /// </summary>
        public bool IsImagePDF(string fileName)
        {
            if (!FileTypes.IsInType(fileName, new string[] { "pdf" }))
                return false;

            return PdfPageInspector.AnyPageHasText(fileName, PdfPassword) == false;
        }

        /// <summary>
        /// A non-PDF or unreadable file serializes as a document with no blocks.
        /// </summary>
        public string GetPdfLineGeometryJson(string fileName)
        {
            return JsonConvert.SerializeObject(GetPdfLineGeometry(fileName));
        }

        public bool HasTextLayer(string fileName)
        {
            // Any native text line counts as a text layer; errors count as none.
            try { return GetPdfLineGeometry(fileName).Blocks.Count > 0; }
            catch { return false; }
        }

        // Gather the native text lines that fall within an OCR zone for one page.
        //
        // The zone is in image/zone coordinates - x,y is the top-left pixel of the
        // zone, w,h is its size, all taken at xres/yres pixels per inch.  PdfLineBlock
        // bounding boxes are normalized 0-1 with Top measured DOWN from the top of the
        // page, the same orientation as the zone coordinates, so no axis flip is needed
        // here.
        public string MatchZoneToText(string fileName, int page, int x, int y, int w, int h, int xres, int yres)
        {
            try
            {
                // A zone or resolution of zero or less cannot map onto the page, so it matches
                // nothing.
                if (w <= 0 || h <= 0 || xres <= 0 || yres <= 0)
                    return string.Empty;

                List<SizeF> pageSizes;
                PdfGeometryDocument geom = GetPdfLineGeometry(fileName, out pageSizes);
                // Page is numbered from 1; values below 1 mean the first page, and a page past the
                // end matches nothing.
                if (page < 1)
                    page = 1;
                if (geom.Blocks.Count == 0 || page > pageSizes.Count)
                    return string.Empty;

                SizeF pageSize = pageSizes[page - 1];            // points
                if (pageSize.Width <= 0 || pageSize.Height <= 0)
                    return string.Empty;

                // points -> normalized page fraction, using the resolution the zone
                // coordinates actually came from
                float pxPerPointX = pageSize.Width / 72f * xres;
                // pxPerPointX and pxPerPointY come out as the page's full width and height in zone
                // pixels, so dividing a zone edge by them gives a page fraction. For a 612 x 792
                // point page at 300 DPI they are 2550 and 3300, and x = 255 gives zoneLeft 0.1.
                float pxPerPointY = pageSize.Height / 72f * yres;
                float zoneLeft = x / pxPerPointX;
                float zoneTop = y / pxPerPointY;
                float zoneRight = (x + w) / pxPerPointX;
                float zoneBottom = (y + h) / pxPerPointY;

                // The whole zone is outside the page, which usually means the zone was
                // captured at a different resolution than the one given here.
                if (zoneLeft >= 1f || zoneTop >= 1f || zoneRight <= 0f || zoneBottom <= 0f)
                    ProcLog.Append(string.Format("Zone ({0},{1},{2},{3}) on page {4} falls entirely outside the page at {5}x{6} DPI in {7} - check Advanced > PDF Resolution against the resolution the zone coordinates were captured at.", x, y, w, h, page, xres, yres, fileName), "OCR", DiagLevel.Warning);

                // The out-of-page warning above only logs; matching still runs.
                List<PdfLineBlock> matched = new List<PdfLineBlock>();
                foreach (PdfLineBlock blk in geom.Blocks)
                {
                    // Blocks from other pages, without a box, or with blank text are skipped.
                    if (blk == null || blk.Page != page)
                        continue;
                    if (blk.Geometry == null || blk.Geometry.BoundingBox == null)
                        continue;
                    if (string.IsNullOrWhiteSpace(blk.Text))
                        continue;

                    PdfBoundingBox bb = blk.Geometry.BoundingBox;
                    float blockLeft = bb.Left;
                    float blockTop = bb.Top;
                    float blockRight = bb.Left + bb.Width;
                    float blockBottom = bb.Top + bb.Height;

                    // intersects, with any overlap at all (don't miss a word clipped by the edge)
                    bool intersects = blockLeft < zoneRight && blockRight > zoneLeft &&
                                      blockTop < zoneBottom && blockBottom > zoneTop;
                    // The comparisons are strict, so a block that only touches a zone edge is not
                    // matched.
                    if (intersects)
                        matched.Add(blk);
                }

                // line order: top-to-bottom, then left-to-right
                matched.Sort(delegate(PdfLineBlock a, PdfLineBlock c)
                {
                    int byTop = a.Geometry.BoundingBox.Top.CompareTo(c.Geometry.BoundingBox.Top);
                    if (byTop != 0)
                        return byTop;
                    return a.Geometry.BoundingBox.Left.CompareTo(c.Geometry.BoundingBox.Left);
                });

                // Matched lines are joined with line breaks and the result trimmed.
                StringBuilder sb = new StringBuilder();
                foreach (PdfLineBlock blk in matched)
                {
                    if (sb.Length > 0)
                        sb.AppendLine();
                    sb.Append(blk.Text);
                }
                return sb.ToString().Trim();
            }
            catch
            {
                // Any failure yields an empty string rather than an exception.
                return string.Empty;
            }
        }

        public PdfGeometryDocument GetPdfLineGeometry(string fileName)
        {
            List<SizeF> ignored;
            return GetPdfLineGeometry(fileName, out ignored);
        }

        // pageSizes receives one SizeF (width, height) per PDF page, in page order.
        public PdfGeometryDocument GetPdfLineGeometry(string fileName, out List<SizeF> pageSizes)
        {
            PdfGeometryDocument geometryDocument = new PdfGeometryDocument();
            pageSizes = new List<SizeF>();
            try
            {
                // Only files with a pdf extension are read; others give an empty document and no
                // page sizes.
                if (FileTypes.IsInType(fileName, new string[] { "pdf" }))
                {
                    // The file is opened allowing other readers and writers, so a file held open
                    // elsewhere can still be read.
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Atalasoft.Pdf.TextExtract.PdfTextDocument textDocument = new Atalasoft.Pdf.TextExtract.PdfTextDocument(fs))
                        for (int pageIndex = 0; pageIndex < textDocument.PageCount; pageIndex++)
                        {
                            Atalasoft.Pdf.TextExtract.PdfTextPage page = textDocument.GetPage(pageIndex);
                            // Sizes are stored in the text page's own units; MatchZoneToText reads
                            // them as points.
                            pageSizes.Add(new SizeF((float)page.Width, (float)page.Height));
                            // Block page numbers start from 1.
                            geometryDocument.Blocks.AddRange(GetPageLineBlocks(page, pageIndex + 1));
                        }
                }
            }
            catch { }
            // Errors are swallowed; blocks and sizes from pages read before the error are still
            // returned.
            return geometryDocument;
        }

        /// <summary>
        /// Decides whether current belongs to the same line as the previous visible glyph. The
        /// direction of travel comes from the centre distances between adjacent and current: mostly
        /// sideways means a horizontal line, otherwise a vertical one. Along it the gap to adjacent
        /// is measured, and across it the overlap with reference, the line's last full-size glyph.
        /// lineThickness is the line's largest glyph height for horizontal travel or width for
        /// vertical.
        /// </summary>
        static bool ContinuesLine(RectangleF adjacent, RectangleF reference, RectangleF current,
                                  float lineCharHeight, float lineCharWidth)
        {
            float gapAdjacent, spanCurrent, referenceThick, currentAcross, lineThickness;
            // Ties count as horizontal. For example, in a horizontal line whose tallest glyph is
            // 10 high, a gap of 45 exceeds 4 x 10 and breaks the line; a full-size glyph spanning
            // 6-16 against a reference spanning 0-10 overlaps by 4, under half of 10, and breaks
            // it too.
            if (Math.Abs((current.Left + current.Width / 2f) - (adjacent.Left + adjacent.Width / 2f)) >=
                Math.Abs((current.Top + current.Height / 2f) - (adjacent.Top + adjacent.Height / 2f)))
            {
                // moving left or right across the page - gap and lateral span are horizontal
                gapAdjacent = Separation(adjacent.Left, adjacent.Right, current.Left, current.Right);
                spanCurrent = Overlap(reference.Top, reference.Bottom, current.Top, current.Bottom);
                referenceThick = Math.Min(reference.Height, current.Height);
                currentAcross = current.Height;
                lineThickness = lineCharHeight;
            }
            else
            {
                gapAdjacent = Separation(adjacent.Top, adjacent.Bottom, current.Top, current.Bottom);
                spanCurrent = Overlap(reference.Left, reference.Right, current.Left, current.Right);
                referenceThick = Math.Min(reference.Width, current.Width);
                currentAcross = current.Width;
                lineThickness = lineCharWidth;
            }

            // Too far from what came before - this is a different block of text that happens
            // to share a baseline (two table cells, say), so break the line here.
            if (lineThickness > 0f && gapAdjacent > lineThickness * 4f)
                return false;

            // A full-size glyph must overlap the line's reference glyph by at least half its
            // thickness; a small glyph such as an underscore or a hyphen is let through.
            if (referenceThick > 0f && IsFullSize(currentAcross, lineThickness) && spanCurrent < referenceThick * 0.5f)
                return false;

            // A zero thickness or reference size skips its test, so a glyph passing both checks
            // continues the line.
            return true;
        }

        // Whether a box is full-size on either axis against the largest glyph of the line so far.
        static bool IsFullSize(RectangleF box, float lineCharHeight, float lineCharWidth)
        {
            // Either axis being full-size is enough, so a glyph small on one axis but not the
            // other still counts.
            return IsFullSize(box.Height, lineCharHeight) || IsFullSize(box.Width, lineCharWidth);
        }

        static bool IsFullSize(float across, float lineThickness)
        {
            // Before any glyph has set the line thickness every glyph counts as full-size; after
            // that a glyph must reach SmallGlyphFraction of it.
            return lineThickness <= 0f || across >= lineThickness * SmallGlyphFraction;
        }

        // Clearance between two 1-D extents: how far apart they are when they don't touch,
        // 0 when they do.
        static float Separation(float aMin, float aMax, float bMin, float bMax)
        {
            // For [0, 5] and [8, 12] this is 8 - 5 = 3; overlapping extents give a negative
            // difference, clamped to 0.
            return Math.Max(0f, Math.Max(aMin, bMin) - Math.Min(aMax, bMax));
        }

        // How far two 1-D extents overlap - negative when they only touch or are apart.
        static float Overlap(float aMin, float aMax, float bMin, float bMax)
        {
            // For [0, 10] and [6, 16] this is 10 - 6 = 4; for [0, 5] and [8, 12] it is 5 - 8 = -3.
            return Math.Min(aMax, bMax) - Math.Max(aMin, bMin);
        }

        // Group a page's visible characters into lines: walk the page's characters in reading
        // order and start a new line wherever one stops flowing with the one before it.
        static List<PdfLineBlock> GetPageLineBlocks(Atalasoft.Pdf.TextExtract.PdfTextPage page, int pageNumber)
        {
            // The running state describes only the line being built and is reset by FlushLine: its
            // text, the union of its glyph boxes, the previous visible glyph, the largest glyph
            // height and width so far, and the last full-size glyph.
            List<PdfLineBlock> lines = new List<PdfLineBlock>();
            StringBuilder lineText = new StringBuilder();
            RectangleF? lineBounds = null;
            RectangleF? lastCharBox = null;
            float lineCharHeight = 0f;
            float lineCharWidth = 0f;
            // The last full-size character of the line being built.
            RectangleF? lineRefBox = null;

            void FlushLine()
            {
                // Lines that trim to no text or never got a visible glyph are dropped, but the
                // state is reset either way.
                string text = lineText.ToString().Trim();
                if (text.Length > 0 && lineBounds.HasValue)
                {
                    RectangleF bounds = lineBounds.Value;
                    // Boxes are stored as fractions of the page size; Top is 1 - (Y + Height) /
                    // page height, so a box with Y + Height equal to the page height gets Top 0.
                    lines.Add(new PdfLineBlock
                    {
                        Text = text,
                        Page = pageNumber,
                        Geometry = new PdfLineGeometry
                        {
                            BoundingBox = new PdfBoundingBox
                            {
                                Left = (float)(bounds.X / page.Width),
                                Top = (float)(1.0 - (bounds.Y + bounds.Height) / page.Height),
                                Width = (float)(bounds.Width / page.Width),
                                Height = (float)(bounds.Height / page.Height)
                            }
                        }
                    });
                }

                lineText.Clear();
                lineBounds = null;
                lastCharBox = null;
                lineCharHeight = 0f;
                lineCharWidth = 0f;
                lineRefBox = null;
            }

            int count = page.CharCount;
            for (int i = 0; i < count; i++)
            {
                char ch = page.CharAt(i);
                // A line break character always ends the current line.
                if (ch == '\n' || ch == '\r')
                {
                    FlushLine();
                    continue;
                }
                // Since these characters never update lastCharBox, the gap test for the next glyph
                // measures from the last visible glyph across any spaces; spaces at either end go
                // when the line is trimmed.
                if (page.CharIsGenerated(i) || char.IsWhiteSpace(ch))
                {
                    // no visible extent - keep it in the text but don't let it break or extend a line
                    lineText.Append(ch);
                    continue;
                }

                RectangleF charBox = page.CharBox(i).Bounds;

                // The first visible glyph of a line is never tested, and until the line has a
                // full-size glyph the previous glyph stands in as the reference.
                if (lastCharBox.HasValue && lineBounds.HasValue &&
                    !ContinuesLine(lastCharBox.Value,
                                   lineRefBox ?? lastCharBox.Value,
                                   charBox,
                                   lineCharHeight, lineCharWidth))
                    FlushLine();

                lineText.Append(ch);
                // The line's box grows to the union of all its visible glyph boxes.
                lineBounds = lineBounds.HasValue ? RectangleF.Union(lineBounds.Value, charBox) : charBox;
                lastCharBox = charBox;
                // The maxima include the current glyph before the reference test below, so it is
                // judged against a thickness that already counts itself.
                lineCharHeight = Math.Max(lineCharHeight, charBox.Height);
                lineCharWidth = Math.Max(lineCharWidth, charBox.Width);

                // Too-small glyphs - underscores, hyphens - are not a usable line reference.
                if (IsFullSize(charBox, lineCharHeight, lineCharWidth))
                    lineRefBox = charBox;
            }
            // Flushes the last line, which has no trailing line break to end it.
            FlushLine();

            return lines;
        }

        #endregion

        #region Support
        /// <summary>
        /// Saves one page, numbered from 1, as a TIFF after the base checks. When DestFile already
        /// exists, the page is written to a new numbered file, appended to DestFile with
        /// AppendFiles, and that numbered file deleted.
        /// </summary>
        public override bool SaveTiffPage(string SourceFile, string DestFile, int PageNumber, int NewDPIX = 0, int NewDPIY = 0, bool ConvertPages = false)
		{
			if (!base.SaveTiffPage(SourceFile, DestFile, PageNumber, NewDPIX, NewDPIY, ConvertPages))
				return false;
			try
			{
				using (FileStream inFS = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
				{
					bool Append = System.IO.File.Exists(DestFile);
					string OutFile = DestFile;
					if (Append)
						OutFile = Simple.FileFunctions.Files.UniqueFile(DestFile, FileNumberLength, FileSeparator, NumberFirstFile);
					using (FileStream outFS = new FileStream(OutFile, FileMode.OpenOrCreate, FileAccess.Write))
					{
						using (AtalaImage image = new AtalaImage(inFS, PageNumber - 1, null))
						{
							AtalaImage aImage;
							// With ConvertPages, a page at PDFYResolution is resampled to NewDPIX
							// and NewDPIY and other pages get ResampleImage with zeros, both with
							// ColorConvert; without ConvertPages the one-argument ResampleImage is
							// used.
							if (ConvertPages && image.Resolution.Y == PDFYResolution)
								aImage = ResampleImage(image, NewDPIX, NewDPIY, ColorConvert);
							else
								if (ConvertPages)
								aImage = ResampleImage(image, 0, 0, ColorConvert);
							else
								aImage = ResampleImage(image);
							// The resampled image is saved and then disposed; the loaded page is
							// disposed by its using block.
							_encTIFF.Save(outFS, aImage, null);
							aImage.Dispose();
						}
					}
					if (Append)
					{
						if (!AppendFiles(OutFile, DestFile))
							return false;
						Files.Delete(OutFile, true, false, 2000);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				HandleErr(ex, false);
				return false;		
			}
		}
		#endregion

	}
}
