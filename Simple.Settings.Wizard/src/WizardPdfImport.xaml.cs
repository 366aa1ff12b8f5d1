using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary; 
using Simple.ControlLibrary.Wizard.Models; 

namespace Simple.Settings.Wizard
{ 
	/// <summary>
	/// Interaction logic for WizardPdfImport.xaml
	/// </summary>
	public partial class WizardPdfImport : UserControl
	{
		public WizardPdfImport()
		{
			InitializeComponent();
		}
	}

	#region Models

	/// <summary>
	/// This Class is the ViewModel for the WizardPdfImport.xaml.
	/// This class is responsible for the simple logic to display, the validation of any complex logic, and saving the settings to the BusinessObject as need be.
	/// Set the Models Display name.
	/// Override any other methods as needed for grooming model input.
	/// </summary>
	class WizardPdfImportVM : WizardStepViewModelBase<UserSettings>
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="u"></param>
		public WizardPdfImportVM(UserSettings u): base(u)
		{ 
			// Marks this step as current on construction, like the other steps.
			IsCurrentStep = true;
		}

		public override string DisplayName
		{
			get
			{
				return "PDF Processing";
			} 
		}

		/// <summary>
		/// Add any other validation you deem needed
		/// </summary>
		/// <returns></returns> 
		public override bool IsValid()
		{
			// Nothing blocks the wizard here, so this page never stops navigation.
			return true;
		}

		/// <summary>
		/// This method is used to groom the input as it hits the model / ViewModel
		/// </summary>
		/// <param name="propertyName"></param>
		protected override void OnPropertyChanged(string propertyName)
		{
			// Only forwards to the base; put any input grooming before this call.
			base.OnPropertyChanged(propertyName); 
		}
	}
	#endregion
}
