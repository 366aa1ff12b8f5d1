/*
 * Connects the viewer's toolbar and menu bindings to the image viewer, the thumbnail lists and the
 * background editing helpers. The mouse-mode flags are mutually exclusive, and each one installs
 * its own viewer mouse tool. Paging and zoom commands act directly on the viewer. Convert, export,
 * barcode and image-processing actions first check EnableAllFeatures, then do their work on STA
 * threads that report through StartTimer and StopTimer. Image edits go through ProcessCommand,
 * which blocks re-entry, saves an undo copy and then applies the command either to the selected
 * files or to the selected pages.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.Drawing;
using Atalasoft.Imaging.AdvancedDocClean.Document;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Channels;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.Imaging.ImageProcessing.Filters;
using Atalasoft.Imaging.ImageProcessing.Transforms;
using Atalasoft.Imaging.Wpf;
using Microsoft.Win32;
using Simple.BarcodeEdit;
using Simple.ControlLibrary;
using Simple.FileEditor;
using Simple.FileFunctions;
using Simple.ImageEdit;
using Simple.PDFEdit;
using Simple.ScanControls;
using Simple.Settings;
using Simple.ImageControls;
using Simple.ImageControls.Properties;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Application = System.Windows.Application;
using Panel = System.Windows.Controls.Panel;

namespace Simple.ImageControls.FileModel
{
   public partial class BrowserData : INotifyPropertyChanged
   {
      #region Binding Elements

      /// <summary>
      /// Turning this on replaces the viewer's mouse tool with a zoom tool. Turning it off leaves
      /// the current tool in place, so another mode has to be set to change the tool.
      /// </summary>
      public bool MouseZoom
      {
         get { return _MouseZoom; }
         set
         {
            // The equality check keeps the sibling setters from looping. When MousePan or
            // MouseSelect sets this to false, nothing further happens unless the flag was true,
            // and even then the setter only stores the value and raises a notification.
            if (value != _MouseZoom)
            {
               _MouseZoom = value;

               if (value)
               {
                  // Zoom, pan and select are one choice: turning one on turns the others off.
                  MousePan = MouseSelect = false;
                  // The left button zooms in, and AutoZoomSelection zooms to a dragged rectangle.
                  ataViewer.MouseTool = new ZoomMouseTool(0.2, true, true, MouseToolBehavior.None, null, Colors.White, null, true) {LeftButtonTool = ZoomToolMode.ZoomIn, AutoZoomSelection = true};
                  // Leaving annotation mode here keeps a later annotation command from assuming
                  // its annotation tool is still active.
                  _lastAnno = AnnoType.None;
               }

               NotifyPropertyChanged("MouseZoom");
            }
         }
      }

      public bool MousePan
      {
         get { return _MousePan; }
         set
         {
            if (value != _MousePan)
            {
               _MousePan = value;
               if (value)
               {
                  // Each assignment goes through the other setter, so each cleared flag raises its
                  // own change notification.
                  MouseZoom = MouseSelect = false;
                  _lastAnno = AnnoType.None;
                  ataViewer.MouseTool = new PanningMouseTool();
               }

               NotifyPropertyChanged("MousePan");
            }
         }
      }

      public bool MouseSelect
      {
         get { return _MouseSelect; }
         set
         {
            if (value != _MouseSelect)
            {
               _MouseSelect = value;
               if (value)
               {
                  MouseZoom = MousePan = false;
                  _lastAnno = AnnoType.None;

                  // A new selection tool is built on every switch. Its SelectionChanged event is
                  // wired to ataAnno_SelectionChanged so that drawing a rectangle updates the
                  // state CropCommand checks through SelectionDrawn.
                  var mouseSelect = new SelectionMouseTool();
                  mouseSelect.SelectionChanged += ataAnno_SelectionChanged;
                  ataViewer.MouseTool = mouseSelect;
               }
               NotifyPropertyChanged("MouseSelect");
            }
         }
      }
      #endregion

      #region Image Command Controls

      /// <summary>
      /// Page numbers run from 1 to _PageCount. With 5 pages, Next is enabled on pages 1 through 4,
      /// and from page 4 it moves to 5.
      /// </summary>
      public ICommand PageNextCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => _PageNumber < _PageCount,
               ExecuteDelegate = x => { PageNumber = PageNumber + 1; }
            };
         }
      }

      public ICommand PageBackCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => _PageNumber > 1,
               ExecuteDelegate = x => { PageNumber = PageNumber - 1; }
            };
         }
      }

      public ICommand PageFirstCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => _PageNumber > 1,
               ExecuteDelegate = x => { PageNumber = 1; }
            };
         }
      }

      public ICommand PageLastCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => _PageNumber < _PageCount,
               ExecuteDelegate = x => { PageNumber = PageCount; }
            };
         }
      }

      /// <summary>
      /// Reloads the "default" layout into imgEdit. Any failure is swallowed, so a missing layout
      /// leaves the current arrangement as it is.
      /// </summary>
      public ICommand RestoreLayoutCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => true,
               ExecuteDelegate = x =>
               {
                  try
                  {
                     if (imgEdit != null)
                     {
                        imgEdit.LoadLayout("default");
                     }
                  }
                  catch {}
               }
            };
         }
      }

      /// <summary>
      /// When null, AppSettingsCommand falls back to this library's own Settings.Default.
      /// </summary>
      public ApplicationSettingsBase HostSettings { get; set; } = null;
      public string HostSettingsTitle { get; set; } = null;

      /// <summary>
      /// Owner is picked in this order: the active visible window other than dlg, then the first
      /// visible one, then a visible MainWindow, then the window hosting imgEdit. If none fits, the
      /// native foreground window becomes the owner through interop. If there is no foreground
      /// window either, the dialog is shown in the taskbar so it can still be reached.
      /// </summary>
      private void SetDialogOwner(Window dlg)
      {
         try
         {
            Window owner = null;
            if (System.Windows.Application.Current != null)
            {
               foreach (Window w in System.Windows.Application.Current.Windows)
               {
                  // Skipping dlg itself keeps the dialog from becoming its own owner, which WPF
                  // rejects.
                  if (!ReferenceEquals(w, dlg) && w.IsVisible)
                  {
                     if (w.IsActive) { owner = w; break; }
                     // The first visible window is kept only as a fallback; the loop keeps
                     // scanning in case a later window is active.
                     if (owner == null) { owner = w; }
                  }
               }
               if (owner == null && System.Windows.Application.Current.MainWindow != null &&
                   !ReferenceEquals(System.Windows.Application.Current.MainWindow, dlg) &&
                   System.Windows.Application.Current.MainWindow.IsVisible)
               {
                  owner = System.Windows.Application.Current.MainWindow;
               }
            }
            if (owner == null && imgEdit != null)
            {
               Window imgOwner = Window.GetWindow(imgEdit);
               if (imgOwner != null && !ReferenceEquals(imgOwner, dlg) && imgOwner.IsVisible)
               {
                  owner = imgOwner;
               }
            }
            if (owner != null)
            {
               dlg.Owner = owner;
               return;
            }
            IntPtr hostWnd = ApplicationInfo.GetForegroundWindow();
            if (hostWnd != IntPtr.Zero)
            {
               // WindowInteropHelper can set a raw HWND as owner, which is needed when the host
               // isn't a WPF window of this application.
               new WindowInteropHelper(dlg).Owner = hostWnd;
            }
            else
            {
               dlg.ShowInTaskbar = true;
            }
         }
         catch (Exception ex)
         {
            // Failing to set an owner is only logged; the caller still shows the dialog, just
            // without an owner.
            Diag.Warn(String.Format("Set dialog owner: {0}", ex.Message));
         }
      }

      public ICommand AppSettingsCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => true,
               ExecuteDelegate = x =>
               {
                  try
                  {
                     ApplicationSettingsBase hostBase = HostSettings;
                     if (hostBase == null) { hostBase = Simple.ImageControls.Properties.Settings.Default; }
                     var title = HostSettingsTitle;
                     if (String.IsNullOrEmpty(title))
                     {
                        // With AppName empty the title becomes "Viewer Settings"; with AppName
                        // "Scan" it becomes "Scan Settings".
                        title = (String.IsNullOrEmpty(AppName) ? "Viewer" : AppName) + " Settings";
                     }
                     // The host settings and this library's settings are both handed to the
                     // dialog, so one dialog edits both.
                     var appSettings = new SettingsDialog(hostBase, title, Simple.ImageControls.Properties.Settings.Default);
                     SetDialogOwner(appSettings);
                     appSettings.ShowDialog();
                  }
                  catch (Exception ex)
                  {
                     HandleErr(ex, true, "Settings");
                  }
               }
            };
         }
      }

      #region Image Zoom Controls

      public ICommand ZoomInCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => ImageDisplayed(),
               ExecuteDelegate = x =>
               {
                  try
                  {
                     // The zoom changes in fixed steps of 0.1, so 1.0 goes to 1.1. The result is
                     // written to _PageZoom instead of PageZoom so that the setter's logarithmic
                     // mapping is not applied to it.
                     ataViewer.Zoom += 0.1;
                     _PageZoom = ataViewer.Zoom;
                     NotifyPropertyChanged("PageZoom");
                  }
                  catch {}
               }
            };
         }
      }

      public ICommand ZoomOutCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => ImageDisplayed(),
               ExecuteDelegate = x =>
               {
                  try
                  {
                     // The zoom falls by 0.1 per click. The exception is swallowed, so a zoom the
                     // viewer refuses does nothing.
                     ataViewer.Zoom -= 0.1;
                     _PageZoom = ataViewer.Zoom;
                     NotifyPropertyChanged("PageZoom");
                  }
                  catch {}
               }
            };
         }
      }

      public ICommand ZoomFullCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => ImageDisplayed(),
               ExecuteDelegate = x =>
               {
                  ataViewer.Zoom = 1;
                  _PageZoom = ataViewer.Zoom;
                  NotifyPropertyChanged("PageZoom");
               }
            };
         }
      }

      public ICommand ZoomFitCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => ImageDisplayed(),
               ExecuteDelegate = x =>
               {
                  // Switching to an auto-zoom mode makes the viewer compute its own zoom, which is
                  // then read back for the binding.
                  ataViewer.AutoZoom = AutoZoomMode.BestFit;
                  _PageZoom = ataViewer.Zoom;
                  NotifyPropertyChanged("PageZoom");
               }
            };
         }
      }

      public ICommand ZoomWidthCommand
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => ImageDisplayed(),
               ExecuteDelegate = x =>
               {
                  ataViewer.AutoZoom = AutoZoomMode.FitToWidth;
                  _PageZoom = ataViewer.Zoom;
                  NotifyPropertyChanged("PageZoom");
               }
            };
         }
      }

      /// <summary>
      /// The bound value is a slider position rather than a raw zoom. At or below 1 it is used
      /// directly; above 1 it maps to 10^(value-1). For example, 2 gives a zoom of 10 and 1.5 gives
      /// about 3.16. Values outside (0.001, 100) are ignored, but PropertyChanged still fires so
      /// the control snaps back to the stored value.
      /// </summary>
      public double PageZoom
      {
         get { return _PageZoom; }
         set
         {
            if (_PageZoom != value)
            {
               if (value > 0.001 && value < 100)
               {
                  _PageZoom = value;
                  if (value > 1)
                  {
                     ataViewer.Zoom = Math.Pow(10, value - 1);
                  }
                  else { ataViewer.Zoom = value; }
                  // The scroll bars are forced visible and the scroll info is invalidated so the
                  // scroll extents follow the new zoom.
                  ataViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                  ataViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                  ataViewer.InvalidateScrollInfo();
               }
            }
            NotifyPropertyChanged("PageZoom");
         }
      }

      /// <summary>
      /// Centres the viewer on a rectangle given in image coordinates, then shows the scroll bars
      /// so the user can move away from it. Errors are swallowed.
      /// </summary>
      public void ZoomTo(int x, int y, int w, int h)
      {
         try
         {
            ataViewer.CenterInViewer(new Rect(x, y, w, h), true);
            ataViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            ataViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
         }
         catch {}
      }

      #endregion

      #endregion

      #region Convert

      /// <summary>
      /// Switches between acting on files and acting on pages, and moves keyboard focus to the
      /// matching thumbnail list so selection keys apply there.
      /// </summary>
      public ICommand SwitchWindows
      {
         get
         {
            return new SimpleCommand()
            {
               CanExecuteDelegate = x => ImageDisplayed(),
               ExecuteDelegate = x =>
               {
                  if (_OpOnPages)
                  {
                     OpOnFiles = true;
                     ataThumbFolder.Focus();
                  }
                  else
                  {
                     OpOnPages = true;
                     ataThumbPage.Focus();
                  }
               }
            };
         }
      }

      /// <summary>
      /// An empty FileType skips both the type check and the confirmation, and no conversion runs;
      /// only the text OCR pass runs, and only if OCR is set. A type the IsInType check rejects
      /// returns silently without a message.
      /// </summary>
      public void ConvertSpawn(string FileType, bool OCR = false, bool BW = false)
      {
         try
         {
            if (!EnableAllFeatures)
            {
               FreeFeature("Convert");
               return;
            }

            if (!String.IsNullOrEmpty(FileType))
            {
               if (!FileFunctions.FileTypes.IsInType(FileType, new string[] { "jpg,jp2,jpe,gif,png,bmp,tif,ico,wbmp,tla,pcd,pcx,tga,heif,heic,emf,raw,raf,dcm,cr2,nef,arw,omr,webp,pdf,doc,xls,ppt,mpp,vsd,dwg" }))
               { return; }
               if (!Simple.ControlLibrary.Dialogs.MsgBoxYesNo("Selected files will be converted to " + FileType.ToUpper() + " format and originals will be removed. This process cannot be undone. Continue?", "Process Files")) { return; }
            }

            // The displayed image is cleared before the worker thread starts, so the viewer holds
            // nothing open while files are rewritten.
            ClearImage(true, true);
            imgOCR.ClearProgress();
            // The PDF resolution is set from SaveResolution before the thread starts, so
            // conversions to PDF render at the same resolution used when saving.
            annoEdit.SetPDFResolution(SaveResolution, SaveResolution);

            var processThread = new Thread((ThreadStart)delegate
            {
               // The selection is read on the worker thread when it starts, not when the command
               // was clicked.
               var sel = ThumbnailEdit.GetSelectedFiles(ataThumbFolder);
               // OCR with a PDF target writes searchable PDFs directly and skips the plain
               // conversion. Any other OCR request converts first and then writes a separate text
               // output.
               if (OCR && Simple.FileFunctions.FileTypes.IsPDF(FileType))
               {
                  StartTimer(sel.Length, 250, "OCR");
                  imgOCR.OCRBatch(sel, FileType, true);
                  StopTimer("OCR Convert", true);
               }
               else
               {
                  if (!String.IsNullOrEmpty(FileType))
                  {
                     StartTimer(sel.Count(), 200, "Convert");
                     if (BW)
                     {
                        // Option 1 is set only for the duration of ConvertFiles and reset to 0
                        // afterwards, so later conversions are not affected by a BW request.
                        annoEdit.SetColorConvertOption(1);
                     }
                     annoEdit.ConvertFiles(sel, FileType);
                     if (BW)
                     {
                        annoEdit.SetColorConvertOption(0);
                     }
                     StopTimer("Convert");
                  }
                  if (OCR)
                  {
                     StartTimer(sel.Length, 250, "OCR");
                     imgOCR.OCRBatch(sel, "txt");
                     StopTimer("OCR Convert", true);
                  }
               }
            });
      
            // The workers are STA threads because the editing helpers they call may create UI or
            // COM objects that need a single-threaded apartment.
            processThread.SetApartmentState(ApartmentState.STA);
            processThread.Name = "Convert";
            processThread.Start(); 
         }
         catch (Exception ex) { HandleErr(ex, true); }
      }

      #endregion

      #region Export
      private void ExportSpawn()
      {
         try
         {
            if (!EnableAllFeatures)
            {
               FreeFeature("Export");
               return;
            }

            // If the chosen file already exists, answering Yes appends to it and answering No
            // overwrites it. Cancelling the save dialog aborts with no other effect.
            string destFile = Dialogs.SaveDialog(_DisplayFolder, String.Empty, ".pdf");
            if (String.IsNullOrEmpty(destFile)) { return; }
            bool overwrite = true;
            if (File.Exists(destFile))
            {
               if (Simple.ControlLibrary.Dialogs.MsgBoxYesNo("Append to existing file?", "Export Files")) { overwrite = false; }
            }

            // In file mode, or whenever SelectedPages is set, the export runs on a background
            // thread after the image is cleared. Otherwise the pages are exported synchronously on
            // the calling thread.
            if (!_OpOnPages || SelectedPages != null)
            {
               ClearImage(true, true);
               var processThread = new Thread((ThreadStart)delegate { ExportSelectedFiles(destFile, overwrite); });
               processThread.SetApartmentState(ApartmentState.STA);
               processThread.Name = "Export";
               processThread.Start();
            }
            else
            {
               ExportSelectedPages(destFile, overwrite);
            }
         }
         catch (Exception ex) { HandleErr(ex, true); }
      }

      #endregion
      #region Barcode

      /// <summary>
      /// Renames each selected file to the text of its first barcode, or renames only the displayed
      /// file when nothing is selected. The original folder and extension are kept, invalid
      /// characters become "_", and UniqueFile prevents overwriting another file.
      /// </summary>
      private void BarcodeSpawn()
      {
         try
         {
            if (!EnableAllFeatures)
            {
               FreeFeature("Barcode");
               return;
            }

            string destFile = String.Empty;
            var bc = new BarcodeAtalasoft("");
            ClearImage(true, true);

            var processThread = new Thread((ThreadStart)delegate
            { 
               string[] SelFiles = ThumbnailEdit.GetSelectedFiles(ataThumbFolder);
               // The empty-selection fallback uses _DisplayFile as it is when the thread runs.
               if (SelFiles.Length == 0) { SelFiles = new string[] {_DisplayFile}; }
               StartTimer(SelFiles.Count(), 200, "Processing");
               foreach (var ti in SelFiles)
               {
                  UpdateProgress();
                  destFile = bc.GetFirstBarcode(ti);
                  // GetFirstBarcode's result is checked through Length, so files without a barcode
                  // keep their names and only get a status message.
                  if (destFile.Length > 0)
                  {
                     StatusMessage = "Found: " + destFile + " in " + ti;
                     destFile = Path.Combine(Path.GetDirectoryName(ti), Simple.FileFunctions.FileTypes.SetType(Files.ReplaceInvalidFileChars(destFile, "_"), Simple.FileFunctions.FileTypes.GetFileExtension(ti)));
                     destFile = Files.UniqueFile(destFile);
                     Files.Move(ti, destFile);
                  }
                  else
                  {
                     StatusMessage = "No Barcodes in " + ti;
                  }
                  // Cancel is checked only after a file has been handled, so the file in progress
                  // always finishes.
                  if (_CancelClicked) { break; }
               }
               StopTimer("Processing");
            });
            processThread.SetApartmentState(ApartmentState.STA);
            processThread.Name = "BarcodeRead";
            processThread.Start(); 
         }
         catch (Exception ex) { HandleErr(ex, true); }
      }
      #endregion

      #region Commands for Image Processing

      /// <summary>
      /// Runs ProcessFunction on a named STA thread, wrapped in StartTimer and StopTimer.
      /// StartTimer gets a fixed 100 because a single action has no item count to report. Refresh
      /// is passed to StopTimer. OnComplete runs afterwards on ProgressDispatcher, and its
      /// exceptions are logged; without a dispatcher it is not run at all.
      /// </summary>
      public void ProcessSpawn(Action ProcessFunction, string ProcessName, bool Clear = false, bool Refresh = false, Action OnComplete = null) 
      {
         if (Clear)
         {
            ClearImage(true, true);
         }
         var processThread = new Thread((ThreadStart)delegate
         { 
            var module = GetProcessModule(ProcessName);
            // Progress is reset only when the previous run of this module finished, so a run still
            // in progress keeps its value.
            if (module != null && module.ProcessComplete)
            {
               module.CurrentProgress = 0;
            }
            StartTimer(100, 200, ProcessName);
            ProcessFunction();
            StopTimer(ProcessName, Refresh);
            if (OnComplete != null && ProgressDispatcher != null)
            {
               ProgressDispatcher.BeginInvoke(new Action(() =>
               {
                  try { OnComplete(); }
                  catch (Exception ex) { Diag.Warn(String.Format("{0} completion: {1}", ProcessName, ex.Message)); }
               }));
            }
         });
         processThread.SetApartmentState(ApartmentState.STA);
         processThread.Name = ProcessName;
         processThread.Start();
      }

      /// <summary>
      /// _DoubleProcess blocks a second call while this method is running. In the threaded paths
      /// the flag is cleared in finally as soon as the thread has been started, not when the work
      /// ends. Only rotation bypasses the feature check.
      /// </summary>
      private void ProcessCommand(ImageCommand command)
      {
         if (_DoubleProcess) { return; }
         try
         {
            _DoubleProcess = true;
            if (!EnableAllFeatures && !(command is RotateCommand))
            {
               FreeFeature("Image Processing");
               return;
            }
            // && binds tighter than ||, so this returns in page mode when no image is shown, or in
            // file mode when a file is already being processed.
            if (ataViewer.Image == null && _OpOnPages || !String.IsNullOrEmpty(_fileBeingProcessed) && _OpOnFiles) { return; }

            // The open PDF is closed first so the processors can rewrite the file.
            annoEdit.ClosePDF();

            // The selected page indices are recorded before the pages are rewritten, so the same
            // thumbnails can be reselected afterwards.
            _SelectedThumbs = ThumbnailEdit.GetSelectedIndices(ataThumbPage);
            if (!_OpOnPages)
            {
               Diag.Info(String.Format("Processing Command {0} on Selected Files", command.ToString()));
               // An undo copy is made only when at most one file is selected; with several files
               // only the displayed file would be covered.
               if (ataThumbFolder.SelectedItems.Count <= 1)
               {
                  CreateUndoFile(_DisplayFile);
               }
               var selFiles = ThumbnailEdit.GetSelectedFiles(ataThumbFolder);
               _filesToProcess = selFiles;
               // The even, odd and all selection toggles are reset because processing changes the
               // file list they refer to.
               SelectEvenChecked = false;
               SelectOddChecked = false;
               SelectAllChecked = false;
               StatusMessage = "Processing " + selFiles.Count().ToString() + " file(s).";
               ProcessSpawn(() => { annoEdit.ProcessMultipleFiles(command, selFiles, SaveResolution, SaveResolution); }, "Image Processing", true);
            }
            else
            {
               CreateUndoFile(_DisplayFile);
               var _SelPages = ThumbnailEdit.GetSelectedPages(ataThumbPage);
               // With no page selection the current page is used. Frames are zero-based, so page 3
               // becomes frame 2.
               if (_SelPages == null) { _SelPages = new FileFramePair[] { new FileFramePair(_DisplayFile, _PageNumber - 1) }; }
               if (_SelPages.Count() > 1)
               {
                  StatusMessage = "Processing " + _SelPages.Count().ToString() + " page(s).";
                  ProcessSpawn(() => { annoEdit.ProcessPages(command, _SelPages, SaveResolution, SaveResolution); }, "Image Processing", true);
               }
               else
               {
                  // A single page is processed synchronously on this thread, and the image is
                  // cleared first and refreshed afterwards so the viewer shows the edited page.
                  ClearImage(true);
                  annoEdit.ProcessPages(command, _SelPages, SaveResolution, SaveResolution);
                  RefreshPage();
               }
            }
         }
         catch (Exception ex) { HandleErr(ex, true); }
         finally { _DoubleProcess = false; }
      }

      #region Image Processing Controls

      /// <summary>
      /// This command and those below are created once and cached, so the same instance stays
      /// bound.
      /// </summary>
      public ICommand CancelCommand
      {
         get
         {
            if (_cancelCommand == null)
            {
               // Enabled only while ProcessingInBackground is true, so it has no effect on
               // synchronous single-page edits.
               _cancelCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingInBackground,
                  ExecuteDelegate = x => { CancelCurrentOp(); }
               };
            }
            return _cancelCommand;
         }
      }

      public ICommand RotateRightCommand
      {
         get
         {
            if (_rotateRightCommand == null)
            {
               _rotateRightCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x => { ProcessCommand(new RotateCommand(90)); }
               };
            }
            return _rotateRightCommand;
         }
      }

      public ICommand Rotate180Command
      {
         get
         {
            if (_rotate180Command == null)
            {
               _rotate180Command = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x => { ProcessCommand(new RotateCommand(180)); }
               };
            }
            return _rotate180Command;
         }
      }

      public ICommand RotateLeftCommand
      {
         get
         {
            if (_rotateLeftCommand == null)
            {
               _rotateLeftCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x => { ProcessCommand(new RotateCommand(270)); }
               };
            }
            return _rotateLeftCommand;
         }
      }

      public ICommand DeskewCommand
      {
         get
         {
            if (_deskewCommand == null)
            {
               _deskewCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x =>
                  {
                     var deskewCommand = new AutoDeskewCommand();
                     // Skew correction is limited to 10 degrees, and CropMode None leaves the
                     // canvas size unchanged.
                     deskewCommand.LimitAngle = 10;
                     deskewCommand.CropMode = AutoDeskewCropMode.None;
                     ProcessCommand(deskewCommand);
                  }
               };
            }
            return _deskewCommand;
         }
      }

      public ICommand HolePunchRemoveCommand
      {
         get
         {
            if (_holePunchRemoveCommand == null)
            {
               _holePunchRemoveCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x =>
                  {
                     // The three values are divided by the image's horizontal DPI. When there is
                     // no image, or the resolution is 1 or less, 200 is assumed. At 200 DPI this
                     // gives 1.0, 0.75 and 0.2; at 300 DPI it gives about 0.667, 0.5 and 0.133.
                     double srcRes = (ataViewer.Image == null || !(ataViewer.Image.Resolution.X > 1)) ? 200 : ataViewer.Image.Resolution.X;
                     ProcessCommand(new EdgeHolePunchCommand(200.0/srcRes, 150.0/srcRes, 40.0/srcRes));
                  }
               };
            }
            return _holePunchRemoveCommand;
         }
      }

      public ICommand DespeckleCommand
      {
         get
         {
            if (_despeckleCommand == null)
            {
               _despeckleCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x =>
                  {
                     // Both despeckle filters run in sequence inside one CompositeCommand, so undo
                     // and progress see them as a single edit. Both have ApplyToAnyPixelFormat
                     // turned off and AutoThread turned on.
                     DocumentDespeckleCommand dDCommand = new DocumentDespeckleCommand();
                     dDCommand.ApplyToAnyPixelFormat = false;
                     dDCommand.AutoThread = true;
                     DespeckleCommand dCommand = new DespeckleCommand();
                     dCommand.ApplyToAnyPixelFormat = false;
                     dCommand.AutoThread = true;
                     var despeckleCommand = new CompositeCommand();
                     despeckleCommand.Commands.Add(dDCommand);
                     despeckleCommand.Commands.Add(dCommand);
                     ProcessCommand(despeckleCommand);
                  }
               };
            }
            return _despeckleCommand;
         }
      }

      public ICommand BlackBorderCommand
      {
         get
         {
            if (_blackBorderCommand == null)
            {
               _blackBorderCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x => { ProcessCommand(new BorderRemovalCommand()); }
               };
            }
            return _blackBorderCommand;
         }
      }

      public ICommand InvertCommand
      {
         get
         {
            if (_invertCommand == null)
            {
               _invertCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x => { ProcessCommand(new InvertCommand()); }
               };
            }
            return _invertCommand;
         }
      }

      public ICommand FlipHorizontalCommand
      {
         get
         {
            if (_flipHorizontalCommand == null)
            {
               _flipHorizontalCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x => { ProcessCommand(new FlipCommand(FlipDirection.Horizontal)); }
               };
            }
            return _flipHorizontalCommand;
         }
      }

      public ICommand FlipVerticalCommand
      {
         get
         {
            if (_flipVerticalCommand == null)
            {
               _flipVerticalCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x => { ProcessCommand(new FlipCommand(FlipDirection.Vertical)); }
               };
            }
            return _flipVerticalCommand;
         }
      }

      public ICommand ResampleDPICommand
      {
         get
         {
            if (_resampleDPICommand == null)
            {
               _resampleDPICommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x => { ProcessCommand(new ResampleCommand()); }
               };
            }
            return _resampleDPICommand;
         }
      }

      public ICommand Resample200Command
      {
         get
         {
            if (_resample200Command == null)
            {
               _resample200Command = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x =>
                  {
                     // PageResolutionX and PageResolutionY are set to 200 before the
                     // ResampleCommand is created. ResampleDPICommand queues the same command
                     // without changing them first.
                     PageResolutionX = 200;
                     PageResolutionY = 200;
                     ProcessCommand(new ResampleCommand());
                  }
               };
            }
            return _resample200Command;
         }
      }

      public ICommand Resample300Command
      {
         get
         {
            if (_resample300Command == null)
            {
               return new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x =>
                  {
                     // Sets both page resolutions to 300 and then queues the resample.
                     PageResolutionX = 300;
                     PageResolutionY = 300;
                     ProcessCommand(new ResampleCommand());
                  }
               };
            }
            return _resample300Command;
         }
      }

      public ICommand ConvertBWCommand
      {
         get
         {
            if (_convertBWCommand == null)
            {
               _convertBWCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => ProcessingEnabled(),
                  ExecuteDelegate = x => { ProcessCommand(new BinarizeCommand()); }
               };
            }
            return _convertBWCommand;
         }
      }

      public ICommand CropCommand
      {
         get
         {
            if (_cropCommand == null)
            {
               _cropCommand = new SimpleCommand()
               {
                  CanExecuteDelegate = x => SelectionDrawn(),
                  ExecuteDelegate = x => { CropImage(); }
               };
            }
            return _cropCommand;
         }
      }

      #endregion
      #endregion
   }
}
