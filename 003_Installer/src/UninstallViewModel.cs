using System.IO;
using GalaSoft.MvvmLight;
using SilverUtil.Models;

/// <summary>
/// One CorelDRAW install in the list: whether it is checked, whether the plug-in is in it, and what its
/// buttons offer.
/// </summary>
internal sealed class UninstallViewModel : ViewModelBase
{
    private bool _userChecked;
    private bool _isInstalled;
    private bool _canUninstall;

    public InstalledCdrInfo InstalledCdrInfo { get; set; }

    public bool UserChecked
    {
        get => _userChecked;
        set => Set(ref _userChecked, value);
    }

    /// <summary>
    /// The plug-in file is in this install's plug-in folder.
    /// </summary>
    public bool IsInstalled
    {
        get => _isInstalled;
        private set => Set(ref _isInstalled, value);
    }

    public string StatusText => IsInstalled ? "已安装" : "未安装";

    /// <summary>
    /// The row's uninstall button is offered in manage mode, where the plug-in is installed.
    /// </summary>
    public bool CanUninstall
    {
        get => _canUninstall;
        private set => Set(ref _canUninstall, value);
    }

    public string InstallButtonText => IsInstalled ? "重新安装" : "安装";

    /// <summary>
    /// Reads again whether the plug-in is installed and sets the row's buttons for the mode.
    /// </summary>
    public void UpdateUninstallButton(bool isSetupMode)
    {
        IsInstalled = File.Exists(InstalledCdrInfo.GetCpgFilePath());
        RaisePropertyChanged(nameof(StatusText));
        RaisePropertyChanged(nameof(InstallButtonText));
        CanUninstall = !isSetupMode && IsInstalled;
    }
}
