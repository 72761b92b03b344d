/*
 * Lists every installed cdr returned by InstalledCdrInfo.GetAllInstalledInfo as a checkable
 * UninstallViewModel row, and exposes RelayCommands to install, reinstall, uninstall, skip, select
 * all, refresh and open plugin folders. Each install or uninstall command first shows a
 * ProgressWindow owned by the stored window, then calls TryKillCdrProcess to stop running cdr
 * processes after the user confirms, and then advances the window through fixed step indices.
 * Install copies a 64- or 32-bit stub, resolved by CpgLayout from the app base directory, to each
 * target's cpg path. When either stub is missing, it first downloads and extracts the latest
 * package into that directory. Setup mode is fixed at construction and switches texts, step lists
 * and the secondary button, and it makes a successful bulk install exit the application. On their
 * normal completion paths, commands refresh every row's button state through UpdateAllStatus.
 */
using SilverUtil.Models;
using SilverUtil.ProcessUtil;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SilverUtil.Exceptions;
using SilverUtil.SilverPathUtil;
using SilverInvokeCppLib.SilverLog;
using Installer.Ui;

internal sealed class PluginSetupViewModel : ViewModelBase
{
    /// <summary>
    /// Set once in the constructor; every mode-dependent text, the secondary command and the step
    /// indices picked by the install methods read it.
    /// </summary>
    private readonly bool _isSetupMode;
    /// <summary>
    /// Filled lazily on the first DownloadLatestPlugin call and reused by later downloads in the
    /// same view model.
    /// </summary>
    private CRSystemVersionInfo _versionInfo;
    /// <summary>
    /// Owner given to progress windows; it is assigned last in the constructor and is only read
    /// when a command runs, so it may be null when no owner was passed.
    /// </summary>
    private Window window;
    public bool IsSetupMode => _isSetupMode;
    /// <summary>
    /// Setup mode offers install and skip, while manage mode offers reinstall and uninstall on the
    /// same two buttons.
    /// </summary>
    public string WindowTitle => IsSetupMode ? "Cora插件安装" : "插件管理";
    public string HeaderTitle => IsSetupMode ? "Drareria 需要安装插件" : "Drareria 插件管理";
    public string ActionButtonText => IsSetupMode ? "安装" : "重复安装";
    public string SecondaryButtonText => IsSetupMode ? "跳过" : "卸载";

    private ObservableCollection<UninstallViewModel> _installedInfos;

    public ObservableCollection<UninstallViewModel> InstalledInfos
    {
        get => _installedInfos;
        // IsEmpty is derived from this collection, so replacing it must raise both notifications.
        set
        {
            _installedInfos = value;
            RaisePropertyChanged(nameof(InstalledInfos));
            RaisePropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// True for a null or empty collection. RefreshInstalledInfos raises it explicitly because it
    /// mutates the existing collection instead of going through the setter.
    /// </summary>
    public bool IsEmpty => InstalledInfos == null || InstalledInfos.Count == 0;
    
    /// <summary>
    /// 刷新已安装软件列表和相关cdr数据
    /// </summary>
    private void RefreshInstalledInfos()
    {
        // The collection is created only on the first call and otherwise cleared and refilled, so
        // bindings keep the same instance; the field is written directly and raises no
        // InstalledInfos change.
        if (_installedInfos == null)
        {
            _installedInfos = new ObservableCollection<UninstallViewModel>();
        }
        else
        {
            _installedInfos.Clear();
        }

        // A null result is treated as an empty list, so no rows are added and IsEmpty becomes
        // true.
        List<InstalledCdrInfo> allInstalled = InstalledCdrInfo.GetAllInstalledInfo() ?? new List<InstalledCdrInfo>();
        foreach (InstalledCdrInfo item in allInstalled)
        {
            // Every new row starts checked, so the bulk commands act on all detected installs
            // until the user unchecks some.
            UninstallViewModel model = new UninstallViewModel
            {
                InstalledCdrInfo = item,
                UserChecked = true
            };
            // A row's button state depends on the mode, so it is computed as soon as the row
            // exists.
            model.UpdateUninstallButton(IsSetupMode);
            InstalledInfos.Add(model);
        }
        RaisePropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Re-evaluates every row with the current mode; install and uninstall call it afterwards
    /// because the plugin files on disk have changed.
    /// </summary>
    private void UpdateAllStatus()
    {
        foreach (var info in InstalledInfos)
        {
            info.UpdateUninstallButton(IsSetupMode);
        }
    }

    public PluginSetupViewModel(Window owner = null, bool isSetupMode = false)
    {
        // The mode must be set before RefreshInstalledInfos, because each row's button state is
        // computed from it.
        _isSetupMode = isSetupMode;
        RefreshInstalledInfos();
        InitCommand();
        window = owner;
    }

    private void InitCommand()
    {
        // The false argument is MvvmLight's keepTargetAlive flag, so the commands hold their
        // target methods by weak reference.
        OpenPluginFolderCommand = new RelayCommand<UninstallViewModel>(OpenPluginFolder, false);
        InstallPluginCommand = new RelayCommand(InstallPlugins, false);
        UninstallPluginCommand = new RelayCommand(UninstallPlugins, false);
        SkipCommand = new RelayCommand(Skip, false);
        AllCheckedCommand = new RelayCommand(AllChecked, false);
        // Refresh reuses the constructor's method, so re-detection clears and rebuilds the rows in
        // place.
        RefreshCommand = new RelayCommand(RefreshInstalledInfos, false);
        InstallPluginSingleCommand = new RelayCommand<UninstallViewModel>(InstallPluginSingle, false);
        UninstallPluginSingleCommand = new RelayCommand<UninstallViewModel>(UninstallPluginSingle, false);
    }
    public RelayCommand<UninstallViewModel> OpenPluginFolderCommand { get; private set; }
    public RelayCommand InstallPluginCommand { get; private set; }
    public RelayCommand UninstallPluginCommand { get; private set; }
    public RelayCommand SkipCommand { get; private set; }
    public RelayCommand AllCheckedCommand { get; private set; }
    public RelayCommand RefreshCommand { get; private set; }
    public RelayCommand<UninstallViewModel> InstallPluginSingleCommand { get; private set; }
    public RelayCommand<UninstallViewModel> UninstallPluginSingleCommand { get; private set; }

    /// <summary>
    /// The secondary button binds here: it runs skip in setup mode and bulk uninstall otherwise.
    /// </summary>
    public ICommand SecondaryButtonCommand => IsSetupMode ? SkipCommand : UninstallPluginCommand;

    #region Command交互函数
    /// <summary>
    /// Removes the plugin from one row. The progress values are fixed: 30 after the environment
    /// check, 80 after deletion and 100 at the end, over three steps.
    /// </summary>
    private async void UninstallPluginSingle(UninstallViewModel target)
    {
        SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPluginSingle)}】 卸载插件：{target.InstalledCdrInfo.CdrName}");

        // Declared outside the try so the catch can report into it; the null-conditional there
        // covers a failure while constructing the window.
        ProgressWindow window = null;
        try
        {
            window = new ProgressWindow(false);
            window.Owner = this.window;
            window.SetSteps(new[] { "检查环境", "卸载插件", "完成" });
            window.Show();
            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPluginSingle)}】 进度窗口准备完成");
            // Yields to the UI thread before the blocking process check opens its modal dialogs.
            await Task.Delay(100);
            // False means the user declined or a process could not be stopped; returning here
            // skips OnUninstallCompleted.
            if (!TryKillCdrProcess(window))
            {
                window.ShowError("用户取消卸载");
                return;
            }

            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPluginSingle)}】 进程处理完成");
            window.SetCurrentStep(0);
            await window.WaitMinimumDelayAsync();
            window.SetProgress(30);

            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPluginSingle)}】 删除插件文件: {target.InstalledCdrInfo.GetCpgFilePath()}");
            // Deletion runs on a worker thread, and any exception propagates back through the
            // await to the catch below.
            await Task.Run(() => UninstallPlugin(target));
            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPluginSingle)}】 插件文件删除完成...");
            window.SetProgress(80);

            window.SetCurrentStep(1);
            await window.WaitMinimumDelayAsync();
            window.SetProgress(100);

            window.SetCurrentStep(2);
            await window.WaitMinimumDelayAsync();
            window.ShowSuccess(null);
            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPluginSingle)}】 已结束...");
        }
        catch (Exception e)
        {
            SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(UninstallPluginSingle)}】 卸载时发生异常{e}");
            window?.ShowError(GetInstallFailureMessage(e));
        }

        // Reached after both success and a caught exception, but not after the cancel return
        // above.
        OnUninstallCompleted();
    }

    /// <summary>
    /// 卸载插件，清除对应dll文件
    /// </summary>
    private void UninstallPlugin(UninstallViewModel target)
    {
        // Failure to delete the cpg file propagates to the caller, while any failure on the
        // companion file is swallowed so it never masks a completed removal.
        string cpgFile = target.InstalledCdrInfo.GetCpgFilePath();
        File.Delete(cpgFile);
        try
        {
            File.Delete(cpgFile + ".SUFFIX");
        }
        catch
        {
        }
    }

    private void Skip()
    {
        // Shuts down only on Yes; No leaves the window open with nothing changed.
        if (MessageBox.Show("确定要退出安装吗?", "确认",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Installs into one row. Shares its flow with InstallPlugins: process check, optional
    /// download, stub selection, compatibility check, then file replacement.
    /// </summary>
    private async void InstallPluginSingle(UninstallViewModel target)
    {
        SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(InstallPluginSingle)}】 安装插件：{target.InstalledCdrInfo.CdrName}");

        // Setup mode uses three steps and manage mode seven; the indices picked later with
        // IsSetupMode must match these arrays.
        var window = new ProgressWindow(IsSetupMode);
        window.Owner = this.window;
        if (IsSetupMode)
            window.SetSteps(new[] { "检查环境", "安装插件", "完成" });
        else
            window.SetSteps(new[] { "检查环境", "下载插件", "校验插件", "准备安装", "安装插件", "检查结果", "完成" });
        window.Show();
        // Runs before the try; TryKillCdrProcess catches its own exceptions and reports them as
        // false.
        if (!TryKillCdrProcess(window))
        {
            window.ShowError("用户取消安装");
            return;
        }

        try
        {
            window.SetCurrentStep(0);
            await window.WaitMinimumDelayAsync();

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // If either architecture's stub is missing, a download is attempted even when the stub
            // this target needs is present.
            var stub64 = CpgLayout.ResolveStubSource(baseDir, true);
            var stub32 = CpgLayout.ResolveStubSource(baseDir, false);
            if (stub64 is null || stub32 is null)
            {
                if (IsSetupMode)
                {
                    // Setup mode downloads with no progress and no cancellation, while the window
                    // stays on step 0.
                    await DownloadLatestPlugin(null, default(CancellationToken));
                }
                else
                {
                    // 本地缺少插件资源时下载最新插件包
                    window.SetCurrentStep(1);
                    IProgress<int> progress = new Progress<int>(value => window.SetProgress(value));
                    // The token comes from the progress window; a cancellation arrives as
                    // OperationCanceledException and returns without further UI updates.
                    var cancellationToken = window.CreateCancellationToken();

                    try
                    {
                        await DownloadLatestPlugin(progress, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    // Steps 2 and 3 are only paced by the minimum delay; no separate work happens
                    // in them here.
                    window.SetCurrentStep(2);
                    await window.WaitMinimumDelayAsync();
                    window.SetCurrentStep(3);
                    await window.WaitMinimumDelayAsync();
                    await Task.Delay(200);
                }
            }

            // Re-resolved because the download may have copied stubs into baseDir.
            // DownloadLatestPlugin swallows non-cancel errors, so both stubs can still be null and
            // the check below then reports it.
            stub64 = CpgLayout.ResolveStubSource(baseDir, true);
            stub32 = CpgLayout.ResolveStubSource(baseDir, false);

            // 开始安装
            window.SetCurrentStep(IsSetupMode ? 1 : 4);
            await window.WaitMinimumDelayAsync();

            // Throws SilverEnvException when the install root is missing; the catch shows it
            // through GetInstallFailureMessage.
            EnsurePluginFolder(target);
            // Picks the stub matching the target's bitness: Bit64 true uses stub64, false uses
            // stub32.
            string sourcePath = target.InstalledCdrInfo.Bit64 ? stub64 : stub32;
            if (sourcePath is null || !File.Exists(sourcePath))
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(InstallPluginSingle)}】 未找到可用的插件资源：{sourcePath ?? "(null)"}");
                window.ShowError("目标软件缺少插件资源");
                return;
            }

            // The reason returned by CanDeploySource is shown to the user unchanged.
            if (!CpgLayout.CanDeploySource(baseDir, sourcePath, target.InstalledCdrInfo.Bit64, out string srcIncompatReason))
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(InstallPluginSingle)}】 当前版本仅支持 CorelDRAW2019 以上: {srcIncompatReason}");
                window.ShowError($"{srcIncompatReason}");
                return;
            }

            var targetFile = target.InstalledCdrInfo.GetCpgFilePath();
            PathUtil.SafeReplaceFile(sourcePath, targetFile);
            window.SetProgress(100);

            // 完成
            window.SetCurrentStep(IsSetupMode ? 2 : 5);
            await window.WaitMinimumDelayAsync();
            window.ShowSuccess(null);
            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(InstallPluginSingle)}】 已结束...");
        }
        catch (Exception e)
        {
            SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(InstallPluginSingle)}】 安装失败，{e}");
            window.ShowError(GetInstallFailureMessage(e));
            return;
        }

        // Only reached on success; every failure path above returns first.
        OnInstallCompleted();
    }

    /// <summary>
    /// 全选或取消全选
    /// </summary>
    private void AllChecked()
    {
        // If any row is unchecked, all rows become checked; if all are already checked, or the
        // list is empty, all become unchecked. For example, with three rows and one unchecked, all
        // three end checked; a second call unchecks all three.
        var checkAll = false;
        foreach (var item in _installedInfos)
        {
            if (item.UserChecked)
                continue;
            checkAll = true;
            break;
        }

        foreach (var item in _installedInfos)
        {
            item.UserChecked = checkAll;
        }
    }

    private async void UninstallPlugins()
    {
        SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPlugins)}】 开始卸载...");

        try
        {
            // Counted up front so per-item progress can be scaled against the number of selected
            // rows.
            int checkedCount = 0;
            foreach (var info in InstalledInfos)
                if (info.UserChecked) checkedCount++;
            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPlugins)}】 选择有 {checkedCount} 个cdr软件");

            var progressWindow = new ProgressWindow(false)
            {
                Owner = window
            };
            progressWindow.SetSteps(new[] { "检查环境", "卸载插件", "完成" });
            progressWindow.Show();

            await Task.Delay(100);
            if (!TryKillCdrProcess(progressWindow))
            {
                progressWindow.ShowError("用户取消卸载");
                return;
            }
            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPlugins)}】 进度窗口准备完成");
            progressWindow.SetCurrentStep(0);
            await progressWindow.WaitMinimumDelayAsync();

            int removedCount = 0;
            var failures = new List<string>();
            // The loop runs on a worker thread. The counters are captured by the closure and
            // written only there, and progress reaches the window through Dispatcher.Invoke.
            await Task.Run(() =>
            {
                foreach (var info in InstalledInfos)
                {
                    if (!info.UserChecked)
                        continue;

                    // A failure on one row is recorded and the loop moves on, so the other
                    // selected rows are still processed.
                    try
                    {
                        UninstallPlugin(info);
                        removedCount++;
                    }
                    catch (Exception ex)
                    {
                        failures.Add(info.InstalledCdrInfo.CdrName + "：" + GetInstallFailureMessage(ex));
                        SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(UninstallPlugins)}】 {info.InstalledCdrInfo.CdrName} 卸载失败 {ex}");
                    }
                    // For example, with 4 checked rows, after the second row the progress is
                    // (1+1)*100/4 = 50, using integer division.
                    progressWindow.Dispatcher.Invoke(() => progressWindow.SetProgress((removedCount + failures.Count) * 100 / checkedCount));
                }
            });
            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPlugins)}】 共卸载 {removedCount} 个插件");

            progressWindow.SetProgress(100);
            progressWindow.SetCurrentStep(1);
            await progressWindow.WaitMinimumDelayAsync();

            progressWindow.SetCurrentStep(2);
            await progressWindow.WaitMinimumDelayAsync();
            // Any failure shows an error listing one line per cdr. With nothing checked, the loop
            // never runs and success is shown.
            if (failures.Count > 0)
                progressWindow.ShowError(string.Join("\n", failures));
            else
                progressWindow.ShowSuccess(null);
            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(UninstallPlugins)}】 卸载完成...");
        }
        catch (Exception e)
        {
            // The progress window is scoped inside the try, so an exception here is only logged
            // and nothing is shown to the user.
            SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(UninstallPlugins)}】 卸载时发生异常{e}");
        }

        OnUninstallCompleted();
    }

    /// <summary>
    /// Bulk install over checked rows. Each row's failure is collected instead of stopping the run,
    /// and setup mode exits the application after success.
    /// </summary>
    private async void InstallPlugins()
    {
        SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(InstallPlugins)}】 开始安装...");

        var window = new ProgressWindow(IsSetupMode);
        window.Owner = this.window;
        if (IsSetupMode)
            window.SetSteps(new[] { "检查环境", "安装插件", "完成" });
        else
            window.SetSteps(new[] { "检查环境", "下载插件", "校验插件", "准备安装", "安装插件", "检查结果", "完成" });
        window.Show();
        if (!TryKillCdrProcess(window))
        {
            window.ShowError("用户取消安装");
            return;
        }

        try
        {
            window.SetCurrentStep(0);
            await window.WaitMinimumDelayAsync();

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var stub64 = CpgLayout.ResolveStubSource(baseDir, true);
            var stub32 = CpgLayout.ResolveStubSource(baseDir, false);
            if (stub64 is null || stub32 is null)
            {
                if (IsSetupMode)
                {
                    await DownloadLatestPlugin(null, default(CancellationToken));
                }
                else
                {
                    // 开始下载
                    window.SetCurrentStep(1);
                    IProgress<int> progress = new Progress<int>(value => window.SetProgress(value));
                    var cancellationToken = window.CreateCancellationToken();

                    try
                    {
                        await DownloadLatestPlugin(progress, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    window.SetCurrentStep(2);
                    await window.WaitMinimumDelayAsync();
                    window.SetCurrentStep(3);
                    await window.WaitMinimumDelayAsync();
                    await Task.Delay(200);
                }
            }

            stub64 = CpgLayout.ResolveStubSource(baseDir, true);
            stub32 = CpgLayout.ResolveStubSource(baseDir, false);

            // 开始安装
            window.SetCurrentStep(IsSetupMode ? 1 : 4);
            await window.WaitMinimumDelayAsync();

            int installedCount = 0;
            var failures = new List<string>();
            // Unlike bulk uninstall, this loop runs on the UI thread. Progress stays unchanged
            // until every row has been handled, then jumps to 100.
            foreach (var info in InstalledInfos)
            {
                if (!info.UserChecked)
                    continue;

                try
                {
                    EnsurePluginFolder(info);
                    string sourcePath = info.InstalledCdrInfo.Bit64 ? stub64 : stub32;
                    if (sourcePath is null || !File.Exists(sourcePath))
                    {
                        // A missing stub counts as a failure for this row only, and the loop
                        // continues with the next row.
                        failures.Add(info.InstalledCdrInfo.CdrName + "：缺少插件资源");
                        SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(InstallPlugins)}】 {info.InstalledCdrInfo.CdrName} 未找到可用的插件资源：{sourcePath ?? "(null)"}，已跳过");
                        continue;
                    }

                    if (!CpgLayout.CanDeploySource(baseDir, sourcePath, info.InstalledCdrInfo.Bit64, out string srcIncompatReason))
                    {
                        failures.Add(info.InstalledCdrInfo.CdrName + "：" + srcIncompatReason);
                        SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(InstallPlugins)}】 {info.InstalledCdrInfo.CdrName} 当前版本仅支持 CorelDRAW2019 以上: {srcIncompatReason}");
                        continue;
                    }

                    var targetFile = info.InstalledCdrInfo.GetCpgFilePath();
                    PathUtil.SafeReplaceFile(sourcePath, targetFile);
                    installedCount++;
                    SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(InstallPlugins)}】 {info.InstalledCdrInfo.CdrName} 安装完成...");
                }
                catch (Exception e)
                {
                    failures.Add(info.InstalledCdrInfo.CdrName + "：" + GetInstallFailureMessage(e));
                    SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(InstallPlugins)}】 {info.InstalledCdrInfo.CdrName} 安装失败 {e}");
                }
            }

            window.SetProgress(100);
            window.SetCurrentStep(IsSetupMode ? 2 : 5);
            await window.WaitMinimumDelayAsync();

            // Counts as a total failure only when nothing installed and something failed. With
            // zero checked rows, both counts are 0 and success is shown.
            if (installedCount == 0 && failures.Count > 0)
            {
                window.ShowError(string.Join("\n", failures));
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(InstallPlugins)}】 所有软件均安装失败");
                return;
            }

            if (failures.Count > 0)
            {
                SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(InstallPlugins)}】 部分安装失败，成功 {installedCount} 个，失败 {failures.Count} 个");
                // Partial results still show success, with counts and failure lines. For example,
                // 2 installed and 1 failed gives "成功 2 个，失败 1 个" followed by that one failure
                // line.
                window.ShowSuccess(string.Format("安装完成：成功 {0} 个，失败 {1} 个\n{2}", installedCount, failures.Count, string.Join("\n", failures)));
            }
            else
            {
                window.ShowSuccess(null);
            }
            SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(InstallPlugins)}】 安装完成，共安装 {installedCount} 个...");
        }
        catch (Exception e)
        {
            SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(InstallPlugins)}】 安装失败，{e}");
            window.ShowError(GetInstallFailureMessage(e));
            return;
        }

        // Error paths return above and keep the application open; in setup mode only a run that
        // reaches here exits, 800 ms after the refresh.
        OnInstallCompleted();
        if (IsSetupMode)
        {
            await Task.Delay(800);
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// 唤起CDR插件文件夹
    /// </summary>
    private void OpenPluginFolder(UninstallViewModel target)
    {
        // The command parameter can arrive null from the binding, so the method reports it and
        // stops.
        if (target is null)
        {
            MessageBox.Show("未知的错误，插件不存在", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Creates the folder if it is missing so explorer has a target. A missing install root
        // throws SilverEnvException, which nothing in this method catches.
        EnsurePluginFolder(target);
        // 打开软件文件路径
        Process.Start("explorer.exe", target.InstalledCdrInfo.GetCpgPluginFolderPath());
    }

    #endregion

    #region 耗时业务逻辑实现
    /// <summary>
    /// Downloads the package into a unique temp folder, extracts it, and copies the cpg/&lt;latest
    /// version&gt; subtree over the app base dir. Only cancellation escapes; any other error is
    /// logged and swallowed, so callers continue and re-resolve their stubs either way.
    /// </summary>
    private async Task DownloadLatestPlugin(IProgress<int> progress = null, CancellationToken cancellationToken = default(CancellationToken))
    {
        string tempDir = null;
        try
        {
            try
            {
                if (_versionInfo == null)
                    _versionInfo = CRSystemVersionInfo.GetCRSystemVersionInfo();

                // A null version info, a null v2 or an empty URL all return here after logging,
                // and nothing is downloaded.
                var downloadUrl = _versionInfo?.v2?.cpg_download_url;
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(DownloadLatestPlugin)}】 未从服务器获取到有效下载地址");
                    return;
                }

                SilverLog.WriteSystemLog(SilverLogLevel.Debug, $"【{nameof(DownloadLatestPlugin)}】 开始下载: {downloadUrl}");

                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // The N-format GUID gives each call its own folder, and the finally block deletes
                // it whatever the outcome.
                tempDir = Path.Combine(Path.GetTempPath(), "GaldeRa", "downloads", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);

                var tempFilePayLoadPath = Path.Combine(tempDir, "pkg.cpg");
                // With a reporter, the body is streamed chunk by chunk with progress. Without one,
                // GetAsync's default completion buffers the whole response before it is copied.
                if (progress != null)
                {
                    await DownloadFileAsync(downloadUrl, tempFilePayLoadPath, value => progress.Report(value), cancellationToken);
                }
                else
                {
                    using (var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                    using (var response = await httpClient.GetAsync(downloadUrl, cancellationToken))
                    {
                        response.EnsureSuccessStatusCode();

                        using (var source = await response.Content.ReadAsStreamAsync())
                        using (var target = new FileStream(tempFilePayLoadPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            await source.CopyToAsync(target, 8192, cancellationToken);
                        }
                    }
                }

                var latestVersion = _versionInfo?.v2?.latest_cpg_version;
                // Height counts files found and Width counts files copied. IsExpanded is set only
                // when at least one file was found and all were copied; for example, 5 found and 4
                // copied logs 4/5.
                Metrics.Dimensions updateInfo = default(Metrics.Dimensions);
                await Task.Run(() =>
                {
                    // 解压到临时目录后，将对应版本的文件复制到安装器目录
                    var extractDir = Path.Combine(tempDir, "extract");
                    ZipFile.ExtractToDirectory(tempFilePayLoadPath, extractDir);
                    // A null version makes the combined path end at extractDir\cpg, so that whole
                    // folder would be copied.
                    var sourceDir = Path.Combine(extractDir, "cpg", latestVersion ?? string.Empty);
                    if (!Directory.Exists(sourceDir))
                        return;

                    foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
                    {
                        updateInfo.Height++;
                        try
                        {
                            // The sourceDir prefix and leading separator are stripped to get a
                            // relative path, so sourceDir\x\a.dll lands at baseDir\x\a.dll and
                            // overwrites any existing file.
                            var targetPath = Path.Combine(baseDir, file.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar));
                            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                            File.Copy(file, targetPath, true);
                            updateInfo.Width++;
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }

                    updateInfo.IsExpanded = updateInfo.Height > 0 && updateInfo.Width == updateInfo.Height;
                });

                // A complete copy returns quietly; anything else is logged but not thrown, so
                // callers cannot tell it apart from success.
                if (updateInfo.IsExpanded)
                    return;

                SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(DownloadLatestPlugin)}】 插件包 {latestVersion} 缺少必须的文件，已复制 {updateInfo.Width}/{updateInfo.Height} 个文件");
            }
            catch (OperationCanceledException)
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Info, $"【{nameof(DownloadLatestPlugin)}】 下载任务被取消");
                // Rethrown so the calling command's catch for OperationCanceledException can
                // return; every other exception is swallowed below.
                throw;
            }
            catch (Exception e)
            {
                SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(DownloadLatestPlugin)}】 下载插件文件失败，使用离线运行模式 {e}");
            }
        }
        finally
        {
            // tempDir is non-null only once its path was built; a failed cleanup is ignored so it
            // cannot replace the method's own outcome.
            if (tempDir != null)
            {
                try
                {
                    Directory.Delete(tempDir, true);
                }
                catch
                {
                    // ignored
                }
            }
        }
    }

    /// <summary>
    /// ResponseHeadersRead returns once the headers arrive, so the body is read in 8192-byte chunks
    /// and progress follows the bytes actually written.
    /// </summary>
    private static async Task DownloadFileAsync(string url, string filePath, Action<int> setProgress, CancellationToken ct)
    {
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();

            // -1 when the server sends no Content-Length; progress is then never reported, though
            // the file is still written.
            var total = resp.Content.Headers.ContentLength ?? -1;
            using (var stream = await resp.Content.ReadAsStreamAsync())
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {
                var buffer = new byte[8192];
                long readTotal = 0;
                int readLen;
                while ((readLen = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, readLen, ct);
                    readTotal += readLen;

                    // For example, 4096 bytes read of 8192 gives 4096*100/8192 = 50; the long
                    // arithmetic avoids overflow before the division.
                    if(total > 0)
                        setProgress((int)(readTotal * 100 / total));
                }
            }
        }
    }

    /// <summary>
    /// 将底层异常转换为用户可理解的文案
    /// </summary>
    private static string GetInstallFailureMessage(Exception ex)
    {
        if (ex is HttpRequestException)
            return "网络连接失败，请确认下载地址可访问。";
        if (ex is TaskCanceledException)
            return "下载超时或已取消。";
        if (ex is SilverEnvException envEx)
            return envEx.Message;
        if (ex is UnauthorizedAccessException)
            return "权限不足，请以管理员身份运行本工具，或确认 CorelDRAW 安装目录可写。";
        if (ex is FileNotFoundException)
            return "未找到目标安装目录或文件，请确认 CorelDRAW2019 已正确安装。";
        if (ex is DirectoryNotFoundException)
            return "目标目录不存在，请检查安装路径是否正确。";
        if (ex is PathTooLongException)
            return "文件路径过长，请尝试将工具移至更短的路径下再试。";
        if (ex is DriveNotFoundException)
            return "磁盘/驱动器不可用，请确认安装目录所在的硬盘已连接。";
        if (ex is IOException)
            return "文件读写失败，请关闭占用该文件的程序后重试。";

        return ex.Message;
    }

    /// <summary>
    /// Returns true when no cdr process runs. Otherwise it needs two confirmations, then kills each
    /// process with an 8 s wait, polls for up to 3 s to kill late starters, and makes a final
    /// check. Any uncaught exception yields false.
    /// </summary>
    private bool TryKillCdrProcess(Window window)
    {
        try
        {
            List<Process> processed = CdrProcessManager.GetAllCdrProcessed();
            if (processed is null || processed.Count == 0)
                return true;

            // The first dialog is built with true and the second with false; declining either one
            // stops before any process is killed.
            var confirm = new ConfirmDialog(true, processed.Count)
            {
                Owner = window
            };
            confirm.ShowDialog();
            if (!confirm.IsConfirmed())
                return false;

            var checkWin = new ConfirmDialog(false, processed.Count)
            {
                Owner = window
            };
            checkWin.ShowDialog();
            if (!checkWin.IsConfirmed())
                return false;

            // One process that throws or outlives the 8 s wait aborts the method with false, and
            // the remaining processes are left running.
            foreach (var item in processed)
            {
                try
                {
                    if (item.HasExited)
                        continue;

                    item.Kill();
                    const int timeoutMs = 8000;
                    if (!item.WaitForExit(timeoutMs))
                    {
                        SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(TryKillCdrProcess)}】 进程 {item.Id} 在 {timeoutMs}ms 内未退出！");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(TryKillCdrProcess)}】 终止 Corel 相关进程失败 {ex}");
                    return false;
                }
            }

            // Polls every 300 ms. Processes that appear late are killed too, but their failures
            // are only logged here. Each kill can wait up to 8 s, so wall time can exceed the 3 s
            // limit.
            var end = Stopwatch.StartNew();
            while (end.ElapsedMilliseconds < 3000)
            {
                List<Process> processedNew = CdrProcessManager.GetAllCdrProcessed();
                if (processedNew == null || processedNew.Count == 0)
                {
                    SilverLog.WriteSystemLog(SilverLogLevel.Debug, $"【{nameof(TryKillCdrProcess)}】 检测到 {end.ElapsedMilliseconds} Corel 相关进程已经全部退出");
                    return true;
                }

                SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(TryKillCdrProcess)}】 等待进程退出过程中得到新的进程，处理进程并重新等待中 {processedNew.Count} 个, 正在...");
                foreach (var item in processedNew)
                {
                    try
                    {
                        if (!item.HasExited)
                        {
                            item.Kill();
                            const int timeoutMs = 8000;
                            if (!item.WaitForExit(timeoutMs))
                                SilverLog.WriteSystemLog(SilverLogLevel.warn, $"【{nameof(TryKillCdrProcess)}】 进程 {item.Id} 在 {timeoutMs}ms 内未退出！");
                        }
                    }
                    catch { }
                }

                Thread.Sleep(300);
            }

            // Any process still listed after the polling window causes false, and the calling
            // command aborts.
            var finalCheck = CdrProcessManager.GetAllCdrProcessed();
            if (finalCheck != null && finalCheck.Count > 0)
            {
                SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(TryKillCdrProcess)}】 最终检查发现 {finalCheck.Count} 个进程仍未退出，{3000}ms 超时，拒绝卸载");
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            SilverLog.WriteSystemLog(SilverLogLevel.Error, $"【{nameof(TryKillCdrProcess)}】 结束对应进程失败 {e}");
            return false;
        }
    }

    /// <summary>
    /// 确认 CorelDRAW 安装目录存在，并在插件目录缺失时创建
    /// </summary>
    private void EnsurePluginFolder(UninstallViewModel target)
    {
        // SilverEnvException is used so GetInstallFailureMessage shows this text as is.
        if (!Directory.Exists(target.InstalledCdrInfo.GetCorelDRWRootPath()))
            throw new SilverEnvException("未找到 CorelDRAW 安装目录，请确认 CorelDRAW 已正确安装");

        if (!Directory.Exists(target.InstalledCdrInfo.GetCpgPluginFolderPath()))
        {
            // A missing folder is created with an ACL granting full control to two accounts,
            // inherited by subfolders and files. An existing folder's permissions are left
            // untouched.
            var security = new DirectorySecurity();
            var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            var firstRule = new FileSystemAccessRule("ACCOUNT_NAME_1", FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow);
            var secondRule = new FileSystemAccessRule("ACCOUNT_NAME_2", FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow);
            bool modified;
            security.ModifyAccessRule(AccessControlModification.Add, firstRule, out modified);
            security.ModifyAccessRule(AccessControlModification.Add, secondRule, out modified);
            Directory.CreateDirectory(target.InstalledCdrInfo.GetCpgPluginFolderPath(), security);
        }
    }

    /// <summary>
    /// Both completion hooks currently just refresh every row's button state.
    /// </summary>
    private void OnInstallCompleted()
    {
        UpdateAllStatus();
    }

    private void OnUninstallCompleted()
    {
        UpdateAllStatus();
    }
    #endregion
}
