/*
 * Exercises the wizard host with minimal steps, the IMAP folder listing and the database field
 * mapping, each against its own setup. The route test gives WizardViewModel four steps, the first
 * with two route options that each skip the other route's view. MoveNext then refuses to leave an
 * invalid step, drops the skipped view and closes the wizard after the last step. The IMAP and
 * ODBC tests create uniquely named folders or tables and remove them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using MailKit.Net.Imap;
using Simple.ControlLibrary.EML;
using Simple.ControlLibrary.Wizard.Models;
using Simple.Settings;
using Simple.Settings.Wizard;
using Xunit;

namespace Simple.Tests.SettingsWizard
{
	/// <summary>
	/// The Settings Wizard's steps below their windows: the wizard host's route, the e-mail step's IMAP folders (dovecot, .ci/dovecot.sh) and the
	/// database fields the index steps list (PostgreSQL over ODBC, .ci/postgres.sh).
	/// </summary>
	public class SettingsWizardJobTests
	{
		/// <summary>
		/// A step whose validity the test sets directly and whose given route options become its
		/// route option group.
		/// </summary>
		private sealed class Step : WizardStepViewModelBase<UserSettings>
		{
			public bool Valid = true;
			public List<IRouteOption> Options = new List<IRouteOption>();

			public Step(UserSettings settings, params IRouteOption[] options) : base(settings)
			{
				Options.AddRange(options);
				SetRouteOptionGroup(Options);
			}

			public override string DisplayName { get { return "Step"; } }

			public override bool IsValid() { return Valid; }
		}

		// View types stand for the steps' views (WPF ones can't load here).
		private sealed class ScannerView { }
		private sealed class FolderView { }
		private sealed class OutputView { }

		[Fact]
		public void RouteOptionSkipsItsStepsAndAnInvalidStepHoldsTheWizard()
		{
			UserSettings settings = new UserSettings();
			// Scanner skips the folder view and folder skips the scanner view, so choosing one
			// route drops the other route's step.
			RouteOptionViewModel<WizardType> scanner = new RouteOptionViewModel<WizardType>(WizardType.Scanner, 0) { ViewTypesToSkip = new List<Type> { typeof(FolderView) } };
			RouteOptionViewModel<WizardType> folder = new RouteOptionViewModel<WizardType>(WizardType.Folder, 1) { ViewTypesToSkip = new List<Type> { typeof(ScannerView) } };
			Step first = new Step(settings, scanner, folder) { IsCurrentStep = true, Valid = false };
			WizardViewModel<UserSettings> wizard = new WizardViewModel<UserSettings> { BusinessObject = settings };
			bool closed = false;
			wizard.RequestClose += (s, e) => closed = true;
			wizard.ProvideSteps(new List<CompleteStep<UserSettings>>
			{
				new CompleteStep<UserSettings> { ViewModel = first, ViewType = typeof(string) },
				new CompleteStep<UserSettings> { ViewModel = new Step(settings), ViewType = typeof(ScannerView) },
				new CompleteStep<UserSettings> { ViewModel = new Step(settings), ViewType = typeof(FolderView) },
				new CompleteStep<UserSettings> { ViewModel = new Step(settings), ViewType = typeof(OutputView) }
			});

			// The first step reports itself invalid, so the wizard stays on it.
			Assert.False(wizard.MoveNext());
			Assert.Same(first, wizard.CurrentViewModel);

			first.Valid = true;
			folder.IsSelected = true;
			Assert.True(wizard.MoveNext());
			Assert.Equal(typeof(FolderView), wizard.CurrentViewType);
			Assert.True(wizard.MoveNext());
			Assert.Equal(typeof(OutputView), wizard.CurrentViewType);
			// Four steps were provided. Selecting the folder route removed the scanner step,
			// leaving three.
			Assert.Equal(3, wizard.Steps.Count);
			// Moving on from the last step raises RequestClose instead of advancing, and the
			// wizard is not marked canceled.
			Assert.True(wizard.MoveNext());
			Assert.True(closed);
			Assert.False(wizard.Canceled);
		}

		[Fact]
		public void EmailStepListsTheMailboxFolders()
		{
			string server = Environment.GetEnvironmentVariable("SIMPLE_IMAP_SERVER") ?? "127.0.0.1:1143";
			string folder = "Wiz" + Guid.NewGuid().ToString("N").Substring(0, 6);
			using (ImapClient admin = new ImapClient())
			{
				admin.Connect(server.Split(':')[0], int.Parse(server.Split(':')[1]), MailKit.Security.SecureSocketOptions.None);
				admin.Authenticate("simple", "simple");
				// Created under the first personal namespace. The false argument makes it a folder
				// that holds subfolders, and Paid beneath it holds messages.
				MailKit.IMailFolder parent = admin.GetFolder(admin.PersonalNamespaces[0]).Create(folder, false);
				parent.Create("Paid", true);
				try
				{
					// As ImapFolderBrowserDialog builds its client from the batch (the stored password is
					// encrypted; the client gets it in plain text).
					Batch batch = new UserSettings().ConfigFile.Job.Batch;
					batch.EmailServer = server;
					batch.EmailUser = "simple";
					batch.EmailPassword = "simple";
					// EmailPasswordValue gives the plain password that the IMAP client signs in
					// with.
					IMAPClient client = new IMAPClient(batch.EmailServer, batch.EffectiveEmailUser, batch.EmailPasswordValue);

					List<IMAPClient.FolderInfo> folders = client.GetFolders();

					Assert.Equal("INBOX", folders[0].Name);
					IMAPClient.FolderInfo paid = folders.Single(f => f.ShortName == "Paid");
					// Dots are mapped to / because the server may separate folder levels with
					// either character.
					Assert.Equal(folder + "/Paid", paid.Name.Replace('.', '/'));
					Assert.Equal(1, paid.NestingLevel);
					Assert.Contains(folders, f => f.Name == folder && f.NestingLevel == 0);
				}
				finally
				{
					// The child folder is deleted before its parent, its path joined with the
					// namespace's own separator.
					admin.GetFolder(folder + admin.PersonalNamespaces[0].DirectorySeparator + "Paid").Delete();
					parent.Delete();
					admin.Disconnect(true);
				}
			}
		}

		[Fact]
		public void IndexStepsListTheFieldsOfTheJobsDatabaseTable()
		{
			string connection = Environment.GetEnvironmentVariable("SIMPLE_PG_ODBC")
				?? "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=simpletest;Uid=simple;Pwd=simple";
			string table = "wiz_" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (OdbcConnection db = new OdbcConnection(connection))
			{
				db.Open();
				new OdbcCommand("CREATE TABLE " + table + " (invoice_no VARCHAR(20), vendor VARCHAR(40), amount NUMERIC(10,2))", db).ExecuteNonQuery();
				new OdbcCommand("CREATE TABLE " + table + "_lines (invoice_no VARCHAR(20), item VARCHAR(40))", db).ExecuteNonQuery();
				try
				{
					UserSettings settings = new UserSettings();
					settings.ConfigFile.Job.Database.DatabaseMode = (int)DBModes.DBInsert;
					// The job's database is the same ODBC connection the test created the tables
					// with.
					settings.ConfigFile.Job.Database.DataSource = connection;
					settings.ConfigFile.Job.Database.DataTable = table;

					// What the index field page does when its field mapping list opens.
					settings.LoadFieldMappingOnDemand();

					Assert.Equal(new[] { "invoice_no", "vendor", "amount" }, settings.FieldMapping);
					// The static lookup takes only a table name; e.g. the _lines table gives its
					// two columns in table order.
					Assert.Equal(new[] { "invoice_no", "item" }, UserSettings.GetFieldMapping(table + "_lines"));
					// An unknown table gives an empty list rather than an error.
					Assert.Empty(UserSettings.GetFieldMapping("no_such_table"));
				}
				finally
				{
					// Both tables are dropped even when an assertion fails.
					new OdbcCommand("DROP TABLE " + table + "_lines", db).ExecuteNonQuery();
					new OdbcCommand("DROP TABLE " + table, db).ExecuteNonQuery();
				}
			}
		}
	}
}
