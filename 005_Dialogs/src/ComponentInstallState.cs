/*
 * Holds the install state of the CDR and CPG components as bindable properties: names, version
 * strings, paths, and two flags for whether CPG is installed and whether it is compatible. Every
 * setter goes through Prism's SetProperty, so bound views receive PropertyChanged only when a
 * value actually changes.
 */
using Prism.Mvvm;

/// <summary>
/// CDR 与 CPG 组件的安装状态（可绑定）。
/// </summary>
internal sealed class ComponentInstallState : BindableBase
{
    private string _cdrName;
    private string _cdrVersion;
    private string _installPath;
    private string _cpgPath;
    private string _cpgVersion;
    /// <summary>
    /// The two flags are independent: nothing here keeps IsCpgCompatible false while IsCpgInstalled
    /// is false.
    /// </summary>
    private bool   _isCpgInstalled;
    private bool   _isCpgCompatible;

    public string CdrName
    {
        get { return _cdrName; }
        set { SetProperty(ref _cdrName, value); }
    }

    public string CdrVersion
    {
        get { return _cdrVersion; }
        set { SetProperty(ref _cdrVersion, value); }
    }

    public string InstallPath
    {
        get { return _installPath; }
        set { SetProperty(ref _installPath, value); }
    }

    public string CpgPath
    {
        get { return _cpgPath; }
        set { SetProperty(ref _cpgPath, value); }
    }

    public string CpgVersion
    {
        get { return _cpgVersion; }
        set { SetProperty(ref _cpgVersion, value); }
    }

    public bool IsCpgInstalled
    {
        get { return _isCpgInstalled; }
        set { SetProperty(ref _isCpgInstalled, value); }
    }

    public bool IsCpgCompatible
    {
        get { return _isCpgCompatible; }
        set { SetProperty(ref _isCpgCompatible, value); }
    }
}
