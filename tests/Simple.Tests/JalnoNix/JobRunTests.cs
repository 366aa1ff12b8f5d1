/*
 * Runs whole jobs through JalnoNix.exe in a scratch folder. Job writes two PNG pages with text and
 * one text file into In, then saves a job that OCRs PNG inputs into PDFs in Out and returns the
 * job file's path. Each test starts that job with JalnoNixStartTests.Run and checks the outputs
 * with PdfPig, over FTP or in the SharePoint library folder. The FTP user, password, host and port
 * come from environment variables, with local defaults.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using FtpLib;
using Simple.Settings;
using Simple.Tests.FileFunctions;
using Simple.Tests.SharePoint;
using Xunit;

namespace Simple.Tests.JalnoNix
{
	/// <summary>JalnoNix.exe /c:"job" runs the job.</summary>
	[Collection("FileFunctions")]
	public class JobRunTests
	{
		/// <summary>
		/// Returns the environment variable, or the given default when it is unset.
		/// </summary>
		private static string Env(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;

		private readonly string _folder = Scratch.Folder();

		/// <summary>
		/// A job over <c>In</c> (two PNG pages with text, and a note the file types leave out) that writes
		/// searchable PDFs to <c>Out</c>; <paramref name="upload"/> is its upload address.
		/// </summary>
		private string Job(string upload = "")
		{
			Directory.CreateDirectory(Path.Combine(_folder, "In"));
			foreach (string name in new[] { "a", "b" })
			{
				using (Bitmap bitmap = new Bitmap(1200, 300))
				using (Graphics g = Graphics.FromImage(bitmap))
				using (Font font = new Font(FontFamily.GenericSansSerif, 48, GraphicsUnit.Pixel))
				{
					g.Clear(Color.White);
					g.DrawString("Invoice number 47" + name.ToUpper(), font, Brushes.Black, 40, 100);
					bitmap.Save(Path.Combine(_folder, "In", name + ".png"), ImageFormat.Png);
				}
			}
			// The job's file types are only png, so this file should produce no output; the
			// listing of Out checks that.
			File.WriteAllText(Path.Combine(_folder, "In", "note.txt"), "not an input");

			UserSettings settings = new UserSettings();
			JalnoNixJob job = settings.ConfigFile.Job;
			job.Index.PreIndexBatch = true;
			// The tests look for outputs in _folder\Out, beside job.sic, so %CONFIGFILEFOLDER% is
			// expected to resolve to the folder the job file is saved in.
			job.Batch.Input = @"%CONFIGFILEFOLDER%\In";
			job.Batch.Output = @"%CONFIGFILEFOLDER%\Out";
			job.Batch.OutputType = "PDF";
			job.Advanced.FileTypes = "png";
			job.Ocr.EnableFullPage = true;
			job.Ocr.OcrEngine = 4;
			job.Advanced.SharepointUrl = upload;
			string path = Path.Combine(_folder, "job.sic");
			Assert.True(settings.SaveConfigFile(path, false));
			return path;
		}

		/// <summary>The output of input <paramref name="name"/>, where CalculateOutput puts it, holds its OCR text.</summary>
		private string AssertOutput(string name)
		{
			string pdf = Path.Combine(_folder, "Out", name + ".pdf");
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(pdf))
				Assert.Contains("Invoice number 47" + name.ToUpper(), doc.GetPage(1).Text);
			return pdf;
		}

		[Fact]
		public void InputImagesBecomeSearchablePdfsAndGoToFtp()
		{
			FTPFactory ftp = new FTPFactory(Env("FTP_TEST_USER", "ftptest"), Env("FTP_TEST_PASSWORD", "ftptest-pw"),
				Env("FTP_TEST_HOST", "127.0.0.1"), int.Parse(Env("FTP_TEST_PORT", "2121")));
			// Named after the scratch folder, so instances using different scratch folders upload
			// into different remote directories.
			string remote = "job" + Path.GetFileName(_folder);
			ftp.mkdir(remote);
			// The password is escaped because it sits in the URI's user-info part, where
			// characters such as @ or : would change how the address parses.
			string job = Job(string.Format("ftp://{0}:{1}@{2}:{3}/{4}", Env("FTP_TEST_USER", "ftptest"),
				Uri.EscapeDataString(Env("FTP_TEST_PASSWORD", "ftptest-pw")), Env("FTP_TEST_HOST", "127.0.0.1"), Env("FTP_TEST_PORT", "2121"), remote));

			string errors;
			Assert.True(JalnoNixStartTests.Run(job, out errors) == 0, errors);

			// Sorted by name because Directory.GetFiles gives no order. Exactly a.pdf and b.pdf
			// means note.txt was left out.
			Assert.Equal(new[] { "a.pdf", "b.pdf" }, Directory.GetFiles(Path.Combine(_folder, "Out")).Select(Path.GetFileName).OrderBy(f => f));
			ftp.chdir(remote);
			foreach (string name in new[] { "a", "b" })
				Assert.Equal(new FileInfo(AssertOutput(name)).Length, ftp.getFileSize(name + ".pdf"));
			ftp.close();
		}

		[Fact]
		public void OutputsGoToTheSharePointLibrary()
		{
			using (var site = new SharePointSite())
			{
				string job = Job(SharePointSite.Url);

				string errors;
				Assert.True(JalnoNixStartTests.Run(job, out errors) == 0, errors);

				foreach (string name in new[] { "a", "b" })
					Assert.Equal(File.ReadAllBytes(AssertOutput(name)), File.ReadAllBytes(Path.Combine(site.Library(), name + ".pdf")));
			}
		}

		[Fact]
		public void AMissingInputFolderFailsWithItsMessage()
		{
			string job = Job();
			// The job is saved first and its input folder is removed afterwards, so the failure
			// comes from the run itself.
			Directory.Delete(Path.Combine(_folder, "In"), true);

			string errors;
			Assert.Equal(Simple.FileFunctions.JobHandoff.ResultError, JalnoNixStartTests.Run(job, out errors));
			Assert.Contains("failed", errors);
		}

		/// <summary>An OCR engine that is not installed fails the job; outputs named by index fields are refused.</summary>
		[Fact]
		public void AMissingOcrEngineFailsAndOutputsNamedByFieldsAreRefused()
		{
			UserSettings settings = new UserSettings();
			// Reopens the saved job, changes only its OCR engine and saves it back to the same
			// path.
			settings.OpenConfigFile(Job());
			settings.ConfigFile.Job.Ocr.OcrEngine = 0;
			Assert.True(settings.SaveConfigFile(settings.ConfigFilePath, false));

			string errors;
			Assert.Equal(Simple.FileFunctions.JobHandoff.ResultError, JalnoNixStartTests.Run(settings.ConfigFilePath, out errors));
			Assert.Contains("is not installed", errors);

			// A field with FileName set is added on top of the engine change. The refusal and
			// message expected next come from this field.
			settings.ConfigFile.Job.Index.FieldList.Add(new IndexField { Name = "DocNo", FileName = true });
			Assert.True(settings.SaveConfigFile(settings.ConfigFilePath, false));
			Assert.Equal(global::JalnoNix.Program.ResultRefused, JalnoNixStartTests.Run(settings.ConfigFilePath, out errors));
			Assert.Contains("names its outputs by index fields", errors);
			// Neither the failed run nor the refused run leaves an Out folder behind.
			Assert.False(Directory.Exists(Path.Combine(_folder, "Out")));
		}
	}
}
