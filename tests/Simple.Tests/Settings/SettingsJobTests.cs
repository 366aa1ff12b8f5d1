/*
 * Tests of the settings layer: each test builds a fresh UserSettings, sets values on its
 * ConfigFile.Job, and checks the saved file text, the values read back, derived paths, import
 * presets or the SQL quote style. The FileFunctions collection keeps these tests from running in
 * parallel with the others in it, which matters because some of them write machine settings shared
 * across tests.
 */
using System;
using System.IO;
using System.Linq;
using Simple.ControlLibrary.DatabaseControl.Drivers;
using Simple.ControlLibrary.DatabaseControl.Schema;
using Simple.Settings;
using Simple.Tests.FileFunctions;
using Xunit;

namespace Simple.Tests.Settings
{
	/// <summary>Jobs 1-4 of the settings part: job files, previews, import presets and dialect defaults.</summary>
	[Collection("FileFunctions")]
	public class SettingsJobTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own folder from
		/// Scratch.Folder.
		/// </summary>
		private readonly string _folder = Scratch.Folder();

		/// <summary>
		/// Clears the DefaultFolders machine settings a test may set, such as Log in the preview
		/// test, so a %DEFAULTLOG% or %DEFAULTINPUT% value does not carry over into later tests.
		/// </summary>
		public void Dispose()
		{
			Scratch.MachineSetting("DefaultFolders", "Input", null);
			Scratch.MachineSetting("DefaultFolders", "Log", null);
		}

		[Fact]
		public void SavedJobOpensWithItsValuesAndSecretsEncryptedInTheFile()
		{
			string path = Path.Combine(_folder, "job.sic");
			UserSettings saved = new UserSettings();
			saved.ConfigFile.Job.Name = "Invoices";
			saved.ConfigFile.Job.Batch.Input = @"%DEFAULTINPUT%\Scans";
			saved.ConfigFile.Job.Database.DataSource = "Driver={PostgreSQL Unicode};Server=127.0.0.1;Pwd=db&secret";
			saved.ConfigFile.Job.Autofill.MatchSource = "DSN=Vendors;Pwd=match-secret";
			saved.ConfigFile.Job.Search.PdfPassword = "pdf-secret";
			saved.ConfigFile.Job.Batch.EmailPassword = "mail-secret";
			// The field is added so the reopened file can show that index fields come back linked
			// to the settings object that opened them.
			saved.ConfigFile.Job.Index.FieldList.Add(new IndexField { Name = "Vendor", Type = FieldType.Text.ToString(), FileName = true });
			saved.WizType = WizardType.Email;

			Assert.True(saved.SaveConfigFile(path, false));
			string text = File.ReadAllText(path);
			// Each secret above contains "secret", so this single check covers the database and
			// match passwords inside connection strings as well as the PDF and email passwords.
			Assert.DoesNotContain("secret", text);
			Assert.Contains("<NAME>Invoices</NAME>", text);

			UserSettings opened = new UserSettings();
			Assert.True(opened.OpenConfigFile(path));
			JalnoNixJob job = opened.ConfigFile.Job;
			Assert.Equal("Invoices", job.Name);
			Assert.Equal(@"%DEFAULTINPUT%\Scans", job.Batch.Input);
			Assert.Equal("Driver={PostgreSQL Unicode};Server=127.0.0.1;Pwd=db&secret", job.Database.DataSource);
			Assert.Equal("DSN=Vendors;Pwd=match-secret", job.Autofill.MatchSource);
			Assert.Equal("pdf-secret", job.Search.PdfPasswordValue);
			Assert.Equal("mail-secret", job.Batch.EmailPasswordValue);
			Assert.Equal("Vendor", job.Index.FieldList.Single().Name);
			Assert.Equal(WizardType.Email, opened.WizType);
			// Loaded fields must point back to the UserSettings instance that opened them, not to
			// the one that saved them.
			Assert.Same(opened, job.Index.FieldList[0].SettingsRoot);
		}

		[Fact]
		public void EmailPasswordTypedAsPlainTextIsStoredEncryptedAndReadBack()
		{
			Batch batch = new UserSettings().ConfigFile.Job.Batch;

			// The Value setter takes plain text and stores it encrypted in EmailPassword, and its
			// getter decrypts it again.
			batch.EmailPasswordValue = "abcd1234";

			Assert.NotEqual("abcd1234", batch.EmailPassword);
			Assert.Equal("abcd1234", batch.EmailPasswordValue);
		}

		[Fact]
		public void PdfPasswordThatLooksLikeBase64IsStoredEncryptedAndStaysSoWhenRead()
		{
			Search search = new UserSettings().ConfigFile.Job.Search;

			// "abcd1234" is valid base64, yet a direct assignment is still encrypted, and reading
			// PdfPassword again returns that same stored text rather than encrypting it twice.
			search.PdfPassword = "abcd1234";
			string stored = search.PdfPassword;

			Assert.NotEqual("abcd1234", stored);
			Assert.Equal("abcd1234", search.PdfPasswordValue);
			Assert.Equal(stored, search.PdfPassword);
		}

		[Fact]
		public void AuditFieldMayNameTheLastUsedField()
		{
			UserSettings settings = new UserSettings();
			Index index = settings.ConfigFile.Job.Index;
			// Fields 0 and 1 are used and fields 2 and 3 are Unused, so index 1 is the last used
			// field.
			foreach (FieldType type in new[] { FieldType.Text, FieldType.Text, FieldType.Unused, FieldType.Unused })
				index.FieldList.Add(new IndexField { Name = type.ToString(), Type = type.ToString() });

			index.AuditField = 1;
			Assert.Equal(1, index.AuditField);
			index.AuditField = 2;
			// Index 2 points at an Unused field, so the property reads back -1 instead of 2.
			Assert.Equal(-1, index.AuditField);
		}

		[Fact]
		public void CancelledProcedureBrowserKeepsTheStoredProcedure()
		{
			UserSettings settings = new UserSettings();
			settings.ConfigFilePath = Path.Combine(_folder, "Invoices.sic");
			// The path keeps its %CONFIGFILEFOLDER% keyword, and the assertion expects it
			// unchanged and unexpanded after the dialog is cancelled.
			settings.ConfigFile.Job.Batch.PreProc = @"%CONFIGFILEFOLDER%\before.bat";

			// No user answers the file dialog here, so it comes back cancelled.
			settings.SetPrePostProc("Pre");

			Assert.Equal(@"%CONFIGFILEFOLDER%\before.bat", settings.ConfigFile.Job.Batch.PreProc);
		}

		[Fact]
		public void SpecialFieldsWithFilePathsButNoBatchInfoEndWithoutADelimiter()
		{
			UserSettings settings = new UserSettings();
			settings.ConfigFile.Job.Log.LogDisableFilePath = false;
			settings.ConfigFile.Job.Log.LogBatchInfo = false;

			// With file paths enabled and batch info off, only "|IMAGEPATH" is appended, so
			// "Name|Date" becomes "Name|Date|IMAGEPATH" with no trailing "|".
			Assert.Equal("Name|Date|IMAGEPATH", settings.AddSpecialFields("Name|Date", "|"));
		}

		[Fact]
		public void AwsEngineNameAfterAnotherCloudTargetSetsTheAwsProviderAndModel()
		{
			Ocr ocr = new UserSettings().ConfigFile.Job.Ocr;
			ocr.SetCloudTarget(Ocr.ProviderAzureDocIntelligence, "prebuilt-read");

			// Setting the engine name alone must replace both the Azure provider and the model
			// chosen above.
			ocr.OcrEngineStr = "AWSForms";

			Assert.Equal(Ocr.ProviderAwsTextract, ocr.CloudProvider);
			Assert.Equal(Ocr.ModelForms, ocr.CloudModel);
		}

		[Fact]
		public void LegacyJobIsMigratedOnOpen()
		{
			string path = Path.Combine(_folder, "legacy.sic");
			// An old job layout where the wizard type, imprint flag, full-page flag and OCR
			// replacement pairs are stored in an older form that opening has to convert.
			File.WriteAllText(path, string.Join(Environment.NewLine,
				"<SIMPLE_CONFIG><JALNONIX_JOB>",
				"<CONFIG_TYPE>7</CONFIG_TYPE>",
				"<BATCH><SCAN_INPUT>True</SCAN_INPUT></BATCH>",
				"<IMPRINT><IMPRINT_ENABLE>True</IMPRINT_ENABLE></IMPRINT>",
				"<INDEX><FIELD_LIST><INDEX_FIELD><NAME>Vendor</NAME><OCR_USE_FULL_PAGE>True</OCR_USE_FULL_PAGE></INDEX_FIELD></FIELD_LIST></INDEX>",
				"<OCR><OCR_REPLACE_COUNT>2</OCR_REPLACE_COUNT><OCR_REPLACE1>0=O</OCR_REPLACE1><OCR_REPLACE2>1=l</OCR_REPLACE2></OCR>",
				"</JALNONIX_JOB></SIMPLE_CONFIG>"));

			UserSettings opened = new UserSettings();
			Assert.True(opened.OpenConfigFile(path));

			JalnoNixJob job = opened.ConfigFile.Job;
			Assert.True(job.Batch.ScanInput);
			Assert.Equal(WizardType.Scanner, opened.WizType);
			Assert.True(job.Imprint.ImprintLegacy);
			Assert.Equal(1, job.Index.FieldList[0].OcrUseFullPage);
			// The job-level replacement pairs are moved onto the field: the job count drops to 0
			// and the field gets the find values "0" and "1".
			Assert.Equal(0, job.Ocr.OcrReplaceCount);
			Assert.Equal(new[] { "0", "1" }, job.Index.FieldList[0].OcrReplaceText.Select(p => p.findValue));
		}

		[Fact]
		public void PreviewsFollowFieldsIntervalsAndFolderKeywords()
		{
			Scratch.MachineSetting("DefaultFolders", "Log", _folder);
			UserSettings settings = new UserSettings();
			settings.ConfigFilePath = Path.Combine(_folder, "Invoices.sic");
			JalnoNixJob job = settings.ConfigFile.Job;
			job.Batch.Output = @"%CONFIGFILEFOLDER%\Out";
			job.Batch.Log = "%DEFAULTLOG%";
			job.Batch.OutputType = "PDF/A";
			job.Batch.ExportType = 0;
			job.Advanced.FileNumberLength = 4;
			job.Advanced.NumberFirst = true;
			job.Index.FilenameSeparator = "_";
			job.Index.FieldList.Add(new IndexField { Name = "Customer", Type = "Text", Folder = true });
			job.Index.FieldList.Add(new IndexField { Name = "Vendor", Type = "Text", FileName = true });
			job.Index.FieldList.Add(new IndexField { Name = "Date", Type = "Text", FileName = true });
			job.Log.IndexSource = "Job+User";
			job.Log.IndexInterval = "5";
			job.Log.IndexExtension = "DEFAULT";

			// Output stays stale until CalculateOutput runs after the job values are set.
			settings.CalculateOutput();

			// Built as the config file's folder plus \Out, then the Folder field Customer as a
			// subfolder, then the FileName fields joined by "_", the file number padded to 4
			// digits, and .pdf for PDF/A.
			Assert.Equal(_folder + @"\Out\Customer\Vendor_Date_0001.pdf", settings.Output);
			// Traced as config file name Invoices, user bob, batch INV7, the time as
			// 2024-05-06@140709, then _IndexLog, with DEFAULT giving .idx.
			Assert.Equal("Invoices_bob_INV7_2024-05-06@140709_IndexLog.idx",
				settings.GetLogPath(LogType.IndexLog, "INV7", new DateTime(2024, 5, 6, 14, 7, 9), "bob", "in.tif"));
			// %DEFAULTLOG% resolves to the Log machine setting written at the start of this test.
			Assert.Equal(Path.Combine(_folder, "Process_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"), settings.ProcessLogPath());
		}

		[Fact]
		public void ImportPlatformPresetsRewriteLogAndBatch()
		{
			SimpleConfig config = new UserSettings().ConfigFile;
			config.Job.Log.TransformLog = "old.xslt";

			// OnBase sets a TXT pipe-delimited index and clears any XSLT transform left on the
			// log.
			Assert.Contains("Pipe delimited", ImportPlatforms.Describe(ImportPlatforms.OnBase));
			Assert.True(ImportPlatforms.Apply(config, ImportPlatforms.OnBase));
			Assert.Equal("TXT", config.Job.Log.IndexExtension);
			Assert.Equal("|", config.Job.Log.ColumnDelimiter);
			Assert.Equal(string.Empty, config.Job.Log.TransformLog);

			Assert.StartsWith("This job has no Autonumber", ImportPlatforms.Warn(config, ImportPlatforms.Concordance));
			Assert.True(ImportPlatforms.Apply(config, ImportPlatforms.Concordance));
			Assert.Equal("TIF", config.Job.Batch.OutputType);
			Assert.True(config.Job.Batch.AutoSave);
			Assert.Equal(string.Empty, ImportPlatforms.Warn(config, ImportPlatforms.Concordance));
			// Apply reports false when the chosen preset is None.
			Assert.False(ImportPlatforms.Apply(config, ImportPlatforms.None));
		}

		/// <summary>
		/// Setting DataSource alone picks the quote style: brackets for an Access OLE DB string,
		/// backticks for MariaDB and quoted identifiers for PostgreSQL.
		/// </summary>
		[Theory]
		[InlineData("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=C:\\db.accdb", SqlQuoteStyle.Brackets)]
		[InlineData("Driver={MariaDB Unicode};Server=127.0.0.1;Database=simpletest", SqlQuoteStyle.Backticks)]
		[InlineData("Driver={PostgreSQL Unicode};Server=127.0.0.1;Database=simpletest", SqlQuoteStyle.QuotedIdentifier)]
		public void DataSourceSetsTheDialectsQuoteStyle(string dataSource, SqlQuoteStyle expected)
		{
			UserSettings settings = new UserSettings();
			Database database = settings.ConfigFile.Job.Database;

			database.DataSource = dataSource;

			Assert.Equal(expected, database.QuoteStyle);
		}
	}
}
