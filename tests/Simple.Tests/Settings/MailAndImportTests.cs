/*
 * Tests mail sign-in, loading a dictionary from a database column, and the document-server
 * importer, against local IMAP, SQLite-over-ODBC and PostgreSQL servers. The mail test captures
 * Diag output in a file and searches it for the outcome, so Dispose detaches and switches off Diag
 * for the next test in the collection. The importer tests call GetDocumentTypes, set SelectedType,
 * then call GetDocumentFields, in that order. The schema test works on a uniquely named table and
 * drops it in a finally block.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Security;
using Npgsql;
using Simple.FileFunctions;
using Simple.Settings;
using Simple.Settings.Import;
using Simple.Tests.FileFunctions;
using Xunit;

namespace Simple.Tests.Settings
{
	/// <summary>
	/// Jobs 5, 6 and 8 of the settings part against the servers .ci/dovecot.sh and .ci/postgres.sh
	/// start (SIMPLE_IMAP_SERVER, default 127.0.0.1:1143; SIMPLE_PG_SERVER, default 127.0.0.1).
	/// </summary>
	[Collection("FileFunctions")]
	public class MailAndImportTests : IDisposable
	{
		private readonly string _folder = Scratch.Folder();

		/// <summary>
		/// Diag is static. Without this reset, a failed assertion would leave logging attached to
		/// this test's file for later tests.
		/// </summary>
		public void Dispose()
		{
			Diag.Detach();
			Diag.Level = DiagLevel.Off;
		}

		[Theory]
		[InlineData("simple", "Great Success!")]
		[InlineData("wrong-password", "Connection Failed: ")]
		public void TestMailConnectionSignsInToTheImapServer(string password, string expected)
		{
			string log = Path.Combine(_folder, "diag.txt");
			Diag.Level = DiagLevel.Info;
			Diag.Attach(log);
			Batch batch = new UserSettings().ConfigFile.Job.Batch;
			batch.EmailServer = Environment.GetEnvironmentVariable("SIMPLE_IMAP_SERVER") ?? "127.0.0.1:1143";
			batch.EmailUser = "simple";
			batch.EmailPassword = password;

			batch.TestMailConnection();

			Diag.Detach();
			string text = File.ReadAllText(log);
			Assert.Contains(expected, text);
			// Checks that the other outcome's message is absent; e.g. a wrong password must not
			// also log Great Success!.
			Assert.DoesNotContain(expected == "Great Success!" ? "Connection Failed" : "Great Success!", text);
		}

		/// <summary>
		/// The dictionary job reads the column through ODBCHelper, whose given SQL quotes the table in brackets
		/// (SQL Server, Access and SQLite take that; PostgreSQL does not), so the database here is
		/// SQLite through its ODBC driver.
		/// </summary>
		[Fact]
		public void FieldDictionaryIsReadFromTheMatchTableColumn()
		{
			string database = Path.Combine(_folder, "vendors.db");
			// The table holds Acme twice, so the dictionary check below also covers duplicates:
			// three rows give two values.
			using (OdbcConnection connection = new OdbcConnection("Driver=SQLite3;Database=" + database))
			using (OdbcCommand command = new OdbcCommand("CREATE TABLE Vendors (Name TEXT); INSERT INTO Vendors VALUES ('Acme'); INSERT INTO Vendors VALUES ('Zeta'); INSERT INTO Vendors VALUES ('Acme');", connection))
			{
				connection.Open();
				command.ExecuteNonQuery();
			}
			UserSettings settings = new UserSettings();
			settings.ConfigFile.Job.Autofill.MatchSource = "Driver=SQLite3;Database=" + database;
			settings.ConfigFile.Job.Autofill.MatchTable = "Vendors";
			// DictFile holds the column name here; GetDict reads that column from MatchTable over
			// the MatchSource connection.
			IndexField field = new IndexField { Name = "Vendor", Type = FieldType.List.ToString(), DictFile = "Name" };
			field.SettingsRoot = settings;

			field.GetDict();

			Assert.Equal(new[] { "Acme", "Zeta" }, field.DictValues.OrderBy(v => v));
			// The field's matcher is given the same list that GetDict loaded.
			Assert.Equal(field.DictValues, field.DictMatcher.OCRDict);
		}

		[Fact]
		public void ImporterBuildsAJobFromTheServersDocumentTypeFields()
		{
			string server = Environment.GetEnvironmentVariable("SIMPLE_PG_SERVER") ?? "127.0.0.1";
			// A random suffix keeps runs from colliding on one table name, e.g. doc_3f9a0c12.
			string table = "doc_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (NpgsqlConnection connection = new NpgsqlConnection("Host=" + server + ";Database=simpletest;Username=simple;Password=simple"))
			{
				connection.Open();
				// amount is NUMERIC with no length, which the importer reports as 255 (see the
				// assertion below). The DEFAULT on invoice_no leaves its reported length at 12.
				Execute(connection, "CREATE TABLE " + table + " (vendor VARCHAR(40), invoice_no VARCHAR(12) DEFAULT 'none', amount NUMERIC)");
				try
				{
					Importer importer = new Importer("DocServerImport");
					importer.ServerID = server;
					importer.DatabaseID = "simpletest";
					importer.UserID = "simple";
					importer.Password = Secure("simple");

					importer.GetDocumentTypes();
					// SelectedType is the index of the new table in DocTypes. GetDocumentFields
					// reads the fields of the selected type, so it must come after this line.
					importer.SelectedType = importer.DocTypes.FindIndex(t => t.TypeName == table);
					importer.GetDocumentFields();

					Assert.Equal(new[] { "vendor:40", "invoice_no:12", "amount:255" }, importer.FieldList.Select(f => f.FieldName + ":" + f.FieldLength));
					Assert.Equal(table, importer.ServerSettings["DocType"]);
					JalnoNixJob job = importer.ConfigSettings.Job;
					// The importer's job settings are the same object its user settings hold.
					Assert.Same(importer.UserConfig.ConfigFile, importer.ConfigSettings);
					Assert.Equal(new[] { "vendor", "invoice_no", "amount" }, job.Index.FieldList.Select(f => f.Name));
					Assert.All(job.Index.FieldList, f => Assert.Equal("Text", f.Type));
					Assert.True(job.Log.EnableIndexLog);
				}
				finally
				{
					// The table is dropped even when an assertion fails, so the shared database
					// does not collect test tables.
					Execute(connection, "DROP TABLE " + table);
				}
			}
		}

		[Fact]
		public void ImporterWithAWrongPasswordListsNoDocumentTypes()
		{
			Importer importer = new Importer("DocServerImport");
			importer.ServerID = Environment.GetEnvironmentVariable("SIMPLE_PG_SERVER") ?? "127.0.0.1";
			importer.DatabaseID = "simpletest";
			importer.UserID = "simple";
			importer.Password = Secure("wrong");

			importer.GetDocumentTypes();

			// A failed sign-in leaves DocTypes null rather than an empty list.
			Assert.Null(importer.DocTypes);
		}

		[Fact]
		public void ImporterNamedWithTheLibraryExtensionListsDocumentTypes()
		{
			// WizardStart hands over the IntegratedMode setting as it is, e.g. "DocServerImport.dll".
			Importer importer = new Importer("DocServerImport.dll");
			importer.ServerID = Environment.GetEnvironmentVariable("SIMPLE_PG_SERVER") ?? "127.0.0.1";
			importer.DatabaseID = "simpletest";
			importer.UserID = "simple";
			importer.Password = Secure("simple");

			importer.GetDocumentTypes();

			Assert.NotNull(importer.DocTypes);
		}

		/// <summary>
		/// Builds the SecureString that the importer's Password property takes, one character at a
		/// time.
		/// </summary>
		private static SecureString Secure(string text)
		{
			SecureString secure = new SecureString();
			foreach (char c in text)
			{
				secure.AppendChar(c);
			}
			return secure;
		}

		private static void Execute(NpgsqlConnection connection, string sql)
		{
			using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
			{
				command.ExecuteNonQuery();
			}
		}
	}
}
