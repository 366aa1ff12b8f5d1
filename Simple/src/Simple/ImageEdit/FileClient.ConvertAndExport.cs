using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;

using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Tiff;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.MergeForms;

using Simple.FileEditor;
using Simple.FileFunctions;

namespace Simple.ImageEdit {
    /// <summary>
    /// Client class to execute commands and operations on a selected file
    /// </summary>
    public partial class FileClient : FileBase
    {
        /// <summary>
        /// Converts a multi-page format to another multi-filePage format
        /// </summary>
        /// <param name="SourceFile">Source file</param>
        /// <param name="DestFile">Destination file</param>
        /// <returns>success boolean</returns>
        public bool ConvertMultiPage(string SourceFile, string DestFile)
        {
            try
            {
                ProcLog.Append(string.Format("Converting {0} to {1}", SourceFile, DestFile),
                               "", DiagLevel.debug);
                FileTypes.DocFileTypes SourceFileType = FileTypes.GetFileType(SourceFile);
                FileTypes.DocFileTypes DestFileType = FileTypes.GetFileType(DestFile);

                // No need to cnvert the file types are identical
                if (SourceFileType == DestFileType) // Copy and Remove
                {
                    // Same type means a move, not a copy, so SourceFile is gone afterwards.
                    Files.Move(SourceFile, DestFile);
                }
                else // Opens the source file completely in memory so another process can't access at the same time.
                {
                    ImageCommand imgCommand = null;
                    using (FileStream srcfs = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
                    {
                        // Note, OcrBinarizeCommand didn't work when converting pixel types. It remove text artifacts for trainedOCR
                        // from working properly, but seems to work okay with images.
                        // Tesseract command also did not appear to work while converting
                        if (SourceFileType == FileTypes.DocFileTypes.TIF &&
                            (DestFileType == FileTypes.DocFileTypes.PDF || DestFileType == FileTypes.DocFileTypes.PDFA))
                        {
                            // This was intended for color conversion, but since atalasoft sets binarize as the first 
                            // operation, we will attempt to do color conversion after binarization and resize. Otherwise
                            // conversion takes place after rotation, if selected.
                            if (ColorConvert != ConvertOption.None && ColorCompression == CompressionType.CCITTG42D)
                            {
                                // CCITT G4 encodes only 1-bit pixels, so pages are reduced to 1bpp
                                // before encoding.
                                imgCommand = new ChangePixelFormatCommand(PixelFormat.Pixel1bppIndexed);
                            }
                            try
                            {
                                using (var td = new TiffDocumentImageSource(
                                    new TiffDocument(srcfs), imgCommand, null, PDFXResolution, PDFYResolution,
                                    UpdatePageProgress))
                                {
                                    td.ConvertToBW = AutoBinarize;

                                    SaveToPdf(td, DestFile);
                                }
                            }
                            catch (ArgumentException)
                            {
                                // When TiffDocument rejects the source with an ArgumentException,
                                // the file goes through SaveImageAs instead and that result is
                                // returned.
                                return SaveImageAs(SourceFile, DestFile, 1);
                            }
                        }
                        else if ((SourceFileType == FileTypes.DocFileTypes.PDF ||
                            SourceFileType == FileTypes.DocFileTypes.PDFA) &&
                            DestFileType == FileTypes.DocFileTypes.TIF) // Works, but will convert to 1-bit
                        {
                            // Removing monocolor drawing stops for final pages on black and white TIFF images
                            // making PDF conversion impossible. End result is slightly lower quality
                            // but acceptable.
                            if (ColorConvert == ConvertOption.BlackandWhite) // Enhance black and white conversion
                            {
                                imgCommand = new BinarizeCommand(BinarizeMethod.Adaptive);
                                // Lets the adaptive binarizer run whatever pixel format the
                                // rendered page has.
                                imgCommand.ApplyToAnyPixelFormat = true;
                            }

                            // The same password is passed as both the user password and the owner
                            // password.
                            using (var pds = new PdfDocumentImageSource(
                                new PdfDocument(srcfs, _PdfSecPassword, _PdfSecPassword,
                                    null, GetPDFRepairOptions()), imgCommand, null,
                                PDFXResolution, PDFYResolution, UpdatePageProgress))
                            {
                                pds.ConvertToBW = AutoBinarize;
                                SaveToTiff(pds, DestFile);
                            }
                        }
                        else
                            return ExportFile(SourceFile, DestFile, false, false);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Errors go to HandleErr and give false. AppendFiles reacts to a false result by
                // throwing LastException.
                HandleErr(ex, false);
                return false;
            }
        }

        /// <summary>
        /// Appends one file to a second file.
        /// </summary>
        /// <param name="SourceFile"></param>
        /// <param name="DestFile"></param>
        /// <returns></returns>
        public override bool AppendFiles(string SourceFile, string DestFile)
        {
            // If base validation fails, the append ends before anything is written.
            if (!base.AppendFiles(SourceFile, DestFile))
                return false;

            FileTypes.DocFileTypes SourceFileType;
            FileTypes.DocFileTypes DestFileType;
            string[] appendFilesList = null;
            string newDestFile;
            try
            {
                SourceFileType = FileTypes.GetFileType(SourceFile);
                DestFileType = FileTypes.GetFileType(DestFile);
                string tmpDestFile;
                //We need to do this until we determine if the dest already exists or not
                newDestFile = Files.TempFileExt(FileTypes.GetFileExtension(DestFile), "Contoso Tools");

                if (SourceFileType == DestFileType)
                {
                    if (!File.Exists(DestFile))
                    {
                        File.Copy(SourceFile, DestFile);
                        // When the source is simply copied, the temp file is not needed.
                        Files.Delete(newDestFile);
                        return true;
                    }
                    else
                    {
                        // DestFile comes first so the source pages follow the existing pages.
                        appendFilesList = new[] { DestFile, SourceFile };
                    }

                    if (SourceFileType == FileTypes.DocFileTypes.TIF)
                    {
                        TiffDocument.Combine(newDestFile, appendFilesList);
                    }
                    else if (SourceFileType == FileTypes.DocFileTypes.PDF || DestFileType == FileTypes.DocFileTypes.PDFA)
                    {
                        // This will throw errors if there's a nonloaded forms/signatures file. This attempts to resolve 
                        // the error as best.
                        try
                        {
                            Atalasoft.PdfDoc.PdfDocument.Combine(newDestFile, appendFilesList);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                /*
                                 1. system.exception
                                    The PDF document cannot be saved. It contains some PDF features
                                    that cannot be saved by PdfGeneratedDocument. Detailed information:
                                    multiple AcroForm objects are present in the document.
                                    
                                 2.The PDF document cannot be saved. It contains some PDF features that cannot be saved by PdfGeneratedDocument.
                                 Detailed information: previously signed documents cannot be changed.
                                 Any changes that the save operations would need to make would destroy the existing signature(s).
                                 */

                                // More complex PDFs cannot be combined using Atalasoft.PdfDoc.PdfDocument.Combine
                                // unless the PDFs are fixed again after reading them in.
                                ProcLog.Append(string.Format("Error appending PDF: {0}", ex.Message),
                                    "", DiagLevel.debug);

                                // This routing depends on the exact English wording of the
                                // library's messages. Any other text goes to the FixPDF branch.
                                if (ex.Message.Contains("multiple AcroForm objects") ||
                                    ex.Message.Contains("previously signed")) // previously signed PDFs can't be re-saved without losing the signature
                                {
                                    // Partial output from the failed Combine is removed before the
                                    // file is written again.
                                    Files.Delete(newDestFile);
                                    MergePdfWithFormsConflictResolution(DestFile, SourceFile, newDestFile);
                                }
                                else
                                {
                                    // We can add non multistamp/forms/signed PDFs together in a less 
                                    // destructive manner if the PDFs constituent parts are fixed so they're compatible again.
                                    Files.Delete(newDestFile);
                                    // Each input is run through FixPDF before the second Combine
                                    // attempt.
                                    foreach (var appendFile in appendFilesList)
                                    {
                                        FixPDF(appendFile);
                                    }
                                    Atalasoft.PdfDoc.PdfDocument.Combine(newDestFile, appendFilesList);
                                }
                            }
                            catch (Exception re)
                            {
                                // If the retry still reports multiple AcroForms, the form-field
                                // merge is used. Any other error reaches the outer catch, and the
                                // method returns false.
                                if (re.Message.Contains("multiple AcroForm objects"))
                                {
                                    MergePdfWithFormsConflictResolution(DestFile, SourceFile, newDestFile);
                                }
                                else
                                    throw re;
                            }
                        }
                    }

                    // DestFile is overwritten with the combined result.
                    Files.Move(newDestFile, DestFile, true);
                    return true;
                }

                // If they are not the same type, but the destination a multipage, we slowly convert the source file to the format of the destination
                tmpDestFile = Files.TempFileExt(FileTypes.GetFileExtension(DestFile), "Contoso Tools");
                if (FileTypes.IsMultiPage(SourceFileType))
                {
                    // We are using a temp file here so it can also use forced color conversion and PDF image/OCR updates in the conversion process
                    if (!ConvertMultiPage(SourceFile, tmpDestFile))
                        throw (LastException);

                    // Waits until the converted temp, the combine target and DestFile are all free
                    // before Combine opens them.
                    if (File.Exists(DestFile))
                    {
                        Files.WaitForFileInUse(tmpDestFile);
                        Files.WaitForFileInUse(newDestFile);
                        Files.WaitForFileInUse(DestFile);
                        // Existing pages come first and the converted pages after them.
                        appendFilesList = new[] { DestFile, tmpDestFile };

                        if (DestFileType == FileTypes.DocFileTypes.TIF)
                        {
                            TiffDocument.Combine(newDestFile, appendFilesList);
                        }
                        else
                        {
                            PdfDocument.Combine(newDestFile, appendFilesList);
                        }
                        Files.Move(newDestFile, DestFile, true, true);
                    }
                    else
                        Files.Move(tmpDestFile, DestFile, true, true);
                } // converts a single page (ie: JPG, GIF) to the proper multipage format
                else
                {
                    AtalaImage srcImage = null;
                    using (FileStream fs = File.OpenRead(SourceFile))
                    {
                        // The cast throws InvalidCastException when DestFile's encoder is not
                        // multi-frame. The catch below turns that into a false return.
                        MultiFramedImageEncoder multiEncoder =
                            (MultiFramedImageEncoder)GetImageEncoder(DestFile);
                        srcImage = GetImageDecoder(SourceFile).Read(fs, null);
                        // Uses the same PDF resolution and colour option that ConvertMultiPage
                        // applies to multi-page sources.
                        srcImage = ResampleImage(srcImage, PDFXResolution, PDFYResolution, ColorConvert);
                        AtaFunctions.SaveEncodable(srcImage, tmpDestFile, multiEncoder);
                        srcImage.Dispose();

                        if (File.Exists(DestFile))
                        {
                            appendFilesList = new[] { DestFile, tmpDestFile };
                        }
                        else
                        {
                            // Combining a single file still writes it into newDestFile, so both
                            // paths end with the same move.
                            appendFilesList = new[] { tmpDestFile };
                        }

                        if (DestFileType == FileTypes.DocFileTypes.TIF)
                        {
                            TiffDocument.Combine(newDestFile, appendFilesList);
                        }
                        else
                        {
                            PdfDocument.Combine(newDestFile, appendFilesList);
                        }
                    }
                    Files.Move(newDestFile, DestFile, true);
                }
                Files.Delete(tmpDestFile);   //Clean or out temporary files
                return true;
            }
            catch (Exception ex)
            {
                HandleErr(ex, false, "Append Files");
                return false;
            }
        }

        /// <summary>
        /// Appends importFile's pages after baseFile's pages into outFile and resolves form fields
        /// that share a name. Used when Combine fails on multiple AcroForms or on signed input.
        /// </summary>
        private void MergePdfWithFormsConflictResolution(string baseFile, string importFile, string outFile)
        {
            // FileShare.Read lets other readers keep the file open during the merge.
            using (var fs = new FileStream(baseFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var doc = new PdfGeneratedDocument(fs))
                {
                    // Without this, Save throws when the base file was signed. Saving changes can
                    // break those existing signatures.
                    doc.AllowSavingOfPreviouslySignedDocuments = true;
                    using (var inFs = new FileStream(importFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var importOptions = new ImportOptions
                        {
                            FormFieldsConflictHandler = ResolveFormFieldsConflict
                        };
                        // ImportPages raises ResolveFormFieldsConflict once for each conflicting
                        // field.
                        doc.ImportPages(inFs, importOptions, null, null);
                        // Save the resolved document
                        using (var outStream = new FileStream(outFile, FileMode.Create))
                        {
                            // FileMode.Create truncates any outFile left over from an earlier
                            // attempt.
                            doc.Save(outStream);
                        }
                    }
                }
            }
        }

        private static void ResolveFormFieldsConflict(object sender, FormFieldsConflictEventArgs args)
        {
            // With equal types the existing field is kept and the imported field's properties are
            // not applied.
            if (args.AreFieldTypesEqual)
            {
                // Doesn't matter which field we're going to use
                args.ConflictResolution = FormFieldsConflictResult.UseExistingField;
            }
            else
            {
                // Fields of different types cannot share a name, so the imported one gets a GUID
                // prefix. "Total" becomes a 36-character GUID followed by "Total", 41 characters
                // in all.
                args.ExternalField.FieldName = Guid.NewGuid() + args.ExternalField.FieldName;
                args.ConflictResolution = FormFieldsConflictResult.ApplyNewFieldProperties;
            }
        }

        /// <summary>
        /// Exports an array of files according to their destination file type. It ignores the source file type.
        /// if the destination type is a single file type, each file will be named by the input name and a time stamp.
        /// if the destination is a multi-page type, the conversion will be according to the source file type.
        ///
        /// Converting multi-page source files to single image destinations will not have the desired results
        /// unless the source multi-page format is TIFF. (JPG will only convert page 1 of a JPG file)
        /// </summary>
        /// <param name="SourceFiles"></param>
        /// <param name="DestFile"></param>
        /// <param name="Overwrite"></param>
        /// <param name="RemoveOriginals"></param>
        /// <returns></returns>
        public override bool ExportSelectedFiles(string[] SourceFiles, string DestFile, bool Overwrite, bool RemoveOriginals)
        {
            if (!base.ExportSelectedFiles(SourceFiles, DestFile, Overwrite, RemoveOriginals))
                return false;

            bool result = false;
            bool progress = false;
            bool allSaved = true;

            try
            {
                ProcLog.Append(string.Format("Exporting {0} Files to: {1} Overwrite: {2} Remove: {3}",
                    SourceFiles.Length, DestFile, Overwrite, RemoveOriginals),
                    "", DiagLevel.debug);

                //Start calculating the length of the process
                progress = StartProgress(GetTotalPageCount(SourceFiles, out PageCounts), SourceFiles);

                // Create a Unique temp output file
                string tmpDestFile = Files.TempFileExt(FileTypes.GetFileExtension(DestFile), "Contoso Tools");

                // Multi-page destination
                if (FileTypes.IsMultiPage(DestFile))
                {
                    for (int i = 0; i < SourceFiles.Length; i++)
                    {
                        if (CancelCurrentOp)
                            break;
                        if (progress)
                            UpdateFileProgress(i);

                        // Append the first file to the blank temp file
                        if (AppendFiles(SourceFiles[i], tmpDestFile))
                        {
                            // Originals are deleted one at a time as they are appended, before the
                            // result reaches DestFile. A deletion happens only once the temp has
                            // content.
                            if (RemoveOriginals && Files.GetFileSize(tmpDestFile) > 0)
                                Files.Delete(SourceFiles[i]);
                        }
                        else
                            throw (LastException);
                    }

                    //Finish off by copying the results back (we collated to a temp file so we don't lose the Dest file if there is a failure on the line above)
                    if (!CancelCurrentOp)
                    {
                        // With an existing destination and no Overwrite, the collated pages are
                        // appended after the destination's own pages.
                        if (File.Exists(DestFile) && !Overwrite)      //Merge option automatically set from the check above
                        {
                            if (!AppendFiles(tmpDestFile, DestFile))
                                throw (LastException);
                            Files.Delete(tmpDestFile);
                        }
                        else
                            Files.Move(tmpDestFile, DestFile, true, true);
                    }
                }
                else
                {
                    string srcFile;
                    for (int i = 0; i < SourceFiles.Length; i++)
                    {
                        if (CancelCurrentOp)
                            break;
                        srcFile = SourceFiles[i];
                        if (progress)
                            UpdateFileProgress(i);
                        if (!FileTypes.IsMultiPage(srcFile))
                        {
                            // Each single-page source gets its own numbered name derived from
                            // DestFile.
                            if (!SaveImageAs(srcFile,
                                       Files.UniqueFile(DestFile, FileNumberLength, FileSeparator, true), 0))
                                allSaved = false;
                        }
                        else
                        {
                            using (FileSystemImageSource fsis = new FileSystemImageSource(srcFile, true))
                            {
                                // Multi-page sources are written out one page per file.
                                SaveToSinglePages(fsis, DestFile, true);
                            }
                        }
                    }
                }//Multi-image check
                result = allSaved;
            }
            catch (Exception ex)
            {
                HandleErr(ex, false, "Export Files");
                result = false;
            }
            finally
            {
                if (progress)
                    EndProgress();
                // Cleared on success and on failure alike.
                FileBeingProcessed = string.Empty;
            }
            return result;
        }

        //Just a forwarding function from the very complex list above (for most cases)
        public bool ExportFile(string SourceFile, string DestFile, bool Overwrite, bool RemoveOriginals)
        {
            // Wraps the single file in a one-element array.
            return ExportSelectedFiles(Strings.StringArray(SourceFile), DestFile, Overwrite, RemoveOriginals);
        }

        /// <summary>
        /// Export pages from a source file to a given destination
        /// </summary>
        /// <param name="SourceFiles"></param>
        /// <param name="DestFile"></param>
        /// <param name="Overwrite"></param>
        /// <param name="RemoveOriginals"></param>
        /// <returns></returns>
        public bool ExportSelectedFrames(FileFramePair[] SourceFiles, string DestFile, bool Overwrite, bool RemoveOriginals)
        {
            bool result = false;

            try
            {
                // Only the first pair's file is read. psel.Pages gives the pages to take from it.
                string srcFile = SourceFiles[0].FileName;
                ProcLog.Append(string.Format("Exporting Pages From {0} to {1}", srcFile, DestFile),
                    "", DiagLevel.debug);
                StartProgress(SourceFiles.Length);

                //We want to group the pages into their files to do minimal load/extracts
                PageSelection psel = new PageSelection(SourceFiles);

                // Handle image outputs
                if (FileTypes.IsInType(DestFile, "jpg,jp2,jpe,gif,png,wbmp,tla,pcd,pcx,tga,heif,heic,emf,psd,raw,raf,dcm"))
                {
                    // Image formats hold one page per file, so pages are written straight out as
                    // single images.
                    if (!ExtractPages(SourceFiles[0].FileName, DestFile, psel.Pages, RemoveOriginals))
                        throw (LastException);
                }
                else // Usual PDF, TIFF
                {
                    // The temp keeps the source extension, so extraction copies pages in the
                    // source format. AppendFiles then converts them and appends them to DestFile.
                    string tmpDestFile = Files.TempFileExt(srcFile);

                    //Pre process
                    if (!ExtractPages(SourceFiles[0].FileName, tmpDestFile, psel.Pages, RemoveOriginals))
                        throw (LastException);
                    if (!AppendFiles(tmpDestFile, DestFile))
                        throw (LastException);
                }

                EndProgress();
                result = true;
            }
            catch (Exception ex)
            {
                HandleErr(ex, false, "Export Pages");
                EndProgress();
                result = false;
            }
            return result;
        }

        /// <summary>
        ///  Pulls specified pages from the source file and sends them to the destination file.
        ///  WARNING:  Overwrites destination file if it exists.  Do not add new files to existing file or vice-versa.
        /// </summary>
        /// <param name="SourceFile"></param>
        /// <param name="DestFile"></param>
        /// <param name="pages"></param>
        /// <param name="RemoveOriginals"></param>
        /// <returns></returns>
        public bool ExtractPages(string SourceFile, string DestFile, int[] pages, bool RemoveOriginals)
        {
            try
            {
                ProcLog.Append(String.Format("Extracting Pages From {0} to {1} Remove: {2}", SourceFile, DestFile, RemoveOriginals),
                    "", DiagLevel.debug);

                // Pull the pages into a new file of its own and delete from the source
                if (FileTypes.IsInType(DestFile, "jpg,jp2,jpe,gif,png,wbmp,tla,pcd,pcx,tga,heif,heic,emf,psd,raw,raf,dcm"))
                {
                    using (FileStream infs = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
                    {
                        if (FileTypes.IsTIFF(SourceFile))
                        {
                            // Image output renders at a fixed 300 by 300 resolution, with no
                            // progress callback.
                            using (TiffDocumentImageSource tds = new TiffDocumentImageSource(
                                new TiffDocument(infs), null, pages, 300, 300, null))
                            {
                                SaveToSinglePages(tds, DestFile, true);
                            }
                        }
                        else if (FileTypes.IsPDF(SourceFile))
                        {
                            using (PdfDocumentImageSource pds = new PdfDocumentImageSource(
                                new PdfDocument(infs, _PdfSecPassword, _PdfSecPassword, null,
                                GetPDFRepairOptions()), null, pages, 300, 300, null))
                            {
                                SaveToSinglePages(pds, DestFile, true);
                            }
                        }
                    }
                }
                else if (FileTypes.IsPDF(SourceFile) || FileTypes.IsTIFF(SourceFile))
                {
                    using (FileStream infs = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
                    {
                        if (FileTypes.IsPDF(SourceFile))
                        {
                            // pages holds zero-based indices into srcDoc.Pages.
                            PdfDocument srcDoc =
                                new PdfDocument(infs, _PdfSecPassword, _PdfSecPassword, null,
                                GetPDFRepairOptions());

                            if (FileTypes.IsPDF(DestFile))
                            {
                                using (FileStream outfs = new FileStream(DestFile, FileMode.Create, FileAccess.Write))
                                {
                                    PdfDocument pdOut = new PdfDocument();
                                    foreach (int page in pages)
                                    {
                                        // Pages go out in the order of the pages array, not in
                                        // source order.
                                        pdOut.Pages.Add(srcDoc.Pages[page]);
                                    }
                                    PdfSaveOptions savOpts = new PdfSaveOptions();
                                    pdOut.Save(outfs, savOpts);
                                }
                            }
                            else  // other multiPage format
                            {
                                // Every non-PDF destination in this branch is written as TIFF.
                                PdfDocumentImageSource pds = new PdfDocumentImageSource(
                                    srcDoc, null, pages, PDFXResolution, PDFYResolution, null);
                                SaveToTiff(pds, DestFile);
                            }
                        }
                        else if (FileTypes.IsTIFF(SourceFile))
                        {
                            TiffDocument srcDoc = new TiffDocument(infs);

                            if (FileTypes.IsTIFF(DestFile))
                            {
                                using (FileStream outfs = new FileStream(DestFile, FileMode.Create, FileAccess.Write))
                                {
                                    TiffDocument tiOut = new TiffDocument();
                                    foreach (int page in pages)
                                    {
                                        tiOut.Pages.Add(srcDoc.Pages[page]);
                                    }
                                    tiOut.Save(outfs);
                                }
                            }
                            else  // other multiPage format
                            {
                                TiffDocumentImageSource tds = new TiffDocumentImageSource(
                                    srcDoc, null, pages, PDFXResolution, PDFYResolution, null);
                                // Every non-TIFF destination in this branch is written as PDF.
                                SaveToPdf(tds, DestFile);
                            }
                        }
                    }
                }

                if (RemoveOriginals)
                {
                    // Pages are removed from the source only after extraction has finished without
                    // an exception. The result of the removal becomes the return value.
                    return DeletePages(SourceFile, pages);
                }
                else
                    return true;
            }
            catch (Exception ex)
            {
                HandleErr(ex, false, "Extract Pages");
                return false;
            }
        }

        /// <summary>
        /// Deletes selected pages from a document
        /// </summary>
        /// <param name="SourceFile"></param>
        /// <param name="pages"></param>
        /// <returns></returns>
        public bool DeletePages(string SourceFile, int[] pages)
        {
            try
            {
                // The remaining pages go to a temp file, which replaces SourceFile only after it
                // has been fully written.
                string tmpDestFile = Files.TempFileExt(SourceFile);
                //Prep file streams          
                using (FileStream infs = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
                {
                    using (FileStream outfs = new FileStream(tmpDestFile, FileMode.Create, FileAccess.Write))
                    {
                        if (FileTypes.IsPDF(SourceFile))
                        {
                            PdfDocument srcDoc =
                                new PdfDocument(infs, _PdfSecPassword, _PdfSecPassword, null,
                                GetPDFRepairOptions());

                            PdfDocument pdOut = new PdfDocument();
                            // Sorts the caller's array in place, so the pages array handed in by
                            // ExtractPages is reordered as well.
                            Array.Sort(pages);
                            int currpage = 0;
                            // An empty pages array throws here. The catch reports it and returns
                            // false, and SourceFile is left as it was.
                            int nextpage = pages[0];
                            // Walks every source page and keeps the ones not listed. With pages
                            // {1,3} and 5 pages, pages 0, 2 and 4 are kept and 1 and 3 are
                            // dropped. Indices must be distinct: a repeated index leaves nextpage
                            // below i, and no later page is kept after that.
                            for (int i = 0; i < srcDoc.Pages.Count; i++)
                            {
                                if (i < nextpage)
                                {
                                    pdOut.Pages.Add(srcDoc.Pages[i]);
                                }
                                else if (i == nextpage)
                                {
                                    currpage += 1;
                                    if (currpage <= pages.GetUpperBound(0))
                                    {
                                        nextpage = pages[currpage];
                                    }
                                    else
                                    {
                                        // Past the last selected index, nextpage lies beyond every
                                        // i, so all remaining pages are kept.
                                        nextpage = srcDoc.Pages.Count + 1;
                                    }
                                }
                            }
                            PdfSaveOptions savOpts = new PdfSaveOptions();
                            pdOut.Save(outfs, savOpts);
                        }
                        else if (FileTypes.IsTIFF(SourceFile))
                        {
                            TiffDocument srcDoc = new TiffDocument(infs);
                            TiffDocument tiOut = new TiffDocument();
                            Array.Sort(pages);
                            int currpage = 0;
                            int nextpage = pages[0];
                            for (int i = 0; i < srcDoc.Pages.Count; i++)
                            {
                                if (i < nextpage)
                                {
                                    tiOut.Pages.Add(srcDoc.Pages[i]);
                                }
                                else if (i == nextpage)
                                {
                                    // Same walk as the PDF branch. currpage only advances while a
                                    // later selected index exists.
                                    if (currpage < pages.GetUpperBound(0))
                                    {
                                        currpage += 1;
                                        nextpage = pages[currpage];
                                    }
                                    else
                                    {
                                        nextpage = srcDoc.Pages.Count + 1;
                                    }
                                }
                            }
                            tiOut.Save(outfs);
                        }
                    }
                }
                // Runs after both streams are closed, so SourceFile is no longer held open.
                Files.Move(tmpDestFile, SourceFile, true, true);
            }
            catch (Exception ex)
            {
                HandleErr(ex, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Converts goofy TIFF encodings to one more readable.  Normally this will be converted to PDF.
        /// </summary>
        /// <param name="SourceFile"></param>
        /// <param name="DestFile"></param>
        /// <returns></returns>
        public override bool ConvertTiffFile(string SourceFile, string DestFile)
        {
            if (base.ConvertTiffFile(SourceFile, DestFile))
            {
                try
                {
                    ImageCollection images;

                    using (FileStream fs = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
                    {
                        // ImageCollection holds every frame in memory before the frames are
                        // re-encoded with _encTIFF.
                        images = new ImageCollection(fs, null);
                        // Opens output file stream and writes it.
                        using (FileStream fsOut = new FileStream(DestFile, FileMode.Create, FileAccess.Write))
                        {
                            _encTIFF.Save(fsOut, images, null);
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    HandleErr(ex, false);
                    // This is likely an offshoot of corruption of the source made during previous processing.
                    // If the destination doesn't exist, we'll attempt a copy in an attempt to access and process the file.
                    if (!File.Exists(DestFile) && FileTypes.IsTIFF(SourceFile))
                    {
                        File.Copy(SourceFile, DestFile);
                    }
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Simple convert files that keeps the source name and adds a new extension.
        /// Source files must all be multi-page already
        /// </summary>
        /// <param name="SourceFiles"></param>
        /// <param name="FileType"></param>
        /// <returns></returns>
        public override bool ConvertFiles(string[] SourceFiles, string FileType)
        {
            if (!base.ConvertFiles(SourceFiles, FileType))
                return false;

            try
            {
                ProcLog.Append(String.Format("Converting {0} Files to {1}", SourceFiles.Length, FileType),
                    "", DiagLevel.debug);

                StartProgress(GetTotalPageCount(SourceFiles, out PageCounts), SourceFiles);

                string srcFile = "";
                for (int i = 0; i < SourceFiles.Length; i++)
                {
                    if (CancelCurrentOp)
                        break;
                    srcFile = SourceFiles[i];
                    UpdateFileProgress(i);
                    //Convert file based on type
                    if (!FileTypes.IsInType(srcFile, FileType) &&
                        ConvertMultiPage(srcFile, FileTypes.SetType(srcFile, FileType)))
                    {
                        //Delete Source File
                        Files.Delete(srcFile);
                    }
                }
                EndProgress();

                return true;
            }
            catch (Exception ex)
            {
                HandleErr(ex, false, "Convert Files");
                return false;
            }
        }
        
        /// <summary>
        /// Splits a multi-page source file into several other files
        /// </summary>
        /// <param name="SourceFile"></param>
        /// <param name="DestFile"></param>
        /// <param name="Separator"></param> Separator for the appended digit, defaults to "_"
        /// <param name="PageNumberLength"></param> Size of the appended digit (if necessary)
        /// <param name="FileSize"></param> Pages per file.
        /// <returns></returns>
        public override string[] SplitFile(string SourceFile, string DestFile, string Separator = "_", int PageNumberLength = 4, int FileSize = 1)
        {
            return SplitFile(SourceFile, DestFile, Separator, PageNumberLength, FileSize, null);
        }

        /// <summary>
        /// Splits a multi-page source file into several other files
        /// </summary>
        /// <param name="SourceFile"></param>
        /// <param name="DestFile"></param>
        /// <param name="Separator"></param> Separator for the appended digit, defaults to "_"
        /// <param name="PageNumberLength"></param> Size of the appended digit (if necessary)
        /// <param name="FileSize"></param> Pages per file.
        /// <param name="SelPages"></param> Selected pages
        /// <returns></returns>
        public string[] SplitFile(string SourceFile, string DestFile, string Separator = "_", int PageNumberLength = 4, int FileSize = 1, int[] SelPages = null)
        {
            string[] res = base.SplitFile(SourceFile, DestFile, Separator, PageNumberLength, FileSize);
            // Base class signals with a null first element that the split is handled here.
            if (res[0] != null)
                return null;

            int counter = 0;
            try
            {
                string destFile = string.Empty;
                // currCount counts down the pages still to go into the current output file.
                int currCount = FileSize;
                int pageCount = GetPageCount(SourceFile);
                int pageIndex = 0;
                // SelPages holds split positions: with {2,5} and 7 pages, the files get 2, 3 and 2
                // pages. A leading 0 is skipped.
                if (SelPages != null && SelPages.Length != 0)
                {
                    currCount = SelPages[pageIndex];
                    if (currCount == 0)
                    {
                        if (SelPages.Length > 1)
                        {
                            pageIndex += 1;
                            currCount = SelPages[pageIndex];
                        }
                        else
                            throw new Exception("No pages selected.");
                    }
                }

                // Problem with Jpegs only producing 1 returnfile fixed
                if (pageCount == 1) // Single Page Output
                {
                    ProcLog.Append(string.Format("Moving Single Page File: {0} to {1}", SourceFile, DestFile),
                        "", DiagLevel.debug);
                    // A single-page source is copied, never split. An existing DestFile forces a
                    // unique name.
                    res[0] = DestFile;
                    if (!File.Exists(DestFile))
                    {
                        File.Copy(SourceFile, DestFile);
                    }
                    else    // Force unique name on return
                    {
                        res[0] = Files.UniqueFile(DestFile, PageNumberLength, Separator, true);
                        File.Copy(SourceFile, res[0]);
                    }
                }
                else // Split contents
                {
                    ProcLog.Append(string.Format("Splitting File: {0} to {1}", SourceFile, DestFile),
                        "", DiagLevel.debug);
                    bool progress = StartProgress(pageCount);

                    using (FileStream infs = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
                    {
                        if (FileTypes.IsInType(SourceFile, "pdf")) // PDFs didn't split properly, so we're assuming there's an issue with the file
                        {
                            bool recover = false;
                            List<string> returnFiles = new List<string>();

                            // First try: straight forward split
                            try
                            {
                                res = SplitPDF(SourceFile, DestFile, Separator, PageNumberLength, FileSize,
                                    SelPages, ref counter, ref destFile, ref currCount, ref pageIndex,
                                    progress, infs, returnFiles);
                            }
                            catch
                            {
                                recover = true;
                            }

                            // First attempt failed. Delete whatever was produced so far, reset the split
                            // state, and retry on a recovered copy of the source.
                            if (recover)
                            {
                                // The failed attempt advanced these ref values, so they are reset
                                // to their starting values before the retry.
                                DeleteSplitOutput(returnFiles);
                                counter = 0;
                                destFile = string.Empty;
                                currCount = FileSize;
                                pageIndex = 0;
                                res = null;
                                if (progress)
                                    CurrentProgress = 0;

                                string tempSrcFile = Files.TempFileExt(SourceFile);
                                try
                                {
                                    // FixPDF writes a repaired copy of infs to tempSrcFile. The
                                    // existence check covers the case where no copy was written.
                                    FixPDF(infs, tempSrcFile);
                                    if (File.Exists(tempSrcFile))
                                    {
                                        using (var fs = new FileStream(tempSrcFile, FileMode.Open, FileAccess.Read))
                                        {
                                            res = SplitPDF(tempSrcFile, DestFile, Separator,
                                                PageNumberLength, FileSize, SelPages,
                                                ref counter, ref destFile, ref currCount, ref pageIndex,
                                                progress, fs, returnFiles);
                                        }
                                    }
                                }
                                catch
                                {
                                    res = null;
                                }
                                finally
                                {
                                    // The using block above has already closed the temp file
                                    // before it is deleted here.
                                    Files.Delete(tempSrcFile);
                                }

                                // Both attempts produced an unusable split. Delete whatever was written and fall back to the PDF-XChange splitter.
                                if (!IsCompleteSplit(res))
                                {
                                    DeleteSplitOutput(returnFiles);
                                    ProcLog.Append(string.Format("Atalasoft could not split {0}. Falling back to the PDF-XChange splitter.", SourceFile),
                                        "", DiagLevel.debug);

                                    // SelPages is not passed, so this splitter cuts by FileSize
                                    // only.
                                    res = new Simple.PDFEdit.PDFEditor().SplitPages(SourceFile, DestFile,
                                        Separator, PageNumberLength, FileSize);
                                    if (res == null)
                                    {
                                        ProcLog.Append(String.Format("Could not split PDF file: {0}", SourceFile),
                                            "", DiagLevel.debug);
                                    }
                                }
                            }
                        }

                        else if (FileTypes.IsInType(SourceFile, "tif")) // Splits TIFF without any issue.
                        {
                            TiffDocument origDoc = new TiffDocument(infs);
                            TiffDocument splitDoc = new TiffDocument();
                            // One slot per page at most, since split positions (SelPages) can
                            // make more files than FileSize alone; the array is cut to the files
                            // written below.
                            res = new string[origDoc.Pages.Count];
                            foreach (TiffPage page in origDoc.Pages)
                            {
                                if (CancelCurrentOp)
                                    break;
                                if (progress)
                                    CurrentProgress += 1;
                                splitDoc.Pages.Add(page);
                                currCount--;

                                if (currCount == 0)
                                {
                                    // UniqueFile picks the next free name from DestFile, so
                                    // numbering continues after files that already exist.
                                    destFile = Files.UniqueFile(DestFile, PageNumberLength, Separator, true);
                                    res[counter] = destFile;
                                    splitDoc.Save(destFile);
                                    // Each output file starts from an empty document.
                                    splitDoc = new TiffDocument();
                                    currCount = FileSize;
                                    counter += 1;
                                    if (SelPages != null)
                                    {
                                        pageIndex += 1;
                                        if (pageIndex < SelPages.Length)
                                        {
                                            // The next file takes the pages up to the next split
                                            // position.
                                            currCount = SelPages[pageIndex] - SelPages[pageIndex - 1];
                                        }
                                        else
                                        {
                                            // After the last split position, the rest of the
                                            // document goes into one file.
                                            currCount = origDoc.Pages.Count - SelPages[SelPages.Length - 1];
                                        }
                                    }
                                }
                            }
                            // Write any stragglers to a final file, as long as we have some pages
                            if (currCount > 0 && splitDoc.Pages.Count > 0)
                            {
                                destFile = Files.UniqueFile(DestFile, PageNumberLength, Separator, true);
                                res[counter] = destFile;
                                splitDoc.Save(destFile);
                                splitDoc = null;
                                counter += 1;
                            }
                            Array.Resize(ref res, counter);
                            splitDoc = null;
                            origDoc = null;
                        }
                    }
                    if (progress)
                        EndProgress();
                }
            }
            catch (Exception ex)
            {
                HandleErr(ex, false);
                return null;
            }
            return res;
        }

        /// <summary> True when <paramref name="res"/> produced a full set of usable output files.
        ///           False when it is missing, empty, or contains any null entry. </summary>
        private static bool IsCompleteSplit(string[] res)
        {
            // A cancelled or partial split leaves null slots, and these count as incomplete.
            if (res == null || res.Length == 0)
                return false;
            foreach (string s in res)
            {
                if (string.IsNullOrEmpty(s))
                    return false;
            }
            return true;
        }

        /// <summary> Deletes every file recorded in <paramref name="written"/> and clears the list. Used to remove the partial output of a failed split attempt before retrying or falling back. </summary>
        private static void DeleteSplitOutput(List<string> written)
        {
            if (written == null)
                return;
            foreach (string f in written)
            {
                if (!string.IsNullOrEmpty(f))
                    Files.Delete(f);
            }
            // The retry reuses the same list, so it is emptied after the files are deleted.
            written.Clear();
        }

    }
}
