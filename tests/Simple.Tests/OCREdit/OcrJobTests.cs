/*
 * Checks OCR output for one generated page image, both through OCREditor directly and through
 * FileClient, which hands the work to the OCRProcess.exe helper program. The in-process tests
 * check text files, searchable PDFs, zones, line geometry and engine lists. The helper tests start
 * the helper, poll for its output file and stop it, and Helpers() scans the process table to see
 * whether it still runs. Each test gets its own temp folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Atalasoft.Imaging;
using Simple.FileFunctions;
using Simple.ImageEdit;
using Simple.OCREdit;
using Simple.Settings;
using Xunit;

namespace Simple.Tests.OCREdit
{
	/// <summary>The OCR jobs, through OCREditor as the viewer and the job processor call it.</summary>
	public class OcrJobTests
	{
		private readonly string _folder = Path.Combine(Path.GetTempPath(), "p010-" + Guid.NewGuid().ToString("N").Substring(0, 8));

		public OcrJobTests()
		{
			Directory.CreateDirectory(_folder);
		}

		/// <summary>A white page with "Invoice number 4711" above "Total amount due".</summary>
		private string Page(string name = "page.png")
		{
			// The text lines start at y 40 and y 220 on a 1200x400 page in 48-pixel type; the
			// zone, geometry and rotation tests rely on these positions.
			string path = Path.Combine(_folder, name);
			using (Bitmap bitmap = new Bitmap(1200, 400))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				using (Font font = new Font(FontFamily.GenericSansSerif, 48, GraphicsUnit.Pixel))
				{
					g.Clear(Color.White);
					g.DrawString("Invoice number 4711", font, Brushes.Black, 40, 40);
					g.DrawString("Total amount due", font, Brushes.Black, 40, 220);
				}
				bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
			}
			return path;
		}

		[Fact]
		public void ImageToTextBesideIt()
		{
			string page = Page();
			using (OCREditor ocr = new OCREditor(OCREngines.Tesseract))
				ocr.OCRFilesToOwnOutputs(new[] { page }, f => Path.ChangeExtension(f, "txt"));
			string text = File.ReadAllText(Path.ChangeExtension(page, "txt"));
			Assert.Contains("Invoice number 4711", text);
			Assert.Contains("Total amount due", text);
		}

		[Fact]
		public void ImageToSearchablePdf()
		{
			string pdf = Path.Combine(_folder, "page.pdf");
			using (OCREditor ocr = new OCREditor(OCREngines.Tesseract))
				ocr.OCRImages(new[] { Page() }, pdf);
			using (UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
				Assert.Contains("Invoice number 4711", doc.GetPage(1).Text);
		}

		[Fact]
		public void ImageToSearchablePdfA()
		{
			string pdf = Path.Combine(_folder, "archive.pdf");
			using (OCREditor ocr = new OCREditor(OCREngines.Tesseract) { PDFA = true })
				ocr.OCRImages(new[] { Page() }, pdf);
			using (UglyToad.PdfPig.PdfDocument doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
			{
				Assert.Contains("Invoice number 4711", doc.GetPage(1).Text);
				// pdfaid:part is the PDF/A identification property in the XMP metadata, so its
				// presence marks the file as written as PDF/A.
				Assert.True(doc.TryGetXmpMetadata(out UglyToad.PdfPig.Content.XmpMetadata xmp) && xmp.GetXDocument().ToString().Contains("pdfaid:part"));
			}
		}

		[Fact]
		public void ZoneReadsOnlyItsPart()
		{
			string text = Path.Combine(_folder, "zone.txt");
			using (OCREditor ocr = new OCREditor(OCREngines.Tesseract))
			{
				ocr.ZoneMode = true;
				// The band from y 190 to 310 covers the second line at y 220 and misses the first
				// at y 40.
				ocr.Zones.Add(new Zone { Region = new Rectangle(0, 190, 1200, 120) });
				ocr.OCRImages(new[] { Page() }, text);
			}
			string zone = File.ReadAllText(text);
			Assert.Contains("Total amount due", zone);
			Assert.DoesNotContain("Invoice", zone);
		}

		[Fact]
		public void LineGeometryAndWordAtPoint()
		{
			string page = Page();
			using (OCREditor ocr = new OCREditor(OCREngines.Tesseract))
			{
				PdfGeometryDocument doc = ocr.OCRLineGeometry(page);
				Assert.Equal(new[] { "Invoice number 4711", "Total amount due" }, doc.Blocks.Select(b => b.Text));
				PdfBoundingBox first = doc.Blocks[0].Geometry.BoundingBox, second = doc.Blocks[1].Geometry.BoundingBox;
				// Box positions are fractions of the page: the first line's top is 40/400 = 0.1
				// and the second's is 220/400 = 0.55, both inside the checked ranges.
				Assert.InRange(first.Top, 0.05f, 0.2f);
				Assert.InRange(second.Top, 0.5f, 0.65f);
				Assert.All(doc.Blocks, b => Assert.InRange(b.Geometry.BoundingBox.Left + b.Geometry.BoundingBox.Width, 0.1f, 1f));

				using (AtalaImage image = new AtalaImage(page))
				{
					// A point 95 percent across the first line and halfway down it falls on its
					// last word, 4711. The blank corner at (5, 5) gives an empty string.
					int x = (int)((first.Left + first.Width * 0.95f) * image.Width), y = (int)((first.Top + first.Height / 2) * image.Height);
					Assert.Equal("4711", ocr.GetWordAtPoint(x, y, image));
					Assert.Equal(string.Empty, ocr.GetWordAtPoint(5, 5, image));
				}
			}
		}

		[Fact]
		public void LanguagesAndInstalledEngines()
		{
			using (OCREditor tesseract = new OCREditor(OCREngines.Tesseract, true))
			{
				Assert.True(OCREditor.EngineInstalled(OCREngines.Tesseract));
				Assert.Contains("English", tesseract.GetLanguageList());
				Simple.FileFunctions.LanguagePacks.OcrLanguageChoice english = tesseract.GetLanguageChoices().Single(c => c.DisplayName == "English");
				// English is expected to be present already, so choosing it needs no download.
				Assert.False(english.NeedsDownload);
			}
			Assert.False(OCREditor.EngineInstalled(OCREngines.FineReader));
			// FineReader and Native are not installed here, yet the Native editor still reports
			// English as its only language.
			Assert.False(OCREditor.EngineInstalled(OCREngines.Native));
			using (OCREditor native = new OCREditor(OCREngines.Native))
				Assert.Equal(new[] { "English" }, native.GetLanguageList());
		}

		[Fact]
		public void HelperProgramWritesTheDestinationUntilStopped()
		{
			string page = Page(), dest = Path.Combine(_folder, "helper.txt");
			FileClient client = new FileClient();
			client.StartOCR(page, dest, true, false, " -m");
			// Polls every 200 ms for up to 60 s until the helper writes the destination.
			for (int waited = 0; !File.Exists(dest) && waited < 60000; waited += 200)
				Thread.Sleep(200);
			Assert.True(client.ProcessStarted(true), "the helper is running");
			int[] helpers = Helpers();
			Assert.NotEmpty(helpers);
			Assert.Contains("Invoice number 4711", File.ReadAllText(dest));

			client.StopOCR();
			// After StopOCR, none of the helper ids seen while it was running may still be in the
			// process table.
			Assert.DoesNotContain(Helpers(), helpers.Contains);
		}

		[Fact]
		public void HelperTurnsEachPageUprightOnAutoRotate()
		{
			// Each of two TIFF files gets one page turned 90 degrees and one upright page.
			string[] tiffs = { Path.Combine(_folder, "pages.tif"), Path.Combine(_folder, "more.tif") };
			foreach (string tiff in tiffs)
			{
				ImageCollection pages = new ImageCollection();
				using (Bitmap bitmap = new Bitmap(Page()))
				using (Bitmap sideways = (Bitmap)bitmap.Clone())
				{
					sideways.RotateFlip(RotateFlipType.Rotate90FlipNone);
					pages.Add(AtalaImage.FromBitmap(sideways, false));
					pages.Add(AtalaImage.FromBitmap(bitmap, false));
				}
				using (FileStream fs = new FileStream(tiff, FileMode.Create))
					new Atalasoft.Imaging.Codec.TiffEncoder().Save(fs, pages, null);
			}
			FileClient client = new FileClient();
			foreach (string tiff in tiffs)
				client.AutoRotate(tiff);
			client.StopOCR();
			// Point (100, 70) lies on the first word of the top line when a page is upright, so
			// reading Invoice there shows that every frame of both files ends up upright.
			using (OCREditor ocr = new OCREditor(OCREngines.Tesseract))
				foreach (string tiff in tiffs)
					for (int frame = 0; frame < 2; frame++)
						using (AtalaImage upright = new AtalaImage(tiff, frame, null))
							Assert.Equal("Invoice", ocr.GetWordAtPoint(100, 70, upright));
		}

		[Fact]
		public void HelperRefusesAPlainToken()
		{
			// Stores the current date and hour as the OCRToken machine setting. The helper is then
			// started with SimplePlainToken as its first argument and must exit with
			// ResultRefused.
			Reg32.SetVBSetting("OCRToken", "", DateTime.Now.ToString("yyyyMMddhh"));
			string helperExe = Path.Combine(ApplicationInfo.EXEFolder, "OCRProcess.exe");
			using (Process helper = Process.Start(new ProcessStartInfo(helperExe, "SimplePlainToken \"" + Page() + "\" page.txt") { UseShellExecute = false }))
			{
				helper.WaitForExit();
				new FileClient().SetLicenseKeys();
				Assert.Equal(OCRProcess.Program.ResultRefused, helper.ExitCode);
			}
		}

		[Fact]
		public void HelperReadsTheZonesOfTheJobFile()
		{
			string page = Page(), dest = Path.Combine(_folder, "zones.txt"), job = Path.Combine(_folder, "zones.sic");
			UserSettings settings = new UserSettings();
			// The job file holds one OCR index field whose zone is the same band as in
			// ZoneReadsOnlyItsPart, and -z points the helper at that file.
			settings.ConfigFile.Job.Index.FieldList.Add(new IndexField { Type = FieldType.OCR.ToString(), ZoneY = 190, ZoneW = 1200, ZoneH = 120 });
			Assert.True(settings.SaveConfigFile(job, false));
			FileClient client = new FileClient();
			client.StartOCR(page, dest, false, false, " -z \"" + job + "\"");
			for (int waited = 0; !File.Exists(dest) && waited < 60000; waited += 200)
				Thread.Sleep(200);
			client.StopOCR();
			string zone = File.ReadAllText(dest);
			Assert.Contains("Total amount due", zone);
			Assert.DoesNotContain("Invoice", zone);
		}

		[Fact]
		public void HelperStillRunningTakesTheNextFileToo()
		{
			string page = Page();
			string[] dests = { Path.Combine(_folder, "first.txt"), Path.Combine(_folder, "second.txt") };
			FileClient client = new FileClient();
			// Both jobs are queued back to back for the same page; the wait ends when both outputs
			// exist or after 60 s.
			foreach (string dest in dests)
				client.StartOCR(page, dest, false, false, " -m");
			for (int waited = 0; !dests.All(File.Exists) && waited < 60000; waited += 200)
				Thread.Sleep(200);
			client.StopOCR();
			foreach (string dest in dests)
				Assert.Contains("Invoice number 4711", File.ReadAllText(dest));
		}

		/// <summary>The ids of the running OCRProcess.exe helpers.</summary>
		private static int[] Helpers()
		{
			// On Linux each numeric directory under /proc is a process, and its cmdline file holds
			// the command line. An IOException means the process ended between listing and
			// reading, so that process is skipped.
			return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
				.Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains("OCRProcess.exe"); } catch (IOException) { return false; } })
				.Select(int.Parse).ToArray();
		}

		[Fact]
		public void MissingFileIsReported()
		{
			string missing = Path.Combine(_folder, "missing.png"), text = Path.Combine(_folder, "missing.txt");
			using (OCREditor ocr = new OCREditor(OCREngines.Tesseract))
			{
				ocr.OCRImages(new[] { missing }, text);
				// A missing input is recorded in LastException rather than thrown, and no output
				// file is written.
				Assert.IsType<FileNotFoundException>(ocr.LastException);
			}
			Assert.False(File.Exists(text));
		}
	}
}
