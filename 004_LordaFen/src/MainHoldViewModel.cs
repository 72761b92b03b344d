using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LordaFen.Views;

/// <summary>
/// The small CorelDRAW tools of the plug-in page, one view model each: fonts, icons, bridges,
/// inner-hole direction, broken characters, dimensions and newer-version files; the plug-in
/// window (ellipse, update) opens from here.
/// </summary>
internal sealed class MainHoldViewModel : ViewModelBase
{
    private MainHoldWindow _holdWindow;

    public MainHoldViewModel()
    {
        FontPicker = new FontPickerViewModel();
        IconSearch = new IconSearchViewModel();
        Bridge = new BridgeSettingsViewModel();
        LayerDirection = new LayerDirectionViewModel();
        Cleanup = new CdrCleanupViewModel();
        Annotation = new AnnotationOptionsViewModel();
        HighVersion = new HighVersionViewModel();
        OpenHoldWindowCommand = new RelayCommand(OpenHoldWindow);
    }

    public FontPickerViewModel FontPicker { get; }

    public IconSearchViewModel IconSearch { get; }

    public BridgeSettingsViewModel Bridge { get; }

    public LayerDirectionViewModel LayerDirection { get; }

    public CdrCleanupViewModel Cleanup { get; }

    public AnnotationOptionsViewModel Annotation { get; }

    public HighVersionViewModel HighVersion { get; }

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
