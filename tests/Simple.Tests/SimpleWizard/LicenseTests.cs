using System;
using System.IO;
using JalnoNix;
using Simple.FileFunctions;
using Simple.Settings;
using Simple.Tests.FileFunctions;
using Simple.Wizard;
using SimpleRegister;
using Xunit;
using SimpleProgram = SimpleRegister.SimpleProgram;

namespace Simple.Tests.SimpleWizard
{
	/// <summary>
	/// JalnoNix's licence (006 over the SimpleRegister.Net stand-in, which refuses every licence) and
	/// the admin password the wizard start asks for.
	/// </summary>
	[Collection("FileFunctions")]
	public class LicenseTests : IDisposable
	{
		// The licence file SimpleProgramLicense hands the registration DLL for JalnoNix; present, so
		// the check reaches the DLL.
		private readonly string _licenseFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Imaging", "JalnoNix", "seeng03.dll");
		private readonly bool _created;

		public LicenseTests()
		{
			if (!File.Exists(_licenseFile))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(_licenseFile));
				File.WriteAllText(_licenseFile, "not a licence");
				_created = true;
			}
		}

		public void Dispose()
		{
			if (_created)
				File.Delete(_licenseFile);
		}

		[Fact]
		public void JalnoNixLicenceIsNotActivatedAndHasNoLevel()
		{
			using (SimpleProgramLicense license = new SimpleProgramLicense(SimpleProgram.JalnoNix))
			{
				Assert.NotEqual(LicenseStatus.Activated, license.Status);
				Assert.False(license.IsActivated);
				Assert.False(license.IsTrial || license.IsFull || license.IsOCR || license.IsServer);
			}
		}

		[Fact]
		public void WizardStartLeavesLicensedFeaturesOff()
		{
			UserSettings settings = new UserSettings();

			Assert.False(WizardStart.CheckLicense(settings));
			Assert.False(settings.ProLicensed);
			Assert.False(settings.EmailLicensed);
			Assert.False(settings.SharePointLicensed);
		}

		[Fact]
		public void StoredAdminPasswordIsTheOneWizardPasswordAsksFor()
		{
			string stored = "Admin#Pw1";
			Scratch.MachineSetting("Security", "AdminPW", EncryptionUtility.EncryptString(ref stored));
			try
			{
				// The password WizardStart hands WizardPassword, read and decrypted from the machine setting.
				Assert.Equal("Admin#Pw1", new Globals().AdminPW);
			}
			finally
			{
				Scratch.MachineSetting("Security", "AdminPW", null);
			}
		}
	}
}
