using System;
using System.Windows;

namespace SimpleView
{
	/// <summary>
	/// The viewer's start: <c>SimpleView.exe [folder|file]</c>.
	/// </summary>
	public class App : Application
	{
		[STAThread]
		public static int Main(string[] args)
		{
			return new App().Run(new MainWindow(args));
		}
	}
}
