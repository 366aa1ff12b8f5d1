/*
 * Keeps the browser's progress display, searching, refreshing and folder navigation, with most UI
 * work marshalled onto ProgressDispatcher so worker threads can call in. Long jobs bracket their
 * work with StartTimer and StopTimer, which queue the setup and teardown of a periodic
 * UpdateStatus timer, a stopwatch and the ProcessingInBackground flag. Search either walks the
 * folder on a worker thread and feeds matches into CurrentFileList and the folder thumbnails, or
 * finds PDF text match by match through annoEdit, which also applies highlight, strike-out,
 * underline or redaction markup. The DisplayFolder setter is the hub: it resets per-folder state,
 * extends FolderHistory at HistPos, and loads either an automatic search or the plain listing,
 * while RefreshFolder, the history commands and ClearSearchCommand all work by assigning it.
 * Favorites, thumbnail sizes, zoom and annotation settings are saved to and restored from the
 * application settings.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.Wpf;
using Atalasoft.Imaging.WpfControls;
using Atalasoft.Imaging.WinControls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Drawing;
using Image = System.Windows.Controls.Image;
using ImageSource = System.Windows.Media.ImageSource;
using System.Windows.Media;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using System.ComponentModel;
using System.Windows.Threading;
using Simple.FileFunctions;
using Simple.ImageEdit;
using Thumbnail = Atalasoft.Imaging.WinControls.Thumbnail;
using Config = System.Configuration.Configuration;
using Simple.ImageControls.Properties;

namespace Simple.ImageControls.FileModel
{
    public partial class BrowserData : INotifyPropertyChanged
    {
        #region Status Timer
        /// <summary>
        /// Runs on the ProgressDispatcher thread, queued by StartTimer. ProgressMax is set before
        /// ProcessProgress because the ProcessProgress setter drops any value above the current
        /// maximum, so progress reported later in the job would otherwise be lost against an older,
        /// smaller maximum.
        /// </summary>
        private void StartTimerInvoke(int MaxProgress, int Interval, string ModuleName = "Processing")
        {
            Simple.FileFunctions.Diag.Verbose(String.Format("Starting Timer {0}", ModuleName));
            // The stopwatch restarts from zero so StopTimerInvoke reports the elapsed time of this
            // job alone.
            ThumbnailClock.Reset();
            ThumbnailClock.Start();
            ProgressMax = MaxProgress;
            ProcessProgress = 0;
            ProcessingInBackground = true;
            _CancelClicked = false;
            // Disposing any earlier timer keeps a single UpdateStatus callback series; otherwise a
            // second job would leave the first timer ticking alongside the new one.
            if (StatusTimer != null)
                StatusTimer.Dispose();
            ProcessingInBackground = true;
            // System.Threading.Timer calls UpdateStatus on a thread-pool thread, first after
            // Interval milliseconds and then every Interval milliseconds, passing ModuleName as
            // the state object. With Interval 250 that is four status updates a second.
            StatusTimer = new System.Threading.Timer(new TimerCallback(UpdateStatus), ModuleName, Interval, Interval);
            // Makes WPF re-run CanExecute checks now, so commands gated on ProcessingInBackground,
            // such as RefreshCommand, become disabled without waiting for the next input event.
            CommandManager.InvalidateRequerySuggested();

        }

        /// <summary>
        /// Callable from a worker thread, as SearchHighlight does: the setup is only queued with
        /// BeginInvoke, so this returns before the timer, stopwatch and progress values are
        /// actually reset.
        /// </summary>
        public void StartTimer(int MaxProgress, int Interval, string ModuleName = "Processing")
        {
            ProgressDispatcher.BeginInvoke(new Action(() => { StartTimerInvoke(MaxProgress, Interval, ModuleName); }));
        }

        /// <summary>
        /// Second half of the StartTimer/StopTimer pair, run on the ProgressDispatcher thread. It
        /// posts one last status update so the display shows the final progress, then words the
        /// summary from the processing module registered under ModuleName.
        /// </summary>
        private void StopTimerInvoke(string ModuleName = "Processing", bool Refresh = false)
        {
            Simple.FileFunctions.Diag.Verbose(String.Format("Stopping Timer {0}", ModuleName));
            try
            {
                UpdateStatus(ModuleName);
                ThumbnailClock.Stop();
                ProcessingInBackground = false;
                _CancelClicked = false;
                Simple.FileEditor.FileBase BaseModule = GetProcessModule(ModuleName);
                // With no module found under ModuleName the status message is left as it is; the
                // finally block still resets the processing state.
                if (BaseModule == null) return;
                // When the job left neither page thumbnails nor a viewer image, the displayed file
                // is reloaded so the viewer is not left empty.
                if (ataThumbPage.Items.Count == 0 && ataViewer.Image == null && !_CancelClicked) RefreshFile();
                if (Refresh) RefreshFileList();
                // A module that recorded an exception supplies its own status text; otherwise, for
                // ModuleName Highlight and CurrentProgress 12, the summary reads Highlight 12
                // pages in, followed by the converted elapsed seconds.
                if (BaseModule.LastException != null)
                {
                    StatusMessage = BaseModule.StatusMessage;
                }
                else StatusMessage = String.Format("{0} {1} pages in {2} seconds.", ModuleName, BaseModule.CurrentProgress, Simple.FileFunctions.Strings.ConvertMSToSeconds(ThumbnailClock.ElapsedMilliseconds));

            }
            catch { }
            finally
            {
                Simple.FileFunctions.Diag.Verbose(String.Format("Timer Stopped: Progress {0} Message {1}", ProcessProgress, _StatusMessage));
                // Runs on every path, including the early return and any swallowed exception:
                // thumbnail loading goes back to asynchronous, the per-job file fields are
                // cleared, and commands are requeried so they enable again.
                ataThumbFolder.Asynchronous = true;
                _fileBeingProcessed = null;
                _filesToProcess = null;
                ProcessingInBackground = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Disposes the timer on the calling thread first, so it stops scheduling UpdateStatus
        /// ticks, then queues StopTimerInvoke on the ProgressDispatcher. Errors here go to
        /// HandleErr rather than to the caller.
        /// </summary>
        public void StopTimer(string ModuleName = "Processing", bool RefreshFolder = false)
        {
            try
            {
                if (StatusTimer != null) StatusTimer.Dispose();
                ProgressDispatcher.BeginInvoke(new Action(() => { StopTimerInvoke(ModuleName); }));
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex) { HandleErr(ex, false); }
        }

        /// <summary>
        /// Upper bound for ProcessProgress; a change notification is raised only when the value
        /// actually changes.
        /// </summary>
        public int ProgressMax
        {
            get { return _ProgressMax; }
            set
            {
                if (value != _ProgressMax)
                {
                    _ProgressMax = value;
                    NotifyPropertyChanged("ProgressMax");
                }
            }
        }

        public int ProcessProgress
        {
            get { return _ProcessProgress; }
            set
            {
                // Values outside 0 to ProgressMax are ignored rather than clamped: with
                // ProgressMax 10, setting 11 or -1 keeps the previous value and raises no
                // notification.
                if (value != _ProcessProgress && value >= 0 && value <= _ProgressMax)
                {
                    _ProcessProgress = value;
                    NotifyPropertyChanged("ProcessProgress");
                }
            }
        }

        public string StatusMessage
        {
            get { return _StatusMessage; }
            set
            {
                if (value != _StatusMessage)
                {
                    _StatusMessage = value;
                    // Each change is logged together with the current progress, giving a trace of
                    // status text over a job.
                    Simple.FileFunctions.Diag.Verbose(String.Format("Status Updated: Progress {0} Message {1}", ProcessProgress, _StatusMessage));
                    NotifyPropertyChanged("StatusMessage");
                }
            }
        }

        public string StatusFile
        {
            get { return _StatusFile; }
            set
            {
                if (value != _StatusFile)
                {
                    _StatusFile = value;
                    NotifyPropertyChanged("StatusFile");
                }
            }
        }

        #endregion

        #region Search

        /// <summary>
        /// Editing the term marks the next PDF text search as new. Only the first change after a
        /// search has consumed that flag removes the first annotation layer, and only in
        /// text-search mode with a PDF displayed, so old match markup disappears; further edits
        /// before the next search skip the removal.
        /// </summary>
        public string SearchTerm
        {
            get { return _SearchTerm; }
            set
            {
                if (value != _SearchTerm)
                {
                    _SearchTerm = value;
                    if (!_newSearch)
                    {
                        if (_SearchText && _DisplayFileType == FileTypes.DocFileTypes.pdf)
                            ataAnno.Annotations.Layers[0].Remove();
                        _newSearch = true;
                    }
                    NotifyPropertyChanged("SearchTerm");
                }
            }
        }

        /// <summary>
        /// Routed command handler; the empty name makes SearchExecute fall back to the displayed
        /// file.
        /// </summary>
        public void SearchCommand(object target, ExecutedRoutedEventArgs e)
        {
            SearchExecute("");
        }

        /// <summary>
        /// The search command stays disabled until a term has been entered.
        /// </summary>
        public void SearchCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(SearchTerm))
                e.CanExecute = false;
            else e.CanExecute = true;
        }

        /// <summary>
        /// Branches on the search mode. In text mode it finds the next match of the term in the
        /// displayed PDF; otherwise it replaces the folder list and thumbnails with the files
        /// DirSearch returns. Without EnableAllFeatures only FreeFeature is called and nothing is
        /// searched.
        /// </summary>
        private void SearchExecute(string fileName = "")
        {
            try
            {
                if (!EnableAllFeatures)
                {
                    FreeFeature("Search");
                    return;
                }
                if (String.IsNullOrEmpty(fileName)) fileName = _DisplayFile;
                // In regular-expression mode the pattern is compiled once just to validate it; an
                // invalid pattern shows the parser's message and stops before any file is touched.
                if (_SearchRegEx)
                {
                    try
                    {
                        Regex regex = new Regex(_SearchTerm);
                    }
                    catch (Exception e)
                    {
                        ControlLibrary.Dialogs.MsgBox(e.Message, "Invalid Regular Expression", true);
                        return;
                    }
                }

                //Text Search
                if (_SearchText)
                {
                    //Display a File if not pdf
                    if (!PdfDisplayed() && ataThumbFolder.Items.Count != 0)
                        DisplayFile = Path.Combine(_DisplayFolder, ataThumbFolder.Items[0].Text);
                    // Checked again because the step above may have switched the display to the
                    // first file in the folder thumbnails; if that is not a PDF either, the user
                    // is told text search needs a PDF.
                    if (PdfDisplayed())
                    {
                        // The search starts again from the current page only after the term
                        // changed (or the last search ended). Otherwise it goes on from the last match.
                        if (annoEdit.NewSearch || _newSearch)
                        {
                            // Starts the annotation searcher at the current page with the term,
                            // the regex flag, the chosen markup and yellow, then clears _newSearch
                            // so later calls continue from the last match.
                            annoEdit.StartSearch(_SearchTerm, _PageNumber, _SearchRegEx, _PdfMarkup, System.Windows.Media.Colors.Yellow);
                            _newSearch = false;
                        }
                        // An empty result means no further match was found in this file.
                        string TextFound = annoEdit.SearchNextText(false, _DisplayFile);
                        if (String.IsNullOrEmpty(TextFound))
                        {
                            // With sub-folder search on, a miss moves on to the thumbnail after
                            // the first selected one and searches that file once; only if that
                            // also finds nothing is the not-found message shown. Example: with
                            // index 2 selected in a list of 5 items, item 3 is displayed and
                            // searched.
                            if (_SearchSubs && ataThumbFolder.Items.Count > ataThumbFolder.SelectedIndices[0] + 1)
                            {
                                DisplayFile = Path.Combine(_DisplayFolder, ataThumbFolder.Items[(ataThumbFolder.SelectedIndices[0] + 1)].Text);
                                TextFound = annoEdit.SearchNextText(false, _DisplayFile);
                            }
                            if (String.IsNullOrEmpty(TextFound)) ControlLibrary.Dialogs.MsgBox("The specified text was not found.", "PDF Search", false);
                        }
                        else if (annoEdit.SearchPageNumber != PageNumber)
                        {
                            // A match on another page moves the view there: the field is written
                            // directly and the PageNumber notification raised here, instead of
                            // going through the PageNumber setter.
                            _PageNumber = annoEdit.SearchPageNumber;
                            NotifyPropertyChanged("PageNumber");
                        }
                    }
                    else ControlLibrary.Dialogs.MsgBox("Text search is only available for PDF files.", "", false);
                }
                else
                {
                    // Folder search: the list and thumbnails are cleared on the calling thread
                    // before the worker starts, so results of an earlier search or listing do not
                    // mix with the new ones.
                    CurrentFileList.Clear();
                    ataThumbFolder.Items.Clear();
                    // The worker thread only enumerates; every addition is posted back to
                    // ProgressDispatcher because CurrentFileList and the thumbnail control belong
                    // to the UI thread. A new Thread is a foreground thread by default, so it runs
                    // until the enumeration ends.
                    Thread t = new Thread(new ThreadStart(() =>
                    {
                        //Folder Search
                        IEnumerable<string> FilesFound = Simple.FileFunctions.Folders.DirSearch(_DisplayFolder, _SearchSubs, _SearchPath, _SearchRegEx, _SearchText, _SearchTerm);
                        foreach (string _File in FilesFound)
                        {
                            // Each iteration's own copy of the path is captured by the queued
                            // lambda, so every posted action adds the file it was created for.
                            string URLFile = _File;
                            // Results for which SearchExclude returns true against
                            // _ExtensionFilter are dropped before anything is posted.
                            if (!Simple.FileFunctions.FileTypes.SearchExclude(URLFile, _ExtensionFilter))
                            {
                                ProgressDispatcher.BeginInvoke(new Action(() =>
                                {
                                    CurrentFileList.Add(URLFile);
                                    ataThumbFolder.Items.Add(new Thumbnail(URLFile, 0, Simple.FileFunctions.Files.GetFileName(URLFile), URLFile));
                                    // The count is refreshed after each added file, so the status
                                    // shows a running total, for example 3 files found after the
                                    // third match.
                                    StatusMessage = CurrentFileList.Count.ToString() + " files found";
                                }));
                            }
                        }
                    }));
                    t.Name = "Search";
                    t.Start();

                }
            }
            catch (Exception ex)
            {
                HandleErr(ex, true);
            }

        }

        /// <summary>
        /// Applies markup to every match of the term, either in the displayed file in page mode or
        /// across the selected folder thumbnails in file mode, on a worker thread bracketed by
        /// StartTimer and StopTimer. Redact is passed through to annoEdit; the markup kind comes
        /// from _PdfMarkup as last set by a command.
        /// </summary>
        private void SearchHighlight(bool Redact = false)
        {

            // Nothing to do in file mode with no thumbnails selected, or in page mode with no
            // displayed file.
            if (ataThumbFolder.SelectedItems.Count == 0 && _OpOnFiles) return;
            if (_OpOnPages && String.IsNullOrEmpty(_DisplayFile)) return;
            if (!EnableAllFeatures)
            {
                FreeFeature("Search");
                return;
            }
            ClearImage(true, true);
            
            Thread t = new Thread(new ThreadStart(() =>
            {
                //Current Page
                if (OpOnPages)
                {
                    // An undo copy of the file is made before any markup is written.
                    CreateUndoFile(_DisplayFile);
                    // Progress runs against the page count, refreshed every 250 ms, under the
                    // module name Highlight, which StopTimer later uses to find the module and
                    // word the summary.
                    StartTimer(PageCount, 250, "Highlight");
                    annoEdit.StartSearch(_SearchTerm, _PageNumber, _SearchRegEx, _PdfMarkup, _FillColor);
                    annoEdit.SearchNextText(true, _DisplayFile, Redact);
                    StopTimer("Highlight");
                }
                //Selected Files
                else
                {
                    // The maximum is the number of selected files plus one; with 4 files selected
                    // the bar runs from 0 to 5.
                    StartTimer(ataThumbFolder.SelectedItems.Count + 1, 250, "HighlightFiles");
                    string[] selectedFiles = ThumbnailEdit.GetSelectedFiles(ataThumbFolder);
                    annoEdit.StartSearch(_SearchTerm, _PageNumber, _SearchRegEx, _PdfMarkup, _FillColor);
                    annoEdit.SearchSelectedFiles(selectedFiles, Redact);
                    StopTimer("HighlightFiles");
                }
            }));
            t.Name = "Search Highlight";
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Each read of a command property builds a new SimpleCommand; all four markup commands are
        /// enabled only while the displayed file type is PDF. Highlight, strike-out and underline
        /// set _PdfMarkup before running SearchHighlight.
        /// </summary>
        public ICommand SearchHighlightCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => _DisplayFileType == FileTypes.DocFileTypes.pdf,
                    ExecuteDelegate = x =>
                    {
                        _PdfMarkup = Atalasoft.Annotate.Pdf.PdfMarkupType.Highlight;
                        SearchHighlight(false);
                    }
                };

            }
        }

        public ICommand SearchRedactCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => _DisplayFileType == FileTypes.DocFileTypes.pdf,
                    ExecuteDelegate = x =>
                    {
                        // Redaction leaves _PdfMarkup at whatever the last markup command chose
                        // and instead passes Redact true to SearchHighlight.
                        SearchHighlight(true);
                    }
                };

            }
        }

        public ICommand SearchStrikeCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => _DisplayFileType == FileTypes.DocFileTypes.pdf,
                    ExecuteDelegate = x =>
                    {
                        _PdfMarkup = Atalasoft.Annotate.Pdf.PdfMarkupType.StrikeOut;
                        SearchHighlight(false);
                    }
                };

            }
        }

        public ICommand SearchUnderlineCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => _DisplayFileType == FileTypes.DocFileTypes.pdf,
                    ExecuteDelegate = x =>
                    {
                        _PdfMarkup = Atalasoft.Annotate.Pdf.PdfMarkupType.Underline;
                        SearchHighlight(false);
                    }
                };

            }
        }

        public bool SearchName
        {
            get { return _SearchName; }
            set
            {
                if (value != _SearchName)
                {
                    _SearchName = value;
                    NotifyPropertyChanged("SearchName");
                }
            }
        }

        public bool SearchPath
        {
            get { return _SearchPath; }
            set
            {
                if (value != _SearchPath)
                {
                    _SearchPath = value;
                    NotifyPropertyChanged("SearchPath");
                }
            }
        }

        public bool SearchRegEx
        {
            get { return _SearchRegEx; }
            set
            {
                if (value != _SearchRegEx)
                {
                    _SearchRegEx = value;
                    NotifyPropertyChanged("SearchRegEx");
                }
            }
        }

        /// <summary>
        /// SearchSubs and SearchAuto exclude each other: turning one on turns the other off through
        /// its property, which raises its own notification. The chain stops there, because each
        /// setter only touches the other when its own new value is true.
        /// </summary>
        public bool SearchSubs
        {
            get { return _SearchSubs; }
            set
            {
                if (value != _SearchSubs)
                {
                    _SearchSubs = value;
                    if (_SearchSubs && _SearchAuto) SearchAuto = false;
                    NotifyPropertyChanged("SearchSubs");
                }
            }
        }

        /// <summary>
        /// Example: with SearchSubs on, setting SearchAuto true sets SearchSubs false; that setter
        /// sees a false value, leaves SearchAuto alone and notifies, and then SearchAuto notifies.
        /// </summary>
        public bool SearchAuto
        {
            get { return _SearchAuto; }
            set
            {
                if (value != _SearchAuto)
                {
                    _SearchAuto = value;
                    if (_SearchAuto && _SearchSubs) SearchSubs = false;
                    NotifyPropertyChanged("SearchAuto");
                }
            }
        }

        public bool SearchText
        {
            get { return _SearchText; }
            set
            {
                if (value != _SearchText)
                {
                    _SearchText = value;
                    NotifyPropertyChanged("SearchText");
                }
            }
        }

        #endregion

        #region Folder/File Refreshing

        /// <summary>
        /// Scrolls the folder thumbnails to the given zero-based index; indices outside the item
        /// list are ignored.
        /// </summary>
        public void FocusFileThumb(int ThumbNumber)
        {
            try
            {
                if (ThumbNumber >= 0 && ThumbNumber < ataThumbFolder.Items.Count)
                    ataThumbFolder.ScrollTo(ataThumbFolder.Items[ThumbNumber]);
            }
            catch (Exception ex) { HandleErr(ex, false); }
        }
        /// <summary>
        /// Reloads the current folder from scratch once the UI thread is idle. The folder is
        /// assigned as empty and then back, because the DisplayFolder setter only loads when the
        /// new path differs from the current one; the status message is saved and restored around
        /// it.
        /// </summary>
        public void RefreshFolder()
        {
            try
            {
                Simple.FileFunctions.Diag.Verbose("Refresh Folder");
                ProgressDispatcher.BeginInvoke(new Action(() =>
                {
                    string PreStatusMsg = StatusMessage;
                    // Thumbnail loading is synchronous while the folder is torn down and rebuilt,
                    // and switched back to asynchronous afterwards.
                    ataThumbFolder.Asynchronous = false;
                    SetImageFolder("");
                    ataThumbFolder.Items.Clear();
                    string tempDisplayFolder = _DisplayFolder;
                    // Assigning empty clears the thumbnails, file list and _DisplayFolder inside
                    // the setter, so the reassignment below counts as a change. That reassignment
                    // adds no history entry when the entry at HistPos is already this folder.
                    DisplayFolder = "";
                    CommandManager.InvalidateRequerySuggested();
                    // Blocks the UI thread for 250 ms between clearing and reloading.
                    System.Threading.Thread.Sleep(250);
                    DisplayFolder = tempDisplayFolder;
                    if (FolderTree != null) FolderTree.RefreshFolder();
                    ataThumbFolder.Items.Reload();
                    ataThumbFolder.Asynchronous = true;
                    SetImageFolder(_DisplayFolder);
                    StatusMessage = PreStatusMsg;
                }), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex) { HandleErr(ex, false); }
        }

        /// <summary>
        /// Rebuilds CurrentFileList from the files directly in _DisplayFolder whose type is in
        /// _ExtensionList, storing bare file names where folder search stores full paths. Any
        /// error, such as a missing folder, is swallowed and the list stays as far as it got.
        /// </summary>
        public void RefreshFileList()
        {
            ProgressDispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    //Refresh the file list
                    CurrentFileList.Clear();
                    foreach (string _File in Directory.GetFiles(_DisplayFolder))
                    {
                        if (FileTypes.IsInType(_File, _ExtensionList))
                            CurrentFileList.Add(Files.GetFileName(_File));

                    }
                    // More than 50 files switch the folder thumbnails to the simple load method;
                    // 50 or fewer re-apply the stored PreLoadFolder preference through its
                    // property.
                    if (CurrentFileList.Count > 50)
                        ataThumbFolder.LoadMethod = ThumbLoadMethod.Simple;
                    else PreLoadFolder = _PreLoadFolder;

                }
                catch { }
            }));
        }

        /// <summary>
        /// Refresh the display file, in place
        /// </summary>
        public void RefreshFile()
        {
            Simple.FileFunctions.Diag.Verbose("Refresh File");
            ProgressDispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    // Only an existing file is reloaded. Assigning an empty name first makes the
                    // next assignment a change from empty, so the same file loads again; the
                    // page-thumbnail selection held in _SelectedThumbs is then restored and
                    // cleared so it is applied only once.
                    if (File.Exists(_DisplayFile))
                    {
                        string PreStatusMsg = StatusMessage;

                        string FileName = _DisplayFile;
                        DisplayFile = "";
                        DisplayFile = FileName;
                        ThumbnailEdit.SelectThumbnails(_SelectedThumbs, ataThumbPage);
                        StatusMessage = PreStatusMsg;
                        _SelectedThumbs = null;
                    }
                }
                catch { }
            }), DispatcherPriority.ApplicationIdle);

        }

        /// <summary>
        /// Re-renders the current page and reselects the displayed file's thumbnail at idle
        /// priority, keeping the status message unchanged.
        /// </summary>
        public void RefreshPage()
        {
            Simple.FileFunctions.Diag.Verbose("Refresh Page");
            ProgressDispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    string PreStatusMsg = StatusMessage;
                    UpdateCurrentThumb();
                    SelectByFilename(_DisplayFile);
                    StatusMessage = PreStatusMsg;
                }
                catch { }
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// _PageNumber is one-based while the annotation viewer and thumbnail list are zero-based,
        /// hence the minus one. When the page number exceeds the number of page thumbnails,
        /// PageNumber is reset to 1 instead of opening anything: with 3 thumbnails and page 5 the
        /// view returns to the first page. With no page thumbnails the page is opened directly.
        /// </summary>
        private void UpdateCurrentThumb()
        {
            try
            {
                Simple.FileFunctions.Diag.Verbose("Update Current Thumb");
                if (ataThumbPage.Items.Count > 0)
                {
                    if (ataThumbPage.Items.Count >= _PageNumber)
                    {
                        ataAnno.Open(_DisplayFile, _PageNumber - 1);
                        // The page thumbnail is redrawn from the image now in the viewer.
                        ataThumbPage.Items.Update(ataThumbPage.Items[_PageNumber - 1], ataViewer.Image);
                    }
                    else PageNumber = 1;
                }
                else
                    ataAnno.Open(_DisplayFile, _PageNumber - 1);

            }
            catch { }
        }

        /// <summary>
        /// Forces a reload into the viewer.
        /// </summary>
        public ICommand RefreshCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => !ProcessingInBackground,
                    ExecuteDelegate = x =>
                    {
                        // Disabled while a background job runs. Both refreshes are queued at idle
                        // priority, the file first and the folder second.
                        RefreshFile();
                        RefreshFolder();
                    }
                };

            }
        }

        #endregion

        #region Navigation

        //Backward history
        public void BackCommand(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                // HistPos indexes FolderHistory. Assigning an existing entry to DisplayFolder adds
                // nothing to the history, because the setter finds that entry already at HistPos,
                // so stepping back and forward never grows the list.
                if (HistPos > 0)
                {
                    HistPos--;
                    DisplayFolder = FolderHistory.ElementAt<string>(HistPos);
                }
            }
            catch (Exception ex) { HandleErr(ex, false); }
        }

        //Forward history
        public void ForwardCommand(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                // Moves only while there is an entry after HistPos; with three entries HistPos
                // reaches 2 at most.
                if (HistPos < FolderHistory.Count() - 1)
                {
                    HistPos++;
                    DisplayFolder = FolderHistory.ElementAt<string>(HistPos);
                }
            }
            catch (Exception ex) { HandleErr(ex, false); }
        }

        /// <summary>
        /// Back is enabled only when HistPos is past the first entry.
        /// </summary>
        public void BackCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            if (HistPos > 0 && FolderHistory.Count > 0)
                e.CanExecute = true;
            else e.CanExecute = false;
        }

        public void ForwardCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            if (HistPos < (FolderHistory.Count() - 1))
                e.CanExecute = true;
            else e.CanExecute = false;
        }

        public ICommand AddToFavoritesCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        // Creates the collection on first use and never adds the current folder
                        // twice.
                        if (FolderFavorites == null)
                            FolderFavorites = new ObservableCollection<string>() { _DisplayFolder };
                        else if (!FolderFavorites.Contains(_DisplayFolder))
                            FolderFavorites.Add(_DisplayFolder);
                    }
                };
            }
        }

        public ICommand RemoveFavoritesCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        if ((FolderFavorites != null) && (FolderFavorites.Contains(_DisplayFolder)))
                            FolderFavorites.Remove(_DisplayFolder);
                    }
                };
            }
        }

        public ICommand ClearSearchCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        // Clearing the term also marks the next search as new; refreshing the
                        // folder then replaces any search results with the folder's normal
                        // contents.
                        SearchTerm = "";
                        StatusMessage = "";
                        RefreshFolder();
                    }
                };
            }
        }

        public ICommand AddToSearchFavoritesCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        // Same pattern as the folder favorites, keyed on the current search term;
                        // since the command is always enabled, an empty term can be stored too.
                        if (SearchFavorites == null)
                            SearchFavorites = new ObservableCollection<string>() { _SearchTerm };
                        else if (!SearchFavorites.Contains(_SearchTerm))
                            SearchFavorites.Add(_SearchTerm);
                    }
                };
            }
        }

        public ICommand RemoveSearchFavoritesCommand
        {
            get
            {
                return new Simple.FileFunctions.SimpleCommand
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x =>
                    {
                        if ((SearchFavorites != null) && (SearchFavorites.Contains(_SearchTerm)))
                            SearchFavorites.Remove(_SearchTerm);

                    }
                };
            }
        }

        /// <summary>
        /// Writes folder favorites, search favorites and view settings in three independent blocks,
        /// so a failure in one is reported and the others still run. Only the last block calls
        /// Save, which persists every setting changed so far.
        /// </summary>
        public void SaveFavorites()
        {
            try
            {
                // A null or empty in-memory list leaves the stored list as it was; otherwise the
                // stored list is cleared and refilled in the same order.
                if (FolderFavorites != null && FolderFavorites.Count > 0)
                {
                    if (Properties.Settings.Default.Favorites == null) Properties.Settings.Default.Favorites = new StringCollection();
                    Properties.Settings.Default.Favorites.Clear();
                    foreach (string favorite in FolderFavorites)
                        Properties.Settings.Default.Favorites.Add(favorite);
                }
            }
            catch (Exception ex) { HandleErr(ex, true, "Save Folder Favorites"); }
            try
            {
                if (SearchFavorites != null && SearchFavorites.Count > 0)
                {
                    if (Properties.Settings.Default.Searches == null) Properties.Settings.Default.Searches = new StringCollection();
                    Properties.Settings.Default.Searches.Clear();
                    foreach (string favorite in SearchFavorites)
                        Properties.Settings.Default.Searches.Add(favorite);
                }
            }
            catch (Exception ex) { HandleErr(ex, true, "Save Search Favorites"); }
            try
            {
                Properties.Settings.Default.ThumbSizeFolder = ThumbSizeFolder;
                Properties.Settings.Default.ThumbSizePage = ThumbSizePage;
                // Zoom is stored as a float and the auto-zoom mode as its integer value; the WPF
                // line and fill colors go through GetDrawingColor to be stored as drawing colors.
                Properties.Settings.Default.Zoom = (float)ataViewer.Zoom;
                Properties.Settings.Default.ZoomMode = (int)ataViewer.AutoZoom;
                Properties.Settings.Default.AnnotationLineColor = GetDrawingColor(LineColor);
                Properties.Settings.Default.AnnotationFillColor = GetDrawingColor(FillColor);
                Properties.Settings.Default.AnnotationFontSize = FontSize;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex) { HandleErr(ex, true, "Save View Settings"); }
        }

        /// <summary>
        /// Appends the stored favorites and searches to the existing collections, which must
        /// already exist; a null collection throws and is reported through HandleErr. Nothing is
        /// cleared first, so calling this twice duplicates entries.
        /// </summary>
        public void LoadFavorites()
        {
            try
            {
                if (Properties.Settings.Default.Favorites != null)
                {
                    foreach (string favorite in Properties.Settings.Default.Favorites)
                        FolderFavorites.Add(favorite);
                }
            }
            catch (Exception ex) { HandleErr(ex, true, "Load Folder Favorites"); }
            try
            {
                if (Properties.Settings.Default.Searches != null)
                {
                    foreach (string favorite in Properties.Settings.Default.Searches)
                        SearchFavorites.Add(favorite);
                }
            }
            catch (Exception ex) { HandleErr(ex, true, "Load Search Favorites"); }
            try
            {
                ThumbSizeFolder = Properties.Settings.Default.ThumbSizeFolder;
                ThumbSizePage = Properties.Settings.Default.ThumbSizePage;

                // The saved zoom is applied only in manual mode, AutoZoomMode.None, and only when
                // positive; either way _PageZoom is synced to the viewer's zoom and announced.
                ataViewer.AutoZoom = (Atalasoft.Imaging.Wpf.AutoZoomMode)Properties.Settings.Default.ZoomMode;
                if (ataViewer.AutoZoom == Atalasoft.Imaging.Wpf.AutoZoomMode.None && Properties.Settings.Default.Zoom > 0)
                    ataViewer.Zoom = Properties.Settings.Default.Zoom;
                _PageZoom = ataViewer.Zoom;
                NotifyPropertyChanged("PageZoom");
            }
            catch (Exception ex) { HandleErr(ex, true, "Load View Settings"); }
        }

        /// <summary>
        /// Holds bare file names after RefreshFileList but full paths after a folder search; as
        /// plain auto properties these raise no notification when replaced.
        /// </summary>
        public ObservableCollection<string> CurrentFileList { get; set; }

        /// <summary>
        /// Visited folders in visiting order; HistPos marks the current one.
        /// </summary>
        public ObservableCollection<string> FolderHistory { get; set; }

        public ObservableCollection<string> FolderFavorites { get; set; }

        public ObservableCollection<string> SearchFavorites { get; set; }

        /// <summary>
        /// An assignment arriving while FolderLoading is set returns at once. Otherwise the PDF
        /// decoder is reset, clearing to empty tears down the thumbnails, and a new, accessible
        /// folder that differs ignoring case resets undo, redo and selection state, records
        /// history, and loads either an automatic search or the plain listing.
        /// </summary>
        public string DisplayFolder
        {
            get { return _DisplayFolder; }
            set
            {
                try
                {
                    if (FolderLoading) return;
                    Simple.FileFunctions.Diag.Verbose(String.Format("Display Folder " + Environment.NewLine + "Current: {0}" + Environment.NewLine + "New: {1}", _DisplayFolder, value));
                    using (new WaitCursor())
                    {
                        FolderLoading = true;
                        try
                        {
                            // Resets the registered PDF decoder before switching folders; any
                            // failure here is ignored.
                            AdvancedPdfDecoder PdfDecoder = (AdvancedPdfDecoder)Atalasoft.Imaging.Codec.RegisteredDecoders.GetDecoderFromType(typeof(AdvancedPdfDecoder));
                            PdfDecoder.Reset();
                        }
                        catch { }
                        //Clean out thumbnail subscription
                        if (value == String.Empty && !String.IsNullOrEmpty(_DisplayFolder) && !DisableUpdate)
                        {
                            if (ataThumbFolder != null)
                            {
                                ataThumbFolder.Items.Clear();
                                SetImageFolder(String.Empty);
                            }
                            if (CurrentFileList != null)
                                CurrentFileList.Clear();
                            _DisplayFolder = String.Empty;
                        }
                        //if the control is not visible, don't load the folder
                        if (!Controls.IsControlVisibleToUser(ataThumbFolder))
                        {
                            if (ataThumbFolder.Items.Count > 0)
                            {
                                SetImageFolder(String.Empty);
                                ataThumbFolder.Items.Clear();
                            }
                        }
                        else if (ataThumbFolder != null && !String.IsNullOrEmpty(_DisplayFolder))
                        {
                            try
                            {
                                // Reassigning the current folder reattaches it when the control
                                // shows a different folder. If ImageFolder is null, ToLower throws
                                // and the catch reattaches as well.
                                if (value.ToLower() == _DisplayFolder.ToLower() && ataThumbFolder.ImageFolder.ToLower() != _DisplayFolder.ToLower())
                                    SetImageFolder(_DisplayFolder);
                            }
                            catch { SetImageFolder(_DisplayFolder); }
                        }
                        // The comparison ignores case, so Scans and SCANS count as the same folder
                        // and trigger nothing. A null value throws here and is reported by
                        // HandleErr.
                        if (value.ToLower() != _DisplayFolder.ToLower() && !DisableUpdate && (FileFunctions.Folders.IsFolderAccessible(value)))
                        {
                            // Undo and redo files are deleted when the folder changes; deletion
                            // errors are not logged.
                            if (File.Exists(_UndoFile)) FileFunctions.Files.Delete(_UndoFile, true, LogErr: false);  //Removes the undo file and remaining undo files
                            if (File.Exists(_RedoFile)) FileFunctions.Files.Delete(_RedoFile, true, LogErr: false); //Removes the redo file
                            SelectEvenChecked = false;
                            SelectOddChecked = false;
                            SelectAllChecked = false;
                            _DisplayFolder = value;
                            // New folders are appended at the end. When HistPos points inside the
                            // list at a different entry, HistPos jumps to the new last entry and
                            // later entries are kept: A, B, C at HistPos 0, then visiting D, gives
                            // A, B, C, D with HistPos 3. When HistPos equals the count, as with an
                            // empty list and HistPos 0, the folder is appended without moving
                            // HistPos, which then points at it.
                            if (FolderHistory.Count > HistPos)
                            {
                                if (FolderHistory.ElementAt<string>(HistPos) != _DisplayFolder)
                                {
                                    FolderHistory.Add(_DisplayFolder);  //exists in middle of naviagion order
                                    HistPos = FolderHistory.Count() - 1;
                                }
                            }
                            else
                                FolderHistory.Add(_DisplayFolder);
                            //Refresh thumbs
                            ataThumbFolder.Asynchronous = true;
                            //set tree view 
                            if (FolderTree != null)
                                FolderTree.ExpandToFolder(_DisplayFolder);
                            // With automatic search on, outside text mode and with a term entered,
                            // the new folder is filled by a folder search instead of the plain
                            // listing.
                            if (_SearchAuto && !_SearchText && !String.IsNullOrEmpty(SearchTerm))
                                SearchExecute();
                            else
                            {
                                RefreshFileList();
                                if (Controls.IsControlVisibleToUser(ataThumbFolder))
                                    SetImageFolder(_DisplayFolder);
                            }
                            // The change notification is raised only on this path, when the folder
                            // really changed.
                            NotifyPropertyChanged("DisplayFolder");
                        }
                    }
                }
                catch (Exception ex) { HandleErr(ex, true); }
                finally
                {
                    // The loading flag is cleared on every exit, including the early return above.
                    FolderLoading = false;
                }
            }
        }
    
        /// <summary>
        /// Returns false instead of throwing when setting the thumbnail control's folder fails; the
        /// callers here ignore the result.
        /// </summary>
        public bool SetImageFolder(string folderPath)
        {
                try
                {
                    ataThumbFolder.ImageFolder = folderPath;
                    return true;
                }
                catch { return false; }
        }
        #endregion
    }

}
