/*
 * Defines the WPF commands and helpers for file-level operations on the browser's selected files
 * and pages: PDF cleanup, cropping, barcodes, merge, split, export, conversion, OCR, blank and
 * annotation detection, and annotation styling. Most commands follow one pattern: a lazily built
 * SimpleCommand whose CanExecute checks the current selection, the displayed image or background
 * processing, and whose Execute gathers its inputs on the calling thread before handing the long
 * work to ProcessSpawn. The OCR commands share a single cached OCREditor held in _imgOCR, which
 * OCREngineFor rebuilds when a different engine is asked for and OCRSettingsCommand discards after
 * its dialog. The colour and font properties push their new values straight onto the annotations
 * currently selected in ataAnno.
 */
using Atalasoft.Annotate;
using Atalasoft.Annotate.ToolOptions;
using Atalasoft.Annotate.Wpf;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.Imaging.WinControls;
using Atalasoft.Imaging.Wpf;
using Atalasoft.Imaging.Wpf.UI.ViewerPanes;
using Atalasoft.Net;
using Atalasoft.OText;
using Atalasoft.PdfDoc;
using Atalasoft.Text;
using Simple.ControlLibrary;
using Simple.FileEditor;
using Simple.FileFunctions;
using Simple.ImageControls.FileModel;
using Simple.ImageControls.Properties;
using Simple.ImageEdit;
using Simple.OCREdit;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Packaging;
using System.Runtime.Versioning;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UtilityFunctions;


namespace Simple.ImageControls.FileModel
{
    public partial class BrowserData : INotifyPropertyChanged
    {

        #region FixPDF Functions
        /// <summary>
        /// Cleans each selected folder file with _FixPDF in one background task; enabled when at
        /// least one file or page is selected.
        /// </summary>
        public ICommand FixPDFCommand
        {
            get
            {
                // The command is built on first access and cached in the field, so later bindings
                // get the same instance.
                if (_fixPDFCommand == null)
                {
                    _fixPDFCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false),
                        ExecuteDelegate = x =>
                        {
                            try
                            {
                                // The file list is read here on the calling thread, before the
                                // spawn, so the background loop works on a fixed array rather than
                                // the live thumbnail selection.
                                string[] SelFiles = ThumbnailEdit.GetSelectedFiles(ataThumbFolder);
                                // With nothing selected in the folder view, the currently
                                // displayed file is cleaned instead, so the loop always has at
                                // least one entry.
                                if (SelFiles.Length == 0) SelFiles = new string[] { _DisplayFile };

                                // All files are cleaned one after another inside a single spawned
                                // task rather than one task per file.
                                ProcessSpawn(() =>
                                {
                                    foreach (string file in SelFiles)
                                    {
                                        _FixPDF.Clean(file);
                                    }
                                }, "Fix PDF", true);
                            }
                            catch (Exception ex)
                            {
                                // This handler covers building the file list and calling
                                // ProcessSpawn.
                                HandleErr(ex, true, "Fix PDF Error");
                            }
                        }
                    };
                }
                return _fixPDFCommand;
            }
        }

        #endregion


        #region Crop Image and Pages
        /// <summary>
        /// Crops to the rectangle drawn with the selection mouse tool, either through the
        /// page-level command pipeline or directly on the image in the viewer.
        /// </summary>
        private void CropImage()
        {

            SelectionMouseTool mTool = ataViewer.MouseTool as SelectionMouseTool;

            // Returns without an undo copy when the active tool is not a selection tool or nothing
            // has been selected.
            if (mTool == null || mTool.IsEmpty) return;

            // The undo copy is taken before either branch changes anything, so both the page path
            // and the image path can be reverted.
            CreateUndoFile(_DisplayFile);


            // The WPF bounds are doubles; the integer casts below truncate them, e.g. X = 12.9,
            // Width = 100.6 give a rectangle starting at 12 with width 100.
            Rect cropRect = mTool.Bounds;

            if (_OpOnPages)
            {
                // In page mode the rectangle is passed through ScalePDFRect before the crop, and
                // ProcessCommand does the work instead of the viewer.
                Rectangle PDFRect = new Rectangle((int)cropRect.X, (int)cropRect.Y, (int)cropRect.Width, (int)cropRect.Height);
                ScalePDFRect(ref PDFRect);
                CropCommand PDFComd = new CropCommand(PDFRect);
                ProcessCommand(PDFComd);
                // Returning here keeps the page path from also running the image crop below.
                return;
            }

            CropCommand cCmd = new CropCommand(new Rectangle((int)cropRect.X, (int)cropRect.Y, (int)cropRect.Width, (int)cropRect.Height));
            // The pixel format is checked first so an unsupported image gives a message rather
            // than reaching ApplyCommand.
            if (cCmd.IsPixelFormatSupported(ataViewer.Image.PixelFormat))
            {
                ataViewer.Image = AtaFunctions.ApplyCommand(cCmd, ataViewer.Image);
                // After the crop the image is saved back to the displayed file at the current page
                // together with the annotations, and the thumbnail is refreshed to match.
                this.annoEdit.SaveImage(_DisplayFile, _PageNumber, ataAnno);
                UpdateCurrentThumb();
            }
            else
            {
                Dialogs.MsgBox("Crop not supported with this image format.");
            }
        }

        #endregion


        #region BarCode Functions
        /// <summary>
        /// Starts barcode processing through BarcodeSpawn when at least one file or page is
        /// selected.
        /// </summary>
        public ICommand BarcodeCommand
        {
            get
            {
                if (_barcodeCommand == null)
                {
                    _barcodeCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false),
                        ExecuteDelegate = x =>
                        {
                            BarcodeSpawn();
                        }
                    };
                }
                return _barcodeCommand;
            }
        }

        #endregion


        #region File functions

        /// <summary>
        /// Appends the other selected files to the first selected file; needs at least two files
        /// selected, folder mode rather than page mode, and no background job running.
        /// </summary>
        public ICommand MergeCommand
        {
            get
            {
                if (_mergeCommand == null)
                {
                    _mergeCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(2, false, false) && !_OpOnPages && !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            // The first selected thumbnail is the merge target, so selection order
                            // decides which file receives the others.
                            string DestFile = ataThumbFolder.SelectedItems[0].FilePath;

                            // Only multi-page formats can receive other documents; for any other
                            // target just a status message is shown and nothing is spawned.
                            if (FileTypes.IsMultiPage(DestFile))
                            {
                                ProcessSpawn(() =>
                                {
                                    ExportSelectedFiles(DestFile, true, true);
                                }, "Merge Files", true, true);
                            }
                            else StatusMessage = "Cannot merge to single page file format.";
                        }
                    };
                }
                return _mergeCommand;
            }
        }

        /// <summary>
        /// Splits the displayed file into files of one page each.
        /// </summary>
        public ICommand SplitSingleCommand
        {
            get
            {
                if (_splitSingleCommand == null)
                {
                    _splitSingleCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ImageDisplayed() && !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            // Every split command checks EnableAllFeatures first and routes to
                            // FreeFeature("Split") instead of splitting.
                            if (!EnableAllFeatures) { FreeFeature("Split"); return; }
                            ProcessSpawn(() =>
                            {
                                // The displayed file is both source and destination argument, with
                                // 1 as the page count per output file.
                                annoEdit.SplitFile(_DisplayFile, _DisplayFile, true, 1);
                            }, "Split File", true, true);
                        }
                    };
                }
                return _splitSingleCommand;
            }
        }

        /// <summary>
        /// Same as the single-page split but with 100 pages per output file.
        /// </summary>
        public ICommand Split100Command
        {
            get
            {
                if (_split100Command == null)
                {
                    _split100Command = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ImageDisplayed() && !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            if (!EnableAllFeatures) { FreeFeature("Split"); return; }
                            ProcessSpawn(() =>
                            {
                                annoEdit.SplitFile(_DisplayFile, _DisplayFile, true, 100);
                            }, "Split Pages", true, true);
                        }
                    };
                }
                return _split100Command;
            }
        }

        /// <summary>
        /// Splits out only the pages selected in the page thumbnails, one page per output file.
        /// </summary>
        public ICommand SplitSelectionCommand
        {
            get
            {
                if (_splitSelectionCommand == null)
                {
                    _splitSelectionCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ImageDisplayed() && !ProcessingInBackground && FileOrPageSelected(1, false, false),
                        ExecuteDelegate = x =>
                        {
                            if (!EnableAllFeatures) { FreeFeature("Split"); return; }

                            // Selected pages are taken from the page thumbnail view, not from the
                            // folder view.
                            PageSelection ps = new PageSelection(ThumbnailEdit.GetSelectedPages(ataThumbPage));

                            // An empty selection, or one made up solely of page 0, ends the
                            // command without spawning a split.
                            if (ps.Pages.Length == 0) return;
                            if (ps.Pages.Length == 1 && ps.Pages[0] == 0) return;

                            ProcessSpawn(() =>
                                {
                                    annoEdit.SplitFile(_DisplayFile, _DisplayFile, true, 1, ps.Pages);
                                }, "Split Pages", true, true);
                        }
                    };
                }
                return _splitSelectionCommand;
            }
        }

        /// <summary>
        /// Asks the user how many pages each output file should hold, with "1" filled in as the
        /// default.
        /// </summary>
        public ICommand SplitCustomCommand
        {
            get
            {
                if (_splitCustomCommand == null)
                {
                    _splitCustomCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ImageDisplayed() && !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            if (!EnableAllFeatures) { FreeFeature("Split"); return; }

                            int pages = 1;
                            // Only text that parses as an Int32 reaches the split, e.g. "5" splits
                            // into five-page files, while "abc" or an empty reply sets the status
                            // message instead.
                            if (Int32.TryParse(Dialogs.GetInputBox("Enter number of pages per file", "1"), out pages))
                            {
                                ProcessSpawn(() =>
                                    {
                                        annoEdit.SplitFile(_DisplayFile, _DisplayFile, true, pages);
                                    }, "Split Pages", true, true);
                            }
                            else StatusMessage = "Page value is not numeric. Cannot split file.";

                        }
                    };
                }
                return _splitCustomCommand;
            }
        }

        /// <summary>
        /// Splits the displayed document into two at the current page; enabled only on a multi-page
        /// document showing page 2 or later.
        /// </summary>
        public ICommand Split2Command
        {
            get
            {
                if (_split2Command == null)
                {
                    _split2Command = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ImageDisplayed() && !ProcessingInBackground && PageCount > 1 && PageNumber > 1,
                        ExecuteDelegate = x =>
                        {
                            if (!EnableAllFeatures) { FreeFeature("Split"); return; }
                            // Unlike the other splits this call runs directly on the calling
                            // thread rather than through ProcessSpawn.
                            annoEdit.SplitFileInTwo(_DisplayFile, _DisplayFile, _PageNumber);
                        }
                    };
                }
                return _split2Command;
            }
        }

        /// <summary>
        /// Starts an export via ExportSpawn whenever ProcessingEnabled allows it.
        /// </summary>
        public ICommand ExportCommand
        {
            get
            {
                if (_exportCommand == null)
                {
                    _exportCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = x =>
                        {
                            ExportSpawn();
                        }
                    };
                }
                return _exportCommand;
            }
        }

        /// <summary>
        /// Only shows a status hint; the actual conversions are the ConvertPDF, ConvertTIFF and
        /// ConvertText commands further down.
        /// </summary>
        public ICommand ConvertCommand
        {
            get
            {
                if (_convertCommand == null)
                {
                    _convertCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = x =>
                        {
                            StatusMessage = "Select files to convert and use the sub-menu to select output type.";
                        }
                    };
                }
                return _convertCommand;
            }
        }

        #endregion





        #region OCR functions

        /// <summary>
        /// Runs OCR with the engine from EffectiveOCREngine and writes one text file beside each
        /// input file.
        /// </summary>
        public ICommand OCRToTextCommand
        {
            get
            {
                if (_ocrToTextCommand == null)
                {
                    _ocrToTextCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false) && !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            try
                            {
                                // The engine is resolved once so that the readiness check and the
                                // run use the same value.
                                OCREngines engine = EffectiveOCREngine;
                                if (!OCREngineReady(engine)) return;
                                this.OCRToText(engine);
                            }
                            catch (Exception ex)
                            {
                                HandleErr(ex, true, "OCR Error");
                            }
                        }
                    };
                }
                return _ocrToTextCommand;
            }
        }

        /// <summary>
        /// Runs OCR with the effective engine into a single output file the user chooses.
        /// </summary>
        public ICommand OCRCommand
        {
            get
            {
                if (_ocrCommand == null)
                {
                    _ocrCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false) && !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            try
                            {
                                OCREngines engine = EffectiveOCREngine;
                                if (!OCREngineReady(engine)) return;
                                this.OCRRun(engine);
                            }
                            catch (Exception ex)
                            {
                                HandleErr(ex, true, "OCR Error");
                            }
                        }
                    };
                }
                return _ocrCommand;
            }
        }

        /// <summary>
        /// Runs OCR with the Simple engine; it skips OCREngineReady, so neither the FineReader
        /// check nor the page and file limits apply.
        /// </summary>
        public ICommand OCRSimpleCommand
        {
            get
            {
                if (_ocrSimpleCommand == null)
                {
                    _ocrSimpleCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false) && !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            // Explicit Simple engine - regardless of OCREngine setting
                            try
                            {
                                this.OCRRun(OCREngines.Simple);
                            }
                            catch (Exception ex)
                            {
                                HandleErr(ex, true, "OCR Error");
                            }
                        }
                    };
                }
                return _ocrSimpleCommand;
            }
        }

        /// <summary>
        /// Runs the Tesseract500 engine directly, with its own installation and feature checks
        /// rather than OCREngineReady.
        /// </summary>
        public ICommand OCRTesseractCommand
        {
            get
            {
                if (_ocrTesseractCommand == null)
                {
                    _ocrTesseractCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false) && !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            try
                            {
                                // Installation is checked before licensing, so a missing engine
                                // shows the reinstall message even in trial mode.
                                if (!OCREditor.EngineInstalled(OCREngines.Tesseract500))
                                {
                                    Dialogs.MsgBox("Tesseract Engine is not installed. Please reinstall the application.", "Tesseract OCR Not Available");
                                    return;
                                }

                                // In trial mode or without all features, page mode is limited to
                                // 100 pages, and folder mode is refused once two or more files or
                                // pages are selected; e.g. a 150-page document in page mode goes
                                // to FreeFeature instead of OCR.
                                if (!EnableAllFeatures || TrialMode)
                                {
                                    if ((_OpOnPages && PageCount > 100) || (_OpOnFiles && FileOrPageSelected(2, true, true)))
                                    {
                                        FreeFeature("Tesseract"); return;
                                    }
                                }

                                this.OCRRun(OCREngines.Tesseract500);
                            }
                            catch (Exception ex)
                            {
                                HandleErr(ex, true, "OCR Error");
                            }
                        }
                    };
                }
                return _ocrTesseractCommand;
            }
        }

        /// <summary>
        /// Runs the FineReader engine after checking that FineReader is available and all features
        /// are enabled.
        /// </summary>
        public ICommand OCRFineReaderCommand
        {
            get
            {
                if (_ocrFineReaderCommand == null)
                {
                    _ocrFineReaderCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false) && !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            try
                            {
                                if (!FineReaderAvailable)
                                {
                                    Dialogs.MsgBox("FineReader must be installed and licensed separately. Please ensure FineReader is installed and an OCR license is activated.", "FineReader OCR Not Available");
                                    return;
                                }

                                // FineReader has no page or file limit here; without all features
                                // it is refused outright.
                                if (!EnableAllFeatures) { FreeFeature("OCR"); return; }
                                this.OCRRun(OCREngines.Finereader);

                            }
                            catch (Exception ex)
                            {
                                HandleErr(ex, true, "OCR Error");
                            }
                        }
                    };
                }
                return _ocrFineReaderCommand;
            }
        }

        /// <summary>
        /// Shows the OCR settings dialog modally, then discards the cached OCR editor.
        /// </summary>
        public ICommand OCRSettingsCommand
        {
            get
            {
                if (_ocrSettingsCommand == null)
                {
                    _ocrSettingsCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => !ProcessingInBackground,
                        ExecuteDelegate = x =>
                        {
                            try
                            {
                                OCRSettings ocrSetWin = new OCRSettings();
                                ocrSetWin.ShowDialog();

                                // Disposing and clearing _imgOCR makes the next OCREngineFor call
                                // construct a new OCREditor after the dialog has closed.
                                if (_imgOCR != null)
                                {
                                    _imgOCR.Dispose();
                                    _imgOCR = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                HandleErr(ex, true, "OCR Error");
                            }
                        }
                    };
                }
                return _ocrSettingsCommand;
            }
        }

        /// <summary>
        /// Decides whether an OCR run with the given engine may start, showing the matching message
        /// when it may not.
        /// </summary>
        private bool OCREngineReady(OCREngines engine)
        {
            // The Simple engine is always allowed, whatever the feature or trial state.
            if (engine == OCREngines.Simple) return true;

            if (engine == OCREngines.Finereader && !FineReaderAvailable)
            {
                Dialogs.MsgBox("FineReader must be installed and licensed separately. Please ensure FineReader is installed and an OCR license is activated.", "FineReader OCR Not Available");
                return false;
            }

            // For any other engine the same limits as the Tesseract command apply: at most 100
            // pages in page mode and fewer than two selected items in folder mode, with
            // FreeFeature raised under the "Tesseract" label.
            if (!EnableAllFeatures || TrialMode)
            {
                if ((_OpOnPages && PageCount > 100) || (_OpOnFiles && FileOrPageSelected(2, true, true)))
                {
                    FreeFeature("Tesseract"); return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the shared OCREditor for the engine, creating it on first use and replacing it
        /// when a different engine was cached, so at most one editor is alive at a time.
        /// </summary>
        private OCREditor OCREngineFor(OCREngines engine)
        {
            if (_imgOCR == null)
                _imgOCR = new OCREditor(engine);
            else if (_imgOCR.ActiveEngine != engine)
            {
                // The old editor is disposed before being replaced, so a switch, e.g. from Simple
                // to Tesseract500, releases the previous engine first.
                _imgOCR.Dispose();
                _imgOCR = new OCREditor(engine);
            }
            return _imgOCR;
        }

        /// <summary>
        /// Builds the text file path that sits beside an input file, using _TextFileExtension or
        /// "txt" when that is empty.
        /// </summary>
        private string SidecarTextPath(string FilePath)
        {
            string ext = string.IsNullOrEmpty(_TextFileExtension) ? "txt" : _TextFileExtension;
            // Only the last extension is replaced, e.g. "scans\page.tif" becomes "scans\page.txt",
            // and "a.b.pdf" becomes "a.b.txt".
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FilePath),
                System.IO.Path.GetFileNameWithoutExtension(FilePath) + "." + ext);
        }

        private void OCRToText(OCREngines engine)
        {
            // Selected folder files are used when any are selected; otherwise the displayed file
            // is the only input.
            string[] files = ataThumbFolder.SelectedItems.Count >= 1 ? ThumbnailEdit.GetSelectedFiles(ataThumbFolder)
                : new string[] { _DisplayFile };
            // Stops quietly when there is no input path at all, which covers nothing being
            // displayed.
            if (files == null || files.Length == 0 || string.IsNullOrEmpty(files[0])) return;

            // The editor and the language setting are fetched here on the calling thread, so the
            // background action only uses local values.
            OCREditor ocr = OCREngineFor(engine);
            string language = Properties.Settings.Default.OCRLanguage;

            ProcessSpawn(() =>
            {
                // SidecarTextPath is passed as a delegate so the editor works out a separate
                // output path for each input file.
                ocr.OCRFilesToOwnOutputs(files, SidecarTextPath, language);
            }, "OCR", false, false, () =>
            {
                // The completion callback switches to the text pane and fills it for the displayed
                // file and page, so the new text appears when the job ends.
                _selectPaneForDocument = true;
                SelectPaneForDocument(PaneText);
                FillTextPaneWhenShown(_DisplayFile, _PageNumber, false);
            });
        }

        /// <summary>
        /// Asks for one destination file, then runs OCR on the selected files, or on the displayed
        /// file alone, into that destination.
        /// </summary>
        private void OCRRun(OCREngines engine)
        {
            string DestFile = String.Empty;

            // The save-dialog filter depends on the engine: Tesseract500 offers PDF or text,
            // FineReader offers many document formats, and every other engine offers text only.
            if (engine == OCREngines.Tesseract500)
            {
                DestFile = Dialogs.SaveDialog(_DisplayFolder, "PDF files (pdf)|*.pdf|Text files (txt)|*.txt", ".pdf");
            }
            else if (engine == OCREngines.Finereader)
            {
                DestFile = Dialogs.SaveDialog(_DisplayFolder, "PDF files (pdf)|*.pdf|Text files (txt)|*.txt|Word (docx)|*.docx|Rich Text (rtf)|*.rtf|Open Office (odt)|*.odt|Excel (xlsx)|*.xlsx|PowerPoint (pptx)|*.pptx|ePub Zip (epub)|*.epub|FictionBook (fb2)|*.fb2|HTML (htm)|*.htm|XML (xml)|*.xml|Alto XML (alto.xml)|*.alto.xml", ".pdf");
            }
            else
            {
                DestFile = Dialogs.SaveDialog(_DisplayFolder, "Text files (txt)|*.txt", ".txt");
            }

            // An empty path from the dialog ends the run before any engine is created.
            if (String.IsNullOrEmpty(DestFile)) return;

            // OCREngineFor is called before the spawn so the cached editor matches this engine
            // when the background action runs.
            OCREditor ocr = OCREngineFor(engine);

            // The selected files are read inside the background action, while in the other branch
            // the displayed file is the only input.
            if (ataThumbFolder.SelectedItems.Count >= 1)
            {
                ProcessSpawn(() =>
                {
                    imgOCR.OCRImages(ThumbnailEdit.GetSelectedFiles(ataThumbFolder), DestFile, Properties.Settings.Default.OCRLanguage);

                }, "OCR");
            }
            else
            {
                ProcessSpawn(() =>
                {
                    imgOCR.OCRImages(new string[] { _DisplayFile }, DestFile, Properties.Settings.Default.OCRLanguage);
                }, "OCR", true);
            }
        }

        #endregion

        #region Detect BLank



        /// <summary>
        /// Marks the blank pages through SelectAllBlank; the getter returns a new SimpleCommand
        /// whenever the field is null.
        /// </summary>
        public ICommand DetectBlankCommand
        {
            get
            {
                if (_detectBlankCommand == null)
                {
                    return new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = SelectAllBlank
                    };
                }
                return _detectBlankCommand;
            }
        }

        /// <summary>
        /// Marks annotated pages through SelectAllAnnotated, with the command cached after first
        /// access.
        /// </summary>
        public ICommand DetectAnnoCommand
        {
            get
            {
                if (_detectAnnoCommand == null)
                {
                    _detectAnnoCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = SelectAllAnnotated
                    };
                }
                return _detectAnnoCommand;
            }
        }


        #endregion

        #region Convert Functions

        /// <summary>
        /// Converts the selection to PDF through ConvertSpawn.
        /// </summary>
        public ICommand ConvertPDFCommand
        {
            get
            {
                if (_convertPDFCommand == null)
                {
                    _convertPDFCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = x =>
                        {
                            ConvertSpawn("pdf");
                        }
                    };
                }
                return _convertPDFCommand;
            }
        }

        /// <summary>
        /// Same as the PDF conversion, with true as the second argument to ConvertSpawn.
        /// </summary>
        public ICommand ConvertPDFTextCommand
        {
            get
            {
                if (_convertPDFTextCommand == null)
                {
                    _convertPDFTextCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = x =>
                        {
                            ConvertSpawn("pdf", true);
                        }
                    };
                }
                return _convertPDFTextCommand;
            }
        }

        public ICommand ConvertTIFFCommand
        {
            get
            {
                if (_convertTIFFCommand == null)
                {
                    _convertTIFFCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = x =>
                        {
                            ConvertSpawn("tif");
                        }
                    };
                }
                return _convertTIFFCommand;
            }
        }

        /// <summary>
        /// TIFF conversion passing true as the third argument to ConvertSpawn, leaving the second
        /// false.
        /// </summary>
        public ICommand ConvertTIFFBWCommand
        {
            get
            {
                if (_convertTIFFBWCommand == null)
                {
                    _convertTIFFBWCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = x =>
                        {
                            ConvertSpawn("tif", false, true);
                        }
                    };
                }
                return _convertTIFFBWCommand;
            }
        }

        public ICommand ConvertTIFFTextCommand
        {
            get
            {
                if (_convertTIFFTextCommand == null)
                {
                    _convertTIFFTextCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = x =>
                        {
                            ConvertSpawn("tif", true);
                        }
                    };
                }
                return _convertTIFFTextCommand;
            }
        }

        /// <summary>
        /// Passes an empty target extension with true as the second argument, unlike the PDF and
        /// TIFF variants.
        /// </summary>
        public ICommand ConvertTextCommand
        {
            get
            {
                if (_convertTextCommand == null)
                {
                    _convertTextCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => ProcessingEnabled(),
                        ExecuteDelegate = x =>
                        {
                            ConvertSpawn(String.Empty, true);
                        }
                    };
                }
                return _convertTextCommand;
            }
        }

        #endregion




        #region Colors, Annotations etc.

        /// <summary>
        /// Plain flag with no change notification, so bindings are not told when it is set from
        /// code.
        /// </summary>
        public bool AutoBurnAnnotations
        {
            get { return _AutoBurnAnnotations; }
            set
            {
                _AutoBurnAnnotations = value;
            }
        }

        /// <summary>
        /// Setting a new colour also restyles every selected annotation and then raises LineColor.
        /// </summary>
        public System.Windows.Media.Color LineColor
        {
            get { return _LineColor; }
            set
            {

                // Setting the current colour again does nothing, so selected annotations are not
                // restyled and no notification is raised.
                if (_LineColor != value)
                {
                    _LineColor = value;

                    if (ataAnno.Annotations.SelectedAnnotations.Count > 0)
                    {
                        foreach (WpfAnnotationUI a in ataAnno.Annotations.SelectedAnnotations)
                        {
                            // Text annotations take the colour as their font brush; all other
                            // annotations take it as their outline pen.
                            if (a is WpfTextAnnotation)
                                (a as WpfTextAnnotation).FontBrush = new AnnotationBrush(Dialogs.DrawingColor(_LineColor));
                            else
                                a.SetValue(WpfAnnotationUI.OutlineProperty, new AnnotationPen(Dialogs.DrawingColor(_LineColor)));
                        }
                    }

                    NotifyPropertyChanged("LineColor");
                }
            }
        }

        /// <summary>
        /// Setting a new fill colour applies it to every selected annotation, text annotations
        /// included, then raises FillColor.
        /// </summary>
        public System.Windows.Media.Color FillColor
        {
            get { return _FillColor; }
            set
            {
                if (_FillColor != value)
                {
                    _FillColor = value;

                    if (ataAnno.Annotations.SelectedAnnotations.Count > 0)
                    {
                        foreach (WpfAnnotationUI a in ataAnno.Annotations.SelectedAnnotations)
                        {
                            a.SetValue(WpfAnnotationUI.FillProperty, new AnnotationBrush(Dialogs.DrawingColor(_FillColor)));
                        }
                    }

                    NotifyPropertyChanged("FillColor");
                }
            }
        }

        /// <summary>
        /// A changed size is stored and announced, then applied to the font of every selected text
        /// annotation; other annotation types are left as they are.
        /// </summary>
        public int FontSize
        {
            get { return _FontSize; }
            set
            {
                int x = 0;
                if (_FontSize != value)
                {
                    // The value is already an int, so parsing its own string succeeds and x ends
                    // up equal to value.
                    if (int.TryParse(value.ToString(), out x))
                    {
                        _FontSize = x;
                        NotifyPropertyChanged("FontSize");

                        if (ataAnno.Annotations.SelectedAnnotations.Count > 0)
                        {
                            foreach (WpfAnnotationUI a in ataAnno.Annotations.SelectedAnnotations)
                            {
                                if (a is WpfTextAnnotation)
                                    (a as WpfTextAnnotation).Font.Size = (float)_FontSize;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the current _FontSize to every text annotation on every layer, selected or not.
        /// </summary>
        private void FixTextAnnoFontSize()
        {
            // Any exception is swallowed, which also stops the loop, so annotations after the
            // failing one keep their old size.
            try
            {
                foreach (WpfLayerAnnotation a in this.ataAnno.Annotations.Layers)
                {
                    foreach (WpfAnnotationUI b in a.Items)
                    {
                        if (b is WpfTextAnnotation)
                            (b as WpfTextAnnotation).Font.Size = (float)_FontSize;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows or hides the annotation canvas and raises ShowAnnotations only on an actual
        /// change.
        /// </summary>
        public bool ShowAnnotations
        {
            get { return _ShowAnnotations; }
            set
            {
                if (_ShowAnnotations != value)
                {
                    _ShowAnnotations = value;
                    PropertyChanged.Notify(() => ShowAnnotations);

                    // Hidden rather than Collapsed, so the canvas keeps its place in the WPF
                    // layout while invisible.
                    if (_ShowAnnotations)
                        this.ataAnno.Annotations.Visibility = System.Windows.Visibility.Visible;
                    else
                        this.ataAnno.Annotations.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Flag with change notification only; nothing else is done when it changes.
        /// </summary>
        public bool MultiAnnotations
        {
            get { return _MultiAnnotations; }
            set
            {
                if (_MultiAnnotations != value)
                {
                    _MultiAnnotations = value;
                    PropertyChanged.Notify(() => MultiAnnotations);
                }
            }
        }

        /// <summary>
        /// Annotation tools are off while a search is active that is not a new search, while no
        /// image is displayed, and while scanning.
        /// </summary>
        private bool AnnotationEnabled()
        {
            if (_SearchText && !_newSearch) return false;
            if (!ImageDisplayed() || _scanning) return false;
            return true;
        }

        /// <summary>
        /// True only when the annotation viewer exists and one annotation is active.
        /// </summary>
        private bool AnnotationSelected()
        {
            return ataAnno != null && ataAnno.Annotations.ActiveAnnotation != null;
        }

        /// <summary>
        /// Handles changes from the canvas or from a rectangle annotation; rectangles whose Name is
        /// numeric are treated as OCR zones and reported through OCRZoneChanged instead of marking
        /// the document as changed.
        /// </summary>
        public void Annotation_Changed(object sender, EventArgs e)
        {
            WpfRectangleAnnotation RectA = null;

            if (sender is WpfAnnotationCanvas)
            {
                // A canvas event for a numeric rectangle hooks its MouseUp to this handler, so
                // releasing the mouse re-enters through the rectangle branch below with the final
                // bounds.
                if (((WpfAnnotationCanvas)sender).ActiveAnnotation is WpfRectangleAnnotation)
                {
                    RectA = (WpfRectangleAnnotation)((WpfAnnotationCanvas)sender).ActiveAnnotation;
                    if (RectA.Name.IsNumeric())
                    {
                        RectA.MouseUp += Annotation_Changed;
                        // Location and size are truncated to whole numbers, e.g. X 40.8 and Width
                        // 120.3 are sent as 40 and 120, and the Name is converted to an int as the
                        // zone number.
                        this.OCRZoneChanged((int)RectA.Location.X, (int)RectA.Location.Y, (int)RectA.Size.Width, (int)RectA.Size.Height, RectA.Name.CInt());
                        // Returning early skips both _annotationChanged and Changed() for a zone
                        // edited through the canvas.
                        return;
                    }
                }
                // Any other canvas change marks annotations as changed before Changed() runs.
                _annotationChanged = true;
            }
            else if (sender is WpfRectangleAnnotation)
            {
                RectA = (WpfRectangleAnnotation)sender;
                if (RectA.Name.IsNumeric())
                {
                    // A zone rectangle clears _annotationChanged, so moving an OCR zone does not
                    // count as an annotation edit, though Changed() still runs afterwards.
                    _annotationChanged = false;
                    this.OCRZoneChanged((int)RectA.Location.X, (int)RectA.Location.Y, (int)RectA.Size.Width, (int)RectA.Size.Height, RectA.Name.CInt());
                }
            }

            Changed();
        }

        /// <summary>
        /// A new command object is built on every access; it is enabled only while an annotation is
        /// active and deletes it through DeleteAnnotation.
        /// </summary>
        public ICommand DeleteAnnotationCommand
        {
            get
            {

                return new SimpleCommand
                {
                    CanExecuteDelegate = x => AnnotationSelected(),
                    ExecuteDelegate = x =>
                    {
                        DeleteAnnotation();
                    }
                };
            }
        }

        #endregion
    }
}
