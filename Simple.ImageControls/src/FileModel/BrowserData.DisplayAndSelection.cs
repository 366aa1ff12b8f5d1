namespace Simple.ImageControls.FileModel
{
    using Atalasoft.Imaging.WinControls;
    using Atalasoft.Imaging.Wpf;
    using Simple.ControlLibrary;
    using Simple.FileEditor;
    using Simple.FileFunctions;
    using Simple.ImageEdit;
    using Simple.ScanControls.TWAIN;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Input;
    using Xceed.Wpf.AvalonDock.Layout;

    /// <summary>
    /// The displayed file and page, the page and file selection, saving, the text pane and
    /// scanning.
    /// </summary>
    public partial class BrowserData
    {
        #region Displayed File

        /// <summary>
        /// Setting a new path shows that file: web types in the web viewer, the text-file type in
        /// the text pane, anything else as pages (thumbnails and the first page). Unsaved
        /// annotations of the file shown before are offered for saving first. An empty path clears
        /// the display; setting the same path again does nothing.
        /// </summary>
        public string DisplayFile
        {
            get { return _DisplayFile; }
            set
            {
                if (value == null)
                {
                    value = string.Empty;
                }
                if (value == _DisplayFile)
                {
                    return;
                }
                try
                {
                    SavePrompt();
                    ClearImage(true, true);
                    _DisplayFile = value;
                    _DisplayFileType = FileTypes.GetFileType(value);
                    _PageNumber = 1;
                    PageCount = 1;
                    StatusFile = value;
                    if (value.Length > 0)
                    {
                        _selectPaneForDocument = true;
                        if (ShowInWebViewer(value))
                        {
                            if (pageText != null)
                            {
                                pageText.Source = value;
                            }
                            SelectPaneForDocument(PaneWeb);
                        }
                        else if (!string.IsNullOrEmpty(_TextFileExtension) && value.IsInType(_TextFileExtension))
                        {
                            SelectPaneForDocument(PaneText);
                            FillTextPaneWhenShown(value, 1, true);
                        }
                        else
                        {
                            if (_AutoFixPDF && FileTypes.IsPDF(value))
                            {
                                _FixPDF.Clean(value);
                            }
                            PageCount = annoEdit.GetPageCount(value);
                            for (int i = 0; i < _PageCount; i++)
                            {
                                ataThumbPage.Items.Add(new Thumbnail(value, i, (i + 1).ToString(), value));
                            }
                            OpenImage(value, 1);
                            SelectPaneForDocument(PaneImage);
                        }
                    }
                    if (FileChanged != null)
                    {
                        FileChanged(value);
                    }
                }
                catch (Exception ex)
                {
                    HandleErr(ex, false, "Display File");
                }
                NotifyPropertyChanged("DisplayFile");
                NotifyPropertyChanged("PageNumber");
            }
        }

        /// <summary>
        /// The temp file the viewer made for the file shown (one at a time); setting another path,
        /// or an empty one, deletes the previous temp file.
        /// </summary>
        public string TempFile
        {
            get { return _tempFile; }
            set
            {
                if (!string.IsNullOrEmpty(_tempFile) && _tempFile != value && File.Exists(_tempFile))
                {
                    Files.Delete(_tempFile);
                }
                _tempFile = value;
            }
        }

        /// <summary>
        /// Opens a page (1-based) of the file in the viewer with its annotations and reads its
        /// properties; the page count is read again, as the file may have changed.
        /// </summary>
        public void OpenImage(string FilePath, int Page)
        {
            try
            {
                PageCount = annoEdit.GetPageCount(FilePath);
                ataAnno.Open(FilePath, Page - 1);
                _PageNumber = Page;
                _NativePDFPage = FileTypes.IsPDF(FilePath) && annoEdit.IsNativePDFPage(FilePath, Page);
                _PageHasText = _NativePDFPage || (FileTypes.IsPDF(FilePath) && annoEdit.HasTextLayer(FilePath));
                _annotationChanged = false;
                _PageOrderChanged = false;
                FixTextAnnoFontSize();
                SetFileProperties();
                NotifyPropertyChanged("PageNumber");
            }
            catch (Exception ex)
            {
                HandleErr(ex, false, "Open Image");
            }
        }

        /// <summary>
        /// Releases the image shown (and the editor's open PDF), so the file can be changed on
        /// disk; with ClearThumbs the page thumbnails go too.
        /// </summary>
        public void ClearImage(bool ReleaseImage, bool ClearThumbs = false)
        {
            try
            {
                if (ReleaseImage && ataViewer != null)
                {
                    ataAnno.Annotations.Layers.Clear();
                    ataViewer.Image = null;
                    annoEdit.ClosePDF();
                }
                if (ClearThumbs && ataThumbPage != null)
                {
                    ataThumbPage.Items.Clear();
                }
            }
            catch (Exception ex)
            {
                HandleErr(ex, false);
            }
        }

        public void OpenImageInDefaultApp(string FilePath)
        {
            try
            {
                Process.Start(FilePath);
            }
            catch (Exception ex)
            {
                HandleErr(ex, true, "Cannot Open File");
            }
        }

        public bool ImageDisplayed()
        {
            return ataViewer != null && ataViewer.Image != null;
        }

        public bool PdfDisplayed()
        {
            return _DisplayFileType == FileTypes.DocFileTypes.PDF && File.Exists(_DisplayFile);
        }

        /// <summary>
        /// A selection rectangle is drawn on the page.
        /// </summary>
        public bool SelectionDrawn()
        {
            SelectionMouseTool tool = ataViewer == null ? null : ataViewer.MouseTool as SelectionMouseTool;
            return tool != null && !tool.IsEmpty;
        }

        /// <summary>
        /// Page numbers are 1-based; a page outside the file is refused. Leaving a page with
        /// unsaved annotations offers to save them first.
        /// </summary>
        public int PageNumber
        {
            get { return _PageNumber; }
            set
            {
                if (value != _PageNumber && value >= 1 && value <= _PageCount)
                {
                    SavePrompt();
                    OpenImage(_DisplayFile, value);
                    ThumbnailEdit.SelectThumbnails(new int[] { value - 1 }, ataThumbPage);
                    if (PageChanged != null)
                    {
                        PageChanged(value);
                    }
                }
                NotifyPropertyChanged("PageNumber");
            }
        }

        public int PageCount
        {
            get { return _PageCount; }
            set
            {
                if (value != _PageCount)
                {
                    _PageCount = value;
                    NotifyPropertyChanged("PageCount");
                }
            }
        }

        /// <summary>
        /// The PDF repair the Fix PDF command runs on each file: the editor's own.
        /// </summary>
        ImageEdit.AnnoEditor _FixPDF
        {
            get { return annoEdit; }
        }

        #endregion

        #region Saving

        /// <summary>
        /// Saves the annotations (and image) of the page shown into the file, after an undo copy;
        /// with NewFile into a file chosen in a dialog. Quiet leaves the status line alone and
        /// KeepImage leaves the page as it is in the viewer instead of reading it back.
        /// </summary>
        public void Save(bool Quiet, bool NewFile, bool KeepImage)
        {
            try
            {
                if (!Modified)
                {
                    return;
                }
                string destFile = _DisplayFile;
                if (NewFile)
                {
                    destFile = Dialogs.SaveDialog(_DisplayFile, string.Empty, "." + FileTypes.GetFileExtension(_DisplayFile));
                    if (string.IsNullOrEmpty(destFile))
                    {
                        return;
                    }
                    File.Copy(_DisplayFile, destFile, true);
                }
                CreateUndoFile(destFile);
                annoEdit.SaveImage(destFile, _PageNumber, ataAnno);
                _annotationChanged = false;
                _PageOrderChanged = false;
                if (!Quiet)
                {
                    StatusMessage = "Saved " + Files.GetFileName(destFile);
                }
                if (!KeepImage)
                {
                    UpdateCurrentThumb();
                }
            }
            catch (Exception ex)
            {
                HandleErr(ex, !Quiet, "Save");
            }
        }

        /// <summary>
        /// Offers to save changed annotations before they would be lost; with AutoSaveAnnotations
        /// or AutoBurnAnnotations nothing is asked. Auto burn also burns them into the file.
        /// </summary>
        public void SavePrompt()
        {
            if (!Modified)
            {
                return;
            }
            if (AutoSaveAnnotations || _AutoBurnAnnotations || Dialogs.MsgBoxYesNo("Save the changes to " + Files.GetFileName(_DisplayFile) + "?", "Save Changes"))
            {
                Save(true, false, true);
                if (_AutoBurnAnnotations)
                {
                    annoEdit.SetPDFResolution(SaveResolution, SaveResolution);
                    annoEdit.BurnAnnotations(_DisplayFile);
                }
            }
            _annotationChanged = false;
            _PageOrderChanged = false;
        }

        #endregion

        #region Selection

        /// <summary>
        /// Work on the page thumbnails (the file shown) rather than the files of the folder.
        /// </summary>
        public bool OpOnPages
        {
            get { return _OpOnPages; }
            set
            {
                _OpOnPages = value;
                _OpOnFiles = !value;
                NotifyPropertyChanged("OpOnPages");
                NotifyPropertyChanged("OpOnFiles");
            }
        }

        public bool OpOnFiles
        {
            get { return _OpOnFiles; }
            set { OpOnPages = !value; }
        }

        /// <summary>
        /// True when at least MinCount items are there to work on: selected files (FilesOnly, or
        /// when working on files) or selected pages. Unless SelectedOnly is set, the file shown
        /// counts as one when nothing is selected.
        /// </summary>
        public bool FileOrPageSelected(int MinCount, bool FilesOnly, bool SelectedOnly)
        {
            int count;
            if (FilesOnly || _OpOnFiles)
            {
                count = ataThumbFolder == null ? 0 : ataThumbFolder.SelectedItems.Count;
            }
            else
            {
                count = ataThumbPage == null ? 0 : ataThumbPage.SelectedItems.Count;
            }
            if (count == 0 && !SelectedOnly && File.Exists(_DisplayFile))
            {
                count = 1;
            }
            return count >= MinCount;
        }

        /// <summary>
        /// Image processing is open when nothing runs in the background and something is there to
        /// work on.
        /// </summary>
        public bool ProcessingEnabled()
        {
            return !ProcessingInBackground && FileOrPageSelected(1, false, false);
        }

        public bool SelectEvenChecked
        {
            get { return _SelectEvenChecked; }
            set
            {
                _SelectEvenChecked = value;
                if (value)
                {
                    SelectEveryOther(1);
                }
                NotifyPropertyChanged("SelectEvenChecked");
            }
        }

        public bool SelectOddChecked
        {
            get { return _SelectOddChecked; }
            set
            {
                _SelectOddChecked = value;
                if (value)
                {
                    SelectEveryOther(0);
                }
                NotifyPropertyChanged("SelectOddChecked");
            }
        }

        public bool SelectAllChecked
        {
            get { return _SelectAllChecked; }
            set
            {
                _SelectAllChecked = value;
                if (value)
                {
                    ThumbnailView view = _OpOnPages ? ataThumbPage : ataThumbFolder;
                    ThumbnailEdit.SelectThumbnails(Enumerable.Range(0, view.Items.Count).ToArray(), view);
                }
                NotifyPropertyChanged("SelectAllChecked");
            }
        }

        /// <summary>
        /// Selects every other thumbnail of the strip worked on from the first index: 0 gives
        /// pages 1, 3, 5..., 1 gives pages 2, 4, 6...
        /// </summary>
        void SelectEveryOther(int first)
        {
            ThumbnailView view = _OpOnPages ? ataThumbPage : ataThumbFolder;
            List<int> indices = new List<int>();
            for (int i = first; i < view.Items.Count; i += 2)
            {
                indices.Add(i);
            }
            ThumbnailEdit.SelectThumbnails(indices.ToArray(), view);
        }

        /// <summary>
        /// Turns the selection buttons off and clears the page and file selections.
        /// </summary>
        public void ClearSelectButtons()
        {
            SelectEvenChecked = false;
            SelectOddChecked = false;
            SelectAllChecked = false;
            if (ataThumbPage != null)
            {
                ataThumbPage.SelectedItems.Clear();
            }
            if (ataThumbFolder != null)
            {
                ataThumbFolder.SelectedItems.Clear();
            }
        }

        /// <summary>
        /// Selects the file's thumbnail in the folder view and scrolls to it.
        /// </summary>
        public void SelectByFilename(string FilePath)
        {
            for (int i = 0; i < ataThumbFolder.Items.Count; i++)
            {
                if (string.Equals(ataThumbFolder.Items[i].FilePath, FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    ThumbnailEdit.SelectThumbnails(new int[] { i }, ataThumbFolder);
                    FocusFileThumb(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Finds the matching pages (working on pages) or files on a background thread, then
        /// selects them (Select) or takes them out of the selection, scrolling to the first match
        /// when Scroll is set. PageTest tests one page (file, 0-based page); FilePages lists a
        /// file's matching pages.
        /// </summary>
        public void SelectThumbnailsBackground(Func<string, int, bool> PageTest, bool Select, bool Scroll, Func<string, int[]> FilePages)
        {
            bool onPages = _OpOnPages;
            string displayFile = _DisplayFile;
            ThumbnailView view = onPages ? ataThumbPage : ataThumbFolder;
            string[] files = view.Items.Cast<Thumbnail>().Select(t => t.FilePath).ToArray();
            Thread t = new Thread(() =>
            {
                List<int> found = new List<int>();
                for (int i = 0; i < files.Length && !_CancelClicked; i++)
                {
                    if (onPages ? PageTest(displayFile, i) : FilePages(files[i]).Length > 0)
                    {
                        found.Add(i);
                    }
                }
                ProgressDispatcher.BeginInvoke(new Action(() =>
                {
                    int[] selected = ThumbnailEdit.GetSelectedIndices(view) ?? new int[0];
                    ThumbnailEdit.SelectThumbnails((Select ? selected.Union(found) : selected.Except(found)).ToArray(), view);
                    if (Scroll && found.Count > 0)
                    {
                        view.ScrollTo(view.Items[found[0]]);
                    }
                    StatusMessage = found.Count.ToString() + (onPages ? " pages found." : " files found.");
                }));
            });
            t.Name = "Select Thumbnails";
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Deletes the selected files (Files) or pages of the file shown, or the files in FileList
        /// when given; with nothing selected, the file or page shown. NoPrompt skips the question.
        /// Deleted pages can be undone.
        /// </summary>
        public void DeleteSelected(bool Files, bool NoPrompt, string[] FileList = null)
        {
            try
            {
                if (Files)
                {
                    string[] selFiles = FileList ?? ThumbnailEdit.GetSelectedFiles(ataThumbFolder);
                    if (selFiles.Length == 0)
                    {
                        selFiles = new string[] { _DisplayFile };
                    }
                    if (!NoPrompt && !Dialogs.MsgBoxYesNo(selFiles.Length.ToString() + " file(s) will be deleted. Continue?", "Delete Files"))
                    {
                        return;
                    }
                    if (selFiles.Contains(_DisplayFile, StringComparer.OrdinalIgnoreCase))
                    {
                        DisplayFile = string.Empty;
                    }
                    foreach (string file in selFiles)
                    {
                        FileFunctions.Files.Delete(file);
                    }
                    StatusMessage = selFiles.Length.ToString() + " file(s) deleted.";
                    RefreshFolder();
                }
                else
                {
                    FileFramePair[] pages = ThumbnailEdit.GetSelectedPages(ataThumbPage);
                    if (pages == null || pages.Length == 0)
                    {
                        pages = new FileFramePair[] { new FileFramePair(_DisplayFile, _PageNumber - 1) };
                    }
                    if (pages.Length >= _PageCount)
                    {
                        DeleteSelected(true, NoPrompt, new string[] { _DisplayFile });
                        return;
                    }
                    if (!NoPrompt && !Dialogs.MsgBoxYesNo(pages.Length.ToString() + " page(s) will be deleted. Continue?", "Delete Pages"))
                    {
                        return;
                    }
                    CreateUndoFile(_DisplayFile);
                    ClearImage(true, true);
                    annoEdit.DeletePages(_DisplayFile, pages.Select(p => p.Frame).ToArray());
                    StatusMessage = pages.Length.ToString() + " page(s) deleted.";
                    RefreshFile();
                }
            }
            catch (Exception ex)
            {
                HandleErr(ex, true, "Delete");
            }
        }

        /// <summary>
        /// Exports the selected files (the file shown when none is selected) into DestFile.
        /// </summary>
        public void ExportSelectedFiles(string DestFile, bool Overwrite, bool RemoveOriginals = false)
        {
            string[] selFiles = ThumbnailEdit.GetSelectedFiles(ataThumbFolder);
            if (selFiles.Length == 0)
            {
                selFiles = new string[] { _DisplayFile };
            }
            StartTimer(selFiles.Length, 250, "Export");
            annoEdit.ExportSelectedFiles(selFiles, DestFile, Overwrite, RemoveOriginals);
            StopTimer("Export", true);
        }

        /// <summary>
        /// Exports pages into DestFile: the pages given, else the selected pages, else the page
        /// shown. Overwrite replaces an existing DestFile, otherwise the pages are added to it;
        /// RemoveOriginals takes them out of their file.
        /// </summary>
        public void ExportSelectedPages(string DestFile, bool Overwrite = true, bool RemoveOriginals = false, PageSelection Pages = null)
        {
            FileFramePair[] pages = Pages != null ? Pages.Items.ToArray() : ThumbnailEdit.GetSelectedPages(ataThumbPage);
            if (pages == null || pages.Length == 0)
            {
                pages = new FileFramePair[] { new FileFramePair(_DisplayFile, _PageNumber - 1) };
            }
            if (Overwrite && File.Exists(DestFile) && !string.Equals(DestFile, pages[0].FileName, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(DestFile);
            }
            if (RemoveOriginals)
            {
                CreateUndoFile(pages[0].FileName);
            }
            annoEdit.ExportSelectedFrames(pages, DestFile, Overwrite, RemoveOriginals);
        }

        #endregion

        #region Layout Panes and Text

        /// <summary>
        /// Brings the pane forward once per new document (see _selectPaneForDocument).
        /// </summary>
        public void SelectPaneForDocument(LayoutAnchorable Pane)
        {
            if (_selectPaneForDocument && Pane != null)
            {
                Pane.IsActive = true;
                _selectPaneForDocument = false;
            }
        }

        /// <summary>
        /// Puts a page's text in the text pane, now if it is shown, else when it is next shown.
        /// IsSource: the text is the file's own (a text file, or a PDF's text layer); otherwise it
        /// is the OCR text file beside it, whose pages are split by form feeds.
        /// </summary>
        public void FillTextPaneWhenShown(string FilePath, int Page, bool IsSource)
        {
            _deferredTextFile = FilePath;
            _deferredTextPage = Page;
            _deferredTextIsSource = IsSource;
            if (pageTextBox != null && pageTextBox.IsVisible)
            {
                TextViewerShown();
            }
        }

        /// <summary>
        /// The text pane became visible: fills in the text waiting for it.
        /// </summary>
        public void TextViewerShown()
        {
            if (string.IsNullOrEmpty(_deferredTextFile) || pageTextBox == null)
            {
                return;
            }
            try
            {
                string text;
                if (_deferredTextIsSource)
                {
                    text = annoEdit.GetDocumentText(_deferredTextFile, "", true, "\f", FileTypes.IsPDF(_deferredTextFile) ? _deferredTextPage : 0);
                }
                else
                {
                    string sidecar = SidecarTextPath(_deferredTextFile);
                    string[] pages = File.Exists(sidecar) ? File.ReadAllText(sidecar).Split('\f') : new string[] { string.Empty };
                    text = pages[Math.Min(Math.Max(_deferredTextPage, 1), pages.Length) - 1];
                }
                pageTextBox.Text = text;
                _deferredTextFile = null;
            }
            catch (Exception ex)
            {
                HandleErr(ex, false, "Show Text");
            }
        }

        #endregion

        #region Thumbnail Sizes and OCR Click

        public int ThumbSizeFolder
        {
            get { return _ThumbSizeFolder; }
            set
            {
                _ThumbSizeFolder = value;
                if (ataThumbFolder != null)
                {
                    ataThumbFolder.ThumbSize = new System.Drawing.Size(value, value);
                }
                NotifyPropertyChanged("ThumbSizeFolder");
            }
        }

        public int ThumbSizePage
        {
            get { return _ThumbSizePage; }
            set
            {
                _ThumbSizePage = value;
                if (ataThumbPage != null)
                {
                    ataThumbPage.ThumbSize = new System.Drawing.Size(value, value);
                }
                NotifyPropertyChanged("ThumbSizePage");
            }
        }

        /// <summary>
        /// In OCR click mode a click on the page reads the word under it and a drawn rectangle
        /// reads the text inside it.
        /// </summary>
        public bool OCRClickMode
        {
            get { return _OCRClickMode; }
            set
            {
                _OCRClickMode = value;
                if (value && ataViewer != null)
                {
                    SelectionMouseTool tool = new SelectionMouseTool();
                    tool.SelectionChanged += ataAnno_SelectionChanged;
                    ataViewer.MouseTool = tool;
                }
                NotifyPropertyChanged("OCRClickMode");
            }
        }

        /// <summary>
        /// Reads the word at the image point; Append adds it to the words read before (Shift
        /// click). The result goes to OCRClickDone, or to the clipboard when no one listens.
        /// </summary>
        public void OCRClick(int x, int y, bool Append)
        {
            try
            {
                if (!ImageDisplayed())
                {
                    return;
                }
                string word = imgOCR.GetWordAtPoint(x, y, ataViewer.Image).Replace("~~", "'");
                _OCRClickResult = Append && _OCRClickResult.Length > 0 ? _OCRClickResult + " " + word : word;
                StatusMessage = _OCRClickResult;
                if (OCRClickDone != null)
                {
                    OCRClickDone(_OCRClickResult);
                }
                else
                {
                    System.Windows.Clipboard.SetText(_OCRClickResult);
                }
            }
            catch (Exception ex)
            {
                HandleErr(ex, false, "OCR Click");
            }
        }

        #endregion

        #region Scanning

        public ICommand ScanNewCommand
        {
            get
            {
                if (_scanNewCommand == null)
                {
                    _scanNewCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => !_scanning && !string.IsNullOrEmpty(_DisplayFolder),
                        ExecuteDelegate = x => Scan(Path.Combine(_DisplayFolder, "Scan.pdf").UniqueFile(4, "_", true), f => DisplayFile = f)
                    };
                }
                return _scanNewCommand;
            }
        }

        public ICommand ScanBatchCommand
        {
            get
            {
                if (_scanBatchCommand == null)
                {
                    _scanBatchCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => !_scanning && !string.IsNullOrEmpty(_DisplayFolder),
                        ExecuteDelegate = x => Scan(Path.Combine(_DisplayFolder, "Batch.pdf").UniqueFile(4, "_", true), f => RefreshFolder())
                    };
                }
                return _scanBatchCommand;
            }
        }

        public ICommand ScanInsertCommand
        {
            get
            {
                if (_scanInsertCommand == null)
                {
                    _scanInsertCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => !_scanning && FileTypes.IsMultiPage(_DisplayFile),
                        ExecuteDelegate = x => ScanIntoFile(f => annoEdit.InsertPages(f, _DisplayFile, _PageNumber))
                    };
                }
                return _scanInsertCommand;
            }
        }

        public ICommand ScanAppendCommand
        {
            get
            {
                if (_scanAppendCommand == null)
                {
                    _scanAppendCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => !_scanning && FileTypes.IsMultiPage(_DisplayFile),
                        ExecuteDelegate = x => ScanIntoFile(f => annoEdit.AppendFiles(f, _DisplayFile))
                    };
                }
                return _scanAppendCommand;
            }
        }

        /// <summary>
        /// Scans into a file chosen in a save dialog.
        /// </summary>
        public ICommand ScanSelectCommand
        {
            get
            {
                if (_scanSelectCommand == null)
                {
                    _scanSelectCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => !_scanning,
                        ExecuteDelegate = x =>
                        {
                            string scanFile = Dialogs.SaveDialog(_DisplayFolder, "PDF files|*.pdf|TIFF files|*.tif", "pdf");
                            if (!string.IsNullOrEmpty(scanFile))
                            {
                                Scan(scanFile, f => DisplayFile = f);
                            }
                        }
                    };
                }
                return _scanSelectCommand;
            }
        }

        /// <summary>
        /// Scans the page shown again, replacing it.
        /// </summary>
        public ICommand RescanCommand
        {
            get
            {
                if (_rescanCommand == null)
                {
                    _rescanCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => !_scanning && FileTypes.IsMultiPage(_DisplayFile),
                        ExecuteDelegate = x => ScanIntoFile(f => annoEdit.InsertPages(f, _DisplayFile, _PageNumber, true))
                    };
                }
                return _rescanCommand;
            }
        }

        /// <summary>
        /// Scans into a temp file of the shown file's type, hands it to AddPages (undo copy first)
        /// and shows the result.
        /// </summary>
        void ScanIntoFile(Func<string, bool> AddPages)
        {
            string target = _DisplayFile;
            Scan(Files.TempFileExt(FileTypes.GetFileExtension(target)), scanFile =>
            {
                CreateUndoFile(target);
                ClearImage(true, true);
                AddPages(scanFile);
                Files.Delete(scanFile);
                RefreshFile();
            });
        }

        /// <summary>
        /// Scans into ScanFile; when the scanner has written it, Done gets its path.
        /// </summary>
        void Scan(string ScanFile, Action<string> Done)
        {
            try
            {
                _scanning = true;
                if (_twain == null)
                {
                    _twain = new TWAINScan(imgEdit, null);
                }
                _twain.Initialize((s, e) =>
                {
                    _scanning = false;
                    if (File.Exists(ScanFile))
                    {
                        Done(ScanFile);
                    }
                    else
                    {
                        ScanClose();
                    }
                }, null, null, null, null, null, null);
                _twain.ScanFile(ScanFile);
            }
            catch (Exception ex)
            {
                _scanning = false;
                HandleErr(ex, true, "Scan");
            }
        }

        /// <summary>
        /// Ends the scanner session.
        /// </summary>
        public void ScanClose()
        {
            if (_twain != null)
            {
                _twain.ScanCloseThread();
                _twain = null;
            }
            _scanning = false;
        }

        #endregion
    }
}
