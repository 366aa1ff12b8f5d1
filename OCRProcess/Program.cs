using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing.Transforms;
using Atalasoft.Ocr;
using Atalasoft.Ocr.Tesseract;
using Simple.FileFunctions;
using Simple.FileFunctions.LanguagePacks;
using Simple.ImageEdit;
using Simple.OCREdit;
using Simple.Settings;

namespace OCRProcess
{
	/// <summary>
	/// The OCR helper <c>FileClient.StartOCR</c> starts beside the program:
	/// <c>OCRProcess.exe &lt;pipe&gt; "&lt;source&gt;" "&lt;destination&gt;" [-&lt;flags&gt;] ["&lt;job file&gt;"]</c>.
	/// It connects to the program's pipe and reads a line at a time: <c>source|destination</c>
	/// recognises that file, <c>START</c> leaves the pipe, does the files it was started with and ends,
	/// <c>STOP</c> ends it, and an empty line only tests the pipe. Flags: p PDF/A, r rotate, c MRC,
	/// b binarize, f fast, a FineReader, s the native engine, d delete the source afterwards, z the
	/// zones of the job file's OCR zone fields. On the rotate channel (pipe SimpleRotate...) it
	/// writes the page turned upright instead, each page by its own angle.
	/// </summary>
	public static class Program
	{
		/// <summary>Exit code when the program did not start this helper (no valid hourly token).</summary>
		public const int ResultRefused = 2;

		private static string _flags = string.Empty;
		private static string _zoneFile;
		private static bool _rotate;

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
			_zoneFile = args.Length > 4 ? args[4] : null;
			_rotate = args[0].StartsWith("SimpleRotate");
			string line;
			using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut))
			{
				pipe.Connect(30000);
				StreamReader reader = new StreamReader(pipe);
				while ((line = reader.ReadLine()) != null && line != "STOP" && line != "START")
				{
					if (line.Contains("|"))
						Recognize(line.Substring(0, line.IndexOf('|')), line.Substring(line.IndexOf('|') + 1));
				}
			}
			if (line == "START")
				Recognize(args[1], args[2]);
			Diag.Detach();
			return 0;
		}

		/// <summary>The token FileClient.SetLicenseKeys stores for the hour it starts helpers in.</summary>
		private static bool TokenValid()
		{
			try
			{
				string stamp = DateTime.Now.ToString("yyyyMMddhh");
				return Reg32.GetVBSetting("OCRToken", "", "") == EncryptionUtility.EncryptString(ref stamp);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static void Recognize(string source, string destination)
		{
			if (_flags.StartsWith("aws"))
			{
				Diag.Error("OCRProcess: cloud OCR is not available to this helper.");
				return;
			}
			if (_rotate)
			{
				Rotate(source, destination);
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
				ocr.ZoneMode = _flags.Contains("z");
				if (ocr.ZoneMode)
				{
					UserSettings job = new UserSettings();
					job.OpenConfigFile(_zoneFile);
					foreach (IndexField field in job.ConfigFile.Job.Index.FieldList.Where(f => f.Type == FieldType.OCR.ToString() && f.OcrUseFullPage == 0))
						ocr.Zones.Add(new Zone { Region = new Rectangle(field.ZoneX, field.ZoneY, field.ZoneW, field.ZoneH) });
				}
				Diag.Info("OCRProcess: " + source + " to " + destination);
				ocr.OCRImages(new string[] { source }, destination);
				if (_flags.Contains("d") && ocr.LastException == null)
					Files.Delete(source);
			}
		}

		/// <summary>Each page turned upright by its own angle, from the OCR engine's orientation detection,
		/// written as an image; a failure is logged and the helper goes on.</summary>
		private static void Rotate(string source, string destination)
		{
			try
			{
				string upright = Files.TempFileExt(destination);
				FileClient client = new FileClient();
				int[] angles;
				LanguagePackStore.EnsureSeeded();
				using (OcrEngine engine = new Tesseract5Engine(LanguagePackStore.Root))
					angles = Enumerable.Range(0, client.GetPageCount(source)).Select(p =>
					{
						using (AtalaImage page = new AtalaImage(source, p, null))
							return engine.GetUprightAngle(page);
					}).ToArray();
				File.Copy(source, upright);
				foreach (IGrouping<int, int> turn in Enumerable.Range(0, angles.Length).GroupBy(p => angles[p]).Where(g => g.Key != 0))
					client.ProcessFile(new RotateCommand(turn.Key), upright, turn.ToArray(), 300, 300);
				Files.Move(upright, destination, true);
			}
			catch (Exception ex)
			{
				Diag.Error("OCRProcess: auto-rotate of " + source + " failed: " + ex.Message);
			}
		}
	}
}
