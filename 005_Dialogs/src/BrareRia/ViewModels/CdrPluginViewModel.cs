/*
 * Runs the CorelDRAW plug-in page: it lists installed CorelDRAW copies from a scanner, mirrors the
 * running instances and the active instance held by the process registry, and starts the bundled
 * PluginInstaller.exe to install, uninstall or pass a version argument. Each action is a Prism
 * DelegateCommand. The CanExecute checks read IsPluginInstallerAvailable, IsCheckUpdateAvailable
 * or IsBusy, and the setters of those flags re-query the commands that depend on them. Failures
 * mostly end in LastError plus a log warning, some in a main-window toast. Navigating to the page
 * subscribes to registry and monitor callbacks, selects a tab and refreshes; navigating away
 * unsubscribes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using LordaFen.Utils;
using BrareRia.Common;
using BrareRia.Views;
using Dialogs;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using SilverUtil.Logging;

namespace BrareRia.ViewModels
{
    /// <summary>
    /// CdrPlugin 管理视图模型 - 负责插件安装、CorelDRAW 实例发现与管理的 UI 逻辑。
    /// </summary>
    internal sealed class CdrPluginViewModel : BindableBase, INavigationAware
    {
        #region === Fields ===

        /// <summary>
        /// Source of the running-instance collection and the active-instance monitor. It also scans
        /// processes and re-attaches instances; the constructor guarantees it is non-null.
        /// </summary>
        private readonly ProcessRegistry _drareriaDrawManager;
        /// <summary>
        /// Used in two ways: Decode(null) supplies a fallback launch path, and the same object is
        /// cast to InstalledCdrScanner to list installed copies.
        /// </summary>
        private readonly ITextCodec _pluginService;
        private readonly PackageUpdater _packageUpdater;
        /// <summary>
        /// Kept as one collection instance for the object's lifetime, so bindings to InstalledCdrs
        /// stay valid; refreshes replace only its contents.
        /// </summary>
        private readonly ObservableCollection<ComponentInstallState> _installedCdrs;
        /// <summary>
        /// 0 selects the management tab and 1 the tools tab; it starts at 0, so management shows
        /// before any tab parameter is applied.
        /// </summary>
        private int _selectedTab = 0;
        /// <summary>
        /// Starts false; the constructor sets it from a file check, which raises CanExecuteChanged
        /// for the four installer commands.
        /// </summary>
        private bool _isPluginInstallerAvailable = false;
        private bool _isCheckUpdateAvailable = false;
        private string _lastError;
        private bool _isScanCdrVisible;
        private bool _isLaunchCdrVisible = false;
        private bool _isBusy;

        #endregion

        #region === Constructor ===

        public CdrPluginViewModel(
            ProcessRegistry drareriaDrawManager,
            ITextCodec pluginService,
            PackageUpdater packageUpdater)
        {
            // All three dependencies are required; a null argument fails construction immediately,
            // not on the first click.
            _drareriaDrawManager = drareriaDrawManager ?? throw new ArgumentNullException(nameof(drareriaDrawManager));
            _pluginService = pluginService ?? throw new ArgumentNullException(nameof(pluginService));
            _packageUpdater = packageUpdater ?? throw new ArgumentNullException(nameof(packageUpdater));

            _installedCdrs = new ObservableCollection<ComponentInstallState>();

            // Commands must exist before the availability properties are assigned at the end of
            // the constructor, because their setters call RaiseCanExecuteChanged on these commands
            // and would throw a NullReferenceException if the commands were still null.
            CheckUpdateCommand = new DelegateCommand(
                () => ExecuteCheckUpdate(),
                () => CanExecuteCheckUpdate());

            InstallPluginCommand = new DelegateCommand(
                () => ExecuteInstallPlugin(),
                () => CanExecuteInstallPlugin());

            UninstallAllCommand = new DelegateCommand(
                () => ExecuteUninstallAll(),
                () => CanExecuteUninstallAll());

            RefreshCommand = new DelegateCommand(
                () => ExecuteRefreshAndNotify());

            SwitchTabCommand = new DelegateCommand<string>(
                param => ExecuteSwitchTab(param));

            CleanBackupsCommand = new DelegateCommand(
                () => ExecuteCleanBackups(),
                () => CanExecuteCleanBackups());

            FixThumbnailCommand = new DelegateCommand(
                () => ExecuteFixThumbnail(),
                () => CanExecuteFixThumbnail());

            ConvertCdrCommand = new DelegateCommand(
                () => ExecuteConvertCdr());

            ScanCdrCommand = new DelegateCommand(
                () => ExecuteScanCdr(),
                () => CanExecuteScanCdr());

            LaunchCdrCommand = new DelegateCommand(
                () => ExecuteLaunchCdr());

            RetryConnectionCommand = new DelegateCommand<CdrInstance>(
                instance => ExecuteRetryConnection(instance));

            // 每个已装 CDR 的管理命令
            InstallSingleCommand = new DelegateCommand<ComponentInstallState>(
                cdr => ExecuteInstallSingle(cdr),
                cdr => CanExecuteInstallSingle(cdr));

            UninstallSingleCommand = new DelegateCommand<ComponentInstallState>(
                cdr => ExecuteUninstallSingle(cdr),
                cdr => CanExecuteUninstallSingle(cdr));

            OpenDirectoryCommand = new DelegateCommand<ComponentInstallState>(
                cdr => ExecuteOpenDirectory(cdr));

            SetDefaultCdrCommand = new DelegateCommand<ComponentInstallState>(
                cdr => ExecuteSetDefaultCdr(cdr));

            // 根据 PluginInstaller.exe 是否存在决定安装类按钮可用性
            IsPluginInstallerAvailable = File.Exists(GetPluginInstallerPath());
            // _isCheckUpdateAvailable starts false, so this assignment is a real change and
            // re-queries CheckUpdateCommand.
            IsCheckUpdateAvailable = true;
        }

        #endregion

        #region === Properties ===

        /// <summary>
        /// A pass-through to the registry's own collection, so additions and removals made there
        /// show up without copying.
        /// </summary>
        public ObservableCollection<CdrInstance> Instances =>
            _drareriaDrawManager?.Instances;

        /// <summary>
        /// Computed on every read: each get calls BuildSnapshot again, and HasActiveCdr triggers a
        /// further snapshot. It is null when the monitor or its snapshot is null.
        /// </summary>
        public CdrInstance ActiveCdr =>
            _drareriaDrawManager?.GetMonitor()?.BuildSnapshot();

        public bool HasActiveCdr => ActiveCdr != null;

        /// <summary>
        /// A null collection counts as zero instances, so HasNoInstances is true in that case.
        /// </summary>
        public bool HasInstances => (Instances?.Count ?? 0) > 0;

        public bool HasNoInstances => !HasInstances;

        public ObservableCollection<ComponentInstallState> InstalledCdrs => _installedCdrs;

        public int SelectedTab
        {
            get => _selectedTab;
            set
            {
                // SetProperty returns true only when the value actually changes, so the two
                // visibility notifications fire once per real tab switch. A value other than 0 or
                // 1 hides both tabs.
                if (SetProperty(ref _selectedTab, value))
                {
                    RaisePropertyChanged(nameof(IsManagementVisible));
                    RaisePropertyChanged(nameof(IsToolsVisible));
                }
            }
        }

        /// <summary>实例管理标签是否可见（SelectedTab == 0）</summary>
        public bool IsManagementVisible => _selectedTab == 0;

        /// <summary>工具标签是否可见（SelectedTab == 1）</summary>
        public bool IsToolsVisible => _selectedTab == 1;

        public bool IsPluginInstallerAvailable
        {
            get => _isPluginInstallerAvailable;
            set
            {
                // The install, uninstall-all, install-single and uninstall-single commands all
                // gate on this flag, so each one is re-queried when it flips.
                if (SetProperty(ref _isPluginInstallerAvailable, value))
                {
                    InstallPluginCommand.RaiseCanExecuteChanged();
                    UninstallAllCommand.RaiseCanExecuteChanged();
                    InstallSingleCommand.RaiseCanExecuteChanged();
                    UninstallSingleCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsCheckUpdateAvailable
        {
            get => _isCheckUpdateAvailable;
            set
            {
                if (SetProperty(ref _isCheckUpdateAvailable, value))
                {
                    CheckUpdateCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string LastError
        {
            get => _lastError;
            set => SetProperty(ref _lastError, value);
        }

        /// <summary>
        /// "开始扫描"按钮 - 实例管理标签中可见（未检测到 CDR 实例时可手动触发扫描）
        /// </summary>
        public bool IsScanCdrVisible
        {
            get => _isScanCdrVisible;
            set => SetProperty(ref _isScanCdrVisible, value);
        }

        /// <summary>
        /// "启动CorelDRAW"按钮 - 当已装CDR存在时可见
        /// </summary>
        public bool IsLaunchCdrVisible
        {
            get => _isLaunchCdrVisible;
            set => SetProperty(ref _isLaunchCdrVisible, value);
        }

        /// <summary>
        /// 是否有操作正在执行（阻止重复点击）
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // Only ScanCdrCommand is re-queried here, although CleanBackups and FixThumbnail
                // also read IsBusy in their CanExecute checks.
                if (SetProperty(ref _isBusy, value))
                {
                    ScanCdrCommand.RaiseCanExecuteChanged();
                }
            }
        }

        #endregion

        #region === Commands ===

        public DelegateCommand CheckUpdateCommand { get; }

        public DelegateCommand InstallPluginCommand { get; }

        public DelegateCommand UninstallAllCommand { get; }

        public DelegateCommand RefreshCommand { get; }

        public DelegateCommand ScanCdrCommand { get; }

        public DelegateCommand LaunchCdrCommand { get; }

        public DelegateCommand<CdrInstance> RetryConnectionCommand { get; }

        /// <summary>安装单个 CDR 实例的插件</summary>
        public DelegateCommand<ComponentInstallState> InstallSingleCommand { get; }

        /// <summary>卸载单个 CDR 实例的插件</summary>
        public DelegateCommand<ComponentInstallState> UninstallSingleCommand { get; }

        /// <summary>打开 CDR 安装目录</summary>
        public DelegateCommand<ComponentInstallState> OpenDirectoryCommand { get; }

        /// <summary>将该 CDR 设为启动默认</summary>
        public DelegateCommand<ComponentInstallState> SetDefaultCdrCommand { get; }

        /// <summary>切换标签页命令</summary>
        public DelegateCommand<string> SwitchTabCommand { get; }

        /// <summary>打开缓存清理窗口</summary>
        public DelegateCommand CleanBackupsCommand { get; }

        /// <summary>修复缩略图</summary>
        public DelegateCommand FixThumbnailCommand { get; }

        /// <summary>CDR 文件转换</summary>
        public DelegateCommand ConvertCdrCommand { get; private set; }

        #endregion

        #region === Command Execution ===

        private void ExecuteCheckUpdate()
        {
            try
            {
                // Cleared first so a message left over from an earlier action does not stay on
                // screen after a successful update start.
                LastError = null;
                _packageUpdater.StartUpdate();
                LocalLogger.Info(nameof(CdrPluginViewModel), "CheckUpdate: triggered via DoCheckUpdate()");
            }
            catch (Exception ex)
            {
                LastError = "检查更新失败: " + ex.Message;
                LocalLogger.Warn(nameof(CdrPluginViewModel), "CheckUpdate failed: " + ex.Message);
            }
        }

        private void ExecuteInstallPlugin()
        {
            // Passing null arguments and false means the installer is started without waiting, and
            // success only means the process could be launched.
            RunPluginInstallerProcess(null, false);
        }

        private void ExecuteUninstallAll()
        {
            // The "/uninstall" argument is what makes RunPluginInstallerProcess wait for the
            // process and judge success by its exit code.
            RunPluginInstallerProcess("/uninstall", false);
        }

        /// <summary>
        /// Rebuilds the installed list before raising UI notifications, so IsLaunchCdrVisible in
        /// RefreshUIInternal sees the new count. Any exception, including a failed scanner cast,
        /// becomes LastError. IsBusy is reset in finally so the scan command is re-enabled.
        /// </summary>
        private void ExecuteRefresh()
        {
            LastError = null;
            IsBusy = true;
            try
            {
                UpdateInstalledCdrsList();
                RefreshUIInternal();
            }
            catch (Exception ex)
            {
                LastError = "刷新失败: " + ex.Message;
                LocalLogger.Warn(nameof(CdrPluginViewModel), "Refresh failed: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// 刷新命令：刷新后在主窗口提示结果
        /// </summary>
        private void ExecuteRefreshAndNotify()
        {
            // ExecuteRefresh clears LastError at its start, so a non-null value here can only come
            // from this refresh.
            ExecuteRefresh();
            if (LastError != null)
            {
                GetMainViewModel()?.AddToast(LastError, MessageLevel.Error);
                return;
            }
            GetMainViewModel()?.AddToast("刷新完成", MessageLevel.Success);
        }

        private static MainViewModel GetMainViewModel()
        {
            // Returns null unless the main window is a MainView whose DataContext is a
            // MainViewModel; callers use ?. so the toast is silently skipped in that case.
            return (System.Windows.Application.Current?.MainWindow as MainView)?.DataContext as MainViewModel;
        }

        /// <summary>
        /// 开始扫描/检测 CDR 进程并刷新列表
        /// </summary>
        private void ExecuteScanCdr()
        {
            LastError = null;
            IsBusy = true;

            try
            {
                LocalLogger.Info(nameof(CdrPluginViewModel), "ScanCdr: scanning processes");
                // The registry's process scan runs first; the installed list and the
                // instance-related properties are refreshed only after it returns without
                // throwing.
                _drareriaDrawManager.ScanProcesses();
                UpdateInstalledCdrsList();
                RefreshUIInternal();
            }
            catch (Exception ex)
            {
                LastError = "扫描失败: " + ex.Message;
                LocalLogger.Warn(nameof(CdrPluginViewModel), "ScanCdr failed: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// 启动 CorelDRAW
        /// </summary>
        private void ExecuteLaunchCdr()
        {
            try
            {
                // 直接启动已知的 CorelDRAW
                var cdr = _installedCdrs.FirstOrDefault();
                // Only the first installed entry is tried. InstallPath is treated as the
                // executable file itself, so it has to exist as a file, not as a directory.
                if (cdr != null && !string.IsNullOrEmpty(cdr.InstallPath) && File.Exists(cdr.InstallPath))
                {
                    Process.Start(cdr.InstallPath);
                    LocalLogger.Info(
                        nameof(CdrPluginViewModel),
                        "LaunchCdr: Started " + cdr.CdrName + " from " + cdr.InstallPath);
                }
                else
                {
                    // When no usable installed entry exists, the path returned by the codec for a
                    // null input is tried. An empty or non-existent result ends in the not-found
                    // message rather than an exception.
                    var path = _pluginService.Decode(null);
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        Process.Start(path);
                    }
                    else
                    {
                        LastError = "未找到 CorelDRAW 程序，请检查安装";
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = "启动失败: " + ex.Message;
                LocalLogger.Warn(nameof(CdrPluginViewModel), "LaunchCdr failed: " + ex.Message);
            }
        }

        /// <summary>
        /// 重新连接指定的 CDR 实例
        /// </summary>
        private void ExecuteRetryConnection(CdrInstance instance)
        {
            // A null parameter returns before LastError is cleared, so an earlier message stays
            // visible.
            if (instance == null) return;
            LastError = null;
            try
            {
                LocalLogger.Info(nameof(CdrPluginViewModel), string.Format("RetryConnection: pid {0}", instance.Pid));
                // Re-attaches by process id and the instance's pipe prefix; exceptions from the
                // registry are shown through LastError.
                _drareriaDrawManager.AttachInstance(instance.Pid, instance.PipePrefix);
            }
            catch (Exception ex)
            {
                LastError = "重新连接失败: " + ex.Message;
                LocalLogger.Warn(nameof(CdrPluginViewModel), string.Format("RetryConnection failed for pid {0}: {1}", instance.Pid, ex.Message));
            }
        }

        /// <summary>
        /// 安装指定 CDR 实例的插件
        /// </summary>
        private void ExecuteInstallSingle(ComponentInstallState cdr)
        {
            // The selected entry is used only for the null check; the installer is started without
            // arguments and without waiting.
            if (cdr == null) return;
            RunPluginInstallerProcess(null, false);
        }

        /// <summary>
        /// 卸载指定 CDR 实例的插件
        /// </summary>
        private void ExecuteUninstallSingle(ComponentInstallState cdr)
        {
            // Same call as installing: null arguments and no wait, so the entry itself is not
            // passed to the installer.
            if (cdr == null) return;
            RunPluginInstallerProcess(null, false);
        }

        /// <summary>
        /// 在资源管理器中打开 CDR 安装目录
        /// </summary>
        private void ExecuteOpenDirectory(ComponentInstallState cdr)
        {
            if (cdr == null || string.IsNullOrEmpty(cdr.InstallPath)) return;
            try
            {
                // For example, an InstallPath of C:\App\bin\app.exe gives C:\App\bin. The
                // directory must exist, but the full file path is what is handed to
                // RevealInExplorer.
                string dir = Path.GetDirectoryName(cdr.InstallPath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    ExplorerUtil.RevealInExplorer(cdr.InstallPath);
                    LocalLogger.Info(nameof(CdrPluginViewModel), "打开目录: " + cdr.CdrName + " -> " + dir);
                }
            }
            catch (Exception ex)
            {
                LastError = "打开目录失败: " + ex.Message;
                LocalLogger.Warn(nameof(CdrPluginViewModel), "打开目录失败: " + cdr.CdrName + " -> " + ex.Message);
            }
        }

        /// <summary>
        /// 将指定 CDR 设为启动默认版本
        /// </summary>
        private void ExecuteSetDefaultCdr(ComponentInstallState cdr)
        {
            if (cdr == null) return;

            // With CdrVersion 24 the argument becomes "commandarg=VER24".
            string installArg = "commandarg=VER" + cdr.CdrVersion;
            LocalLogger.Info(nameof(CdrPluginViewModel), "设为启动默认CDR: " + installArg + " -> " + cdr.CdrName + " v" + cdr.CdrVersion + " (" + cdr.InstallPath + ")");

            // The argument has no "/uninstall" and isInstall is false, so the installer is not
            // awaited. success is true whenever the process starts, and false when the exe is
            // missing or Process.Start throws, for example when elevation is refused.
            bool success = RunPluginInstallerProcess(installArg, false);
            LocalLogger.Info(nameof(CdrPluginViewModel), string.Format("启动目标 CDR 结果: {0}", success));

            if (success)
            {
                ShowMainNotification(cdr.CdrName + " 已启动", MessageLevel.Success);
            }
            else
            {
                ShowMainNotification("启动失败", MessageLevel.Error);
            }
        }

        /// <summary>
        /// 全局通知：在主窗口弹出提示
        /// </summary>
        internal static void ShowMainNotification(string message, MessageLevel type)
        {
            try
            {
                // Unlike GetMainViewModel, this accepts any main window type and reads its
                // DataContext directly. Every exception is swallowed so a notification can never
                // break the calling command.
                var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel;
                mainVm?.AddToast(message, type);
            }
            catch { }
        }

        private void ExecuteSwitchTab(string param)
        {
            // Only integer text changes the tab: "1" shows tools, while the default "management"
            // from navigation fails to parse and leaves the tab as it was.
            if (int.TryParse(param, out int index))
            {
                SelectedTab = index;
            }
        }

        /// <summary>
        /// 打开缓存清理窗口
        /// </summary>
        private void ExecuteCleanBackups()
        {
            try
            {
                // ShowDialog blocks until the cleaner window closes; it is owned by the main
                // window when one exists.
                new CacheCleanerWindow { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(nameof(CdrPluginViewModel), "CleanBackups failed: " + ex.Message);
                ShowMainNotification("打开缓存清理窗口失败", MessageLevel.Error);
            }
        }

        /// <summary>
        /// 打开 CDR 文件转换
        /// </summary>
        private void ExecuteConvertCdr()
        {
            try
            {
                CdrConverter.ShowConverter();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn(nameof(CdrPluginViewModel), "ConvertCdr failed: " + ex.Message);
                ShowMainNotification("打开 CDR 转换失败", MessageLevel.Error);
            }
        }

        /// <summary>
        /// 修复缩略图：打开插件安装对话框
        /// </summary>
        private void ExecuteFixThumbnail()
        {
            // A non-empty error marks the installer unavailable, which disables the installer
            // commands until the next RefreshUIInternal checks the file again.
            PluginInstaller.ShowInstallDialog(out string error);
            if (!string.IsNullOrEmpty(error))
            {
                LastError = error;
                IsPluginInstallerAvailable = false;
            }
        }

        private bool CanExecuteCheckUpdate()
        {
            return IsCheckUpdateAvailable;
        }

        private bool CanExecuteInstallPlugin()
        {
            return IsPluginInstallerAvailable;
        }

        private bool CanExecuteUninstallAll()
        {
            return IsPluginInstallerAvailable;
        }

        private bool CanExecuteCleanBackups()
        {
            return !IsBusy;
        }

        private bool CanExecuteFixThumbnail()
        {
            return !IsBusy;
        }

        private bool CanExecuteScanCdr()
        {
            // 存在操作时禁用，防止并发
            return !IsBusy;
        }

        private bool CanExecuteInstallSingle(ComponentInstallState cdr)
        {
            return IsPluginInstallerAvailable;
        }

        private bool CanExecuteUninstallSingle(ComponentInstallState cdr)
        {
            return IsPluginInstallerAvailable;
        }

        #endregion

        #region === Private Methods ===

        /// <summary>
        /// The instance-related properties have no backing fields, so they must be re-announced
        /// explicitly for bindings to re-read them. Availability is also re-checked from disk,
        /// which can re-enable the installer commands.
        /// </summary>
        private void RefreshUIInternal()
        {
            RaisePropertyChanged(nameof(Instances));
            RaisePropertyChanged(nameof(ActiveCdr));
            RaisePropertyChanged(nameof(HasInstances));
            RaisePropertyChanged(nameof(HasNoInstances));
            RaisePropertyChanged(nameof(HasActiveCdr));
            // The scan button is offered only when no running instance is known, and the launch
            // button only when at least one installed copy was found.
            IsScanCdrVisible = !HasInstances;
            IsLaunchCdrVisible = _installedCdrs.Count > 0;
            IsPluginInstallerAvailable = File.Exists(GetPluginInstallerPath());
        }

        #endregion

        #region === INavigationAware ===

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            LocalLogger.Info(nameof(CdrPluginViewModel), "OnNavigatedTo: View navigated to");

            if (_drareriaDrawManager != null)
            {
                // Both added and removed events go to the same handler, because either one
                // requires the same full UI refresh.
                _drareriaDrawManager.AddInstanceAdded(OnCdrStatusChanged);
                _drareriaDrawManager.AddInstanceRemoved(OnCdrStatusChanged);
                _drareriaDrawManager.GetMonitor().AddChangedHandler(OnActiveCdrChanged);
            }

            // A missing or non-string "tab" parameter falls back to "management". That value does
            // not parse as a number, so the current tab is kept.
            var tabParam = navigationContext.Parameters["tab"] as string ?? "management";
            ExecuteSwitchTab(tabParam);
            // The first refresh on arrival does not rescan processes; it reads whatever the
            // registry already holds and rebuilds the installed list.
            ExecuteRefresh();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Always true, so Prism reuses this existing view model instead of creating a new one
            // on each navigation.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            LocalLogger.Info(nameof(CdrPluginViewModel), "OnNavigatedFrom: View navigated from");

            if (_drareriaDrawManager != null)
            {
                // Removes exactly the delegates added in OnNavigatedTo, so the page stops
                // receiving registry and monitor callbacks while it is not shown.
                _drareriaDrawManager.RemoveInstanceAdded(OnCdrStatusChanged);
                _drareriaDrawManager.RemoveInstanceRemoved(OnCdrStatusChanged);
                _drareriaDrawManager.GetMonitor().RemoveChangedHandler(OnActiveCdrChanged);
            }
        }

        #endregion

        #region === CDR Status Event Handlers ===

        private void OnCdrStatusChanged(CdrInstance instance)
        {
            // Invoke is synchronous, so the thread raising the registry event waits until the UI
            // refresh finishes. During shutdown, when Application.Current is null, the refresh is
            // skipped.
            System.Windows.Application.Current?.Dispatcher.Invoke(RefreshUIInternal);
        }

        private void OnActiveCdrChanged(CdrInstance instance)
        {
            // BeginInvoke queues the notifications without blocking the monitor's thread. The
            // instance argument is ignored, because ActiveCdr rebuilds its own snapshot on the
            // next read.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                RaisePropertyChanged(nameof(ActiveCdr));
                RaisePropertyChanged(nameof(HasActiveCdr));
            }));
        }

        #endregion

        #region === Additional Commands ===

        /// <summary>
        /// 执行 PluginInstaller.exe；安装或 /uninstall 时等待完成。
        /// </summary>
        private bool RunPluginInstallerProcess(string arguments, bool isInstall)
        {
            string exePath = GetPluginInstallerPath();
            // Checked on every run; a missing exe both reports an error and disables the installer
            // commands through the availability setter.
            if (!File.Exists(exePath))
            {
                LastError = "PluginInstaller.exe 不存在";
                IsPluginInstallerAvailable = false;
                return false;
            }

            try
            {
                string argsStr = arguments ?? string.Empty;
                // exit code 仅在 WaitForExit 返回时有效；fire-and-forget 下始终是 0，
                // 误判为失败会弹出虚假错误且让"启动"用户感觉按钮没反应。
                bool isUninstall = argsStr.Contains("/uninstall");

                // UseShellExecute with the "runas" verb requests elevation. If the user declines,
                // Process.Start throws, and the catch below turns that into LastError.
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = argsStr,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                // The non-short-circuit | evaluates both flags. Among the calls in this class,
                // only the "/uninstall" argument takes this waiting branch.
                if (isInstall | isUninstall)
                {
                    LocalLogger.Info(nameof(CdrPluginViewModel), "Executing PluginInstaller.exe " + argsStr + " (waiting for exit)");
                    using (var process = Process.Start(startInfo))
                    {
                        // With shell execution, Process.Start may return null when no new process
                        // object is available, and that counts as failure.
                        if (process == null)
                        {
                            LocalLogger.Warn(nameof(CdrPluginViewModel), "Failed to start PluginInstaller.exe");
                            return false;
                        }
                        // Waits at most 30000 ms, which is 30 seconds. If the process is still
                        // running after that, it is left running and the call reports failure.
                        process.WaitForExit(30000);
                        if (!process.HasExited)
                        {
                            LocalLogger.Warn(nameof(CdrPluginViewModel), "PluginInstaller.exe did not exit within 30s");
                            return false;
                        }
                        int exitCode = process.ExitCode;
                        // Only exit code 0 counts as success. For example, an exit code of 1
                        // returns false, which the caller reports as an error.
                        bool result = exitCode == 0;
                        LocalLogger.Info(nameof(CdrPluginViewModel), string.Format("PluginInstaller exit code: {0}, success: {1}", exitCode, result) + " args: " + argsStr + "");
                        return result;
                    }
                }

                // In the non-waiting path the returned Process is neither awaited nor disposed,
                // and success means only that the process could be started.
                Process.Start(startInfo);
                LocalLogger.Info(nameof(CdrPluginViewModel), "PluginInstaller.exe started: " + argsStr + " (fire-and-forget)");
                return true;
            }
            catch (Exception ex)
            {
                LastError = "执行 PluginInstaller 失败: " + ex.Message;
                LocalLogger.Warn(nameof(CdrPluginViewModel), "IsOperationSuccessful failed: " + ex.Message);
                return false;
            }
        }

        private void UpdateInstalledCdrsList()
        {
            // The cast throws InvalidCastException when the codec is not an InstalledCdrScanner;
            // the callers' catch blocks turn that into LastError.
            var cdrs = ((InstalledCdrScanner)_pluginService).GetInstalledCdrs();
            // The scan runs before Clear, so if it throws the list keeps its previous contents.
            // Clear then Add raises a reset followed by one add per item, which bound lists
            // follow.
            _installedCdrs.Clear();
            foreach (var cdr in cdrs)
            {
                _installedCdrs.Add(cdr);
            }
        }

        private static string GetPluginInstallerPath()
        {
            // For a base directory of D:\App\ this yields
            // D:\App\tools\CDRPluginHost\PluginInstaller.exe.
            return Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "tools", "CDRPluginHost", "PluginInstaller.exe");
        }

        #endregion
    }
}
