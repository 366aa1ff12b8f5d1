using System;
using System.IO;
using System.Linq;
using FtpLib;
using Simple.FileFunctions;
using Simple.ImageEdit;
using Simple.OCREdit;
using Simple.Settings;
using Simple.SharePoint;

namespace JalnoNix
{
	/// <summary>
	/// Runs a job in its shortest form: each input file is converted to the job's output type,
	/// OCR'd when full-page OCR is on, written where the job's output path says, and uploaded by
	/// FTP or to SharePoint when the job's upload mode says so. Cleanup, splitting, e-mail input,
	/// index-field capture, logs and database export belong to the processing engine.
	/// </summary>
	public static class JobRun
	{
		/// <summary>The file name the output path shows before an input file is known.</summary>
		private const string InputFileName = "InputFile";

		/// <summary>
		/// Runs the job; 0 when every file went through, <see cref="Program.ResultRefused"/> when its outputs are
		/// named by index fields, else <see cref="JobHandoff.ResultError"/>.
		/// </summary>
		public static int Run(string jobFile)
		{
			UserSettings settings = new UserSettings { ServerMode = true };
			if (!settings.OpenConfigFile(jobFile))
			{
				return Fail("The job " + jobFile + " could not be opened.");
			}

			JalnoNixJob job = settings.ConfigFile.Job;
			if (!settings.Output.Contains(InputFileName))
			{
				// Named by index fields, every output would be written to the same file.
				return Program.Refuse("The job " + jobFile + " names its outputs by index fields (" + Local(settings.Output) + "), which only the processing engine captures.");
			}

			if (job.Ocr.EnableFullPage && !OCREditor.EngineInstalled((OCREngines)job.Ocr.OcrEngine))
			{
				return Fail("The job " + jobFile + " failed: its OCR engine " + (OCREngines)job.Ocr.OcrEngine + " is not installed.");
			}

			try
			{
				string input = Local(Folders.ReplaceDefaultSpecialFolders(job.Batch.Input, settings.ConfigFilePath));
				string[] files = Directory.GetFiles(input).Where(f => f.IsInType(job.Advanced.FileTypes)).OrderBy(f => f).ToArray();
				Diag.Info(string.Format("Job {0}: {1} file(s) in {2}", jobFile, files.Length, input));

				FileClient client = new FileClient();
				SimpleSharePoint sharePoint = null;
				foreach (string file in files)
				{
					string output = Local(settings.Output.Replace(InputFileName, Path.GetFileNameWithoutExtension(file)));
					Directory.CreateDirectory(Path.GetDirectoryName(output));
					if (!client.ExportFile(file, output, true, false))
					{
						return Fail("Could not convert " + file + " to " + output + ": " + client.LastException?.Message);
					}

					if (job.Ocr.EnableFullPage)
					{
						Ocr(job, output);
					}

					Diag.Info("Wrote " + output);
					string url = job.Advanced.SharepointUrl;
					if (job.Advanced.UploadMode == (int)UploadMode.upFTP)
					{
						FtpUpload(url, output);
					}
					else if (job.Advanced.UseSharePoint && !string.IsNullOrEmpty(url))
					{
						if (sharePoint == null)
						{
							sharePoint = settings.CreateSharePointClient();
							sharePoint.Connect(url);
						}

						string folder = job.Advanced.SharePointFolderPath.Trim('/');
						string result = sharePoint.UploadAndSetData(output, url.TrimEnd('/') + "/" + (folder.Length > 0 ? folder + "/" : "") + Path.GetFileName(output), string.Empty);
						if (result.Length > 0)
						{
							return Fail("Could not upload " + output + " to SharePoint: " + result);
						}

						Diag.Info("Uploaded " + output + " to " + url);
					}
				}

				return 0;
			}
			catch (Exception ex)
			{
				return Fail("The job " + jobFile + " failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Full-page OCR of an output into the job's OCR output type: in place for a PDF output
		/// with PDF OCR output (searchable PDF), else beside the output with the OCR type's extension.
		/// </summary>
		private static void Ocr(JalnoNixJob job, string output)
		{
			string type = job.Advanced.OcrOutputType;
			string ocrFile = output.SetType(type.Substring(type.IndexOf('(') + 1).TrimEnd(')').ToLower());
			using (OCREditor ocr = new OCREditor((OCREngines)job.Ocr.OcrEngine))
			{
				ocr.OCRImage(output, ocrFile, job.Advanced.OcrLanguage);
				if (ocr.LastException != null)
				{
					throw new InvalidOperationException("OCR of " + output + " failed: " + ocr.LastException.Message, ocr.LastException);
				}
			}

			Diag.Info("OCR " + output + " to " + ocrFile);
		}

		/// <summary>Uploads a file to the folder of an <c>ftp://[user[:password]@]host[:port]/folder</c> address.</summary>
		private static void FtpUpload(string url, string file)
		{
			Uri uri = new Uri(url);
			string[] user = uri.UserInfo.Split(new[] { ':' }, 2).Select(Uri.UnescapeDataString).ToArray();
			FTPFactory ftp = user[0].Length > 0 ? new FTPFactory(user[0], user.Length > 1 ? user[1] : string.Empty) : new FTPFactory();
			ftp.RemoteHost = uri.Host;
			ftp.RemotePort = uri.Port;
			ftp.RemotePath = Uri.UnescapeDataString(uri.AbsolutePath);
			ftp.upload(file);
			ftp.close();
			Diag.Info("Uploaded " + file + " to " + uri.Host + ftp.RemotePath);
		}

		/// <summary>The job's paths are written with '\'; here they take this system's separator.</summary>
		private static string Local(string path)
		{
			return path.Replace('\\', Path.DirectorySeparatorChar);
		}

		private static int Fail(string message)
		{
			Diag.Error(message);
			Console.Error.WriteLine(message);
			return JobHandoff.ResultError;
		}
	}
}
