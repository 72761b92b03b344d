using System.Windows;
using BrareRia.ViewModels;
using Dialogs;

/// <summary>
/// Opens the CDR version conversion window (one at a time; a second call brings it to the front).
/// </summary>
internal static class CdrConverter
{
    private static CdrConvertWindow window;

    public static void Handle()
    {
        ShowConverter();
    }

    public static void ShowConverter()
    {
        if (window != null)
        {
            window.Activate();
            return;
        }

        CdrConvertViewModel viewModel = new CdrConvertViewModel();
        window = new CdrConvertWindow { DataContext = viewModel, Owner = Application.Current?.MainWindow };
        viewModel.AddCompletionCallback(message => MessageBox.Show(window, message));
        window.Closed += (sender, e) => window = null;
        window.Show();
    }
}
