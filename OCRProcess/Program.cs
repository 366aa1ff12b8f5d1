using System;
using System.IO;
using System.IO.Pipes;
using Simple.FileFunctions;
using Simple.OCREdit;

namespace OCRProcess
{
	/// <summary>
	/// The OCR helper <c>FileClient.StartOCR</c> starts beside the program:
	/// <c>OCRProcess.exe &lt;pipe&gt; "&lt;source&gt;" "&lt;destination&gt;" [-&lt;flags&gt;] ["&lt;job file&gt;"]</c>.
	/// It connects to the program's pipe and reads a line at a time: <c>source|destination</c>
	/// recognises that file, <c>START</c> the files it was started with, <c>STOP</c> ends it, and an
	/// empty line only tests the pipe. Flags: p PDF/A, r rotate, c MRC, b binarize, f fast,
	/// a FineReader, s the native engine, d delete the source afterwards.
	/// </summary>
	public static class Program
	{
		/// <summary>Exit code when the program did not start this helper (no valid hourly token).</summary>
		public const int ResultRefused = 2;

		private static string _flags = string.Empty;

		public static int Main(string[] args)
		{
			string log = Reg32.GetVBSetting("OCRLogFile", "", "");
			int level;
			if (int.TryParse(Reg32.GetVBSetting("OCRLogLevel", "", ""), out level))
				Diag.SetLevel(level);
			if (!string.IsNullOrEmpty(log))
				Diag.Attach(log);
			if (args.Length < 3)
			{
				Diag.Error("OCRProcess: start with <pipe> \"<source>\" \"<destination>\" [-<flags>].");
				return ResultRefused;
			}
			if (!TokenValid())
			{
				Diag.Error("OCRProcess was not started by the program: its OCR token is missing or out of date.");
				return ResultRefused;
			}
			if (args.Length > 3 && args[3].StartsWith("-"))
				_flags = args[3].Substring(1);
			using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut))
			{
				pipe.Connect(30000);
				StreamReader reader = new StreamReader(pipe);
				string line;
				while ((line = reader.ReadLine()) != null && line != "STOP")
				{
					if (line == "START")
						Recognize(args[1], args[2]);
					else if (line.Contains("|"))
						Recognize(line.Substring(0, line.IndexOf('|')), line.Substring(line.IndexOf('|') + 1));
				}
			}
			Diag.Detach();
			return 0;
		}

		/// <summary>The token FileClient.SetLicenseKeys stores for the hour it starts helpers in.</summary>
		private static bool TokenValid()
		{
			try
			{
				string token = Reg32.GetVBSetting("OCRToken", "", "");
				return EncryptionUtility.DecryptString(ref token) == DateTime.Now.ToString("yyyyMMddhh");
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static void Recognize(string source, string destination)
		{
			if (_flags.StartsWith("aws") || _flags.StartsWith("rr"))
			{
				Diag.Error("OCRProcess: " + (_flags.StartsWith("aws") ? "cloud OCR" : "auto-rotate") + " is not available to this helper.");
				return;
			}
			OCREngines engine = _flags.Contains("a") ? OCREngines.FineReader : _flags.Contains("s") ? OCREngines.Native : OCREngines.Tesseract;
			using (OCREditor ocr = new OCREditor(engine))
			{
				ocr.PDFA = _flags.Contains("p");
				ocr.EnableMRC = _flags.Contains("c");
				ocr.FastOCR = _flags.Contains("f");
				ocr.AutoRotate = _flags.Contains("r");
				ocr.Binarize = _flags.Contains("b");
				Diag.Info("OCRProcess: " + source + " to " + destination);
				ocr.OCRImages(new string[] { source }, destination);
				if (_flags.Contains("d") && ocr.LastException == null)
					Files.Delete(source);
			}
		}
	}
}
