using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Windows;

public sealed class WpfApp : Application
{
	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public void SetStartupUri()
	{
		base.StartupUri = new Uri("CoraUpdater/Shell/MainWindow.xaml", UriKind.Relative);
	}

	[STAThread]
	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
	public static void Main()
	{
		WpfApp app = new WpfApp();
		app.SetStartupUri();
		app.Run();
	}
}
