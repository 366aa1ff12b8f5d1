using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Simple.ControlLibrary;
using Simple.ControlLibrary.Wizard.Models;
using Simple.ControlLibrary.Wizard.Views;
using Simple.FileFunctions;
using Simple.Settings;
using Simple.Settings.Import;
using Simple.Settings.Wizard;
using Simple.Wizard;
using SimpleProgram = SimpleRegister.SimpleProgram;

namespace JalnoNix
{
	/// <summary>
	/// JalnoNix started without <c>/c:</c>: the Settings Wizard over the job named on the command
	/// line, or a new one. Where this machine's registration names an import plug-in
	/// (<c>IntegratedMode</c>), a new job starts from the import window and the settings its
	/// importer builds.
	/// </summary>
	public static class WizardStart
	{
		public static int Run(string[] args)
		{
			Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
			// With an admin password set, the wizard opens only once WizardPassword accepts it.
			string adminPassword = new Globals().AdminPW;
			if (!string.IsNullOrEmpty(adminPassword) && new WizardPassword(adminPassword).ShowDialog() != true)
			{
				return Program.ResultRefused;
			}
			UserSettings settings = OpenJob(args);
			WizardViewModel<UserSettings> wizard = CreateWizard(settings, !CheckLicense(settings));

			Window window = new Window
			{
				Title = ((WizardStepViewModelBase<UserSettings>)wizard.CurrentViewModel).DisplayName,
				Width = 820,
				Height = 620,
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
				Content = new WizardView { DataContext = wizard }
			};
			wizard.RequestClose += (s, e) =>
			{
				if (!wizard.Canceled)
				{
					Finish(settings);
				}
				window.Close();
			};
			// The open copy: a job another JalnoNix hands over (JobHandoff) runs here with JobRun while this copy runs
			// none, on the window's thread, so the copy does not close in the middle of it; its result is reported.
			JobHandoffServer server = JobHandoffServer.Start();
			DispatcherTimer handoff = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			handoff.Tick += (s, e) =>
			{
				string request = server.TakeRequest(true);
				if (request.Length > 0)
				{
					server.Report(JobRun.Run(request.Split('\t')[0]));
				}
			};
			handoff.Start();
			app.ShutdownMode = ShutdownMode.OnMainWindowClose;
			return app.Run(window);
		}

		/// <summary>
		/// The Settings Wizard over <paramref name="settings"/>: the first page, then the steps in
		/// the order the input routes take them; with <paramref name="setupSteps"/>, the setup steps
		/// (006) come first.
		/// </summary>
		public static WizardViewModel<UserSettings> CreateWizard(UserSettings settings, bool setupSteps = false)
		{
			WizardViewModel<UserSettings> wizard = new WizardViewModel<UserSettings> { BusinessObject = settings };
			settings.WizModel = wizard;
			WizardReferences.UserSettingsRef = settings;

			List<CompleteStep<UserSettings>> steps = new List<CompleteStep<UserSettings>>
			{
				Step(new WizardPage1VM(settings), typeof(WizardPage1)),
				Step(new WizardScannerVM(settings), typeof(WizardScanner)),
				Step(new WizardFileInputVM(settings), typeof(WizardFileInput)),
				Step(new WizardEmailVM(settings), typeof(WizardEmail)),
				Step(new WizardPdfImportVM(settings), typeof(WizardPdfImport)),
				Step(new WizardBarcodeVM(settings), typeof(WizardBarcode)),
				Step(new WizardZoneOcrVM(settings), typeof(WizardZoneOcr)),
				Step(new WizardIndexingAndFileNamingVM(settings), typeof(WizardIndexingAndFileNaming)),
				Step(new WizardImprintingVM(settings), typeof(WizardImprinting)),
				Step(new WizardFileOutputVM(settings), typeof(WizardFileOutput)),
				Step(new WizardExportAndLoggingVM(settings), typeof(WizardExportAndLogging)),
				Step(new WizardCompleteVM(settings), typeof(WizardComplete))
			};
			if (setupSteps)
			{
				steps.InsertRange(0, new[]
				{
					Step(new WizardRegisterVM(settings), typeof(WizardRegister)),
					Step(new WizardFileAssociationVM(settings), typeof(WizardFileAssociation)),
					Step(new WizardFinereaderVM(settings), typeof(WizardFinereader)),
					Step(new WizardDownloadVM(settings), typeof(WizardDownload)),
					Step(new WizardUpdateVM(settings), typeof(WizardUpdate))
				});
			}
			wizard.ProvideSteps(steps);
			return wizard;
		}

		/// <summary>
		/// Checks this program's licence and turns on the features it licenses: the full and server
		/// levels are Pro, any activated licence licenses e-mail and SharePoint. True when activated.
		/// </summary>
		public static bool CheckLicense(UserSettings settings)
		{
			using (SimpleProgramLicense license = new SimpleProgramLicense(SimpleProgram.JalnoNix))
			{
				settings.ProLicensed = license.IsFull || license.IsServer;
				settings.EmailLicensed = license.IsActivated;
				settings.SharePointLicensed = license.IsActivated;
				return license.IsActivated;
			}
		}

		private static CompleteStep<UserSettings> Step(WizardStepViewModelBase<UserSettings> viewModel, Type viewType)
		{
			return new CompleteStep<UserSettings> { ViewModel = viewModel, ViewType = viewType };
		}

		// The job named on the command line (a path that is no switch), else a new job: from the
		// import plug-in where the registration names one.
		private static UserSettings OpenJob(string[] args)
		{
			string job = args.FirstOrDefault(a => a.Length > 0 && a[0] != '/' && a[0] != '-');
			UserSettings settings = new UserSettings();
			if (job != null)
			{
				settings.OpenConfigFile(Path.GetFullPath(job.Trim('"')));
				return settings;
			}

			string mode = Reg32.GetLMSetting("JalnoNix", "Registration", "IntegratedMode");
			if (string.IsNullOrWhiteSpace(mode))
			{
				return settings;
			}

			ConnectionScreen screen = new ConnectionScreen(mode.Trim());
			screen.ShowDialog();
			if (screen.Import == null || screen.Import.UserConfig == null)
			{
				return settings;
			}

			UserSettings imported = screen.Import.UserConfig;
			imported.IntegratedMode = mode.Trim();
			imported.ServerSettings = screen.ServerSettings;
			imported.UpdateTransformLog();
			return imported;
		}

		// Saves the job (asking where when it is new) and offers to run it.
		private static void Finish(UserSettings settings)
		{
			if (!settings.SaveConfigFile(settings.ConfigFilePath, string.IsNullOrEmpty(settings.ConfigFilePath)))
			{
				return;
			}
			if (Dialogs.MsgBoxYesNo("The job is saved. Run it now?", settings.AppName))
			{
				settings.RunJalnoNix();
			}
		}
	}
}
