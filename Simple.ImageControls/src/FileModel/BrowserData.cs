/*
 * Keeps the view-model state of an image and document browser and the logic that WPF command
 * bindings call, raising INotifyPropertyChanged so the UI can follow. It holds the thumbnail
 * views, annotation viewer and text and web panes, plus filter, paging, selection, OCR, print and
 * shutdown logic. Extension filters pass from the ExtensionFilter and TextFileExtension setters
 * through NormalizeExtensionFilter into ApplyExtensionFilter, which hands the result to the folder
 * thumbnail view. SetImageEditor must run before anything that reads the viewer or marshals work
 * through ProgressDispatcher. The mouse-up and selection-changed handlers share _lastSelHandled,
 * and the annotation and OCR editors are built lazily on first access.
 */
namespace Simple.ImageControls.FileModel
{
    using Atalasoft.Annotate;
    using Atalasoft.Annotate.Wpf;
    using Atalasoft.Imaging;
    using Atalasoft.Imaging.ImageProcessing.Geometry;
    using Atalasoft.Imaging.WinControls;
    using Atalasoft.Imaging.Wpf;
    using Microsoft.Win32;
    using Simple.ImageControls.Properties;
    using Simple.ControlLibrary;
    using Xceed.Wpf.AvalonDock.Layout;
    using Simple.FileFunctions;
    using Simple.FileEditor;
    using Simple.ScanControls.TWAIN;
    using Simple.ImageEdit;
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq.Expressions;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.Threading;
    using System.Collections.Generic;

    using Microsoft.Win32.SafeHandles;
    using Atalasoft.Imaging.Codec.Pdf;
    using System.Linq;
    using System.Data.Odbc;
    using Atalasoft.Imaging.Filters.ColorMatrix;
    using Atalasoft.Imaging.PdfDoc;
    using Window = System.Windows.Window;
    using Point = System.Windows.Point;
    using Color = System.Windows.Media.Color;
    using MessageBox = ControlLibrary.Dialogs;
    using Button = System.Windows.Controls.Button;
    using Atalasoft.Imaging.Codec;
    using Atalasoft.PdfDoc;

    public partial class BrowserData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name when anyone is subscribed. For the three names
        /// below it also makes WPF re-query every command's CanExecute, so buttons that depend on
        /// page or folder state enable or disable without waiting for the next input event.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
            //notify UI only for commands affected by these
            if (info == "PageNumber" || info == "PageCount" || info == "DisplayFolder")
            {
                CommandManager.InvalidateRequerySuggested();
            }

        }

        /// <summary>
        /// Stores the flag and, when the folder thumbnail view already exists, switches it between
        /// synchronous loading of every thumbnail and loading on demand. If the view is still null,
        /// only the flag is stored and the view is not updated by this setter.
        /// </summary>
        public bool PreLoadFolder
        {
            get { return _PreLoadFolder; }
            set
            {
                _PreLoadFolder = value;
                if (ataThumbFolder != null)
                {
                    if (value)
                    {
                        ataThumbFolder.LoadMethod = Atalasoft.Imaging.WinControls.ThumbLoadMethod.AutomaticSynchronous;
                    }
                    else
                    {
                        ataThumbFolder.LoadMethod = Atalasoft.Imaging.WinControls.ThumbLoadMethod.OnDemand;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as PreLoadFolder, applied to the page thumbnail view: true loads every page
        /// thumbnail up front, false loads them on demand.
        /// </summary>
        public bool PreLoadPage
        {
            get { return _PreLoadPage; }
            set
            {
                _PreLoadPage = value;
                if (ataThumbPage != null)
                {
                    if (value)
                    {
                        ataThumbPage.LoadMethod = Atalasoft.Imaging.WinControls.ThumbLoadMethod.AutomaticSynchronous;
                    }
                    else
                    {
                        ataThumbPage.LoadMethod = Atalasoft.Imaging.WinControls.ThumbLoadMethod.OnDemand;
                    }
                }
            }
        }

        /// <summary>
        /// The getter returns the filter after the text-file extension has been removed, which can
        /// differ from what was assigned. The setter normalizes the input into _ExtensionFilterRaw
        /// and re-applies it, so a later TextFileExtension change can still be computed from the
        /// untouched raw list.
        /// </summary>
        public string ExtensionFilter
        {
            get { return _ExtensionFilter; }
            set
            {
                _ExtensionFilterRaw = NormalizeExtensionFilter(value);
                ApplyExtensionFilter();
            }
        }

        // File extensions that are shown in the web viewer
        public string WebViewerFileTypes
        {
            get { return _WebViewerFileTypes; }
            // The value is normalized to the same "*.ext;*.ext" form used for the folder filter
            // before ShowInWebViewer matches against it.
            set { _WebViewerFileTypes = NormalizeExtensionFilter(value); }
        }

        /// <summary>
        /// An empty list means no file goes to the web viewer; otherwise the path's type is matched
        /// against the normalized list by FileTypes.IsInType.
        /// </summary>
        bool ShowInWebViewer(string filePath)
        {
            if (string.IsNullOrEmpty(_WebViewerFileTypes))
            {
                return false;
            }
            return FileFunctions.FileTypes.IsInType(filePath, _WebViewerFileTypes);
        }

        public string TextFileExtension
        {
            get { return _TextFileExtension; }
            set
            {
                // Reduces any spelling of one extension to a bare lower-case name, e.g. " *.TXT "
                // becomes "txt" and null becomes empty. The folder filter is then rebuilt so that
                // extension drops out of it.
                _TextFileExtension = (value ?? string.Empty).Trim().TrimStart('*', '.').ToLower();
                ApplyExtensionFilter();
            }
        }

        /// <summary>
        /// Turns a free-form list separated by ';' or ',' into lower-case "*.ext" globs joined by
        /// ';', dropping duplicates and keeping first-seen order. For example "PDF, .tif;*.jpg;pdf"
        /// splits into "pdf", " .tif", "*.jpg", "pdf" and returns "*.pdf;*.tif;*.jpg". Null, empty
        /// or whitespace-only input returns an empty string.
        /// </summary>
        static string NormalizeExtensionFilter(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            List<string> extensions = new List<string>();
            foreach (string part in value.ToLower().Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string extension = part.Trim();
                // A part made only of spaces, such as the middle of "pdf; ;tif", is empty after
                // trimming and is skipped.
                if (extension.Length == 0)
                {
                    continue;
                }
                // The bare wildcards "*" and "*.*" are kept as written, because prefixing them
                // would turn "*" into the meaningless "*.".
                if (extension != "*" && extension != "*.*")
                {
                    extension = "*." + extension.TrimStart('*', '.');
                }
                // The list comparison is case-sensitive, but everything was lower-cased above, so
                // "PDF" and "pdf" count as duplicates.
                if (!extensions.Contains(extension))
                {
                    extensions.Add(extension);
                }
            }
            return string.Join(";", extensions.ToArray());
        }

        /// <summary>
        /// Rebuilds the effective filter from the raw list each time, so clearing TextFileExtension
        /// brings its glob back. Example: a raw list of "*.pdf;*.txt" with text extension "txt"
        /// gives "*.pdf". The match is an exact string compare, which works because both sides were
        /// normalized to lower-case "*.ext" form.
        /// </summary>
        void ApplyExtensionFilter()
        {
            string filter = _ExtensionFilterRaw;
            if (!string.IsNullOrEmpty(_TextFileExtension))
            {
                string textGlob = "*." + _TextFileExtension;
                List<string> parts = new List<string>();
                foreach (string part in filter.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (part != textGlob)
                    {
                        parts.Add(part);
                    }
                }
                filter = string.Join(";", parts.ToArray());
            }
            _ExtensionFilter = filter;
            // Cached array form of the effective filter, rebuilt together with _ExtensionFilter so
            // the two never disagree.
            _ExtensionList = _ExtensionFilter.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // When the folder view is not yet assigned, only the fields are updated here.
            if (ataThumbFolder != null)
            {
                ataThumbFolder.ExtensionFilter = _ExtensionFilter;
            }
        }

        /// <summary>
        /// Reads false when no ribbon menu is attached. The setter forwards to the menu when there
        /// is one, and raises the change notification either way.
        /// </summary>
        public bool EnableAllFeatures
        {
            get
            {
                return Menu != null && Menu.EnableAllFeatures;
            }
            set
            {
                if (Menu != null)
                {
                    Menu.EnableAllFeatures = value;
                }
                PropertyChanged.Notify(() => this.EnableAllFeatures);
            }
        }

        /// <summary>
        /// The editor is created on first read and keeps the ataAnno, ataThumbPage and
        /// ataThumbFolder references those fields held at that moment. Reassigning the fields
        /// afterwards does not reach the existing editor, so the controls should be set before the
        /// first read.
        /// </summary>
        public ImageEdit.AnnoEditor annoEdit
        {
            get
            {
                if (_annoEdit == null)
                {
                    _annoEdit = new ImageEdit.AnnoEditor(ataAnno, ataThumbPage, ataThumbFolder, HandleErr);
                }
                return _annoEdit;
            }
        }

        /// <summary>
        /// Created once, but on every read the numbering and separator settings are copied from
        /// annoEdit. Because of that, reading this property also creates annoEdit if it does not
        /// exist yet.
        /// </summary>
        public OCREdit.OCREditor imgOCR
        {
            get
            {
                if (_imgOCR == null)
                {
                    _imgOCR = new OCREdit.OCREditor();
                }
                //make sure Properties are set correctly, as these are changed several times during execution
                _imgOCR.PageSeparator = annoEdit.PageSeparator;
                _imgOCR.FileSeparator = annoEdit.FileSeparator;
                _imgOCR.FileNumberLength = annoEdit.FileNumberLength;
                _imgOCR.NumberFirstFile = annoEdit.NumberFirstFile;
                return _imgOCR;
            }
        }

        /// <summary>
        /// Wires this object to the annotation viewer: the viewer and its inner image viewer are
        /// stored, the UI dispatcher is captured, and the annotation colours and font size are
        /// loaded from settings. Any exception is swallowed, so the steps after the failing one are
        /// skipped silently and fields already assigned keep their new values.
        /// </summary>
        public void SetImageEditor(AtalaAnnotationViewer ataUIEditor)
        {
            try
            {
                ataAnno = ataUIEditor;
                ataViewer = ataUIEditor.ImageViewer;
                //Initialize dispatcher - must be associated with the UI thread which contains the image editor being used
                ProgressDispatcher = ataAnno.Dispatcher;
                //get current settings
                FillColor = GetColor(Settings.Default.AnnotationFillColor);
                // The settings colours pass through GetColor, which keeps only red, green and
                // blue, so the loaded annotation colours are fully opaque.
                LineColor = GetColor(Settings.Default.AnnotationLineColor);
                FontSize = Settings.Default.AnnotationFontSize;
            }
            catch { }
        }

        /// <summary>
        /// Every error updates the status bar. A message box appears only when warn is true, and an
        /// empty or null title falls back to the generic one.
        /// </summary>
        public void HandleErr(Exception ex, bool warn, string title = "")
        {
            if (string.IsNullOrEmpty(title))
            {
                title = "Unexpected Error";
            }
            if (warn)
            {
                MessageBox.MsgBox(ex.Message, title, true);
            }
            StatusMessage = ex.Message;
        }

        /// <summary>
        /// Runs the action once after DelayMS milliseconds. The timer callback fires on a
        /// thread-pool thread, so the action is queued through ProgressDispatcher onto the UI
        /// thread, which requires SetImageEditor to have run. Holding the timer in DelayTimer keeps
        /// it referenced until it fires.
        /// </summary>
        public void DelayedRun(Action FunctionToRun, int DelayMS)
        {
            DelayTimer = new Timer((obj) =>
            {
                ProgressDispatcher.BeginInvoke(FunctionToRun);
            }, null, DelayMS, -1); //-1 prevents repetition
        }

        public BrowserData()
        {
            // The application name comes from an OEM lookup, with "SimpleView" passed as the
            // fallback argument.
            AppName = Reg32.GetOEMName("SimpleView");
            CurrentFileList = new ObservableCollection<string>();
            CurrentFileList.Clear();
            FolderHistory = new ObservableCollection<string>();
            FolderHistory.Clear();
            FolderFavorites = new ObservableCollection<string>();
            FolderFavorites.Clear();
            SearchFavorites = new ObservableCollection<string>();
            SearchFavorites.Clear();
            ProcessProgress = 0;
            // Assigning the default filter to itself routes it through the setter, so
            // _ExtensionFilterRaw is normalized and _ExtensionList, which starts out null, gets
            // built.
            ExtensionFilter = _ExtensionFilter;
            try
            {
                // The web viewer list is overridden only when the setting exists; a read failure
                // is logged as a warning and the built-in list is kept.
                if (Settings.Default.ShowInWebViewer != null)
                {
                    WebViewerFileTypes = Settings.Default.ShowInWebViewer;
                }
            }
            catch (Exception ex)
            {
                Diag.Warn($"Read ShowInWebViewer setting: {ex.Message}");
            }
        }

        /// <summary>
        /// Alpha is dropped and the result is opaque; e.g. a drawing colour of (128, 255, 0, 0)
        /// becomes opaque red. GetDrawingColor below carries alpha across.
        /// </summary>
        Color GetColor(System.Drawing.Color fromColor)
        {
            return Color.FromRgb(fromColor.R, fromColor.G, fromColor.B);
        }

        System.Drawing.Color GetDrawingColor(Color fromColor)
        {
            return System.Drawing.Color.FromArgb(fromColor.A, fromColor.R, fromColor.G, fromColor.B);
        }
        public event StartEventHandler StartEvent;

        public event FinishEventHandler FinishEvent;

        public event FileListUpdatedHandler FileListUpdated;

        public event SelectionRectDrawnHandler SelectionRectDrawn;
        public event OCRClickHandler OCRClickDone;
        public event OCRZoneChangedHandler OCRZoneChanged;

        public event FileChangedHandler FileChanged;

        public event PageChangedHandler PageChanged;
        public event ChangedEventHandler Changed;

        /// <summary>
        /// Acts only when a SelectionRectDrawn handler is attached, a selection actually exists,
        /// and this release has not been handled yet. The bounds are in image coordinates. On a
        /// page with text in OCR click mode, the text under the rectangle goes to OCRClickDone.
        /// Otherwise, including when no text is found, SelectionRectDrawn is raised, which the
        /// comments describe as zooming in.
        /// </summary>
        public void ataAnno_SelectionChanged(object sender, SelectionMouseToolChangedEventArgs e)
        {
            Diag.Verbose("Selection Rectangle Changed");
            if (SelectionRectDrawn != null)
            {
                // _lastSelHandled is set here and cleared in ataAnno_MouseUp, limiting this work
                // to one run per mouse release even though the event fires more than once.
                if (!_lastSelHandled && SelectionDrawn())
                {
                    _lastSelHandled = true;
                    //get location of selected rectangle expressed in image coordinates
                    System.Windows.Rect CropRect = ataViewer.MouseTool.Bounds;
                    Diag.Verbose($"X: {CropRect.X} Y: {CropRect.Y} W: {CropRect.Width} H: {CropRect.Height} Zoom: {ataViewer.Zoom} ScrollX: {ataViewer.ScrollPosition.X}, ScrollY: {ataViewer.ScrollPosition.Y}");
                    // Casting truncates toward zero, so a bound of 10.7 is stored as 10 in the
                    // public selection fields.
                    SelX = (int)CropRect.X;
                    SelY = (int)CropRect.Y;
                    SelWidth = (int)CropRect.Width;
                    SelHeight = (int)CropRect.Height;
                    if (_PageHasText)
                    {
                        //text exists under selection, try to retreive it
                        if (OCRClickMode)
                        {
                            // _PageNumber is one-based while the text lookup takes a zero-based
                            // page index, so page 3 is looked up as index 2.
                            string SelText = annoEdit.GetPDFTextRect(_DisplayFile, _PageNumber - 1, CropRect, ataViewer.Image.Resolution); //CropRect may be fractional but this is OK
                            if (SelText.Length > 0)
                            {
                                StatusMessage = SelText.Replace(Environment.NewLine, " ");
                                // Line breaks are flattened to spaces and the status is cut to at
                                // most 35 characters; a 50-character result shows only its first
                                // 35.
                                StatusMessage = StatusMessage.Substring(0, Math.Min(StatusMessage.Length, 35)); //35 should fit
                                if (!OCRClickMode)
                                {
                                    StatusMessage += " copied to clipboard";
                                    System.Windows.Clipboard.SetText(SelText);
                                }
                                else
                                {
                                    OCRClickDone(SelText);
                                }
                            }
                            else
                            {
                                // the selection was a rectangle, but no text was found inside it - so zoom in instead
                                SelectionRectDrawn();
                            }
                        }
                        else
                        {
                            SelectionRectDrawn();
                        }
                    }
                    else
                    {
                        //no text, just zoom in
                        SelectionRectDrawn();
                        // Zooming changes the viewer's mouse tool, so in OCR click mode a fresh
                        // selection tool is installed. This handler is attached to it again,
                        // because without that no further selection events would reach this code.
                        if (OCRClickMode)
                        {
                            //after zooming, return to OCR click mode
                            SelectionMouseTool MouseTool = new SelectionMouseTool();
                            MouseTool.SelectionChanged += ataAnno_SelectionChanged;
                            ataViewer.MouseTool = MouseTool;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the once-per-release guard first, so the next selection can be handled. In OCR
        /// click mode, when no rectangle was drawn and the click landed on the image viewer, the
        /// click point is converted to image coordinates and passed to OCRClick, along with whether
        /// left Shift is held.
        /// </summary>
        public void ataAnno_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _lastSelHandled = false;
            Diag.Verbose("MouseUp Selection:" + (SelectionDrawn()) + " OCRClickMode:" + OCRClickMode);
            // The click target is identified by its runtime type name, so the checks below match
            // any element whose type name contains "AtalaImageViewer".
            Type ControlType = e.MouseDevice.DirectlyOver.GetType();
            if (!SelectionDrawn() && OCRClickMode) //if selection is drawn the below will interfere with selection
            {
                Diag.Verbose("Control Type: " + ControlType.ToString());
                if (ControlType.ToString().Contains("AtalaImageViewer"))
                {
                    Point Image = AtaFunctions.GetImageCoordinates(e, ataAnno.ImageViewer);
                    OCRClick((int)Image.X, (int)Image.Y, Keyboard.IsKeyDown(Key.LeftShift));
                }
            }
            //Reacreate the annotation tool if needed, this will not happen unless the user clicks
            //on a new Anno after already drawing one, not sure why this happens
            try
            {
                // With MultiAnnotations on, clicking the image re-runs the command for the last
                // annotation type, so the same tool stays armed for the next shape. Any exception
                // here is swallowed.
                if (MultiAnnotations && _lastAnno != AnnoType.None && ControlType.ToString().Contains("AtalaImageViewer"))
                {
                    // Each AnnoType listed maps to its own command; a type without a case arms
                    // nothing.
                    switch (_lastAnno)
                    {
                        case AnnoType.Callout:
                            CalloutCommand.Execute(null);
                            break;
                        case AnnoType.Ellipse:
                            EllipseCommand.Execute(null);
                            break;
                        case AnnoType.EmbeddedImage:
                            EmbeddedImageCommand.Execute(null);
                            break;
                        case AnnoType.Freehand:
                            FreehandCommand.Execute(null);
                            break;
                        case AnnoType.Line:
                            LineCommand.Execute(null);
                            break;
                        case AnnoType.Lines:
                            LinesCommand.Execute(null);
                            break;
                        case AnnoType.PdfLine:
                            PDFLineCommand.Execute(null);
                            break;
                        case AnnoType.PdfMarkup:
                            PDFMarkupCommand.Execute(null);
                            break;
                        case AnnoType.Polygon:
                            PolygonCommand.Execute(null);
                            break;
                        case AnnoType.Rectangle:
                            RectangleCommand.Execute(null);
                            break;
                        case AnnoType.ReferencedImage:
                            ReferencedImageCommand.Execute(null);
                            break;
                        case AnnoType.RubberStamp:
                            RubberStampCommand.Execute(null);
                            break;
                        case AnnoType.Text:
                            TextCommand.Execute(null);
                            break;
                    }
                }
            }
            catch { }
        }

        #region Commands

        //Simple commands
        public void PrintCommand(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
               
                //more complicated than could be done with Wpf XPS reports, we need to convert pages to an ImagePageCollection and use the
                //ImagePageDocument object which allows "fit to page" options
                string Prompt;
                // _OpOnFiles decides the scope. In file mode whole files are printed, otherwise
                // the selected pages of the current file.
                if (_OpOnFiles)
                {
                    Prompt = "All pages in each selected file";
                }
                else
                {
                    Prompt = "All selected pages in the current file";
                }
                if (ControlLibrary.Dialogs.MsgBoxYesNo(Prompt + " will be printed. Continue?", "Print Documents"))
                {
                    StatusMessage = "Loading Pages to Print";
                    ThumbnailView ThumbView;
                    // When no page thumbnails are selected, the folder view is used even in page
                    // mode, and the second argument tells the collection builder to take every
                    // page of the selected files.
                    if (_OpOnFiles || ataThumbPage.SelectedItems.Count == 0)
                    {
                        ThumbView = ataThumbFolder;
                    }
                    else
                    {
                        ThumbView = ataThumbPage;
                    }
                    // The using blocks dispose the page collection and print document after Print
                    // returns or after the dialog is cancelled.
                    using (ImageCollection ICol = ThumbnailEdit.SelectedPagesToCollection(ThumbView, _OpOnFiles || ataThumbPage.SelectedItems.Count == 0))
                    {
                        using (ImagePrintDocument doc = new ImagePrintDocument(ICol))
                        {
                            System.Windows.Forms.PrintDialog pDialog = new System.Windows.Forms.PrintDialog();
                            pDialog.AllowSomePages = false; //true causes an error on return, even if not needed
                            StatusMessage = "";
                            if (pDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                doc.ScaleMode = PrintScaleMode.FitToMargins;
                                // The chosen end page is copied to _PrintMax before printing
                                // starts.
                                _PrintMax = pDialog.PrinterSettings.ToPage;
                                doc.PrinterSettings = pDialog.PrinterSettings;
                                pDialog.Document = doc;
                                doc.Print();
                            }
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                HandleErr(ex, true);
            }
        }

        public void SaveCommand(object target, ExecutedRoutedEventArgs e)
        {
            Save(false, false, false);
        }

        public void OpenCommand(object target, ExecutedRoutedEventArgs e)
        {
            OpenImageInDefaultApp(_DisplayFile);
        }

        /// <summary>
        /// When called as a command (either argument non-null), the user can cancel during
        /// background processing and is offered a save. A call with both null skips those prompts
        /// and goes straight to cleanup. Cleanup then saves favourites, closes the scanner,
        /// disposes the OCR editor, and deletes the undo and redo files.
        /// </summary>
        public void Exit(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (target != null || e != null)
                {
                    if (ProcessingInBackground && !ControlLibrary.Dialogs.MsgBoxYesNo("Please wait for processing to complete before closing the program. Failing to do so could result in loss of files! Are you sure?", "Processing in Progress"))
                    {
                        return;
                    }
                    SavePrompt();
                }
                SaveFavorites();
                ScanClose();
                // The field is tested rather than the property, because reading imgOCR would
                // create an editor just to dispose it.
                if (_imgOCR != null)
                {
                    imgOCR.Dispose();
                }
                if (File.Exists(_UndoFile))
                {
                    File.Delete(_UndoFile);
                }
                if (File.Exists(_RedoFile))
                {
                    File.Delete(_RedoFile);
                }
                TempFile = "";
            }
            catch (Exception ex)
            {
                HandleErr(ex, true, "Viewer Shutdown");
            }
            //shutdown application if it exists (not created when UI is made into Wpf control for inclusion in another app)
            if (Application.Current != null && !WpfHost.IsHosted)
            {
                Application.Current.Shutdown();
            }
        }
        /// <summary>
        /// Opens the help page through the shell's default handler; any failure is reported in a
        /// message box titled for the help file.
        /// </summary>
        public void HelpCommand(object target, ExecutedRoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://help.example/wiki/index.php?title=SimpleView");
            }
            catch (Exception ex)
            {
                HandleErr(ex, true, "Cannot Open Help File");
            }
        }

        #endregion

        #region Command Enabled Functions
        //enabled / disabled commands
        public void ImageDisplayCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            if (ImageDisplayed())
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
            }
        }
        public void SaveCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            // Modified is true only while an image is displayed and either annotations or page
            // order have changed.
            if (Modified)
            {
                e.CanExecute = true;   //save if anything changed that Pg Editor doesn't handle
            }
            else
            {
                e.CanExecute = false;
            }
        }

        public bool Modified
        {
            get
            {
                return ImageDisplayed() && (_annotationChanged || _PageOrderChanged);
            }
        }

        /// <summary>
        /// Checks run in priority order: an active scan always disables deletion, then a displayed
        /// image or an existing display file enables it.
        /// </summary>
        public void DeleteCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            if (_scanning)
            {
                e.CanExecute = false;
            }
            else if (ImageDisplayed())
            {
                e.CanExecute = true;
            }
            else if (File.Exists(_DisplayFile))
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
            }
        }
        #endregion

        public void DeleteCommand(object target, ExecutedRoutedEventArgs e)
        {
            DeleteSelected(!OpOnPages, false, null);
        }

        #region Variables

        //controls
        public ThumbnailView ataThumbPage;
        public FolderThumbnailView ataThumbFolder;
        public AtalaAnnotationViewer ataAnno;
        public AtalaImageViewer ataViewer;
        public WebViewer pageText;
        SimpleTextBox _pageTextBox;
        /// <summary>
        /// Each non-null assignment subscribes to the box's visibility changes, so TextViewerShown
        /// runs whenever the box becomes visible and not when it is hidden.
        /// </summary>
        public SimpleTextBox pageTextBox
        {
            get { return _pageTextBox; }
            set
            {
                _pageTextBox = value;
                if (_pageTextBox != null)
                {
                    _pageTextBox.IsVisibleChanged += (s, e) =>
                    {
                        if (_pageTextBox.IsVisible)
                        {
                            TextViewerShown();
                        }
                    };
                }
            }
        }

        public FileList ataFiles;

        bool _PreLoadFolder;
        bool _PreLoadPage;
        string[] _ExtensionList;

        /// <summary>
        /// The default effective filter; it starts equal to the raw list below, and the constructor
        /// re-applies it through the ExtensionFilter setter.
        /// </summary>
        string _ExtensionFilter = "*.bmp;*.dib;*.gif;*.jpg;*.jpeg;*.jpe;*.jfif;*.png;*.pcx;*.tif;*.tiff;*.omr;*.wmf;*.emf;*.psd;*.tla;*.tga;*.wbmp;*.pcd;*.pnm;*.pbm;*.pgm;*.ppm;*.jp2;*.j2k;*.jpc;*.jpf;*.jpx;*.heif;*.heic;*.hif;*.webp;*.raw;*.dng;*.cr2;*.cr3;*.crw;*.nef;*.nrw;*.arw;*.srf;*.sr2;*.raf;*.orf;*.rw2;*.pef;*.srw;*.dcr;*.kdc;*.mrw;*.x3f;*.3fr;*.mef;*.mos;*.erf;*.rwl;*.gpr;*.dcm;*.dwg;*.dxf;*.pdf;*.xps;*.doc;*.docx;*.docm;*.dot;*.dotx;*.rtf;*.xls;*.xlsx;*.xlsm;*.xlt;*.xltx;*.ppt;*.pptx;*.pptm;*.pps;*.ppsx;*.vsd;*.vsdx;*.mpp;*.msg;*.eml;*.htm;*.html;*.txt;*.csv;*.json;*.xml";
        /// <summary>
        /// The normalized list before the text-file extension is removed; ApplyExtensionFilter
        /// always starts from this value.
        /// </summary>
        string _ExtensionFilterRaw = "*.bmp;*.dib;*.gif;*.jpg;*.jpeg;*.jpe;*.jfif;*.png;*.pcx;*.tif;*.tiff;*.omr;*.wmf;*.emf;*.psd;*.tla;*.tga;*.wbmp;*.pcd;*.pnm;*.pbm;*.pgm;*.ppm;*.jp2;*.j2k;*.jpc;*.jpf;*.jpx;*.heif;*.heic;*.hif;*.webp;*.raw;*.dng;*.cr2;*.cr3;*.crw;*.nef;*.nrw;*.arw;*.srf;*.sr2;*.raf;*.orf;*.rw2;*.pef;*.srw;*.dcr;*.kdc;*.mrw;*.x3f;*.3fr;*.mef;*.mos;*.erf;*.rwl;*.gpr;*.dcm;*.dwg;*.dxf;*.pdf;*.xps;*.doc;*.docx;*.docm;*.dot;*.dotx;*.rtf;*.xls;*.xlsx;*.xlsm;*.xlt;*.xltx;*.ppt;*.pptx;*.pptm;*.pps;*.ppsx;*.vsd;*.vsdx;*.mpp;*.msg;*.eml;*.htm;*.html;*.txt;*.csv;*.json;*.xml";
        string _TextFileExtension = string.Empty;
        /// <summary>
        /// NormalizeExtensionFilter is static, so it can run in this field initializer, and the
        /// default list is stored in normalized form.
        /// </summary>
        string _WebViewerFileTypes = NormalizeExtensionFilter("*.htm;*.html;*.asp;*.aspx;*.php;*.odt;*.ods;*.odp;*.odg;*.odf;*.txt;*.csv;*.tsv;*.idx;*.log;*.aud;*.xml;*.json");

        public bool OCREnabled = false;

        //this can be set externally to enable or disable full page OCR (limited pages only) functionality
        public bool TrialMode = false;
        public bool FineReaderLicensed = true;

        public FileFramePair[] SelectedPages;

        public string AppName;

        //FileBase Editors
        private ImageEdit.AnnoEditor _annoEdit;

        private OCREdit.OCREditor _imgOCR;
        public ImageEditor imgEdit;

        //temp print file is something to use with fake DisplaySource so it can always be deleted when appropriate, even on cancel
        string _PrintFile = string.Empty;

        public RibbonMenu Menu;

        public FolderBrowser FolderTree;

        //Misc
        Timer DelayTimer;
        public int SelWidth, SelHeight, SelX, SelY;

        bool _lastSelHandled; //must handle every other firing

        int _PrintMax;   //this is used incorrectly by the Print objects

        //commands - defined internally
        ICommand _deleteFilesCommand;
        ICommand _deletePagesCommand;
        ICommand _renameCommand;
        ICommand _emailCommand;
        ICommand _emailPagesCommand;
        ICommand _clearSelectionCommand;

        bool _CutNotCopy;
        public PageSelection pagesSelected;
        DataObject pageData;

        //Image Data - set internally to reduce display time of UI
        int _PageResolutionX;
        int _PageResolutionY;
        int _ColorBitsPerPixel;
        int _PixelWidth;
        int _PixelHeight;
        int _renderResolution = 96;
        int _saveResolution = 300;
        string _PageWidth = "0";
        string _PageHeight = "0";
        string _PageCompression = string.Empty;

        string _UndoFile = string.Empty;
        string _UndoRestoreFile = string.Empty;
        string _RedoFile = string.Empty;
        bool _UndoEnabled = true;

        Timer StatusTimer;
        Stopwatch ThumbnailClock = new Stopwatch();

        //Long-running operation control
        string[] _filesToProcess;

        bool _ProcessingInBackground;
        string _fileBeingProcessed = string.Empty;
        bool _CancelClicked;
        int _ProcessProgress;
        int _ProgressMax = 100;

        public Dispatcher ProgressDispatcher;
        string _StatusMessage;
        string _StatusFile;

        //Folder Navigation
        bool _SelectionButtonEnabled = true;

        //Search - auto and regX always selected, these can only be selected through regular expressions as advanced characters are required.
        bool _SearchName = true;

        Boolean _SearchRegEx;
        private bool _SearchAuto;   //both match on point or seq

        private bool _SearchText;
        bool _newSearch = true;
        string _SearchTerm = string.Empty;

        bool _SearchPath = true;
        bool _SearchSubs = true;

        int[] _SelectedThumbs;

        public int HistPos;
        public bool DisableUpdate;
        public bool FolderLoading;
        int _ThumbSizeFolder = 200;
        int _ThumbSizePage = 200;

        string _DisplayFolder = string.Empty;
        string _DisplayFile = string.Empty;

        bool _NativePDFPage;
        bool _PageHasText;
        string _tempFile;
        int _FileNumber;
        int _lastThumbIndex = -1;
        bool _OpOnPages = true;
        bool _OpOnFiles;
        /// <summary>
        /// One-based page number; the selection handler subtracts 1 where a zero-based page index
        /// is needed.
        /// </summary>
        int _PageNumber = 1;
        int _PageCount = 1;
        bool _PageOrderChanged;
        /// <summary>
        /// Read from settings once, when the object is constructed.
        /// </summary>
        bool _AutoFixPDF = Settings.Default.AutoFixPDF;
        bool _AutoFixDialog;
        string _tempFolderPath = Simple.FileFunctions.Folders.TempFolderPath("Example Vendor");
        string _deferredImageFile;
        int _deferredImagePage = 1;

        string _deferredTextFile;
        int _deferredTextPage = 1;
        bool _deferredTextIsSource;
        FileTypes.DocFileTypes _DisplayFileType = FileTypes.DocFileTypes.OtherFile;
        #endregion

        #region Layout Panes
        bool _selectPaneForDocument;  //focus one pane at the start or each new document

        public LayoutAnchorable PaneFile;

        public LayoutAnchorable PanePage;
        public LayoutAnchorable PaneImage;
        public LayoutAnchorable PaneText;
        public LayoutAnchorable PaneWeb;
        #endregion

        #region Toolbar Settings
        bool _PaneFileOn = true;
        bool _PanePageOn = true;
        bool _PaneImageOn = true;
        bool _PaneTextOn;
        bool _SelectEvenChecked;
        bool _SelectOddChecked;
        bool _SelectAllChecked;
        bool _SelectSameResolutionChecked;
        bool _SelectDiffResolutionChecked;
        bool _SelectSameColorChecked;
        bool _SelectDiffColorChecked;
        #endregion

        #region Scanning
        TWAINScan _twain;
        bool _scanning;

        ICommand _scanNewCommand;
        ICommand _scanBatchCommand;
        ICommand _scanInsertCommand;
        ICommand _scanAppendCommand;
        ICommand _scanSelectCommand;
        ICommand _rescanCommand;
        #endregion

        #region OCR Variables
        bool _OCRClickMode;
        bool _OCRClickAppend;
        string _OCRClickResult = string.Empty;
        /// <summary>
        /// False unless the licence flag is set and the engine reports as installed; an exception
        /// from the install check also yields false.
        /// </summary>
        public bool FineReaderAvailable
        {
            get
            {
                try
                {
                    return FineReaderLicensed && OCREdit.OCREditor.EngineInstalled(OCREdit.OCREngines.FineReader);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses the engine stored in settings, but falls back to SimpleOCR when FineReader is
        /// chosen and unavailable; any other stored engine is returned without checking.
        /// </summary>
        public OCREdit.OCREngines EffectiveOCREngine
        {
            get
            {
                OCREdit.OCREngines Engine = (OCREdit.OCREngines)Settings.Default.OCREngine;
                if (Engine == OCREdit.OCREngines.FineReader && !FineReaderAvailable)
                {
                    return OCREdit.OCREngines.SimpleOCR;
                }
                return Engine;
            }
        }

        public delegate void ClickInternalActionHandler();

        #endregion

        #region Tool Commands
        ICommand _cancelCommand;
        ICommand _rotateRightCommand;
        ICommand _rotate180Command;
        ICommand _rotateLeftCommand;
        ICommand _deskewCommand;
        ICommand _holePunchRemoveCommand;
        ICommand _despeckleCommand;
        ICommand _blackBorderCommand;
        ICommand _invertCommand;
        ICommand _flipHorizontalCommand;
        ICommand _flipVerticalCommand;
        ICommand _resampleDPICommand;
        ICommand _resample200Command;
        ICommand _resample300Command;
        ICommand _convertBWCommand;
        ICommand _cropCommand;
        ICommand _fixPDFCommand;
        ICommand _barcodeCommand;
        ICommand _mergeCommand;
        ICommand _splitSingleCommand;
        ICommand _split100Command;
        ICommand _splitSelectionCommand;
        ICommand _splitCustomCommand;
        ICommand _split2Command;
        ICommand _exportCommand;
        ICommand _convertCommand;
        ICommand _ocrCommand;
        ICommand _ocrToTextCommand;
        ICommand _ocrSimpleCommand;
        ICommand _ocrTesseractCommand;
        ICommand _ocrFineReaderCommand;
        ICommand _ocrSettingsCommand;
        ICommand _detectBlankCommand;
        ICommand _detectAnnoCommand;
        ICommand _convertPDFCommand;
        ICommand _convertPDFTextCommand;
        ICommand _convertTIFFCommand;
        ICommand _convertTIFFBWCommand;
        ICommand _convertTIFFTextCommand;
        ICommand _convertTextCommand;
        #endregion

        #region Other
        double _PageZoom = 1.0D;

        //Annotations
        Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        /// <summary>
        /// These defaults hold only until SetImageEditor loads the colours and font size from
        /// settings.
        /// </summary>
        Color _LineColor = Colors.Black;
        Color _FillColor = Colors.Yellow;
        int _FontSize = 24;
        bool _ShowAnnotations = true;
        AnnoType _lastAnno = AnnoType.None;
        bool _AnnotationPrompt = true;

        Atalasoft.Annotate.Pdf.PdfMarkupType _PdfMarkup;
        bool _mirroredTextEditing;
        bool _rotatedTextEditing;
        bool _annotationChanged;
        bool _AutoBurnAnnotations;
        public bool AutoSaveAnnotations;
        bool _MultiAnnotations;

        string _RubberStampText = "RECEIVED";

        #endregion

        #region Mouse Modes

        bool _MouseNone = true;

        bool _MouseZoom;

        bool _MousePan;
        bool _MouseSelect;

        bool _DoubleDelete;

        bool _DoubleProcess;

        #endregion Mouse Modes
    }
}
