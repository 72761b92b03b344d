using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LordaFen.Views;

/// <summary>
/// The plug-in page: draw a circle on the active layer, and open the plug-in window, which also
/// checks for a new bridge installer.
/// </summary>
internal sealed class MainHoldViewModel : ViewModelBase
{
    private MainHoldWindow _holdWindow;

    public MainHoldViewModel()
    {
        Ellipse = new EllipseViewModel();
        OpenHoldWindowCommand = new RelayCommand(OpenHoldWindow);
    }

    public EllipseViewModel Ellipse { get; }

    public RelayCommand OpenHoldWindowCommand { get; }

    /// <summary>The window hides on close, so the same one is shown again.</summary>
    private void OpenHoldWindow()
    {
        if (_holdWindow == null)
        {
            _holdWindow = new MainHoldWindow();
        }
        _holdWindow.Show();
        _holdWindow.Activate();
    }
}
