/*
 * Shows the remote module catalog as two lists of cards and runs install, update, uninstall,
 * cancel and folder-open actions on those cards. Each load fetches the catalog off the UI thread,
 * builds cards from the local install state, and swaps the collections on the dispatcher. The
 * constructor, navigation, refresh, install success and uninstall success each start a load tagged
 * with a version number, and only the load whose tag still equals _currentViewModelVersion may
 * apply its lists or clear IsLoading. A module name placed in the static slot via
 * SetRequestedModule is taken once and marks one matching card to be highlighted in
 * PendingModules.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LordaFen.Utils;
using BrareRia.Common;
using Dialogs;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using SilverUtil.Logging;
using SilverUtil.SilverPathUtil;

namespace BrareRia.ViewModels;

/// <summary>
/// 모듈 관리 페이지 ViewModel.
/// 원격 카탈로그 기반 모듈 목록 표시, 설치/삭제/업데이트 기능을 제공합니다.
/// </summary>
internal sealed class ModuleManagerViewModel : BindableBase, INavigationAware
{
    // 모듈 관리 서비스
    private readonly ModuleManager _moduleManager;

    // 설치/업데이트 취소 토큰
    private CancellationTokenSource? _installCancellation;

    // 업데이트 자동 설치 완료 후 스크롤 대상 모듈명
    private string? _pendingScrollModuleName;

    // 모듈 목록 로드 요청 번호
    private int _currentViewModelVersion;

    // 스크롤 대상 모듈명 — 다음 페이지 진입 시 소모됨
    private static string? _updateModuleName;

    #region Properties

    /// <summary>설치된 모듈 목록</summary>
    public ObservableCollection<ModuleCardViewModel> Modules
    {
        get => _modules;
        set => SetProperty(ref _modules, value);
    }
    /// <summary>
    /// Stays null until the first load is applied on the dispatcher, so bindings see null while the
    /// first catalog request is in flight.
    /// </summary>
    private ObservableCollection<ModuleCardViewModel> _modules;

    /// <summary>대기 중인 업데이트 모듈 목록</summary>
    public ObservableCollection<ModuleCardViewModel> PendingModules
    {
        get => _pendingModules;
        set => SetProperty(ref _pendingModules, value);
    }
    /// <summary>
    /// Receives only cards chosen by IsHighlightTarget, so it holds at most the catalog entries
    /// matching the one requested module name.
    /// </summary>
    private ObservableCollection<ModuleCardViewModel> _pendingModules;

    /// <summary>대기 중인 업데이트 섹션 표시 여부</summary>
    public bool ShowPendingSection
    {
        get => _showPendingSection;
        set => SetProperty(ref _showPendingSection, value);
    }
    private bool _showPendingSection;

    /// <summary>로딩 상태</summary>
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
    private bool _isLoading;

    #endregion

    #region Commands
    // 설치 명령
    public DelegateCommand<ModuleCardViewModel> InstallCommand { get; }

    // 삭제 명령
    public DelegateCommand<ModuleCardViewModel> UninstallCommand { get; }

    // 업데이트 명령
    public DelegateCommand<ModuleCardViewModel> UpdateCommand { get; }

    // 취소 명령
    public DelegateCommand<ModuleCardViewModel> CancelCommand { get; }

    // 다시 시도 명령
    public DelegateCommand<ModuleCardViewModel> RetryCommand { get; }

    // 업데이트 확인 명령
    public DelegateCommand CheckUpdatesCommand { get; }

    // 폴더 열기 명령
    public DelegateCommand<ModuleCardViewModel> OpenDirectoryCommand { get; }

    /// <summary>
    /// 설치 버튼 활성화 조건.
    /// 설치/업데이트 중이거나, 이미 설치되었거나, 업데이트가 대기중(재시작 필요)이면 비활성화합니다.
    /// </summary>
    private bool CanInstall(ModuleCardViewModel? vm)
        => vm is not null
        && vm.State != InstallState.Installing
        && vm.State != InstallState.Installed
        && vm.State != InstallState.UpdatePending
        && !vm.IsPlaceholder;

    /// <summary>업데이트 명령 가능 여부</summary>
    private bool CanUpdate(ModuleCardViewModel? vm)
        => vm is not null && vm.State == InstallState.UpdateAvailable && vm.State != InstallState.Installing;

    /// <summary>삭제 명령: 설치 완료, 업데이트 가능, 또는 업데이트 대기 중인 모듈 모두 가능</summary>
    private bool CanUninstall(ModuleCardViewModel? vm)
        => vm is not null && vm.State != InstallState.Installing
        && (vm.State == InstallState.Installed
            || vm.State == InstallState.UpdateAvailable
            || vm.State == InstallState.UpdatePending);

    #endregion

    #region Construct
    /// <summary>
    /// The instance depends entirely on the supplied ModuleManager for catalog, state, install and
    /// cleanup calls; a null argument fails construction at once.
    /// </summary>
    public ModuleManagerViewModel(ModuleManager deps)
    {
        _moduleManager = deps ?? throw new ArgumentNullException(nameof(deps));

        LocalLogger.Write(nameof(ModuleManagerViewModel), nameof(ModuleManagerViewModel), LogLevel.Debug);

        // 트레이 메뉴에서 저장된 스크롤 대상 모듈명 읽기
        ReadScrollTargetFromProperties();

        // Install, uninstall and update get can-execute predicates; cancel, retry, check-updates
        // and open-directory have none and stay enabled regardless of card state.
        InstallCommand = new DelegateCommand<ModuleCardViewModel>(ExecuteInstall, CanInstall);
        UninstallCommand = new DelegateCommand<ModuleCardViewModel>(ExecuteUninstall, CanUninstall);
        UpdateCommand = new DelegateCommand<ModuleCardViewModel>(ExecuteUpdate, CanUpdate);
        CancelCommand = new DelegateCommand<ModuleCardViewModel>(ExecuteCancel);
        RetryCommand = new DelegateCommand<ModuleCardViewModel>(ExecuteRetry);
        CheckUpdatesCommand = new DelegateCommand(ExecuteCheckUpdates);
        OpenDirectoryCommand = new DelegateCommand<ModuleCardViewModel>(ExecuteOpenDirectory);

        // 초기 로딩
        IsLoading = true;

        // The version counter is still 0 here, so this first load applies only if no navigation or
        // command has incremented it before the load reaches the dispatcher.
        var navigationSnapshot = _currentViewModelVersion;
        LocalLogger.Write(nameof(ModuleManagerViewModel), $"[V{navigationSnapshot}] 인스턴스 생성 초기 로드요청 완료", LogLevel.Debug);

        // Runs the load on a pool thread without awaiting it; LoadAllModulesAsync catches its own
        // errors and marshals UI changes through the dispatcher.
        _ = Task.Run(() => LoadAllModulesAsync(navigationSnapshot));
    }

    /// <summary>
    /// 트레이 메뉴에서 저장한 스크롤 대상 모듈명을 읽고 초기화합니다.
    /// </summary>
    public static string? GetRequestedModule() => _updateModuleName;
    /// <summary>
    /// The slot is static, so a value set before this view model exists is seen by whichever
    /// instance reads it next.
    /// </summary>
    public static void SetRequestedModule(string? value) => _updateModuleName = value;
    /// <summary>
    /// Called from the constructor and from OnNavigatedTo before the load starts, so the target is
    /// in place when cards are built.
    /// </summary>
    private void ReadScrollTargetFromProperties()
    {
        var target = GetRequestedModule();
        // Null or empty means no request; any earlier _pendingScrollModuleName is then left as it
        // was.
        if (string.IsNullOrEmpty(target)) return;

        // 일회성 소모 — 다음 네비게이션 시 중복 스크롤 방지
        SetRequestedModule(null);
        // This copy is cleared only after a load has applied its lists, so a failed or superseded
        // load keeps the target for the next attempt.
        _pendingScrollModuleName = target;
        LocalLogger.Write(nameof(ModuleManagerViewModel), $"[스크롤 대상 설정] {target}");
    }
    #endregion

    #region Private Method

    /// <summary>
    /// 전체 모듈 목록을 로드하고 컬렉션을 구성합니다.
    /// </summary>
    private async Task LoadAllModulesAsync(int requestId)
    {
        // Any exception from fetching or building cards is only logged; the finally block still
        // clears IsLoading for the current request.
        try
        {
            LocalLogger.Write(nameof(ModuleManagerViewModel), $"[V{requestId}] 모듈 로드 시작, 로딩 상태: " + IsLoading.ToString(), LogLevel.Debug);
            LocalLogger.Write(nameof(ModuleManagerViewModel), $"[V{requestId}] 스크롤 대상 모듈: {_pendingScrollModuleName ?? "없음"}", LogLevel.Debug);

            var catalogModules = await _moduleManager.FetchRegistryModulesAsync(); // 원격 카탈로그 조회
            LocalLogger.Write(nameof(ModuleManagerViewModel), $"[원격 모듈:{catalogModules.Count}개] 수신 완료", LogLevel.Debug);

            // A 64-bit OS selects the "x64" download and architecture entry, any other OS selects
            // "x86".
            var isInstallArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            var installedCards = new ObservableCollection<ModuleCardViewModel>();
            var availableCards = new ObservableCollection<ModuleCardViewModel>();

            foreach (var entry in catalogModules)
            {
                // Entries whose category equals "system" in any letter case produce no card at
                // all.
                if (string.Equals(entry.Category, "system", StringComparison.OrdinalIgnoreCase))
                    continue;     // system 카테고리 인식 하지 않음

                var installState = _moduleManager.GetInstallState(entry.Name);
                var localVersion = _moduleManager.GetInstalledVersion(entry.Name);

                var cardState = installState;
                // Any difference between server and local version marks an installed module as
                // updatable, not only a newer server version; for example server "1.2" and local
                // "1.10" also count.
                if (installState == InstallState.Installed && entry.Version != localVersion)
                    cardState = InstallState.UpdateAvailable;

                // A null architecture list yields IsCompatible false rather than an exception.
                var supportsCurrentArchitecture = entry.Architectures?.Contains(isInstallArchitecture) ?? false;// 64비트 또는 32비트 호환
                // When no download exists for this architecture, fileSize stays null and both
                // sizes below fall back to 0 or the computed estimate.
                entry.Downloads.TryGetValue(isInstallArchitecture, out var fileSize);    // 모듈 파일의 실제 크기를 가져옴

                // When the catalog gives no positive installed size, three times the download size
                // is used; a 10 MB download with InstalledSize 0 shows 30 MB.
                var vm = new ModuleCardViewModel
                {
                    ModuleName = entry.Name,
                    DisplayName = entry.DisplayName,
                    Description = entry.Description,
                    ServerVersion = entry.Version,
                    LocalVersion = localVersion,
                    State = cardState,
                    DownloadSize = fileSize?.Size ?? 0L,    // 다운로드 크기
                    InstalledSize = entry.InstalledSize > 0L ? entry.InstalledSize : ((fileSize?.Size ?? 0L) * 3L),    // 설치 크기
                    ReleaseNotes = entry.ReleaseNotes,
                    ReleaseDate = entry.ReleaseDate,
                    Category = entry.Category,
                    IsCompatible = supportsCurrentArchitecture,
                };

                // Highlighting is decided on the raw install state, not the UpdateAvailable
                // override, and the match is case-insensitive while the logging condition below
                // compares names case-sensitively.
                var isTargetModule = IsHighlightTarget(_pendingScrollModuleName, entry.Name, installState);
                if (!string.IsNullOrEmpty(_pendingScrollModuleName) && entry.Name == _pendingScrollModuleName)
                {
                    LocalLogger.Write(nameof(ModuleManagerViewModel), $"[{entry.Name}] 상태={installState}, 스크롤 대상=" + (isTargetModule ? "✅ 선정됨" : "❌ 조건 불충족"),
                        isTargetModule ? LogLevel.Debug : LogLevel.Warn);
                }

                // A highlighted card goes only into the pending list, so it is absent from Modules
                // for this load.
                if (isTargetModule)
                {
                    vm.IsHighlighted = true;
                    installedCards.Add(vm);
                }
                else
                {
                    availableCards.Add(vm);
                }
            }

            LocalLogger.Write(nameof(ModuleManagerViewModel), $"[Runtime V{requestId}] 카탈로그 모듈 UI Array 적용 시작 스크롤할 모듈: {installedCards.Count} 스크롤 제외됨 {availableCards.Count} / 강조 표시:{installedCards.Count > 0}]", LogLevel.Debug);

            // UI 스레드에서 ObservableCollection 변경 보장
            var applied = false;
            // Invoke is synchronous, so applied is already set when it is read after this call.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A load started earlier than the most recent increment returns here without
                // touching the lists, so a slow stale fetch cannot overwrite newer results.
                if (requestId != Volatile.Read(ref _currentViewModelVersion)) return;
                Modules = availableCards;
                PendingModules = installedCards;
                ShowPendingSection = installedCards.Count > 0;
                applied = true;
            });

            // The scroll target is consumed only if this load was applied and the catalog was
            // non-empty; with an empty catalog it survives for the next load.
            if (applied && IsFocusPending(catalogModules.Count, _pendingScrollModuleName))
            {
                LocalLogger.Write(nameof(ModuleManagerViewModel), $"[{_pendingScrollModuleName}] 강조표시 리셋 완료", LogLevel.Debug);
                _pendingScrollModuleName = null;
            }

            LocalLogger.Write(nameof(ModuleManagerViewModel), $"[Installed:{installedCards.Count} + UpdateAvailable:{availableCards.Count}] UI Array 적용 완료 최종 아키텍쳐:{isInstallArchitecture}", LogLevel.Debug);
        }
        catch (Exception ex)
        {
            // 카탈로그 로딩 실패
            LocalLogger.Write(nameof(ModuleManagerViewModel), $"[카탈로그 로딩 실패] {ex.GetType().Name}: {ex.Message}", LogLevel.Warn);
        }
        finally
        {
            // Only the latest request clears the spinner; a stale load leaves it on because the
            // newer load still owns it.
            if (requestId == Volatile.Read(ref _currentViewModelVersion))
                Application.Current.Dispatcher.Invoke(() => IsLoading = false);
        }
    }

    /// <summary>
    /// Returns true only when a non-empty target equals the module name ignoring case and
    /// InstallStateChecks.IsInstalledOrUpdatable reports false for the state.
    /// </summary>
    internal static bool IsHighlightTarget(
        string? scrollTarget,
        string moduleName,
        InstallState installState)
    {
        if (string.IsNullOrEmpty(scrollTarget)) return false;
        if (!string.Equals(scrollTarget, moduleName, StringComparison.OrdinalIgnoreCase)) return false;

        return !InstallStateChecks.IsInstalledOrUpdatable(installState);
    }

    // 카탈로그에 모듈이 있고 스크롤 대상이 남아 있는지 여부
    internal static bool IsFocusPending(int catalogCount, string? scrollTarget)
    {
        // Zero catalog entries or a null or empty target both yield false.
        return catalogCount > 0 && !string.IsNullOrEmpty(scrollTarget);
    }

    /// <summary>
    /// Uses integer division and binary units, so 1536 bytes shows "1KB", 1048575 shows "1023KB"
    /// and 5000000 shows "4MB".
    /// </summary>
    private static string FormatByteSize(long bytes)
    {
        // Zero or negative sizes produce an empty string, leaving a blank after the label in the
        // confirmation text.
        if (bytes <= 0) return "";
        return bytes < 1024 * 1024
            ? $"{bytes / 1024}KB"
            : $"{bytes / (1024 * 1024)}MB";
    }
    #endregion

    #region INavigationAware

    /// <summary>
    /// 페이지 진입 시 자동으로 호출됩니다.
    /// 카탈로그를 새로 불러옵니다.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // 업데이트 완료 후 자동 설치 대상 모듈이 있으면 스크롤 타겟 설정
        ReadScrollTargetFromProperties();

        // Incrementing before starting the load invalidates every load still in flight, including
        // the constructor's initial one.
        var navigateToIntViewVersion = Interlocked.Increment(ref _currentViewModelVersion);
        LocalLogger.Write(nameof(ModuleManagerViewModel), $"[V{navigateToIntViewVersion}] 인스턴스 네비게이션 초기 로드요청 들어옴", LogLevel.Debug);

        // 모든 상태를 새로고침
        IsLoading = true;

        // 카탈로그 새로 불러오기
        _ = Task.Run(() => LoadAllModulesAsync(navigateToIntViewVersion));
    }
    /// <summary>이 페이지로의 네비게이션 여부 (항상 true)</summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    /// <summary>이 페이지에서 떠날 때 (아무 처리 없음)</summary>
    public void OnNavigatedFrom(NavigationContext navigationContext) { }
    #endregion
    #region Command Methods

    /// <summary>
    /// 모듈 정보를 새로 조회한 뒤 모듈 목록을 다시 로드합니다.
    /// </summary>
    private async Task RefreshInstalledModulesAsync()
    {
        // On success IsLoading is cleared by the nested load's finally block, so only the failure
        // path below resets it here.
        IsLoading = true;
        try
        {
            // The returned names are only logged; the lists are rebuilt entirely from the fresh
            // catalog.
            var updatedNames = await _moduleManager.RefreshModulesAsync();
            await LoadAllModulesAsync(Interlocked.Increment(ref _currentViewModelVersion));

            if (CollectionHelpers.HasItems(updatedNames))
            {
                LocalLogger.Write(nameof(ModuleManagerViewModel), "[LoadUpdatedModules] [pending-modules-updated] 모듈 업데이트된 메타 " + string.Join(", ", updatedNames));
            }
        }
        catch (Exception ex)
        {
            LocalLogger.Write(nameof(ModuleManagerViewModel), $"[LoadUpdatedModules] CheckBreafingRelease {ex.Message}", LogLevel.Warn);
            // Reached when the refresh call throws, since LoadAllModulesAsync catches its own
            // exceptions and never starts in that case.
            IsLoading = false;
        }
    }

    /// <summary>
    /// 모듈 설치를 시작합니다. 원격 카탈로그에서 정보를 조회하여 설치합니다.
    /// </summary>
    private async void ExecuteInstall(ModuleCardViewModel? card) => await ExecuteInstallAsync(card, false);
    /// <summary>
    /// isUpdate skips the confirmation dialog and decides which state a cancelled operation returns
    /// to.
    /// </summary>
    private async Task ExecuteInstallAsync(ModuleCardViewModel? card, bool isUpdate)
    {
        if (card is null) return;
        LocalLogger.Write(nameof(ModuleManagerViewModel), $"[ExecuteInstall] [{card.ModuleName}] 자동 실행여부:{isUpdate} 설치 목록 카드 상태 {card.State}", LogLevel.Debug);

        // Short-circuit evaluation means updates never show the dialog, while installs and retries
        // must be confirmed.
        var confirm = isUpdate || MessageDialog.ShowMessage(
            $"모듈 설치 - {card.DisplayName}",
            $"{card.DisplayName} 모듈을 설치하시겠습니까?\n\n버전: {card.ServerVersion}\n다운로드 크기: {FormatByteSize(card.DownloadSize)}\n설치 후 디스크: {FormatByteSize(card.InstalledSize)}",
            MessageKind.Info, DialogAction.YesNo, null, null, null
        );

        if (!confirm) return;

        // The field holds only the most recent operation's source, so CancelCommand always targets
        // the latest started install, whichever card it was invoked from.
        var cancellation = new CancellationTokenSource();
        _installCancellation = cancellation;

        // Setting Installing makes CanInstall, CanUpdate and CanUninstall false for this card.
        card.State = InstallState.Installing;
        card.IsInstalling = true;

        try
        {
            // Progress posts each report to the synchronization context current when it was
            // created; the report's code is shown as the percentage.
            var progress = new Progress<FailureInfo>(p =>
            {
                card.ProgressPercent = p.GetCode();
                card.ProgressMessage = p.Message;
            });

            // Failure can come back as an invalid result, handled as Error below, or as a
            // cancellation exception.
            var result = await _moduleManager.InstallModuleAsync(card.ModuleName, progress, cancellation.Token);

            if (result.IsValid())
            {
                LocalLogger.Write(nameof(ModuleManagerViewModel), $"[InstallModuleAsync] [{card.ModuleName}] 설치 완료 {result.GetErrorSource()}");

                // A successful install rebuilds every card, so this card object is replaced in the
                // lists rather than updated to Installed.
                await LoadAllModulesAsync(Interlocked.Increment(ref _currentViewModelVersion));
            }
            else
            {
                card.State = InstallState.Error;
                card.ErrorMessage = result.ErrorMessage;
                LocalLogger.Write(nameof(ModuleManagerViewModel), $"[InstallModuleAsync] [{card.ModuleName}] 설치 실패 {result.ErrorMessage}", LogLevel.Warn);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled update returns to UpdateAvailable and a cancelled install to
            // NotInstalled, with any earlier error text cleared.
            card.State = isUpdate ? InstallState.UpdateAvailable : InstallState.NotInstalled;
            card.ErrorMessage = null;
        }
        finally
        {
            card.IsInstalling = false;
            card.ProgressPercent = 0;
            card.ProgressMessage = null;
            // If another install has since replaced the field, its source is left in place so it
            // can still be cancelled.
            if (ReferenceEquals(_installCancellation, cancellation))
                _installCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// 모듈 정보를 새로 조회하고 목록을 갱신합니다.
    /// </summary>
    private async void ExecuteCheckUpdates()
    {
        // Used by CheckUpdatesCommand; errors from the refresh are logged inside
        // RefreshInstalledModulesAsync.
        await RefreshInstalledModulesAsync();
    }

    /// <summary>
    /// 모듈을 삭제합니다. 확인 다이얼로그 표시 후 진행합니다.
    /// 삭제 후 모듈 목록을 새로고침하여 UI를 즉시 갱신합니다.
    /// </summary>
    private async void ExecuteUninstall(ModuleCardViewModel? card)
    {
        // Reads card members directly, so the card argument must be non-null here; CanUninstall
        // guarantees that only when the command's can-execute is honoured.
        var size = FormatByteSize(card.InstalledSize);
        var confirm = MessageBox.Show(
            $"{card.DisplayName} 모듈({card.ModuleName})을 삭제하시겠습니까?\n\n디스크 {size}가 확보됩니다.\n{card.DisplayName} 모듈을 다시 사용하려면 재설치가 필요합니다.",
            $"{card.DisplayName} 모듈 삭제",
            MessageBoxButton.YesNo, MessageBoxImage.Warning
        );

        if (confirm != MessageBoxResult.Yes) return;

        // Only a true result triggers a reload; on false the card keeps its current state and a
        // warning is shown.
        var success = await _moduleManager.CleanupModuleAsync(card.ModuleName);

        if (success)
        {
            LocalLogger.Write(nameof(ModuleManagerViewModel), $"[ExecuteUninstall] 삭제 완료: {card.ModuleName}");

            // 삭제 후 목록을 즉시 새로고침
            await LoadAllModulesAsync(Interlocked.Increment(ref _currentViewModelVersion));
        }
        else
        {
            LocalLogger.Write(nameof(ModuleManagerViewModel), $"[ExecuteUninstall] 삭제 실패: {card.ModuleName}", LogLevel.Warn);
            // The failure message carries no detail; the module name is written only to the log.
            MessageBox.Show("모듈 삭제에 실패했습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// 모듈을 업데이트합니다.
    /// </summary>
    private async void ExecuteUpdate(ModuleCardViewModel? card)
    {
        await ExecuteInstallAsync(card, true);
    }

    /// <summary>
    /// 설치 과정을 취소합니다.
    /// </summary>
    private void ExecuteCancel(ModuleCardViewModel? vm)
    {
        // Does nothing when no install is running; the card argument only feeds the log line.
        _installCancellation?.Cancel();
        LocalLogger.Write(nameof(ModuleManagerViewModel), $"[ExecuteCancel] 취소 요청 {vm?.ModuleName}");
    }

    /// <summary>
    /// 실패한 설치를 다시 시도합니다.
    /// </summary>
    private async void ExecuteRetry(ModuleCardViewModel? card)
    {
        await ExecuteInstallAsync(card, false);
    }

    /// <summary>
    /// 모듈 폴더를 탐색기로 엽니다.
    /// </summary>
    private void ExecuteOpenDirectory(ModuleCardViewModel? card)
    {
        if (card is null) return;

        // The folder is resolved as <root>/Modules/<ModuleName>; when it does not exist the
        // command silently does nothing.
        var path = Path.Combine(SilverRootPath.GetRootPathFromRegister(), "Modules", card.ModuleName);
        if (Directory.Exists(path))
        {
            ExplorerUtil.OpenFolder(path);
        }
    }
    #endregion
}
