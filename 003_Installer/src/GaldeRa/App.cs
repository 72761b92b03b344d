namespace GaldeRa
{
	using System;
	using System.Windows;
	using Installer.Ui;

	/// <summary>
	/// The installer's start: opens the main window, in setup mode when started with /setup.
	/// </summary>
	public sealed class App : Application
	{
		[STAThread]
		public static void Main(string[] args)
		{
			bool setupMode = Array.Exists(args, arg => string.Equals(arg, "/setup", StringComparison.OrdinalIgnoreCase));
			new App().Run(new MainWindow(setupMode));
		}
	}
}
