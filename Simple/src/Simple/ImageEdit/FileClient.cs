/*
 * Wraps the Atalasoft PDF repair tools, image commands and encoders into file-level operations.
 * The PDF repair methods build their options through GetPDFRepairOptions, whose problem handler
 * appends to _PDFProblems; that text is what FixPDF returns. Page processing reaches ProcessFile
 * from the command-based ProcessMultipleFiles, ProcessPages and ProcessEvenOdd. ProcessFile sends
 * PDF rotations to PDFEditor and tries PdfPageCleanup for other PDF commands. Otherwise it
 * rebuilds the file through an image source and one of the Save methods, then checks that the page
 * count did not change. Progress and cancellation members such as CancelCurrentOp and
 * UpdatePageProgress are shared by all these calls.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Channels;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.Imaging.ImageProcessing.Filters;
using Atalasoft.Imaging.ImageProcessing.Transforms;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Examiner;
using Atalasoft.PdfDoc.Generating.Validation;
using Atalasoft.PdfDoc.Repair;
using Atalasoft.Shared.Validation;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Tiff;
using Simple.FileEditor;
using Simple.FileFunctions;
using Simple.PDFEdit;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Simple.ImageEdit
{
    public partial class FileClient : Simple.FileEditor.FileBase
    {
        /// <summary>
        /// This sets the height in pixels of the PDF page raterizing. Normally this value is calculated from the PageSize and XResolution. However if you need a specific size to
        /// align with another file you can set it right before calling either a Load method or Save method.
        /// </summary>
        /// <param name="PDFHeight"></param>
        public void SetPDFAdjustedHeight(int PDFHeight)
        {
            // Sets the value in two places, the client's PDFAdjustedHeight and
            // _pdfd.AdjustedHeight, so any later change has to update both to keep them in step.
            PDFAdjustedHeight = PDFHeight;
            _pdfd.AdjustedHeight = PDFHeight;
        }

        public override void SetColorConvertOption(int ColorConvertSetting)
        {
            // Forwards the setting unchanged, so the behaviour is the base class's.
            base.SetColorConvertOption(ColorConvertSetting);
        }

        /// <summary>
        /// This will print a PDF file, either silently to the default printer or optionally displaying a printer dialog box to make configuration changes.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="showDialog"></param>
        public void PrintPDF(string fileName, bool showDialog = false)
        {
            // Does nothing, and reports nothing, unless the file exists and passes the pdf type
            // check. Printing goes to whatever application the system has registered for the Print
            // or PrintTo shell verb on PDF files. The method starts that process and returns at
            // once without waiting for it.
            if (File.Exists(fileName) && FileTypes.IsInType(fileName, new string[] { "pdf" }))
            {
                Process p = new Process();
                p.StartInfo.FileName = fileName;
                if (showDialog)
                {
                    p.StartInfo.Verb = "PrintTo";
                }
                else
                {
                    p.StartInfo.Verb = "Print";
                }
                p.StartInfo.CreateNoWindow = true;
                p.Start();
            }

        }

        /// <summary>
        /// Rewrites Filename with its page display mode set to Outline when Show is true, or None
        /// otherwise. The document is saved to a temporary pdf while the original is still open,
        /// then moved over Filename. A failure at any step ends the method with no report; because
        /// the move comes last, Filename is replaced only after a complete save.
        /// </summary>
        public void SetPDFDisplayOutline(bool Show, string Filename)
        {
            try
            {
                string NewFile = Files.TempFileExt("pdf", "Northbrook Labs");
                using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
                {
                    // Opens with _PdfSecPassword as both user and owner password and with the
                    // shared repair options, so repairable damage doesn't stop the change and its
                    // problems are appended to _PDFProblems.
                    PdfDocument pd = new PdfDocument(fs, _PdfSecPassword, _PdfSecPassword, null, GetPDFRepairOptions());
                    pd.DisplayMode = Show ? PdfPageDisplayMode.Outline : PdfPageDisplayMode.None;
                    using (FileStream fn = new FileStream(NewFile, FileMode.Create, FileAccess.Write))
                    {
                        pd.Save(fn);
                    }
                    pd.Close();
                }
                Files.Move(NewFile, Filename, true, false, false);
            }
            catch (Exception ex1)
            {
            }
        }

        /// <summary>
        /// Test the validity of the PDF file that was selected to make sure that it can be fixed if there are errors.
        /// </summary>
        /// <param name="afs"></param>
        /// <returns></returns>
        public bool PDFCanBeFixed(FileStream afs)
        {
            // Examines the stream with PdfPassword for both passwords. A wrong version for xref
            // streams with no damage and no errors gives true. A badly damaged file gives false,
            // and any other recorded errors give true. A clean or null result gives false.
            // Example: IsIncorrectVersionForXrefStream true, not damaged, 0 errors returns true at
            // the first test.
            ExaminerResults examRes = Atalasoft.PdfDoc.Examiner.ExaminerResults.FromStream(afs, PdfPassword.ToSecureString(), PdfPassword.ToSecureString());
            //What does the examinerRes tell me about the problems?
            if (examRes != null)
            {
                // Check if the version is wrong and needs fixing.
                if (examRes.IsIncorrectVersionForXrefStream & !examRes.IsBadlyDamaged & examRes.ErrorsEncountered.Count == 0)
                {
                    return true;
                }
                else
                if (examRes.IsBadlyDamaged)
                {
                    return false;
                }
                else
                if (examRes.ErrorsEncountered.Count > 0)
                {
                    return true;
                }
            }
            // Reached for a null result or one showing no damage and no errors, meaning nothing
            // needs fixing.
            return false;
        }


        /// <summary>
        /// Try to fix a PDF file that Adobe Reader can't open, but might be able to.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fixedFileName"></param>
        /// <returns></returns>
        public string FixPDF(string fileName, string fixedFileName)
        {
            try
            {
                // Returns the collected problem text. It is empty when the repair raised no
                // problems and lists the problems after a successful repair. It starts with
                // FAILED! when both repair attempts or the setup failed, and callers can tell
                // failure only by that prefix.
                ProcLog.Append(string.Format("Repairing PDF File: {0} to {1}", fileName, fixedFileName), "", DiagLevel.Notice);
                // Cleared first so only problems from this repair reach the result;
                // RepairOptions_ProblemEncountered appends to it during Repair.
                _PDFProblems = string.Empty;
                string tempFile = fixedFileName;
                // Repairing a file onto itself would read and write the same path, so output then
                // goes to a temporary file that is moved over the original at the end.
                if (fileName == fixedFileName)
                {
                    tempFile = Files.TempFileExt(fileName, "Northbrook Labs");
                }
                string DirPath = Path.GetDirectoryName(tempFile);
                if (!string.IsNullOrEmpty(DirPath))
                {
                    // Creates the destination folder so Repair can write into a folder that
                    // doesn't exist yet.
                    Folders.CreateAnyFolder(DirPath);
                }
                try
                {
                    // The first attempt rebuilds the cross-reference table only as needed. If the
                    // library throws PdfException, the second attempt forces a full rebuild. Other
                    // exception types skip the retry and land in the outer catch.
                    PdfDocument.Repair(fileName, tempFile, GetPDFRepairOptions());
                }
                catch (PdfException e)
                {
                    try
                    {
                        PdfDocument.Repair(fileName, tempFile, GetPDFRepairOptions(true));
                    }
                    catch (Exception ex1)
                    {
                        // When both attempts fail, tempFile gets a plain copy of the input and the
                        // error text is returned after FAILED!.
                        File.Copy(fileName, tempFile, true);
                        return "FAILED! " + ex1.Message + System.Environment.NewLine + _PDFProblems;
                    }
                }
                // Only true in the same-name case; the move then overwrites the original with the
                // repaired temporary file.
                if (tempFile != fixedFileName)
                {
                    Files.Move(tempFile, fixedFileName, true, true, false);
                }
                return _PDFProblems;
            }
            catch (Exception err)
            {
                HandleErr(err, true, "Fix PDF File");
                return "FAILED! " + err.Message + System.Environment.NewLine + _PDFProblems;
            }
        }

        public string FixPDF(FileStream fs, string fixedFileName)
        {
            try
            {
                ProcLog.Append(string.Format("Repairing PDF Stream to {0}", fixedFileName), "", DiagLevel.Notice);
                // Rewinds so the repair reads from the start, whatever the caller already read.
                // Unlike the path overload, this one leaves _PDFProblems as it was, so the result
                // also holds any text the field already had.
                fs.Seek(0, SeekOrigin.Begin);
                using (FileStream fo = new FileStream(fixedFileName, FileMode.Create, FileAccess.Write))
                {
                    try
                    {
                        PdfDocument.Repair(fs, fo, GetPDFRepairOptions());
                    }
                    catch (PdfException e)
                    {
                        try
                        {
                            // Before the forced rebuild both streams are rewound and the output
                            // truncated, so bytes written by the failed first attempt don't remain
                            // around the new output.
                            fs.Seek(0, SeekOrigin.Begin);
                            fo.SetLength(0);
                            fo.Seek(0, SeekOrigin.Begin);
                            PdfDocument.Repair(fs, fo, GetPDFRepairOptions(true));
                        }
                        catch (Exception ex1)
                        {
                            // On a second failure the output is reset again and gets a byte copy
                            // of the input, leaving fixedFileName as an unrepaired duplicate.
                            fs.Seek(0, SeekOrigin.Begin);
                            fo.SetLength(0);
                            fo.Seek(0, SeekOrigin.Begin);
                            fs.CopyTo(fo);
                            return "FAILED! " + ex1.Message + System.Environment.NewLine + _PDFProblems;
                        }
                    }
                }
                return _PDFProblems;
            }
            catch (Exception err)
            {
                HandleErr(err, true, "Fix PDF String");
                return "FAILED! " + err.Message + System.Environment.NewLine + _PDFProblems;
            }
        }

        /// <summary>
        /// Overwrites the file if it can with a fixed one...
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool FixPDF(string fileName)
        {
            // Repairs in place. The result is always true, so the outcome, including a FAILED!
            // text, is reported only through StatusMessage, and only when the problem text isn't
            // empty.
            string problems = FixPDF(fileName, fileName);
            if (!string.IsNullOrEmpty(problems))
                this.StatusMessage = string.Format("PDF Error {0} found in {1}", problems, fileName);
            return true;
        }

        /// <summary>
        /// Fast test of a PDF for errors and then tries to "Recover" it.
        /// </summary>
        /// <param name="afs"></param>
        /// <returns></returns>
        public bool FastFixPDF(FileStream afs)
        {
            // Handles only one case, a wrong header version with no damage and no errors, and
            // handles it by patching the header bytes in afs. Every other result returns false
            // with no change. afs must be writable for TryRecover to succeed.
            bool Fixed = false;
            SecureString sspwd = new SecureString();
            // Builds a SecureString from PdfPassword one character at a time; the same object is
            // passed as both user and owner password.
            Array.ForEach(this.PdfPassword.ToCharArray(), sspwd.AppendChar);
            ExaminerResults examRes = Atalasoft.PdfDoc.Examiner.ExaminerResults.FromStream(afs, sspwd, sspwd);
            //What does the examinerRes tell me about the problems?
            if (examRes != null)
            {
                // Check if the version is wrong and needs fixing.
                if (examRes.IsIncorrectVersionForXrefStream & !examRes.IsBadlyDamaged & examRes.ErrorsEncountered.Count == 0)
                {
                    if (TryRecover(afs))
                        Fixed = true;
                }
            }
            return Fixed;
        }


        /// <summary>
        /// Looks in the first 1024 bytes for a line starting with a %PDF-1.x header and overwrites
        /// it in place with %PDF-1.5. Returns false when no header is found or the header already
        /// says 1.5 or later. Example: %PDF-1.4 at offset 0 becomes %PDF-1.5; both are 8 bytes, so
        /// nothing after the header shifts.
        /// </summary>
        private bool TryRecover(FileStream fs)
        {
            fs.Seek(0, SeekOrigin.Begin);
            // Fixed-size buffer; bytes beyond what Read fills stay zero and can't match the
            // header.
            byte[] vbytes = new byte[1024];
            fs.Read(vbytes, 0, 1024);

            int index = -1;
            for (int i = 0; i < vbytes.Length; i++)
            {
                int subVer = 0;
                // Tests the current position. The inner loop below then moves i to the next CR or
                // LF, and the for loop's increment steps past it, so only line starts are tested.
                // With CRLF endings the next test lands on the LF and fails, and the pass after
                // that reaches the real line start.
                if (MatchHeader(vbytes, i, out subVer))
                {
                    // The patch only raises the version to 1.5, so a header already at 1.5 or
                    // above is left alone.
                    if (subVer >= 5)
                    {
                        return false;
                    }
                    index = i;
                    break;
                }

                //The header can only start a line, so skip to the next CR or LF.
                while (i < vbytes.Length && vbytes[i] != '\n' && vbytes[i] != '\r')
                {
                    i++;
                }
            }


            // No header line in the first 1024 bytes means there is nothing to patch.
            if (index == -1)
                return false;

            ASCIIEncoding an = new ASCIIEncoding();
            byte[] bytes = an.GetBytes("%PDF-1.5");
            // Seeks back to the header's offset and writes the 8 replacement bytes over it; the
            // stream's length doesn't change.
            fs.Seek(index, SeekOrigin.Begin);
            fs.Write(bytes, 0, bytes.Length);
            return true;
        }

        /// <summary>
        /// Checks whether the seven bytes %PDF-1. start at index in data and, if so, reports the
        /// following byte as the minor version digit. At least eight bytes must remain from index,
        /// otherwise the result is false. Example: %PDF-1.7 at index 0 gives subVer 7, that is '7'
        /// minus '0'.
        /// </summary>
        private bool MatchHeader(byte[] data, int index, out int subVer)
        {
            ASCIIEncoding an = new ASCIIEncoding();

            byte[] bytes = an.GetBytes("%PDF-1.");

            subVer = 0; // Ensure nullability.
            if ((data.Length - index) <= bytes.Length) //We need at least %PDF-1.x so it needs to be at least 8 characters...
            {
                return false;
            }

            for (int i = 0; i < Math.Min(data.Length - index, bytes.Length); i++)
            {
                if (data[index + i] != bytes[i])
                {
                    return false;
                }
            }
            //This will allow us to know the PDF subver (x)
            subVer = (int)(data[index + bytes.Length] - '0');
            return true;
        }

        /// <summary>
        /// Builds fresh options on each call and subscribes RepairOptions_ProblemEncountered, so
        /// every repair, and every PDF opened with these options, appends its problems to
        /// _PDFProblems. Problems up to Error severity are tolerated. The cross-reference table is
        /// rebuilt as needed, or always when forceRebuild is true, as the FixPDF retries ask.
        /// Orphaned pages are not restored.
        /// </summary>
        private RepairOptions GetPDFRepairOptions(bool forceRebuild = false)
        {
            RepairOptions op = new RepairOptions();
            op.ProblemEncountered += new EventHandler<ProblemEventArgs>(RepairOptions_ProblemEncountered);
            op.MaximumAllowableSeverity = Severity.Error;
            op.StructureOptions.RebuildCrossReferenceTable = true;
            op.StructureOptions.ForceRebuildCrossReferenceTable = forceRebuild;
            op.StructureOptions.RestoreOrphanedPages = false;
            return op;
        }


        private void RepairOptions_ProblemEncountered(object sender, ProblemEventArgs e)
        {
            // Appends each problem on a new line as name; description; consequence, so the text
            // begins with a line break once any problem is seen.
            _PDFProblems = _PDFProblems + System.Environment.NewLine + (string.Format("Problem Encountered: {0}; {1}; {2}", e.Problem.Name, e.Problem.Description, e.Problem.Consequences.Description));
        }

        /// <summary>
        /// Try to open all the files and find anything that is not something Atalasoft can handle and move them to another folder.
        /// </summary>
        /// <param name="sourceFolder"></param>
        /// <param name="destFolder"></param>
        /// <param name="fileTypes"></param>
        /// <param name="copy"></param>
        public void MoveBadImages(string sourceFolder, string destFolder, string fileTypes, bool copy)
        {
            // Scans only the top level of sourceFolder. A selected file counts as bad when it
            // can't be opened, no registered decoder recognizes it, or reading its image info
            // throws. Bad files are moved into destFolder, or copied when copy is true. The using
            // block closes the file before the catch runs, so this method's own handle doesn't
            // block the move.
            try
            {
                string fileExt = "";
                foreach (string sf in Directory.GetFiles(sourceFolder))
                {
                    try
                    {
                        fileExt = Path.GetExtension(sf).ToLower().TrimStart('.');
                        // Names in _IgnoreFiles are compared in lower case and are never checked
                        // or moved.
                        if (!_IgnoreFiles.Contains(Path.GetFileName(sf).ToLower()))
                        {
                            // Extension matching is a substring test on the whole fileTypes text:
                            // with fileTypes "jpg,tiff", extension tif matches because tiff
                            // contains it. Any * in fileTypes selects every file, including files
                            // with no extension.
                            if ((fileExt.Length > 0 && fileTypes.ToLower().Contains(fileExt)) || fileTypes.ToLower().Contains("*"))
                            {
                                using (FileStream fs = new FileStream(sf, FileMode.Open, FileAccess.Read))
                                {
                                    Atalasoft.Imaging.Codec.ImageDecoder dec = Atalasoft.Imaging.Codec.RegisteredDecoders.GetDecoder(fs);
                                    if (dec != null)
                                    {
                                        // A file whose decoder is found but whose image info can't
                                        // be read throws here and is treated as bad too.
                                        ImageInfo imf = Atalasoft.Imaging.Codec.RegisteredDecoders.GetImageInfo(fs);
                                        int pgcnt = imf.FrameCount;
                                    }
                                    else
                                    {
                                        // Unrecognized files go through the same catch as read
                                        // failures.
                                        throw new Exception("No registered decoder can read the file.");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        ProcLog.Append("File has errors: " + sf, "", DiagLevel.Notice);
                        string df = Path.Combine(destFolder, Path.GetFileName(sf));
                        if (File.Exists(df))
                        {
                            // If destFolder already has a file of that name, Files.UniqueFile
                            // picks another using the client's numbering settings, so earlier bad
                            // files aren't overwritten.
                            df = Files.UniqueFile(df, this.FileNumberLength, this.FileSeparator, this.NumberFirstFile);
                        }
                        Folders.CreateAnyFolder(destFolder);
                        if (copy)
                        {
                            File.Copy(sf, df);
                        }
                        else
                        {
                            Files.Move(sf, df, false, false, false);
                        }
                    }
                }

            }
            catch (Exception error)
            {
                // A missing sourceFolder, or a failure while moving or copying a bad file, ends
                // the whole scan here.
                HandleErr(error, false, "Move Invalid Files");
            }
        }

        public void SaveToPdf(ImageSource pdfpages, string outputFile)
        {
            // Creates or truncates outputFile and encodes every image the source yields into one
            // PDF. ColorCompression only decides the encoder's advanced image compression flag,
            // and _encPDF keeps that flag for later saves. Errors are logged and passed on, and
            // outputFile may then hold a partial file.
            ProcLog.Append(string.Format("Saving ImageSource to PDF {0}", outputFile), "", DiagLevel.Notice);
            using (FileStream fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                try
                {
                    if (ColorCompression == CompressionType.Advanced)
                    {
                        _encPDF.UseAdvancedImageCompression = true;
                        _encPDF.Save(fs, pdfpages, null);
                    }
                    else
                    {
                        _encPDF.UseAdvancedImageCompression = false;
                        _encPDF.Save(fs, pdfpages, null);
                    }
                }
                catch (Exception ex1)
                {
                    ProcLog.Append(string.Format("Error in Save to PDF {0}", ex1.Message), "", DiagLevel.Notice);
                    throw ex1;
                }
            }
        }

        public void SaveToTiff(ImageSource tiffpages, string outputFile)
        {
            // Works like SaveToPdf but with _encTIFF and no compression switch; the TIFF encoder's
            // own settings apply.
            ProcLog.Append(string.Format("Saving ImageSource to TIFF {0}", outputFile), "", DiagLevel.Notice);
            using (FileStream fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                try
                {
                    _encTIFF.Save(fs, tiffpages, null);
                }
                catch (Exception ex1)
                {
                    ProcLog.Append(string.Format("Error in Save to TIFF {0}", ex1.Message), "", DiagLevel.Notice);
                    throw ex1;
                }
            }
        }

        public string[] SaveToSinglePages(ImageSource source, string outputFile, bool numberFirst = true)
        {
            // Writes each image of source as its own file, named by Files.UniqueFile from
            // outputFile so names don't collide with existing files, with the encoder chosen for
            // outputFile. The array has one slot per TotalImages, and if an error stops the loop
            // the slots not yet written stay null.
            string[] outList = null;
            try
            {
                int j = 0;
                outList = new string[source.TotalImages];
                while (source.HasMoreImages())
                {
                    Atalasoft.Imaging.AtalaImage img = source.AcquireNext();
                    outList[j] = Files.UniqueFile(outputFile, this.FileNumberLength, this.FileSeparator, numberFirst);
                    AtaFunctions.SaveEncodable(img, outList[j], this.GetImageEncoder(outputFile));
                    // Each image is released right after saving, so only one page is held at a
                    // time.
                    source.Release(img);
                    j++;
                }
            }
            catch (Exception error)
            {
                HandleErr(error, false, "");
            }
            return outList;
        }

        public void ProcessImages(ImageSource source, ImageCommand cmd)
        {
            // Applies cmd to each image in turn and advances CurrentProgress by one per image.
            // Errors inside ProcessImage are handled there and don't stop the loop; only an error
            // from the source ends it.
            try
            {
                int j = 0;
                while (source.HasMoreImages())
                {
                    Atalasoft.Imaging.AtalaImage img = source.AcquireNext();
                    ProcessImage(source, img, cmd);
                    source.Release(img);
                    j++;
                    this.CurrentProgress += 1;
                }
            }
            catch (Exception error)
            {
                HandleErr(error, false, "");
            }
        }

        private string ProcessImage(ImageSource source, AtalaImage image, ImageCommand cmd)
        {
            try
            {
                if (!cmd.IsPixelFormatSupported(image.PixelFormat))
                {
                    // An unsupported pixel format is skipped without change and reported in the
                    // returned text; an empty string means the command ran.
                    return cmd.GetType().Name + " can't be applied to an image of type " + System.Enum.GetName(typeof(Atalasoft.Imaging.PixelFormat), image.PixelFormat) + ".";
                }
                Atalasoft.Imaging.ImageProcessing.ImageResults result = cmd.Apply(image);
                // A command that makes a new image leaves the source's image as it was; the new
                // one has nowhere to go, so it is freed.
                if (!result.IsImageSourceImage)
                    result.Image.Dispose();
                return "";
            }
            catch (Exception error)
            {
                HandleErr(error, false, "");
                return error.Message;
            }
        }

        public void CreateImageWorker(ImageSource source, AtalaImage image, ImageCommand cmd, FileClient.ProcessImageProc proc)
        {
            // ReAcquire adds a hold on image before the thread starts, so it stays valid while
            // proc runs. This method returns as soon as the thread starts, so releasing that hold
            // falls to proc.
            source.ReAcquire(image);
            System.Threading.Thread worker = CreateImageWorkerThread(source, image, cmd, proc);
            worker.Start();
        }

        private Thread CreateImageWorkerThread(ImageSource source, AtalaImage image, ImageCommand cmd, FileClient.ProcessImageProc proc)
        {
            // The lambda captures all four arguments; the thread is built here but started by
            // CreateImageWorker.
            return new Thread(() => proc(source, image, cmd));
        }


        public void ProcessMultipleFiles(Func<string, bool> FileFunction, string[] filenames)
        {
            try
            {
                // GetTotalPageCount fills PageCounts and returns the total used for progress. The
                // loop stops before the next file once CancelCurrentOp is set, either from outside
                // or because FileFunction returned false. EndProgress runs in the finally, so
                // progress ends even after an error or a cancel.
                this.StartProgress(this.GetTotalPageCount(filenames, out PageCounts), filenames, "");
                for (int i = 0; i < filenames.Length; i++)
                {
                    if (this.CancelCurrentOp == true)
                        break;
                    ProcLog.Append(string.Format("Processing Pages in File {0}", filenames[i]), "", DiagLevel.Notice);
                    this.UpdateFileProgress(i);
                    if (!FileFunction(filenames[i]))
                        this.CancelCurrentOp = true;
                }

            }
            catch (Exception error)
            {
                HandleErr(error, true, "Process Files");
            }
            finally
            {
                this.EndProgress();
            }
        }



        public void ProcessMultipleFiles(ImageCommand command, string[] filenames, int resX, int resY)
        {
            try
            {
                // Same flow as the callback overload, with ProcessFile as the step for each file.
                // An exception from any file ends the whole batch in HandleErr, and later files
                // are not processed.
                this.StartProgress(this.GetTotalPageCount(filenames, out PageCounts), filenames, "");
                for (int i = 0; i < filenames.Length; i++)
                {
                    if (this.CancelCurrentOp == true)
                        break;
                    this.UpdateFileProgress(i);
                    ProcessFile(command, filenames[i], null, resX, resY);
                }

            }
            catch (Exception error)
            {
                HandleErr(error, true, "Process Files");
            }
            finally
            {
                this.EndProgress();
            }
        }

        public void ProcessPages(ImageCommand command, FileFramePair[] framelist, int resX, int resY)
        {
            try
            {
                // Progress is sized by the number of entries in framelist. PageSelection turns
                // framelist into one SourceFile and its page array, which ProcessFile handles in
                // one pass.
                this.StartProgress(framelist.Length, null, "");
                PageSelection PS = new PageSelection(framelist);
                this.FileBeingProcessed = PS.SourceFile;
                StatusMessage = string.Format("Processing {0} pages in {1}", this.TotalPages, FileBeingProcessed);
                ProcessFile(command, PS.SourceFile, PS.Pages, resX, resY);
            }
            catch (Exception error)
            {
                HandleErr(error, true, "Process Pages");
            }
            finally
            {
                this.EndProgress();
            }
        }


        /// <summary>
        /// This will process the command on the list of pages.
        /// It tries to avoid removing the command processed pages from
        /// the original document if the command is executed on only a small
        /// number of pages. This will avoid disk bloat.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="SourceFile"></param>
        /// <param name="pages"></param>
        /// <param name="resX"></param>
        /// <param name="resY"></param>
        public void ProcessFile(ImageCommand command, string SourceFile, int[] pages, int resX, int resY)
        {
            try
            {
                // Files failing the image type check are logged and skipped; the page count check
                // and SetPagesDoneInFile don't run for them.
                if (!FileTypes.IsInType(SourceFile, new string[] { "jpg,jp2,jpe,gif,png,bmp,tif,ico,wbmp,tla,pcd,pcx,tga,heif,heic,emf,raw,raf,dcm,cr2,nef,arw,omr,webp,pdf" }))
                {
                    ProcLog.Append(string.Format("File cannot be processed because it is not an image file {0}", SourceFile), "", DiagLevel.Notice);
                    return;
                }
                ProcLog.Append(string.Format("Processing Pages in File {0}", SourceFile), "", DiagLevel.Notice);
                // Sets the PDF rasterizing resolution before any page is read, so PDF pages are
                // rendered at resX by resY.
                this.SetPDFResolution(resX, resY);
                string tempFile = Files.TempFileExt(SourceFile, "Northbrook Labs");
                // The page count taken here is compared with the count after processing, and any
                // difference is thrown as an error.
                int pagecount = GetPageCount(SourceFile);
                // Rotate commands are just fixing a "mismatch" in page orientation and image orientation
                // So rather than having to modify the image pixels we can rotate safely in the editor.
                // This is much more graceful and should be safer for OCR/eDiscovery jobs
                if ((command is RotateCommand) && FileTypes.IsPDF(SourceFile))
                {
                    PDFEditor PE = new PDFEditor();
                    PE.RotatePages(SourceFile, tempFile, (int)((RotateCommand)command).Angle, -1, pages);
                    Files.Move(tempFile, SourceFile, true, true, false);
                }
                // Image cleanup commands can't be applied to PDF pages in place without rasterizing them.
                // For PDFs, split the command: scanned (image-only) pages are cleaned by PdfPageCleanup;
                // native pages just get the /Rotate setting so they stay vector. Non-PDF inputs and
                // commands that can't be split take the standard path below.
                else if (FileTypes.IsPDF(SourceFile) && ProcessPdfInPlace(command, SourceFile, tempFile, pages))
                {
                    // handled in place
                }
                else
                {
                    // Processes the whole file when no page list is given or when the list covers
                    // more than three quarters of the pages. Otherwise only the selected pages are
                    // extracted, processed and put back. Example: with 20 pages, selecting 16
                    // gives 16 > 15, so the whole file is rebuilt, while selecting 10 goes through
                    // extraction.
                    if (pages == null || pages.Length > (pagecount * .75))
                    {
                        ProcessCommandOnPages(command, SourceFile, tempFile, pages, resX, resY);
                        Files.Move(tempFile, SourceFile, true, true, false);
                    }
                    else
                    {
                        string pageFile = Files.TempFileExt(SourceFile, "Northbrook Labs");
                        // If extraction fails, nothing is processed and SourceFile is unchanged.
                        if (ExtractPages(SourceFile, pageFile, pages, false))
                        {
                            ProcessCommandOnPages(command, pageFile, tempFile, null, resX, resY);
                            // ReplacePages runs only when processing produced tempFile; pageFile
                            // is deleted first because its processed pages are now in tempFile.
                            if (File.Exists(tempFile))
                            {
                                Files.Delete(pageFile, false, false, 2000);
                                ReplacePages(tempFile, SourceFile, pages);
                            }
                            Files.Delete(tempFile, true, false, 2000);
                        }
                    }
                }
                int NewPageCount = GetPageCount(SourceFile);
                if (pagecount != NewPageCount)
                {
                    throw new Exception("Unexpected error during processing. New file may be missing pages! Use Undo to restore original file.");
                }
                // Reports the selected pages as done, or the whole file's pages when no list was
                // given.
                this.SetPagesDoneInFile(pages == null ? pagecount : pages.Length);
            }
            catch (Exception err)
            {
                // Once a cancel is in progress the error is dropped, so a stopped run doesn't
                // report failure; otherwise it goes to the caller.
                if (!this.CancelCurrentOp) throw err;
            }
        }

        /// <summary>
        /// Tries to apply a command to a PDF file without converting it. Used for image-cleanup commands,
        /// which are split: scanned (image-only) pages are rebuilt by PdfPageCleanup, native pages only
        /// get the rotation stamped in /Rotate (they're vector and must stay that way). The /Rotate part is
        /// handed off to the content editor after the cleanup has been written.
        /// Returns false if the command is not such a split-command — caller falls back to the default path.
        /// </summary>
        private bool ProcessPdfInPlace(ImageCommand command, string SourceFile, string localTempFile, int[] pages)
        {
            // Returns true when the command was handled here, even if the run was cancelled or
            // nothing changed; false sends the caller to the rasterizing path. TrySplit yields a
            // cleanup command, null for a pure rotation, and an angle, 0 for none. Example: a
            // deskew with 90 degrees first cleans the scanned pages and then stamps 90 on the
            // selected pages.
            if (PdfPageCleanup.TrySplit(command, out ImageCommand imageCommand, out int rotateDegrees) == false)
                return false;

            if (imageCommand != null) // null when the user only asked for a rotation
            {
                // The cancel callback runs UpdatePageProgress for each page and returns its cancel
                // flag; log messages go to ProcLog.
                PdfPageCleanup.Result res = PdfPageCleanup.Process(
                    SourceFile, localTempFile, imageCommand, pages, _PdfSecPassword,
                    GetPDFRepairOptions(),
                    () =>
                    {
                        UpdatePageProgress(out bool cancel);
                        return cancel;
                    },
                    msg => ProcLog.Append(msg, "", DiagLevel.Notice));
                if (res == null)
                    return false; // Cleanup unavailable — caller uses the default conversion path.

                ProcLog.Append(string.Format("Image cleanup of {0}: {1} scanned page(s) processed, {2} native page(s) skipped, {3} left unchanged",
                    SourceFile, res.Processed, res.SkippedNative, res.SkippedOther), "", DiagLevel.Notice);

                // When the run was cancelled or no scanned page was processed, the temporary file
                // is discarded and SourceFile keeps its bytes. Otherwise the temporary file
                // replaces SourceFile and the cached inspection for that path is cleared.
                if (CancelCurrentOp || res.Processed == 0)
                    Files.Delete(localTempFile, true, false, 2000);
                else
                {
                    Files.Move(localTempFile, SourceFile, true, true, false);
                    PdfPageInspector.Invalidate(SourceFile); // Page order / attributes just changed, cached inspection is stale.
                }
                if (CancelCurrentOp)
                    return true; // Cancelled, skip the rotation pass too.
            }

            // The /Rotate part, handed off to the content editor.
            if (rotateDegrees != 0)
            {
                // Reuses localTempFile as the rotation output; the cleanup pass has already moved
                // or deleted it, so the path is free.
                new PDFEditor().RotatePages(SourceFile, localTempFile, rotateDegrees, -1, pages);
                Files.Move(localTempFile, SourceFile, true, true, false);
            }
            return true;
        }

        private void ProcessCommandOnPages(ImageCommand command, string SourceFile, string DestFile, int[] pages, int resX, int resY)
        {
            // Picks an image source and writer by file type: TIFF into one TIFF, PDF into one PDF,
            // and any other type into single page files named from DestFile. Each source gets the
            // command, the page list, the resolution and UpdatePageProgress.
            using (FileStream fs = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
            {
                if (FileTypes.IsTIFF(SourceFile))
                {
                    using (TiffDocumentImageSource ts = new TiffDocumentImageSource(new TiffDocument(fs), command, pages, resX, resY, UpdatePageProgress))
                    {
                        this.SaveToTiff(ts, DestFile);
                    }
                }
                else
                if (FileTypes.IsPDF(SourceFile))
                {
                    // The PDF is opened with _PdfSecPassword and the shared repair options, so
                    // problems found while reading are appended to _PDFProblems.
                    using (PdfDocumentImageSource ts = new PdfDocumentImageSource(new PdfDocument(fs, _PdfSecPassword, _PdfSecPassword, null, GetPDFRepairOptions()), command, pages, resX, resY, UpdatePageProgress))
                    {
                        this.SaveToPdf(ts, DestFile);
                    }
                }
                else
                {
                    using (ProcessImageSource ts = new ProcessImageSource(SourceFile, command, pages, resX, resY, UpdatePageProgress))
                    {
                        this.SaveToSinglePages(ts, DestFile, false);
                    }
                }
            }
        }

        public bool ExecuteWithTimeLimit(TimeSpan timeSpan, Action codeBlock)
        {
            try
            {
                // Runs codeBlock on a pool task and waits at most timeSpan. Returns true if the
                // task finished in time and false on timeout; a timed-out task isn't stopped and
                // keeps running. Example: a 5 second limit gives true for a 2 second block and
                // false after 5 seconds for a 10 second one. If the block throws within the limit,
                // the first inner exception is rethrown.
                Task task = Task.Factory.StartNew(() => codeBlock());
                task.Wait(timeSpan);
                return task.IsCompleted;
            }
            catch (AggregateException ae)
            {
                throw ae.InnerExceptions[0];
            }
        }

        public AtalaImage ProcessImage(AtalaImage img, bool despeckle, bool deskew, int rotate, bool blackborder, bool holepunch, bool autorotate, bool invert, ImageCommand cmdOCR)
        {
            // Builds the same composite command the batch methods use and returns the result
            // image, which may be img itself or a new image, depending on the commands.
            Atalasoft.Imaging.ImageProcessing.ImageCommand cmd = BuildCommand(despeckle, deskew, rotate, blackborder, holepunch, invert, cmdOCR);
            return cmd.Apply(img).Image;
        }

        public void ProcessMultipleFiles(string[] filenames, bool despeckle, bool deskew, int rotate, bool blackborder, bool holepunch, bool autorotate, bool invert, ImageCommand cmdOCR = null, bool recompress = false, bool resample = false, int resize = 0)
        {
            // Builds one composite command from the flags and runs it over every file at the
            // client's PDF resolution.
            CompositeCommand cmd = BuildCommand(despeckle, deskew, rotate, blackborder, holepunch, invert, cmdOCR, recompress, resample, resize);
            ProcessMultipleFiles(cmd, filenames, this.PDFXResolution, this.PDFYResolution);

        }

        /// <summary>
        /// Adds commands in a fixed order: cmdOCR alone, or else despeckle, deskew, rotate and
        /// invert. Border removal, hole punch removal and resampling then follow whenever they are
        /// asked for. So a given cmdOCR replaces the first four steps but not the last three. With
        /// no flags set and resize 0, the composite holds no commands.
        /// </summary>
        private static CompositeCommand BuildCommand(bool despeckle, bool deskew, int rotate, bool blackborder, bool holepunch, bool invert, ImageCommand cmdOCR, bool recompress = false, bool resample = false, int resize = 0)
        {
            CompositeCommand cmd = new CompositeCommand();
            if (cmdOCR != null)
            {
                cmd.Commands.Add(cmdOCR);
            }
            else
            {

                if (despeckle == true)
                {
                    // Two despeckle passes are added, the document-oriented one first.
                    cmd.Commands.Add(new DocumentDespeckleCommand());
                    cmd.Commands.Add(new DespeckleCommand());
                }
                if (deskew == true)
                {
                    AutoDeskewCommand dsk = new AutoDeskewCommand();
                    // Deskew corrects angles up to 10 degrees and doesn't crop, so the page size
                    // is kept.
                    dsk.LimitAngle = 10;
                    dsk.CropMode = AutoDeskewCropMode.Off;
                    cmd.Commands.Add(dsk);
                }
                if (rotate != 0)
                {
                    RotateCommand rt = new RotateCommand(rotate);
                    cmd.Commands.Add(rt);
                }
                if (invert == true)
                {
                    cmd.Commands.Add(new InvertCommand());
                }
            }
            if (blackborder == true)
            {
                BorderRemovalCommand abd = new BorderRemovalCommand();
                // Removes borders on all four edges for any pixel format.
                abd.ApplyToAnyPixelFormat = true;
                abd.Edges = BorderRemovalEdges.All;
                cmd.Commands.Add(abd);
            }
            if (holepunch == true)
            {
                // Automatic property configuration is turned off, so the command runs with the
                // property values it is created with.
                var hp = new HolePunchRemovalCommand() { AutoPropertyConfigurationEnabled = false };
                cmd.Commands.Add(hp);
            }
            // resize becomes the resampler's MaxSize; 0 or less adds no resampling.
            if (resize > 0)
            {
                ResampleCommand resamp = new ResampleCommand();
                resamp.MaxSize = resize;
                cmd.Commands.Add(resamp);
            }
            cmd.ApplyToAnyPixelFormat = true;
            return cmd;
        }

        public void ProcessFile(string filename, bool despeckle, bool deskew, int rotate, bool blackborder, bool holepunch, bool autorotate, bool invert, ImageCommand cmdOCR = null, bool recompress = false, bool resample = false, int resize = 0)
        {
            // A single file goes through the batch path, so progress start and end and error
            // handling are the same as for many files.
            ProcessMultipleFiles(new string[] { filename }, despeckle, deskew, rotate, blackborder, holepunch, autorotate, invert, cmdOCR, recompress, resample, resize);

        }

        /// <summary>
        /// Process just the Even or Odd pages with the ImageCommand
        /// </summary>
        /// <param name="command"></param>
        /// <param name="SourceFile"></param>
        /// <param name="EvenPages"></param>
        /// <param name="OddPages"></param>
        public void ProcessEvenOdd(ImageCommand command, string SourceFile, bool EvenPages, bool OddPages)
        {
            // GetPages picks page numbers from the page count and the two flags; when it yields
            // null nothing is processed.
            int[] pages = GetPages(GetPageCount(SourceFile), EvenPages, OddPages);
            if (pages != null)
                ProcessFile(command, SourceFile, pages, this.PDFXResolution, this.PDFYResolution);
        }


        public void RotateEvenOdd(string SourceFile, bool EvenPages, bool OddPages, int Angle)
        {
            try
            {
                // A RotateCommand on a PDF takes ProcessFile's PDFEditor route, so pages are
                // rotated without rasterizing. Errors reach the user only through StatusMessage.
                RotateCommand rt = new RotateCommand(Angle);
                ProcessEvenOdd(rt, SourceFile, EvenPages, OddPages);
            }
            catch (Exception ex1)
            {
                this.StatusMessage = ex1.Message;
            }
        }
    }
}
