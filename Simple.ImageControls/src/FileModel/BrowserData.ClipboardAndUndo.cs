/*
 * Handles clipboard, drag-and-drop, undo/redo, page properties and background progress for the
 * control. It works on four sources: files shown as folder thumbnails, pages shown as page
 * thumbnails, annotations, and a region drawn in the viewer. Copy and cut put either a file drop
 * list or a private PageSelection object on the clipboard, and record in _CutNotCopy whether the
 * later paste should move or copy, so the copy or cut must run before the paste that reads the
 * flag. Undo keeps one backup of the displayed file in the temp folder, and undo and redo rotate
 * that backup, the live file and a redo copy by moving files. Page properties are read from the
 * viewer image, and background work reports through UpdateStatus and UpdateProgress, with
 * CancelCurrentOp setting the flags they check.
 */
using Atalasoft.Annotate.Wpf;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.Metadata;
using Atalasoft.Imaging.PdfDoc;
using Atalasoft.Imaging.WinControls;
using Atalasoft.Imaging.Wpf;
using Simple.ControlLibrary;
using Simple.FileEditor;
using Simple.FileFunctions;
using Simple.ImageEdit;
using Simple.OCREdit;
using Simple.Settings;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using Files = Simple.FileFunctions.Files;

namespace Simple.ImageControls.FileModel
{
	/// <summary>
	/// Control to display a file
	/// </summary>
	public partial class BrowserData
	{
		#region Commands

        /// <summary>
        /// Deletes the selected thumbnails
        /// </summary>
        public ICommand DeleteFilesCommand
        {
            get
            {
                // The command is built on first read and cached in its field, so every binding
                // shares one instance. It differs from the page variant only in the second
                // argument it passes to FileOrPageSelected and DeleteSelected: true here, false
                // there.
                if (_deleteFilesCommand == null)
                    _deleteFilesCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, true, false),
                        ExecuteDelegate = x => DeleteSelected(true, false)
                    };
                return _deleteFilesCommand;
            }
        }

        /// <summary>
        /// Deletes the selected thumbnails
        /// </summary>
        public ICommand DeletePagesCommand
        {
            get
            {
                // Same pattern as the file delete command, but it passes false as the second
                // argument to both FileOrPageSelected and DeleteSelected.
                if (_deletePagesCommand == null)
                    _deletePagesCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false),
                        ExecuteDelegate = x => DeleteSelected(false, false)
                    };
                return _deletePagesCommand;
            }
        }

        /// <summary>
        /// Renames the highlighted file
        /// </summary>
        private void RenameFile()
        {
            // Any exception from the dialog or the move is dropped with no message, leaving
            // DisplayFile as it stood when the failure happened.
            try
            {
                var ext = FileTypes.GetFileExtension(_DisplayFile);
                // The dialog is limited to the current extension; for ext "tif" the filter becomes
                // "TIF files|*.tif" and the default extension ".tif".
                var newPath = Dialogs.SaveDialog(_DisplayFile, ext.ToUpper() + " files|*." + ext, "." + ext);
                // An empty answer or the same path means there is nothing to rename.
                if (!String.IsNullOrEmpty(newPath) && newPath != _DisplayFile)
                {
                    // The viewer is cleared and DisplayFile emptied before Files.Move. DisplayFile
                    // only points at the new path after the move has finished.
                    ClearImage(true, true);
                    var oldPath = _DisplayFile;
                    DisplayFile = "";
                    Files.Move(oldPath, newPath);
                    DisplayFile = newPath;
                }
            }
            catch { }
        }

        /// <summary>
        /// Renames the highlighted file
        /// </summary>
        public ICommand RenameCommand
        {
            get
            {
                // Cached like the delete commands, and enabled under the same test as page
                // deletion.
                if (_renameCommand == null)
                    _renameCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false),
                        ExecuteDelegate = x => RenameFile()
                    };
                return _renameCommand;
            }
        }

        /// <summary>
        /// Emails the highlighted file
        /// </summary>
        public ICommand EMailCommand
        {
            get
            {
                if (_emailCommand == null)
                    _emailCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, true, false),
                        ExecuteDelegate = x =>
                        {
                            try
                            {
                                // When no folder thumbnails are selected, the displayed file alone
                                // is attached; the subject text is fixed.
                                var SFiles = ThumbnailEdit.GetSelectedFiles(ataThumbFolder);
                                if (SFiles.Length == 0)
                                    SFiles = new string[] { _DisplayFile };
                                MAPIMail.EmailFies(SFiles, "", "See Attached Documents", "");
                            }
                            catch (Exception Ex)
                            {
                                HandleErr(Ex, true);
                            }
                        }
                    };
                return _emailCommand;
            }
        }

        /// <summary>
        /// Emails the visible page
        /// </summary>
        public ICommand EMailPagesCommand
        {
            get
            {
                if (_emailPagesCommand == null)
                    _emailPagesCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => FileOrPageSelected(1, false, false),
                        ExecuteDelegate = x =>
                        {
                            try
                            {
                                // The selected pages are written to a temp file that carries the
                                // displayed file's name. That file is attached and deleted once
                                // the mail dialog returns. If anything throws before the delete,
                                // the temp file stays and the error goes to HandleErr.
                                var PathName = _tempFolderPath + "\\" + Files.GetFileName(_DisplayFile);
                                ExportSelectedPages(PathName);
                                var Atts = new List<MailAttachment>();
                                var att1 = new MailAttachment(PathName);
                                Atts.Add(att1);
                                var mailMessage = new MapiMailMessage("See Attached Document", "", Atts);
                                mailMessage.ShowDialog();
                                File.Delete(PathName);
                            }
                            catch (Exception Ex)
                            {
                                HandleErr(Ex, true);
                            }
                        }
                    };
                return _emailPagesCommand;
            }
        }

        /// <summary>
        /// Clears the highlighted selections
        /// </summary>
        public ICommand ClearSelectionCommand
        {
            get
            {
                // Always enabled; executing it only calls ClearSelectButtons.
                if (_clearSelectionCommand == null)
                    _clearSelectionCommand = new SimpleCommand
                    {
                        CanExecuteDelegate = x => true,
                        ExecuteDelegate = x =>
                        {
                            ClearSelectButtons();
                        }
                    };
                return _clearSelectionCommand;
            }
        }

	#endregion

        #region Ribbon Methods

        /// <summary>
        /// Always allows a command to be run
        /// </summary>
        /// <param name="target"></param>
        /// <param name="e"></param>
        public void CommandAlwaysEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            // Used as the CanExecute handler for routed commands that have no precondition.
            e.CanExecute = true;
        }

        /// <summary>
        /// Copies selected files to the clipboard
        /// </summary>
        public void CopyFiles(string path, bool cut = false)
        {
            try
            {
                // Runs when there is a folder thumbnail selection or a non-empty path. A non-empty
                // path takes precedence, and only that one path goes on the clipboard.
                if (((ataThumbFolder != null && ataThumbFolder.SelectedItems.Count > 0) || (!String.IsNullOrEmpty(path))))
                {
                    StringCollection sc = new StringCollection();
                    if (path.Length > 0)
                        sc.Add(path);
                    else
                    {
                        for (int i = 0; i < ataThumbFolder.SelectedItems.Count; i++)
                            sc.Add(ataThumbFolder.SelectedItems[i].FilePath);
                    }
                    // The drop list replaces whatever the clipboard held, and _CutNotCopy is
                    // stored for PasteFolder to read. The status counts the folder thumbnail
                    // selection; for example, three selected files give "3 files copied to
                    // Clipboard."
                    Clipboard.SetFileDropList(sc);
                    _CutNotCopy = cut;
                    if (_CutNotCopy)
                        StatusMessage = ataThumbFolder.SelectedItems.Count.ToString() + " files cut to Clipboard.";
                    else
                        StatusMessage = ataThumbFolder.SelectedItems.Count.ToString() + " files copied to Clipboard.";
                }
            }
            catch (Exception Ex) { HandleErr(Ex, true); }
        }

        /// <summary>
        /// Copies selected pages to the clipboard
        /// </summary>
        private void CopyPages()
        {
            try
            {
                if (ataThumbPage != null && ataThumbPage.SelectedItems.Count > 0)
                {
                    // The selected pages are wrapped in a PageSelection and kept in the
                    // pagesSelected and pageData fields. The same object is placed on the
                    // clipboard under a format named after the type's full name.
                    var Selected = ThumbnailEdit.GetSelectedPages(ataThumbPage);
                    pagesSelected = new PageSelection(Selected);
                    pageData = new DataObject(DataFormats.GetDataFormat(typeof(PageSelection).FullName));
                    pageData.SetData(typeof(PageSelection).FullName, pagesSelected);
                    // Passing false to SetDataObject means the data is not kept on the clipboard
                    // after the application exits. Keeping the same instance in pageData lets
                    // PasteCommand and PasteCommandEnabled ask Clipboard.IsCurrent whether the
                    // clipboard still holds it; anything copied afterwards makes that test fail.
                    // Cut or copy is decided by _CutNotCopy, which the caller sets first.
                    Clipboard.SetDataObject(pageData, false);
                    if (_CutNotCopy)
                        StatusMessage = pagesSelected.Items.Count.ToString() + " pages cut to Clipboard.";
                    else
                        StatusMessage = pagesSelected.Items.Count.ToString() + " pages copied to Clipboard.";
                }
            }
            catch { }
        }

        /// <summary>
        /// Pastes pages from the clipboard
        /// </summary>
        private void PastePages()
        {
            try
            {
                // Runs only when a file is displayed and only while the clipboard still holds the
                // object CopyPages placed there.
                if (ataThumbPage != null && !String.IsNullOrEmpty(_DisplayFile) &&
                    Clipboard.IsCurrent(pageData))
                {
                    // The object is fetched again from the clipboard and checked for the
                    // PageSelection format before it is read. The using block is the body of that
                    // if, so the wait cursor shows only when pages are present.
                    pageData = (DataObject)Clipboard.GetDataObject();
                    if (pageData.GetDataPresent(typeof(PageSelection).FullName))
                    using (var WC = new WaitCursor())
                    {
                        // Extract the data from the DataObject-Container into a PageSelection-Object
                        pagesSelected = pageData.GetData(typeof(PageSelection).FullName) as PageSelection;
                        // The saved pages are written into the displayed file, with _CutNotCopy
                        // telling ExportSelectedPages whether this is a cut, and the file is then
                        // reloaded.
                        ExportSelectedPages(_DisplayFile, false, _CutNotCopy, pagesSelected);
                        RefreshFile();
                        // Clearing pageData ends page paste for this clipboard entry.
                        // PasteCommandEnabled then stops offering it, and a second paste falls
                        // through to the other handlers.
                        pageData = null;
                        StatusMessage = pagesSelected.Items.Count.ToString() + " pages pasted from Clipboard.";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Pastes files from the clipboard
        /// </summary>
        /// <param name="PasteFolder"></param>
        public void PasteFolder(string PasteFolder)
        {
            try
            {
                using (new WaitCursor())
                {
                    // An empty target folder, or a clipboard with no file drop list, does nothing.
                    // Otherwise each entry is handled on its own, as either a folder or a file.
                    if (PasteFolder.Length > 0 && Clipboard.ContainsFileDropList())
                    {
                        StringCollection scFiles = Clipboard.GetFileDropList();
                        foreach (string Fl in scFiles)
                        {
                            if (Folders.IsFolder(Fl))
                            {
                                // A folder is refused when its path appears within the target
                                // path, for example when pasting a folder into one of its own
                                // subfolders.
                                if (!PasteFolder.Contains(Fl))
                                {
                                    DirectoryInfo Fld = new DirectoryInfo(Fl);
                                    var NewFld = PasteFolder + "\\" + Fld.Name;
                                    // An existing folder of the same name is reported and skipped;
                                    // nothing is merged into it.
                                    if (Directory.Exists(NewFld))
                                        Dialogs.MsgBox("Folder already exists!");
                                    else
                                    {
                                        // Cut moves the whole folder, while copy duplicates its
                                        // tree through Folders.FolderCopy.
                                        if (_CutNotCopy)
                                            Fld.MoveTo(NewFld);
                                        else
                                            Folders.FolderCopy(Fl, NewFld);
                                    }
                                }
                                else
                                    Dialogs.MsgBox("Cannot move folder to a subfolder of itself!");
                            }
                            else
                            {
                                FileInfo SFl = new FileInfo(Fl);
                                var SFile = PasteFolder + "\\" + SFl.Name;
                                // On a name clash the user picks Yes to replace, No to keep both
                                // files, or Cancel.
                                if (File.Exists(SFile))
                                {
                                    var retVal = Dialogs.MsgBoxYesNoCancel("File exists! Replace " + SFl.Name + "?", "Replace Existing File?");
                                    // Cancel returns at once. Earlier entries stay pasted, later
                                    // ones are skipped, and the clipboard and status are left
                                    // unchanged.
                                    if (!retVal.HasValue)
                                        return;
                                    else if (retVal.Value)
                                    {
                                        // Replace!
                                        if (SFl.FullName == SFile)
                                            StatusMessage = "Source file is the same as destination!";
                                        else
                                        {
                                            if (_CutNotCopy)
                                            {
                                                // On a cut the existing target is deleted first,
                                                // because FileInfo.MoveTo without an overwrite flag
                                                // throws when the destination exists. A copy
                                                // overwrites through the overwrite flag of CopyTo
                                                // instead.
                                                File.Delete(SFile);
                                                SFl.MoveTo(SFile);
                                            }
                                            else
                                                SFl.CopyTo(SFile, true);
                                        }
                                    }
                                    else
                                    {
                                        // No keeps both files by sending the source to a name from
                                        // Files.UniqueFile.
                                        if (_CutNotCopy)
                                            SFl.MoveTo(Files.UniqueFile(SFile));
                                        else
                                            SFl.CopyTo(Files.UniqueFile(SFile));
                                    }
                                }
                                else
                                {
                                    // No clash, so the file is simply moved or copied under its
                                    // own name.
                                    if (_CutNotCopy)
                                        SFl.MoveTo(SFile);
                                    else
                                        SFl.CopyTo(SFile);
                                }
                            }
                        }
                        // After a cut the clipboard is emptied so the moved sources cannot be
                        // pasted again. The status count covers every entry in the list, including
                        // any that were skipped above.
                        if (_CutNotCopy)
                            Clipboard.Clear();
                        StatusMessage = scFiles.Count.ToString() + " files pasted to " + PasteFolder;
                    }
                }
            }
            catch (Exception Ex) { HandleErr(Ex, true); }
        }

        /// <summary>
        /// Copy command for the selected region
        /// </summary>
        private void CopyRegion()
        {
            try
            {
                // The mouse tool's bounds are truncated to whole pixels (an X of 10.7 becomes 10),
                // and the viewer image is cropped to that rectangle. Only the cropped result goes
                // to the clipboard, together with the foreground window handle.
                var NewRect = ataViewer.MouseTool.Bounds;
                new CropCommand(new System.Drawing.Rectangle((int)NewRect.X, (int)NewRect.Y, (int)NewRect.Width, (int)NewRect.Height)).
                    Apply(ataViewer.Image).Image.CopyToClipboard(FileFunctions.ApplicationInfo.GetForegroundWindow());
                StatusMessage = "Selected region copied to Clipboard.";
            }
            catch(Exception Ex) 
            {
                HandleErr(Ex, true); 
            }
        }

        /// <summary>
        /// Acts only while a selection is drawn, and then calls the annotation selection handler
        /// directly with null sender and arguments.
        /// </summary>
        private void CopyText()
        {
            if (SelectionDrawn())
                ataAnno_SelectionChanged(null, null);
        }

        /// <summary>
        /// Copies selection to the clipboard
        /// </summary>
        /// <param name="target"></param>
        /// <param name="e"></param>
        public void CopyCommand(object target, ExecutedRoutedEventArgs e)
        {
            // Copy always clears the cut flag so that the next paste copies. Sources are tried in
            // order: drawn region, selected annotations, selected pages when page operations are
            // active, then folder thumbnails.
            _CutNotCopy = false;
            if (SelectionDrawn())
            {
                CopyRegion();
                return;
            }
            else if (ataAnno.Annotations.SelectedAnnotations.Count > 0)
            {
                ataAnno.Annotations.Copy();
                StatusMessage = "Annotations copied to Clipboard.";
                return;
            }
            else if (ataThumbPage.SelectedItems.Count > 0 && _OpOnPages)
            {
                CopyPages();
                return;
            }
            // An empty path makes CopyFiles use the folder thumbnail selection.
            CopyFiles(String.Empty);
        }

        /// <summary>
        /// Command handler for copy text
        /// </summary>
        public ICommand CopyTextCommand
        {
            get
            {
                // Unlike the cached commands, each read of this property builds a new command. It
                // is enabled only when the displayed file is of type pdf.
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => _DisplayFile.IsInType("pdf"),
                    ExecuteDelegate = x => CopyText()
                };
            }
        }

        /// <summary>
        /// Command handler for copyregion
        /// </summary>
        public ICommand CopyRegionCommand
        {
            get
            {
                // Enabled only while a region is drawn in the viewer; like the other copy
                // commands, it is rebuilt on each read.
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => SelectionDrawn(),
                    ExecuteDelegate = x => CopyRegion()
                };
            }
        }

        /// <summary>
        /// Command handler for copyfiles
        /// </summary>
        public ICommand CopyFilesCommand
        {
            get
            {
                // CopyFiles is called without the cut argument, which defaults to false, so
                // _CutNotCopy becomes false.
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => ataThumbFolder != null && ataThumbFolder.SelectedItems.Count > 0,
                    ExecuteDelegate = x => CopyFiles(String.Empty)
                };
            }
        }

        /// <summary>
        /// Command handler for copypages
        /// </summary>
        public ICommand CopyPagesCommand
        {
            get
            {
                // The cut flag is cleared before CopyPages. CopyPages reads it for its status
                // text, and PastePages later reads it to choose between copy and cut.
                return new SimpleCommand
                {
                    CanExecuteDelegate = x => ataThumbPage != null && ataThumbPage.SelectedItems.Count > 0,
                    ExecuteDelegate = x => { _CutNotCopy = false; CopyPages(); }
                };
            }
        }

        /// <summary>
        /// Cuts the selected items
        /// </summary>
        /// <param name="target"></param>
        /// <param name="e"></param>
        public void CutCommand(object target, ExecutedRoutedEventArgs e)
        {
            // Sets the cut flag before choosing a source, so pages or files taken here are moved
            // on paste. The order is annotations, pages when page operations are active, then
            // files; a drawn region has no cut path.
            _CutNotCopy = true;
            if (ataAnno.Annotations.SelectedAnnotations.Count > 0)
            {
                ataAnno.Annotations.Cut();
                return;
            }
            else if (ataThumbPage.SelectedItems.Count > 0 && _OpOnPages)
            {
                CopyPages();
                return;
            }
            CopyFiles(String.Empty, true);
        }

        /// <summary>
        /// Pastes annotations, pages or files from the clipboard
        /// </summary>
        /// <param name="target"></param>
        /// <param name="e"></param>
        public void PasteCommand(object target, ExecutedRoutedEventArgs e)
        {
            // Paste order: annotations first, then pages while the clipboard still holds pageData,
            // otherwise files pasted into the displayed folder.
            if (ataAnno.Annotations.CanPaste)
            {
                ataAnno.Annotations.Paste();
                return;
            }
            if (pageData != null && Clipboard.IsCurrent(pageData))
            {
                PastePages();
                return;
            }
            PasteFolder(_DisplayFolder);
        }

        /// <summary>
        /// Copy Command CanExecute
        /// </summary>
        /// <param name="target"></param>
        /// <param name="e"></param>
        public void CopyCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            // Enabled by any one of: a folder selection with file operations active, a page
            // selection with page operations active, selected annotations, or a drawn region.
            if (ataThumbFolder != null && ataThumbFolder.SelectedItems.Count > 0 && _OpOnFiles)
                e.CanExecute = true;
            else if ((ataThumbPage != null) && (ataThumbPage.SelectedItems.Count > 0 && _OpOnPages))
                e.CanExecute = true;
            else if (ataAnno.Annotations.SelectedAnnotations.Count > 0)
                e.CanExecute = true;
            else if (SelectionDrawn())
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Enables paste when a folder is shown and the clipboard holds a file drop list, when the
        /// clipboard still holds this control's page object, or when annotations can be pasted. Any
        /// exception from these clipboard checks disables the command.
        /// </summary>
        public void PasteCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            try
            {
                if (_DisplayFolder != String.Empty && Clipboard.ContainsFileDropList())
                    e.CanExecute = true;
                else if (pageData != null && Clipboard.IsCurrent(pageData))
                    e.CanExecute = true;
                else if (ataAnno.Annotations.CanPaste)
                    e.CanExecute = true;
                else
                    e.CanExecute = false;
            }
            catch
            { e.CanExecute = false; }
        }

        #endregion
        /// <summary>
        /// Moves/Copies or Appends multiple images to a destination file
        /// </summary>
        /// <param name="fileList"></param>
        /// <param name="Move"></param>
        /// <param name="AppendPath"></param>
        /// <param name="DestFolder"></param>
        public void DropFiles(string[] fileList, bool Move, string AppendPath, string DestFolder)
        {
            // With an empty AppendPath, each file is copied or moved into DestFolder. With an
            // AppendPath, every file is appended to that single file instead.
            Diag.Info(String.Format("Files Dropped in {0}", DestFolder));
            if (AppendPath.Length == 0)
            {
                String DestPath = "";
                bool AppendAll = false;
                bool? YesAll = false;
                foreach (String strPath in fileList)
                {
                    // Each file has its own try, so an exception is reported through HandleErr and
                    // the loop goes on with the next file.
                    try
                    {
                        FileInfo fi = new FileInfo(strPath);
                        DestPath = DestFolder + "\\" + fi.Name;
                        // Copying a file onto itself gets a unique name instead. Moving a file
                        // onto itself fails the check below and is skipped.
                        if (strPath == DestPath && !Move)
                            DestPath = Files.UniqueFile(DestPath, 4, "-", true);
                        if (strPath != DestPath || !Move) 
                        {
                            if (File.Exists(DestPath))
                            {
                                // The question is asked only at the first clash (AppendAll marks
                                // that it was asked), and the answer is reused for every later
                                // clash. Cancel ends the whole drop, leaving files already handled
                                // in place.
                                if (!AppendAll)
                                {
                                    AppendAll = true;
                                    YesAll = Dialogs.MsgBoxYesNoCancel("Append to existing file(s)? Select no to replace existing files.\n\nFile Exists: " + DestPath, "Append or Replace Files");
                                    if (!YesAll.HasValue)
                                        return;
                                }
                                if (YesAll.Value)
                                {
                                    // Yes appends only when the target is multi-page. A moved
                                    // source is deleted only if AppendFiles returned true. A
                                    // single-page target keeps both files by giving the dropped
                                    // file a unique name.
                                    if (FileTypes.IsMultiPage(DestPath))
                                    {
                                        if (annoEdit.AppendFiles(strPath, DestPath) && Move)
                                            fi.Delete();
                                    }
                                    else
                                    {
                                        DestPath = Files.UniqueFile(DestPath);
                                        if (Move)
                                        Files.Move(strPath, DestPath);
                                        else
                                        File.Copy(strPath, DestPath, true);
                                    }
                                }
                                else
                                {
                                    // No replaces: the existing target is deleted first, then the
                                    // file is moved or copied onto that path.
                                    File.Delete(DestPath);
                                    if (Move)
                                        fi.MoveTo(DestPath);
                                    else
                                        fi.CopyTo(DestPath, true);
                                }
                            }
                            else
                            {
                                if (Move)
                                    fi.MoveTo(DestPath);
                                else
                                    fi.CopyTo(DestPath, true);
                            }
                        }
                    }
                    catch (Exception Ex) { HandleErr(Ex, true, "Cannot Copy File"); }
                }
            }
            else
            {
                // Appending to a target that is in use is refused before any file is touched.
                if (File.Exists(AppendPath) && FileFunctions.Files.IsFileInUse(AppendPath))
                {
                    HandleErr(new IOException("Cannot add to \"" + Files.GetFileName(AppendPath) + "\" because it is open. Close it and try again."),
                    true, "Cannot Append File");
                    return;
                }
                foreach (String strPath in fileList)
                {
                    // StatusMessage is cleared before each append, so after a failure the prefix
                    // is followed only by whatever StatusMessage holds after that call. The first
                    // failure stops the loop, and a moved source is deleted only after its own
                    // append succeeds.
                    StatusMessage = "";
                    if (annoEdit.AppendFiles(strPath, AppendPath))
                    {
                        if (Move)
                            Files.Delete(strPath);
                    }
                    else
                    {
                        StatusMessage = "Error appending " + Files.GetFileName(strPath) + ": " + StatusMessage;
                        return;
                    }
                }
            }
        }

        #region Undo and Redo

        /// <summary>
        /// When false, CreateUndoFile does nothing. Change notification is raised only when the
        /// value actually changes.
        /// </summary>
        public bool UndoEnabled
        {
            get { return _UndoEnabled; }
            set
            {
                if (value != _UndoEnabled)
                { _UndoEnabled = value; NotifyPropertyChanged("UndoEnabled"); }
            }
        }

        /// <summary>
        /// Creates an undo file
        /// </summary>
        /// <param name="FilePath"></param>
        public void CreateUndoFile(String FilePath)
        {
            // Keeps a single backup. The name is built from FilePath but the bytes are copied from
            // _DisplayFile; for example, a.tif is copied to "<temp>\a.tif.UNDO". _UndoRestoreFile
            // remembers where UndoLastOp must put it back. Exceptions are ignored, so a failed
            // copy just leaves no new backup.
            if (UndoEnabled)
            {
                try
                {
                    Diag.Verbose(String.Format("Creating Undo File for {0}", FilePath));
                    if (File.Exists(FilePath))
                    {
                        // The previous backup is deleted even when its name differs from the new
                        // one, so undo only ever covers the latest change.
                        if (File.Exists(_UndoFile))
                            File.Delete(_UndoFile);
                        _UndoFile = _tempFolderPath + "\\" + Files.GetFileName(FilePath) + ".UNDO";
                        // A leftover file with the new name is also removed, because File.Copy
                        // without an overwrite flag throws when the target exists.
                        if (File.Exists(_UndoFile))
                            File.Delete(_UndoFile);
                        File.Copy(_DisplayFile, _UndoFile);
                        _UndoRestoreFile = FilePath;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Undoes the last operation
        /// </summary>
        private void UndoLastOp()
        {
            try
            {
                // The image is cleared and the restore path waited on before any file is moved.
                ClearImage(false, true);
                Files.WaitForFileInUse(_UndoRestoreFile, 1000, 50);
                if (File.Exists(_RedoFile))
                    File.Delete(_RedoFile);
                // The rotation runs in this order: the current file moves to the redo name, then
                // the backup moves back to the original path. In the temp folder "a.tif.UNDO"
                // gives "a.tif.REDO". Because the .UNDO file is moved away, UndoCommandEnabled
                // turns false and RedoCommandEnabled turns true.
                _RedoFile = _UndoFile.Replace(".UNDO", ".REDO");
                if (File.Exists(_UndoRestoreFile))
                    Files.Move(_UndoRestoreFile, _RedoFile);
                Files.Move(_UndoFile, _UndoRestoreFile);
                // If the restored path is not the displayed one, it is assigned to DisplayFile;
                // otherwise it is reopened directly with OpenImage at page 1.
                if (DisplayFile != _UndoRestoreFile)
                    DisplayFile = _UndoRestoreFile;
                else
                    OpenImage(_UndoRestoreFile, 1);
            }
            catch (Exception Ex) { HandleErr(Ex, true); }
        }

        /// <summary>
        /// Redoes the last undo operation
        /// </summary>
        private void RedoLastOp()
        {
            try
            {
                // The current file is backed up first, so the redone state can be undone again.
                // The redo copy then moves onto the original path and is reopened at page 1.
                // Afterwards no .REDO file exists, so redo stays disabled until the next undo.
                CreateUndoFile(_UndoRestoreFile);
                Files.Move(_RedoFile, _UndoRestoreFile);
                OpenImage(_UndoRestoreFile, 1);
            }
            catch(Exception Ex) { HandleErr(Ex, true); }
        }

        /// <summary>
        /// Undo command can execute
        /// </summary>
        /// <param name="target"></param>
        /// <param name="e"></param>
        public void UndoCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            // Decided only by whether the backup exists on disk, not by UndoEnabled.
            if (File.Exists(_UndoFile))
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Redo command can execute
        /// </summary>
        /// <param name="target"></param>
        /// <param name="e"></param>
        public void RedoCommandEnabled(object target, CanExecuteRoutedEventArgs e)
        {
            // Decided only by whether the redo copy exists on disk; RedoLastOp moves it away,
            // which disables redo again.
            if (File.Exists(_RedoFile))
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Undo last operation
        /// </summary>
        /// <param name="target"></param>
        /// <param name="e"></param>
        public void UndoCommand(object target, ExecutedRoutedEventArgs e)
        {
            UndoLastOp();
        }

        /// <summary>
        /// Redo last operation
        /// </summary>
        /// <param name="target"></param>
        /// <param name="e"></param>
        public void RedoCommand(object target, ExecutedRoutedEventArgs e)
        {
            RedoLastOp();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Reads the file properties
        /// </summary>
        private void SetFileProperties(FileStream afs = null)
        {
            try
            {
                Diag.Verbose("Reading File Properties");
                // All values come from the image currently in the viewer; nothing is updated when
                // no image is loaded.
                if (ataViewer.Image != null)
                {
                    // The resolutions go through the PageResolution setters, which store
                    // ThumbnailEdit.ConvertRes of the value; the size computed below divides by
                    // those stored numbers.
                    PageResolutionX = (int)ataViewer.Image.Resolution.X;
                    PageResolutionY = (int)ataViewer.Image.Resolution.Y;
                    ColorBitsPerPixel = ataViewer.Image.ColorDepth;
                    PixelHeight = ataViewer.Image.Height;
                    PixelWidth = ataViewer.Image.Width;
                    if (_DisplayFileType == FileTypes.DocFileTypes.Tiff)
                    {
                        ushort CompVal;
                        TiffTag myTag = null;
                        // A stream passed in is read instead of reopening the file by path. The
                        // page index is zero-based, so page 1 reads entry 0.
                        if (afs == null)
                            myTag = TiffDecoder.GetTiffTag((int)TiffTagID.Compression, _DisplayFile, (_PageNumber - 1));
                        else
                            myTag = TiffDecoder.GetTiffTag((int)TiffTagID.Compression, afs, (_PageNumber - 1));

                        // A file without a Compression tag gives 0, which matches no case and
                        // shows "Unknown".
                        if (myTag == null)
                            CompVal = 0;
                        else
                            CompVal = (ushort)myTag.Data;

                        // Maps the TIFF Compression tag value to a label; any value not listed
                        // shows "Unknown".
                        switch (CompVal)
                        {
                            case 1:
                                PageCompression = "None";
                                break;
                            case 2:
                                PageCompression = "RLE";
                                break;
                            case 3:
                                PageCompression = "Group 3";
                                break;
                            case 4:
                                PageCompression = "Group 4";
                                break;
                            case 5:
                                PageCompression = "LZW";
                                break;
                            case 6:
                                PageCompression = "JPEG 6.0";
                                break;
                            case 7:
                                PageCompression = "JPEG";
                                break;
                            case 32773:
                                PageCompression = "MAC RLE";
                                break;
                            case 32946:
                                PageCompression = "DEFLATE";
                                break;
                            default:
                                PageCompression = "Unknown";
                                break;
                        }
                    }
                    else if (_DisplayFileType == FileTypes.DocFileTypes.Jpeg)
                        PageCompression = "JPEG";
                    else if (_DisplayFileType == FileTypes.DocFileTypes.Gif)
                        PageCompression = "LZW";
                    else if (_DisplayFileType == FileTypes.DocFileTypes.Bmp)
                        PageCompression = "RLE";
                    else if (_DisplayFileType == FileTypes.DocFileTypes.Png)
                        PageCompression = "None";
                    else if (_DisplayFileType == FileTypes.DocFileTypes.Jpeg2000)
                        PageCompression = "JPEG2000";
                    else if (PdfDisplayed())
                    {
                        // For PDF the label only says whether the page is native text or an image.
                        // The bit depth is recomputed by AtaFunctions.ActualColorDepth only when
                        // the image reports more than 1 bit, so bitonal pages keep 1.
                        if (_NativePDFPage)
                            PageCompression = "PDF Text";
                        else
                            PageCompression = "PDF Image";
                        if (ColorBitsPerPixel > 1)
                            ColorBitsPerPixel = AtaFunctions.ActualColorDepth(ataViewer.Image, _NativePDFPage);
                    }
                    else
                        PageCompression = "Unknown";

                    // Calculate size
                    var Height = (double)_PixelHeight / (double)_PageResolutionY;
                    // Size in inches is pixels divided by the stored resolution, formatted with at
                    // most two decimals. For example, 2550 by 3300 pixels at a stored 300 give a
                    // width of "8.5" and a height of "11".
                    var Width = (double)_PixelWidth / (double)_PageResolutionX;
                    PageHeight = Height.ToString("#.##");
                    PageWidth = Width.ToString("#.##");
                }
            }
            catch (Exception Ex) { HandleErr(Ex, false); }
        }

        /// <summary>
        /// PDF Render Resolution
        /// </summary>
		public int RenderResolution
        {
            get { return _renderResolution; }
            // Setting the value also passes it to annoEdit.SetPDFResolution as both the X and Y
            // resolution.
            set { _renderResolution = value; annoEdit.SetPDFResolution(value, value); }
        }

        /// <summary>
        /// PDF Save and convert resolution
        /// </summary>
        public int SaveResolution
        {
            get { return _saveResolution; }
            set { _saveResolution = value; }
        }

        public int PageResolutionX
        {
            get { return _PageResolutionX; }
            set
            {
                // ConvertRes of the value is stored, not the value itself, and the page size
                // computation divides by this stored number.
                if (value != _PageResolutionX)
                { _PageResolutionX = ThumbnailEdit.ConvertRes(value); NotifyPropertyChanged("PageResolutionX"); }
            }
        }

        public int PageResolutionY
        {
            get { return _PageResolutionY; }
            set
            {
                // Same as PageResolutionX: the converted value is stored and is what PageHeight is
                // computed from.
                if (value != _PageResolutionY)
                { _PageResolutionY = ThumbnailEdit.ConvertRes(value); NotifyPropertyChanged("PageResolutionY"); }
            }
        }

        public int ColorBitsPerPixel
        {
            get { return _ColorBitsPerPixel; }
            set
            {
                if (value != _ColorBitsPerPixel)
                { _ColorBitsPerPixel = value; NotifyPropertyChanged("ColorBitsPerPixel"); }
            }
        }

        public int PixelWidth
        {
            get { return _PixelWidth; }
            set
            {
                if (value != _PixelWidth)
                { _PixelWidth = value; NotifyPropertyChanged("PixelWidth"); }
            }
        }

        public int PixelHeight
        {
            get { return _PixelHeight; }
            set
            {
                if (value != _PixelHeight)
                { _PixelHeight = value; NotifyPropertyChanged("PixelHeight"); }
            }
        }

        /// <summary>
        /// Holds text already formatted by SetFileProperties, not a number.
        /// </summary>
        public String PageWidth
        {
            get { return _PageWidth; }
            set { if (value != _PageWidth) { _PageWidth = value; NotifyPropertyChanged("PageWidth"); } }
        }

        public String PageHeight
        {
            get { return _PageHeight; }
            set { if (value != _PageHeight) { _PageHeight = value; NotifyPropertyChanged("PageHeight"); } }
        }

        public String PageCompression
        {
            get { return _PageCompression; }
            set { if (value != _PageCompression) { _PageCompression = value; NotifyPropertyChanged("PageCompression"); } }
        }

        #endregion

        /// <summary>
        /// Shows feature not available in this version dialog
        /// </summary>
        private void FreeFeature(string FeatureName)
        {
            // One feature name gets a message stating its own free-version limits (several files
            // at once, or more than 100 pages); any other name is inserted into a generic message.
            if (FeatureName == "Tesseract")
                Dialogs.MsgBox($"This feature is not available in the free version. Please purchase a license to use Tesseract OCR with multiple files at once, or files with over 100 pages.", "Feature Not Available");
            else
                Dialogs.MsgBox($"This feature is not available in the free version. Please purchase a license to use {FeatureName}.", "Feature Not Available");
        }

        /// <summary>
        /// Lets the control know if it's processing something in the background
        /// Blocks some functionality and changes the cancel button
        /// </summary>
        public bool ProcessingInBackground
        {
            get { return _ProcessingInBackground; }
            set
            {
                // Notification is raised on every set, even with an unchanged value, and the
                // selection button is disabled for as long as background work runs.
                _ProcessingInBackground = value;
                NotifyPropertyChanged("ProcessingInBackground");
                SelectionButtonEnabled = !value;
            }
        }

        public bool SelectionButtonEnabled
        {
            get { return _SelectionButtonEnabled; }
            set
            { _SelectionButtonEnabled = value; NotifyPropertyChanged("SelectionButtonEnabled"); }
        }

        /// <summary>
        /// Cancels the current operation or stops scanning
        /// </summary>
        public void CancelCurrentOp()
        {
            // Cancel the file conversion
            Diag.Info($"{Strings.TimeMS()} Cancel Command Received");
            // annoEdit is told to cancel only when it reports a file in progress. _CancelClicked
            // is set regardless and is picked up by UpdateStatus, which passes the cancel on to
            // the module it polls. An active scan is closed as well.
            if (!String.IsNullOrEmpty(annoEdit.FileBeingProcessed))
                annoEdit.CancelCurrentOp = true;
            _CancelClicked = true;
            if (_scanning)
                ScanClose();
        }

        /// <summary>
        /// Can be called from worker threads: the update is posted with BeginInvoke to
        /// ProgressDispatcher, so ProcessProgress changes on that dispatcher's thread and the
        /// caller does not wait. Each call adds one step, and an empty name leaves the current file
        /// name unchanged.
        /// </summary>
        void UpdateProgress(string fileName = "")
        {
            // Set back on the main thread to avoid binding errors
            ProgressDispatcher.
                BeginInvoke((Action)delegate
                {
                    ProcessProgress += 1;
                    if (!String.IsNullOrEmpty(fileName))
                        _fileBeingProcessed = fileName;
                });
        }

        public FileBase GetProcessModule(string ModuleName)
        {
            // A module name containing "ocr" in any letter case, such as "Run OCR", selects
            // imgOCR; every other name selects annoEdit.
            if (ModuleName.ToLower().Contains("ocr"))
                return imgOCR;
            return annoEdit;
        }

        /// <summary>
        /// Updates the status progress bar
        /// </summary>
        /// <param name="state"></param>
        public void UpdateStatus(object state)
        {
            // The state must be a string. The cast sits outside the try, so a different type
            // throws to the caller, while a null string fails at ToLower inside the try and goes
            // to HandleErr.
            String proc = (String)state;
            try
            {
                var Module = GetProcessModule(proc.ToLower());
                // If the chosen module field is unset, nothing is updated.
                if (Module == null)
                return;
                // Once cancel has been clicked, the module is told to stop on every poll and its
                // progress is no longer copied.
                if (_CancelClicked)
                {
                    StatusMessage = "Cancel Pending.";
                    Module.CancelCurrentOp = true;
                }
                else
                {
                    // Progress maximum, current progress, status and file name are copied from the
                    // module; a blank module status shows the process name instead.
                    if (ProgressMax != Module.ProgressMax)
                        ProgressMax = Module.ProgressMax;
                    ProcessProgress = Module.CurrentProgress;
                    StatusMessage = Module.StatusMessage;
                    if (String.IsNullOrEmpty(StatusMessage))
                        StatusMessage = proc;
                    _fileBeingProcessed = Module.FileBeingProcessed;
                    // Background mode stays on until the module reports completion. Turning it off
                    // also re-enables the selection button through the ProcessingInBackground
                    // setter.
                    ProcessingInBackground = !Module.ProcessComplete && !_CancelClicked;
                }
            }
            catch (Exception Ex) { HandleErr(Ex, false); }
        }
    }
}
