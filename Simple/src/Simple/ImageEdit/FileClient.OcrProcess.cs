/*
 * Launches and stops helper OCR executables and talks to them over named pipes, keeping one pipe
 * and process id for each helper kind: full page, autorotate, zones, and FineReader for LLM
 * extraction. GetOCRProcess builds the start info. SetLicenseKeys writes a time-derived key and
 * the log settings to the registry. SendPipe delivers single-line messages, and StopOCR uses it to
 * send the stop message to each helper, waits for the helper to exit, and then disposes its writer
 * and server pipe. Throughout the file, a pid of zero marks a helper as not running.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using Simple.FileFunctions;
using Simple.FileEditor;
using System.IO.Pipes;

namespace Simple.ImageEdit
{
    public partial class FileClient : Simple.FileEditor.FileBase
    {
        /// <summary>
        /// Writes msg as one line and flushes it. There are at most three attempts, because i is
        /// raised before each write, and a null writer sends nothing. On errors other than the ones
        /// below, the server pipe is disconnected and WaitForConnection blocks until a client
        /// connects again before the next attempt.
        /// </summary>
        private void SendPipe(NamedPipeServerStream pipe, StreamWriter sw, string msg)
        {
            if (sw == null) { return; }
            int i = 0;                
            Diag.Verbose("Sending Message to OCR Process " + msg);
            while (i < 3)
            {
                try
                {
                    i++;
                    sw.WriteLine(msg);
                    sw.Flush();
                }
                catch (Exception e1)
                {
                    // On a failure whose message holds "broken" the write is simply tried again
                    // without touching the pipe. Mono reports the first write to a pipe the helper
                    // has left as "The socket has been shut down".
                    if (e1.Message.Contains("broken") || e1.Message.Contains("shut down"))
                    {
                        continue;
                    }
                    else
                    {
                        pipe.Disconnect();
                        pipe.WaitForConnection();
                        continue;
                    }
                    
                }
                // Reached only after a write and flush succeed, which ends the retry loop.
                break;
            }
        }
        /// <summary>
        /// Builds hidden, non-shell start info for a helper. Abbyy picks ABBYY\OCRFineReader.exe
        /// under the executable folder; otherwise OCRProcess.exe in that folder is used.
        /// </summary>
        internal static ProcessStartInfo GetOCRProcess(string SourceFile,string DestFile, bool Abbyy)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.CreateNoWindow = true;
			info.UseShellExecute = false;
            if (Abbyy)
            {
                info.FileName = Path.Combine(Path.Combine(ApplicationInfo.EXEFolder, "ABBYY"), "OCRFineReader.exe");
            }
            else
            {
                info.FileName = Path.Combine(ApplicationInfo.EXEFolder, "OCRProcess.exe");
            }         
            // Each path is wrapped in quotes so that paths with spaces still arrive as exactly two
            // arguments, e.g. "C:\in file.tif" "C:\out.txt".
            info.Arguments = "\"" + SourceFile + "\" \"" + DestFile + "\"";
            info.WindowStyle = ProcessWindowStyle.Hidden;
            return info;
        }
        /// <summary>
        /// Stores an encrypted key derived from the current time formatted down to the hour,
        /// writing the registry only when the stored value differs. It then stores the log file
        /// path and the current diagnostic level as an integer string.
        /// </summary>
        public void SetLicenseKeys()
        {
            DateTime dt = DateTime.Now;
            string str = dt.ToString("yyyyMMddhh");         
            
            string tempkey = EncryptionUtility.EncryptString(ref str);    
            
            if (Reg32.GetVBSetting(_keyReg, "", "") != tempkey)
            {
                Reg32.SetVBSetting(_keyReg, "", tempkey);
            }
            string m_LogFileWithoutSegment = base.LogFile;
            // Strips "_" plus the segment so that the stored path names the base log, e.g. LogFile
            // "ocr_3.log" with LogSegment "3" becomes "ocr.log". Replace removes every occurrence,
            // not just the last.
            if (!String.IsNullOrEmpty(base.LogSegment))
            {
                m_LogFileWithoutSegment = m_LogFileWithoutSegment.Replace("_" + base.LogSegment, "");
            }
            Reg32.SetVBSetting(_keyLog, "", m_LogFileWithoutSegment);
            Reg32.SetVBSetting(_keyLogLevel, "", ((int)(Diag.Level)).ToString());
        }
        /// <summary>
        /// Gives the helper waitMs (5 seconds by default) to exit after the stop message, then
        /// kills it. A failing Kill, such as when the process exits in between, is swallowed.
        /// </summary>
        private void WaitForOCRExit(Process proc, int waitMs = 5000)
        {
            if (proc == null) { return; }
            if (!proc.WaitForExit(waitMs))
            {
                base.ProcLog.Append("OCR process did not exit after STOP - terminating",
                    "OCR", DiagLevel.Debug);
                try { proc.Kill(); } catch { }
            }
        }
        /// <summary>
        /// Stops the four helpers one after another in a fixed order and the same way each time:
        /// look up the process, send _msgStop over its pipe, wait or kill, close the handle, then
        /// dispose the writer and the server pipe.
        /// </summary>
        public void StopOCR()
        {
            if (_pidFullPage != 0)
            {
                try
                {
                    base.ProcLog.Append("Stopping Full Page OCR Process", "OCR", DiagLevel.Debug);
                    // GetProcessById throws when no process has this id, and that lands in the
                    // catch, which only logs the message.
                    Process proc = Process.GetProcessById(_pidFullPage);
                    SendPipe(_pipeFullPageServer, _pipeFullPageWriter, _msgStop);
                    WaitForOCRExit(proc);
                    proc.Close();
                    _pipeFullPageWriter.Dispose();
                    _pipeFullPageServer.Dispose();
                }
                catch (Exception e3)
                {
                    base.ProcLog.Append("Error Stopping OCR Process: " + e3.Message, "", DiagLevel.Debug);
                }
                finally
                {
                    // Reset in finally so the helper counts as stopped even when lookup, sending
                    // or disposal throws, and a later StopOCR call skips it.
                    _pidFullPage = 0;
                }
            }
            if (_pidRotate != 0)
            {
                try
                {
                    base.ProcLog.Append("Stopping Autorotate Process", "OCR", DiagLevel.Debug);
                    Process proc = Process.GetProcessById(_pidRotate);
                    SendPipe(_pipeRotateServer, _pipeRotateWriter, _msgStop);
                    WaitForOCRExit(proc);
                    proc.Close();
                    _pipeRotateWriter.Dispose();
                    _pipeRotateServer.Dispose();
                }
                catch (Exception e4)
                {
                    base.ProcLog.Append("Error Stopping Autorotate Process: " + e4.Message, "", DiagLevel.Debug);
                }
                finally
                {
                    _pidRotate = 0;
                }
            }
            if (_pidZones != 0)
            {
                try
                {
                    base.ProcLog.Append("Stopping Zone OCR Process", "OCR", DiagLevel.Debug);
                    Process proc = Process.GetProcessById(_pidZones);
                    SendPipe(_pipeZonesServer, _pipeZonesWriter, _msgStop);
                    WaitForOCRExit(proc);
                    proc.Close();
                    _pipeZonesWriter.Dispose();
                    _pipeZonesServer.Dispose();
                }
                catch (Exception e5)
                {
                    base.ProcLog.Append("Error Stopping Zone OCR Process: " + e5.Message, "", DiagLevel.Debug);
                }
                finally
                {
                    _pidZones = 0;
                }
            }
            if (_pidFineReaderLlm != 0)
            {
                try
                {
                    base.ProcLog.Append("Stopping FineReader OCR for LLM Extraction Process", "OCR", DiagLevel.Debug);
                    Process proc = Process.GetProcessById(_pidFineReaderLlm);
                    SendPipe(_pipeFineReaderLlmServer, _pipeFineReaderLlmWriter, _msgStop);
                    WaitForOCRExit(proc);
                    proc.Close();
                    _pipeFineReaderLlmWriter.Dispose();
                    _pipeFineReaderLlmServer.Dispose();
                }
                catch (Exception e3)
                {
                    base.ProcLog.Append("Error Stopping FineReader OCR for LLM Extraction Process: " + e3.Message, "", DiagLevel.Debug);
                }
                finally
                {
                    _pidFineReaderLlm = 0;
                }
            }
        }
        /// <summary>
        /// Returns true when any running process has this id. Zero is treated as no process without
        /// scanning the process list.
        /// </summary>
        internal bool ProcessExists(int id)
        {
            if (id == 0) { return false; }
            Process[] processlist = Process.GetProcesses();

            return processlist.Any(x => x.Id == id);
        }
        /// <summary>
        /// Picks one helper by priority: FullPage wins over RotateOnly, and otherwise the zone
        /// helper is used. Returns null when that pid is zero, when the process has exited, or when
        /// the lookup throws, e.g. because the id no longer exists.
        /// </summary>
        public TimeSpan? OcrProcessorTime(bool FullPage, bool RotateOnly, bool ZoneMode)
        {

            int pidValue = FullPage ? _pidFullPage : (RotateOnly ? _pidRotate : _pidZones);

            if (pidValue == 0) return null;

            try
            {
                // The Process handle is disposed right after TotalProcessorTime is read.
                using (Process process = Process.GetProcessById(pidValue))
                {
                    return process.HasExited ? (TimeSpan?)null : process.TotalProcessorTime;
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Kills the first process with a matching id. If none matches, it returns without error,
        /// while an exception from Kill propagates to the caller.
        /// </summary>
        internal void ProcessKill(int id)
        {
            Process[] processlist = Process.GetProcesses();

            foreach (Process process in processlist)
            {
                if (process.Id == id)
                {
                    process.Kill();
                    return;
                }
            }

            return;
        }
        /// <summary>
        /// Signature for a callback that applies a command to an image from a given source and
        /// returns a string.
        /// </summary>
        public delegate string ProcessImageProc(ImageSource source, AtalaImage image, ImageCommand cmd);
    }
}
