/*
 * Edits an integer bitmask as a set of checkboxes, one per power of two from 1 to 1024 plus 16384.
 * The constructor turns the incoming value into checkbox states, and OK adds the checked values
 * back into TrimValue before closing with DialogResult true. Cancel closes with DialogResult
 * false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Simple.FileFunctions;

namespace Simple.Settings.Wizard
{
	/// <summary>
	/// Interaction logic for SpaceTrimDialog.xaml
	/// </summary>
	public partial class SpaceTrimDialog : Window 
	{
		/// <summary>
		/// Set only by OKCommand, so callers should read it only after ShowDialog returns true.
		/// </summary>
		public Int32 TrimValue;

		public SpaceTrimDialog( Int32 TrimValue)
		{
			InitializeComponent();

			try 
			{
				// Any exception while setting the checkboxes is swallowed, so the dialog still
				// opens.
				SetTrimValue(TrimValue);
			}
			catch 
			{}
		}

		/// <summary>
		/// Adds the bit value of each checked box. For example, with c1, c4 and c16384 checked the
		/// result is 16389.
		/// </summary>
		private Int32 GetTrimValue() 
		{
			Int32 intRet = 0;
            if (this.c1.IsChecked == true) intRet = intRet + 1;
            if (this.c2.IsChecked == true) intRet = intRet + 2;
            if (this.c4.IsChecked == true) intRet = intRet + 4;
            if (this.c8.IsChecked == true) intRet = intRet + 8;
            if (this.c16.IsChecked == true) intRet = intRet + 16;
            if (this.c32.IsChecked == true) intRet = intRet + 32;
            if (this.c64.IsChecked == true) intRet = intRet + 64;
            if (this.c128.IsChecked == true) intRet = intRet + 128;
            if (this.c256.IsChecked == true) intRet = intRet + 256;
            if (this.c512.IsChecked == true) intRet = intRet + 512;
            if (this.c1024.IsChecked == true) intRet = intRet + 1024;
            if (this.c16384.IsChecked == true) intRet = intRet + 16384;
			return intRet;
		}

		/// <summary>
		/// Takes the largest bit first and subtracts it as it goes. For example, 37 checks c32,
		/// then c4, then c1. It only ever checks boxes and never clears them.
		/// </summary>
		private void SetTrimValue(Int32 val) 
		{
			if (val >= 16384) 
			{
                this.c16384.IsChecked = true;
				val = val - 16384;
			}
			if (val >= 1024) 
			{
                this.c1024.IsChecked = true;
				val = val - 1024;
			}
			if (val >= 512) 
			{
                this.c512.IsChecked = true;
				val = val - 512;
			}
			if (val >= 256) 
			{
                this.c256.IsChecked = true;
				val = val - 256;
			}
			if (val >= 128) 
			{
                this.c128.IsChecked = true;
				val = val - 128;
			}
			if (val >= 64) 
			{
                this.c64.IsChecked = true;
				val = val - 64;
			}
			if (val >= 32) 
			{
                this.c32.IsChecked = true;
				val = val - 32;
			}
			if (val >= 16) 
			{
                this.c16.IsChecked = true;
				val = val - 16;
			}
			if (val >= 8) 
			{
                this.c8.IsChecked = true;
				val = val - 8;
			}
			if (val >= 4) 
			{
                this.c4.IsChecked = true;
				val = val - 4;
			}
			if (val >= 2) 
			{
                this.c2.IsChecked = true;
				val = val - 2;
			}
			if (val >= 1) 
			{
                this.c1.IsChecked = true;
				val = val - 1;
			}
		}

		public ICommand OKCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x =>
					{
						return true;
					},
					ExecuteDelegate = x =>
					{
                        // The checkbox state is read before Close, while the controls are still
                        // available.
                        TrimValue = GetTrimValue();
                        this.DialogResult = true;
                        this.Close();
					}
				}; 
			}
		}

		public ICommand CancelCommand
		{
			get
			{
				return new SimpleCommand
				{
					CanExecuteDelegate = x =>
					{
						return true;
					},
					ExecuteDelegate = x =>
					{
                        this.DialogResult = false;
                        this.Close();
					}
				}; 
			}
		}
	}
}
