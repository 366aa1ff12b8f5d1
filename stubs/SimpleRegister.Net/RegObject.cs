// Stand-in for SimpleRegister.Net.dll, the licence registration DLL (a licence server's client) that
// SimpleProgramLicense (006) loads from the program's folder. The real one can't be had, so this one
// always refuses: it accepts no licence file, CheckRegistration leaves the licence Invalid, and Show
// offers nothing that activates. It holds no key.
namespace SimpleRegister
{
	/// <summary>The programs a licence file is made for.</summary>
	public enum SimpleProgram
	{
		SimpleBackup = 1,
		JalnoNix,
		SimpleView,
		SimpleDraw,
		SimpleQueue,
		SimpleQC,
		SimpleExport
	}

	/// <summary>The licence a check found. Unusable states sort below Trial, paid levels above it.</summary>
	public enum LicenseType
	{
		Expired = -3,
		Invalid = -2,
		TransferredTrial = -1,
		Trial = 0,
		FullSIEng09 = 1,
		OCRSQCEng04 = 2,
		ServerSQCEng04 = 3
	}

	/// <summary>What a licence check comes to; Invalid until a check finds more.</summary>
	public enum LicenseStatus
	{
		Invalid,
		Expired,
		Transferred,
		Trial,
		Activated
	}

	public interface IRegObject
	{
		string MainLicenseFilePassword { get; set; }
		string GlobalAuthorizationCodePassword { get; set; }
		string ProgramVersion { get; set; }
		int FingerPrintOptionsCode { get; set; }
		string MainLicenseFileName { get; set; }
		SimpleProgram ActiveProgram { get; set; }
		LicenseType CurrentLicense { get; }

		/// <summary>The program's name: its executable's name and the folder of its licence file.</summary>
		string GetProgramString(ref SimpleProgram program);

		void Show(bool activateNow);

		void CheckRegistration();
	}

	public class RegObject : IRegObject
	{
		private LicenseType _CurrentLicense = LicenseType.Invalid;

		public string MainLicenseFilePassword { get; set; }
		public string GlobalAuthorizationCodePassword { get; set; }
		public string ProgramVersion { get; set; }
		public int FingerPrintOptionsCode { get; set; }
		public string MainLicenseFileName { get; set; }
		public SimpleProgram ActiveProgram { get; set; }

		public LicenseType CurrentLicense
		{
			get { return _CurrentLicense; }
		}

		public string GetProgramString(ref SimpleProgram program)
		{
			return program.ToString();
		}

		/// <summary>No licence server answers here: the check finds the licence file not accepted.</summary>
		public void CheckRegistration()
		{
			_CurrentLicense = LicenseType.Invalid;
		}

		/// <summary>There is no activation to offer; the licence is checked again and stays refused.</summary>
		public void Show(bool activateNow)
		{
			CheckRegistration();
		}
	}
}
