/*
 * Drives the main window of a WPF Prism shell: a fixed navigation menu with back and forward
 * through a region journal, a login window flow, restoring and silently renewing persisted tokens,
 * the current user's profile, notification messages and short-lived toasts. Tokens arrive from the
 * login result or from a refresh, pass through TokenStore and end in AccessToken. Setting
 * AccessToken or UserProfile re-raises the derived display properties and mirrors the session into
 * ISessionManager, while changes coming back from the manager are applied on the UI thread under
 * flags that keep the two directions from echoing each other. Startup restore, on-demand refresh
 * and the renewal loop all refresh through TryRefreshAccessTokenAsync, which holds
 * AuthTokenClient.TokenLock. ClearSessionAndProfile is the shared reset used by logout, rejected
 * fetches and a manager-side sign-out.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using LordaFen.Services;
using BrareRia.SelroNex.ViewModels;
using BrareRia.Common;
using BrareRia.Services;
using BrareRia.Views;
using Dialogs;
using SilverUtil;
using SilverUtil.Configuration;
using SilverUtil.Logging;

namespace BrareRia.ViewModels
{
    /// <summary>
    /// 主窗口 ViewModel，负责管理顶部导航、登录状态、通知消息与区域跳转。
    /// </summary>
    internal sealed partial class MainViewModel : BindableBase
    {
        /// <summary>
        /// Absolute user-info endpoint, built once when the type loads by combining the environment
        /// base with a resource path; FetchUserInfoAsync sends a GET to it.
        /// </summary>
        private static readonly string MeUri = DrareriaEnvironment.Combine(ResourceStrings.Get(-1226065786));
        /// <summary>
        /// One static client shared by every instance for the user-info request, the logout
        /// heartbeat and the avatar download.
        /// </summary>
        private static readonly HttpClient UserInfoHttpClient = new HttpClient();
        /// <summary>
        /// Each toast stays in ActiveToasts this long before RemoveToastLaterAsync queues its
        /// removal.
        /// </summary>
        private static readonly TimeSpan ToastDisplayDuration = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Renewal margin: the loop refreshes once a stored token has 5 minutes or less left, and
        /// TryRefreshAccessTokenAsync reuses a stored token only when more than 5 minutes remain.
        /// </summary>
        private static readonly TimeSpan SilentRefreshBuffer = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Wait between checks once the planned refresh time has already passed.
        /// </summary>
        private static readonly TimeSpan SilentRefreshRetryInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Assumed lifetime for a snapshot without an expiry; the renewal loop then plans its
        /// refresh 55 minutes out, 1 hour minus the 5 minute buffer.
        /// </summary>
        private static readonly TimeSpan FallbackLifetime = TimeSpan.FromHours(1);
        private readonly TokenStore _tokenStore;
        private readonly AuthTokenClient _authTokenClient;
        /// <summary>
        /// Cancels the running renewal loop; replaced by StartSilentTokenRenewal and set to null by
        /// StopSilentTokenRenewalLoop.
        /// </summary>
        private CancellationTokenSource _silentRefreshCts;
        /// <summary>
        /// Read or created through TokenStore in the constructor and replaced by a non-blank id
        /// from a login result; it feeds AppSettings, the login window and the heartbeat fallback.
        /// </summary>
        private string _deviceId;
        /// <summary>
        /// True while ApplySessionManagerState copies manager state into this view model, so
        /// PublishSessionToManager does not push those same values back.
        /// </summary>
        private bool _isSyncingWebSession;
        /// <summary>
        /// True while PublishSessionToManager is calling the manager, so
        /// OnSessionManagerSessionChanged ignores change events raised by those calls.
        /// </summary>
        private bool _isPublishingSession;
        private DelegateCommand<ToolItemViewModel> _navigateCommand;
        private DelegateCommand _goBackCommand;
        private DelegateCommand _goForwardCommand;
        private DelegateCommand _loginCommand;
        private DelegateCommand _userCardCommand;
        private DelegateCommand _logoutCommand;
        private bool _isLoggingIn;
        private bool _isFetchingUserInfo;
        private string _accessToken;
        private UserProfile _userProfile;
        private readonly IRegionManager _regionManager;
        private readonly ISessionManager _sessionManager;
        private readonly IEventSource _loginRequestSource;
        private readonly IQrLoginService _qrLoginService;
        private ObservableCollection<ToolItemViewModel> _menuBars;
        private bool _suppressMenuNavigate;
        private ToolItemViewModel _selectedMenuBar;
        private readonly ObservableCollection<MessageModel> _notificationMessages = new ObservableCollection<MessageModel>();
        private readonly ObservableCollection<LogEntry> _activeToasts = new ObservableCollection<LogEntry>();

        /// <summary>
        /// 初始化主窗口的区域管理器、通知源、导航命令与令牌存储。
        /// </summary>
        public MainViewModel(
            IRegionManager regionManager,
            ISessionManager sessionManager,
            IEventSource loginRequestSource,
            IQrLoginService qrLoginService)
        {
            _regionManager = regionManager;
            _sessionManager = sessionManager;
            _loginRequestSource = loginRequestSource;
            _qrLoginService = qrLoginService;
            InitializeMenuBars();

            // Attached here and detached only briefly inside ClearSessionAndProfile, so collection
            // changes re-raise the dependent notification property.
            NotificationMessages.CollectionChanged += OnNotificationMessagesChanged;
            _tokenStore = new TokenStore();
            _authTokenClient = new AuthTokenClient();
            // TokenStore has to exist before the device id can be read; the id, machine name, OS
            // version string and assembly version are then written to AppSettings, the same values
            // OnLogin writes again before opening the login window.
            _deviceId = _tokenStore.GetOrCreateDeviceId();
            AppSettings.SetProductName(_deviceId);
            AppSettings.SetProductCode(System.Environment.MachineName);
            AppSettings.SetInstallPath(System.Environment.OSVersion?.VersionString);
            AppSettings.AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            AppSettings.SetEnabled(true);

            NavigateCommand = new DelegateCommand<ToolItemViewModel>(Navigate);
            GoBackCommand = new DelegateCommand(OnGoBack);
            GoForwardCommand = new DelegateCommand(OnGoForward);
            UserCardCommand = new DelegateCommand(OnUserCard);
            // ObservesProperty makes each command re-evaluate its CanExecute when the observed
            // property's change notification is raised.
            LoginCommand = new DelegateCommand(OnLogin, CanLogin).ObservesProperty(() => IsLoggingIn);
            LogoutCommand = new DelegateCommand(OnLogout, CanLogout).ObservesProperty(() => IsLoggedIn);

            // Both dependencies may be null; without them external login requests and session sync
            // are simply not wired.
            if (_loginRequestSource != null)
            {
                _loginRequestSource.Subscribe(OnLoginRequested);
            }

            if (_sessionManager != null)
            {
                _sessionManager.SessionChanged += OnSessionManagerSessionChanged;
            }

            DrareriaSessionEvents.LoginExpiredDetected += OnSharedLoginExpired;
            // Registers OnSelroNexReady so deferred work is queued once that window reports ready.
            SelroNexWindowViewModel.AddReadyCallback(OnSelroNexReady);
            // Startup restore runs fire-and-forget as the last step, after the commands and
            // handlers exist, because it assigns AccessToken, which publishes to the session
            // manager; its exceptions are caught inside InitializeAsync.
            _ = InitializeAsync();
        }

        public DelegateCommand<ToolItemViewModel> NavigateCommand
        {
            get { return _navigateCommand; }
            private set { _navigateCommand = value; }
        }

        public DelegateCommand GoBackCommand
        {
            get { return _goBackCommand; }
            private set { _goBackCommand = value; }
        }

        public DelegateCommand GoForwardCommand
        {
            get { return _goForwardCommand; }
            private set { _goForwardCommand = value; }
        }

        public DelegateCommand LoginCommand
        {
            get { return _loginCommand; }
            private set { _loginCommand = value; }
        }

        public DelegateCommand UserCardCommand
        {
            get { return _userCardCommand; }
            private set { _userCardCommand = value; }
        }

        public DelegateCommand LogoutCommand
        {
            get { return _logoutCommand; }
            private set { _logoutCommand = value; }
        }

        public bool IsLoggingIn
        {
            get { return _isLoggingIn; }
            private set
            {
                // A real change also raises one more dependent property name, the same one raised
                // by IsFetchingUserInfo.
                if (SetProperty(ref _isLoggingIn, value, ResourceStrings.Get(-1226060615)))
                {
                    RaisePropertyChanged(ResourceStrings.Get(-1226160442));
                }
            }
        }

        public bool IsFetchingUserInfo
        {
            get { return _isFetchingUserInfo; }
            private set
            {
                if (SetProperty(ref _isFetchingUserInfo, value, ResourceStrings.Get(-1226060633)))
                {
                    RaisePropertyChanged(ResourceStrings.Get(-1226160442));
                }
            }
        }

        public string AccessToken
        {
            get { return _accessToken; }
            private set
            {
                // Only a real change re-raises the login display properties and publishes the
                // session; assigning the current value does nothing.
                if (SetProperty(ref _accessToken, value, ResourceStrings.Get(-1226118034)))
                {
                    RaiseLoginStateProperties();
                }
            }
        }

        public UserProfile UserProfile
        {
            get { return _userProfile; }
            private set
            {
                // Because IsLoggedIn needs both values, setting the token before the profile first
                // publishes a cleared session, and the later profile assignment publishes the
                // logged-in one.
                if (SetProperty(ref _userProfile, value, ResourceStrings.Get(-1226060594)))
                {
                    RaiseLoginStateProperties();
                }
            }
        }

        public ObservableCollection<MessageModel> NotificationMessages
        {
            get { return _notificationMessages; }
        }

        public ObservableCollection<LogEntry> ActiveToasts
        {
            get { return _activeToasts; }
        }

        public bool IsLoggedIn
        {
            // A restored token alone still reads as logged out until FetchUserInfoAsync assigns
            // UserProfile.
            get { return !string.IsNullOrWhiteSpace(AccessToken) && UserProfile != null; }
        }

        public string UserTitle
        {
            get
            {
                if (!IsLoggedIn)
                {
                    return ResourceStrings.Get(-1226060548);
                }

                // Only reached when logged in, so the fallback covers a profile whose nickname is
                // null.
                return UserProfile?.Nickname ?? ResourceStrings.Get(-1226060561);
            }
        }

        public string UserSubtitle
        {
            get
            {
                if (!IsLoggedIn)
                {
                    return ResourceStrings.Get(-1226060574);
                }

                // Shown points are permanent plus temporary points, with 0 for a missing profile;
                // Points 120 and TempPoints 30 give 150, formatted together with the rank.
                var points = UserProfile?.Points ?? 0;
                points += UserProfile?.TempPoints ?? 0;
                var rank = UserProfile?.GetRank() ?? 0;
                return string.Format(ResourceStrings.Get(-1226060781), points, rank);
            }
        }

        public string UserActionText
        {
            get
            {
                if (!IsLoggedIn)
                {
                    return ResourceStrings.Get(-1226060752);
                }

                return ResourceStrings.Get(-1226048230);
            }
        }

        public string AvatarUri
        {
            get
            {
                if (!IsLoggedIn)
                {
                    return null;
                }

                // Null while logged out, otherwise the avatar URL as received from the user-info
                // response.
                return UserProfile?.Avatar;
            }
        }

        public bool HasNotifications
        {
            get { return NotificationMessages != null && NotificationMessages.Count > 0; }
        }

        public bool IsBusy
        {
            get { return IsLoggingIn || IsFetchingUserInfo; }
        }

        public ObservableCollection<ToolItemViewModel> MenuBars
        {
            get { return _menuBars; }
            private set { _menuBars = value; }
        }

        /// <summary>
        /// While true, Navigate ignores menu commands; the setter raises no change notification.
        /// </summary>
        public bool SuppressMenuNavigate
        {
            get { return _suppressMenuNavigate; }
            set { _suppressMenuNavigate = value; }
        }

        public ToolItemViewModel SelectedMenuBar
        {
            get { return _selectedMenuBar; }
            // Changing the selection only raises a change; navigation happens through
            // NavigateCommand.
            set { SetProperty(ref _selectedMenuBar, value, ResourceStrings.Get(-1226060767)); }
        }

        private void InitializeMenuBars()
        {
            // Appends four fixed entries; NameSpace is the view name that Navigate passes to
            // RequestNavigate, while Icon and Title are display values from resources.
            if (_menuBars == null)
            {
                MenuBars = new ObservableCollection<ToolItemViewModel>();
            }

            _menuBars.Add(new ToolItemViewModel { Icon = ResourceStrings.Get(-1226060725), NameSpace = ResourceStrings.Get(-1226060736), Title = ResourceStrings.Get(-1226169450) });
            _menuBars.Add(new ToolItemViewModel { Icon = ResourceStrings.Get(-1226157894), NameSpace = ResourceStrings.Get(-1226127799), Title = ResourceStrings.Get(-1226060688) });
            _menuBars.Add(new ToolItemViewModel { Icon = ResourceStrings.Get(-1226060703), NameSpace = ResourceStrings.Get(-1226049049), Title = ResourceStrings.Get(-1226060396) });
            _menuBars.Add(new ToolItemViewModel { Icon = ResourceStrings.Get(-1226157948), NameSpace = ResourceStrings.Get(-1226067094), Title = ResourceStrings.Get(-1226164820) });
        }

        private async void OnSelroNexReady()
        {
            // The callback is async void; RunDeferredDispatch is queued at ApplicationIdle
            // priority, so it runs only after the dispatcher has handled its higher-priority
            // pending work.
            await Application.Current.Dispatcher.InvokeAsync(RunDeferredDispatch, DispatcherPriority.ApplicationIdle);
        }

        private void OnGoForward()
        {
            // The journal is stored by OnNavigationCompleted after a successful navigation; while
            // it is null, or at either end of the history, the command does nothing.
            if (NavigationState.navigationJournal != null && NavigationState.navigationJournal.CanGoForward)
            {
                NavigationState.navigationJournal.GoForward();
            }
        }

        private void OnGoBack()
        {
            if (NavigationState.navigationJournal != null && NavigationState.navigationJournal.CanGoBack)
            {
                NavigationState.navigationJournal.GoBack();
            }
        }

        /// <summary>
        /// 导航到指定菜单并切换 Prism 区域里活动的页面。
        /// </summary>
        private void Navigate(ToolItemViewModel navItem)
        {
            // Items that are null or carry no view name are ignored.
            if (navItem == null || string.IsNullOrEmpty(navItem.NameSpace))
            {
                return;
            }

            if (SuppressMenuNavigate)
            {
                return;
            }

            // Navigates the primary region to the item's view name; OnMenuNavigated receives both
            // the item and the navigation result.
            _regionManager.Regions[NavigationState.PrimaryRegionKey].RequestNavigate(
                navItem.NameSpace,
                result => OnMenuNavigated(navItem, result));
        }

        /// <summary>
        /// 处理用户卡片点击：已登录则进入个人与客户端页，未登录则先触发认证流程。
        /// </summary>
        private void OnUserCard()
        {
            LogUi(string.Format(ResourceStrings.Get(-1226060881), IsLoggedIn, UserProfile != null),
                LogLevel.Info);
            if (IsLoggedIn && UserProfile != null)
            {
                // Checked before indexing Regions, so a missing primary region ends in an error
                // toast rather than reaching the indexer.
                if (!_regionManager.Regions.ContainsRegionWithName(NavigationState.PrimaryRegionKey))
                {
                    AddToast(ResourceStrings.Get(-1226060805), MessageLevel.Error);
                    LogUi(ResourceStrings.Get(-1226061040), LogLevel.Info);
                    return;
                }

                var region = _regionManager.Regions[NavigationState.PrimaryRegionKey];
                var parameters = CreateNavigationParameters();
                LogUi(
                    string.Format(ResourceStrings.Get(-1226060967), UserProfile != null, NotificationMessages.Count),
                    LogLevel.Info);
                // Opens the profile view with the current profile, a copy of the messages and the
                // login and logout commands; OnNavigationCompleted stores the journal on success.
                region.RequestNavigate(
                    ResourceStrings.Get(-1226060657),
                    OnNavigationCompleted,
                    parameters);
            }
            else
            {
                // A card click while logged out starts the login flow directly.
                OnLogin();
            }
        }

        /// <summary>
        /// 启动时从持久化存储恢复会话：access token 仍有效则直接使用，否则用 refresh token 静默刷新。
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                LogUi(ResourceStrings.Get(-1226061418), LogLevel.Debug);

                // --- 1. 从持久化存储中恢复启动会话快照 ---
                var session = _tokenStore.LoadTokens();
                // Parsed as session == null || (both tokens blank): with nothing to restore, the
                // method returns and clears nothing.
                if (session == null || string.IsNullOrWhiteSpace(session.RefreshToken) && string.IsNullOrWhiteSpace(session.AccessToken))
                {
                    LogUi(ResourceStrings.Get(-1226061392), LogLevel.Info);
                    return;
                }

                // --- 2. 没有 refresh token 的残缺快照无法续期，直接清理。
                if (string.IsNullOrWhiteSpace(session.RefreshToken))
                {
                    // An access token without a refresh token cannot be renewed, so the stored
                    // snapshot is cleared instead of used.
                    LogUi(ResourceStrings.Get(-1226061320), LogLevel.Info);
                    _tokenStore.ClearTokens();
                    return;
                }

                LogUi(
                    string.Format(
                        ResourceStrings.Get(-1226061474),
                        !string.IsNullOrWhiteSpace(session.AccessToken),
                        !string.IsNullOrWhiteSpace(session.RefreshToken),
                        session.ExpiresAtUtc?.ToString(ResourceStrings.Get(-1226100585)) ?? ResourceStrings.Get(-1226100593),
                        MaskDiagnosticValue(session.DeviceId)),
                    LogLevel.Debug);

                if (string.IsNullOrWhiteSpace(session.DeviceId))
                {
                    // A blank stored device id is replaced by the store's id, which the refresh
                    // below then sends.
                    session.DeviceId = _tokenStore.GetOrCreateDeviceId();
                }

                AppSettings.SetProductName(session.DeviceId);

                // --- 3. 如果 access token 尚在有效期内，则直接复用它。
                if (!string.IsNullOrWhiteSpace(session.AccessToken)
                    && (!session.ExpiresAtUtc.HasValue || session.ExpiresAtUtc.Value > DateTimeOffset.UtcNow))
                {
                    // A missing expiry counts as still valid here, unlike in GetAuthTokenAsync; a
                    // token expiring in one minute is reused, and the renewal loop then refreshes
                    // it after a 30 second wait.
                    LogUi(ResourceStrings.Get(-1226061124) + MaskDiagnosticValue(session.AccessToken), LogLevel.Info);
                    AccessToken = session.AccessToken;
                    // Renewal is started even when the profile fetch fails; the loop exits by
                    // itself once the store no longer holds a refresh token.
                    await FetchUserInfoAsync(true).ConfigureAwait(true);
                    StartSilentTokenRenewal();
                    return;
                }

                // --- 4. 否则刷新令牌 ---
                LogUi(
                    ResourceStrings.Get(-1226061116) + MaskDiagnosticValue(session.RefreshToken) + ResourceStrings.Get(-1226096771) + MaskDiagnosticValue(session.DeviceId),
                    LogLevel.Info);

                // A null result leaves the stored snapshot in place and the user logged out.
                var restored = await TryRefreshAccessTokenAsync(session.RefreshToken, session.DeviceId).ConfigureAwait(true);
                if (restored == null || string.IsNullOrWhiteSpace(restored.AccessToken))
                {
                    LogUi(ResourceStrings.Get(-1226061232), LogLevel.Info);
                    return;
                }

                LogUi(
                    ResourceStrings.Get(-1226061304) + MaskDiagnosticValue(restored.AccessToken) + ResourceStrings.Get(-1226096788)
                    + (restored.ExpiresAtUtc?.ToString(ResourceStrings.Get(-1226100585)) ?? ResourceStrings.Get(-1226100593)),
                    LogLevel.Info);
                // TryRefreshAccessTokenAsync has already assigned this token, so this assignment
                // raises nothing and publishes nothing.
                AccessToken = restored.AccessToken;
                await FetchUserInfoAsync(true).ConfigureAwait(true);
                StartSilentTokenRenewal();
            }
            catch
            {
                // Any exception ends startup restore with only a log line; no toast is shown and
                // stored tokens stay in place.
                LogUi(ResourceStrings.Get(-1226061213), LogLevel.Info);
            }
        }

        /// <summary>
        /// 获取可用的令牌：本地 access token 仍有效则直接返回，否则用 refresh token 刷新。
        /// </summary>
        private async Task<AuthTokenSnapshot> GetAuthTokenAsync()
        {
            // Used by FetchUserInfoAsync when the server reports code 20001.
            var session = _tokenStore.LoadTokens();
            if (session == null)
            {
                LogUi(ResourceStrings.Get(-1226048645), LogLevel.Info);
                return null;
            }

            if (!string.IsNullOrWhiteSpace(session.AccessToken)
                && session.ExpiresAtUtc.HasValue
                && session.ExpiresAtUtc.Value > DateTimeOffset.UtcNow)
            {
                // A stored token counts as usable here only with a known future expiry; the
                // in-memory token is filled only when blank, so a differing one already held is
                // not overwritten.
                if (string.IsNullOrWhiteSpace(AccessToken))
                {
                    AccessToken = session.AccessToken;
                }

                LogUi(ResourceStrings.Get(-1226048368) + MaskDiagnosticValue(session.AccessToken), LogLevel.Info);
                return session;
            }

            if (string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                LogUi(ResourceStrings.Get(-1226048296), LogLevel.Info);
                return null;
            }

            LogUi(
                ResourceStrings.Get(-1226048280) + MaskDiagnosticValue(session.RefreshToken) + ResourceStrings.Get(-1226096771) + MaskDiagnosticValue(session.DeviceId),
                LogLevel.Info);
            // Null means neither a valid token nor a refresh token is stored, or the refresh
            // failed.
            return await TryRefreshAccessTokenAsync(session.RefreshToken, session.DeviceId).ConfigureAwait(true);
        }

        /// <summary>
        /// 刷新令牌，并同步保存到持久化会话。
        /// 使用进程内串行化确保同一时刻只有一个刷新请求飞行中。
        /// </summary>
        private async Task<AuthTokenSnapshot> TryRefreshAccessTokenAsync(string refreshToken, string deviceId)
        {
            // Every refresh waits on the shared AuthTokenClient.TokenLock; the wait cannot be
            // cancelled, and the lock is released in finally on every path.
            await AuthTokenClient.TokenLock.WaitAsync().ConfigureAwait(true);
            try
            {
                // The store is re-read after taking the lock: if a refresh that finished while
                // this call waited left a token with more than 5 minutes to run, it is reused and
                // no request is sent. A token with 3 minutes left is refreshed anyway.
                var current = _tokenStore.LoadTokens();
                if (current != null
                    && !string.IsNullOrWhiteSpace(current.AccessToken)
                    && current.ExpiresAtUtc.HasValue
                    && current.ExpiresAtUtc.Value > DateTimeOffset.UtcNow + SilentRefreshBuffer)
                {
                    LogUi(string.Format(ResourceStrings.Get(-1226050300), current.ExpiresAtUtc), LogLevel.Info);
                    AccessToken = current.AccessToken;
                    return current;
                }

                LogUi(
                    ResourceStrings.Get(-1226050201) + MaskDiagnosticValue(refreshToken) + ResourceStrings.Get(-1226096771) + MaskDiagnosticValue(deviceId),
                    LogLevel.Info);
                // Sends the refresh token and device id passed in by the caller, not the values of
                // the re-read snapshot.
                var response = await _authTokenClient.RequestTokenAsync(refreshToken, deviceId).ConfigureAwait(true);
                if (response != null && !string.IsNullOrWhiteSpace(response.AccessToken))
                {
                    // Only a response with a non-blank access token is applied and persisted;
                    // anything else falls through to the null return.
                    AccessToken = response.AccessToken;
                    _tokenStore.SaveTokens(response);
                    LogUi(
                        ResourceStrings.Get(-1226049868) + MaskDiagnosticValue(response.AccessToken)
                        + ResourceStrings.Get(-1226096819) + MaskDiagnosticValue(response.RefreshToken)
                        + ResourceStrings.Get(-1226096788)
                        + (response.ExpiresAtUtc?.ToString(ResourceStrings.Get(-1226100585)) ?? ResourceStrings.Get(-1226100593)),
                        LogLevel.Info);
                    return response;
                }

                LogUi(ResourceStrings.Get(-1226049851), LogLevel.Info);
            }
            catch
            {
                // Exceptions from the store or the request are logged and turn into a null result,
                // just like a rejected refresh.
                LogUi(ResourceStrings.Get(-1226050033), LogLevel.Info);
            }
            finally
            {
                AuthTokenClient.TokenLock.Release();
            }

            return null;
        }

        private void SaveSession(string accessToken, string refreshToken, DateTimeOffset? expiresAtUtc, string deviceId)
        {
            // Builds a snapshot from separate values and persists it through the same SaveTokens
            // used after a refresh; every value is masked in the log.
            var snapshot = new AuthTokenSnapshot
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAtUtc = expiresAtUtc,
                DeviceId = deviceId
            };
            LogUi(
                string.Concat(
                    ResourceStrings.Get(-1226060415),
                    MaskDiagnosticValue(accessToken),
                    ResourceStrings.Get(-1226096819),
                    MaskDiagnosticValue(refreshToken),
                    ResourceStrings.Get(-1226096788),
                    expiresAtUtc?.ToString(ResourceStrings.Get(-1226100585)) ?? ResourceStrings.Get(-1226100593),
                    ResourceStrings.Get(-1226096771),
                    MaskDiagnosticValue(deviceId)),
                LogLevel.Info);
            _tokenStore.SaveTokens(snapshot);
        }

        private void StartSilentTokenRenewal()
        {
            LogUi(ResourceStrings.Get(-1226060382), LogLevel.Debug);
            // Stopping first means a restart cancels the previous loop, so repeated logins or
            // restores keep only the loop tracked by this field.
            StopSilentTokenRenewalLoop();
            _silentRefreshCts = new CancellationTokenSource();
            _ = RunTokenRenewalLoopAsync(_silentRefreshCts.Token);
        }

        private void StopSilentTokenRenewalLoop()
        {
            try
            {
                var cts = _silentRefreshCts;
                if (cts != null)
                {
                    // Cancel comes before Dispose so the loop's pending delay ends;
                    // SilentSleepAsync swallows that cancellation, and the loop then sees
                    // IsCancellationRequested and returns.
                    cts.Cancel();
                    cts.Dispose();
                    _silentRefreshCts = null;
                }
            }
            catch (ObjectDisposedException)
            {
                // A source that was already disposed is simply dropped.
                _silentRefreshCts = null;
            }
        }

        /// <summary>
        /// 定时静默续期 access token：在 (过期时间 - buffer) 时刻触发刷新；
        /// 剩余时间已不足 buffer 时按 30 秒间隔等待后再检查。
        /// </summary>
        private async Task RunTokenRenewalLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The store is read on the thread pool, and ConfigureAwait(true) brings the loop
                // back to the captured context before it touches AccessToken.
                var snapshot = await Task.Run(() => _tokenStore.LoadTokens(), cancellationToken).ConfigureAwait(true);
                if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.RefreshToken))
                {
                    LogUi(ResourceStrings.Get(-1226049958), LogLevel.Debug);
                    return;
                }

                var now = DateTimeOffset.UtcNow;
                // Worked case: a token expiring at now plus 60 minutes gives refreshAt at now plus
                // 55 minutes and a 55 minute sleep; a token expiring in 3 minutes gives a
                // refreshAt already past, so the loop sleeps 30 seconds and then refreshes.
                var expiresAt = snapshot.ExpiresAtUtc ?? now + FallbackLifetime;
                var refreshAt = expiresAt - SilentRefreshBuffer;

                if (refreshAt <= now)
                {
                    if (expiresAt > now + SilentRefreshBuffer)
                    {
                        LogUi(ResourceStrings.Get(-1226049950), LogLevel.Debug);
                        continue;
                    }

                    LogUi(string.Format(ResourceStrings.Get(-1226049581), 30), LogLevel.Debug);
                    await SilentSleepAsync(SilentRefreshRetryInterval, cancellationToken).ConfigureAwait(true);
                }
                else
                {
                    var delay = refreshAt - now;
                    LogUi(string.Format(ResourceStrings.Get(-1226049785), delay.TotalMinutes), LogLevel.Debug);
                    await SilentSleepAsync(delay, cancellationToken).ConfigureAwait(true);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Read again after sleeping because a login, logout or another refresh may have
                // changed the store in the meantime.
                var latest = await Task.Run(() => _tokenStore.LoadTokens(), cancellationToken).ConfigureAwait(true);
                if (latest == null || string.IsNullOrWhiteSpace(latest.RefreshToken))
                {
                    LogUi(ResourceStrings.Get(-1226049720), LogLevel.Debug);
                    return;
                }

                // If the stored token now has more than 5 minutes left, another path already
                // renewed it, and the loop reschedules without sending a request.
                if ((latest.ExpiresAtUtc ?? DateTimeOffset.UtcNow + FallbackLifetime) > DateTimeOffset.UtcNow + SilentRefreshBuffer)
                {
                    LogUi(ResourceStrings.Get(-1226061691), LogLevel.Debug);
                    continue;
                }

                LogUi(ResourceStrings.Get(-1226061630), LogLevel.Debug);
                // A failed refresh ends the loop; only a later StartSilentTokenRenewal starts it
                // again.
                var refreshed = await TryRefreshAccessTokenAsync(latest.RefreshToken, latest.DeviceId).ConfigureAwait(true);
                if (refreshed != null && !string.IsNullOrWhiteSpace(refreshed.AccessToken))
                {
                    AccessToken = refreshed.AccessToken;
                    LogUi(string.Format(ResourceStrings.Get(-1226061802), refreshed.ExpiresAtUtc), LogLevel.Debug);
                }
                else
                {
                    LogUi(ResourceStrings.Get(-1226061790), LogLevel.Debug);
                    return;
                }
            }
        }

        /// <summary>
        /// 在指定 CancellationToken 下执行一次 Task.Delay，遇到取消时静默结束而不抛出异常。
        /// </summary>
        private static async Task SilentSleepAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation ends the wait early and returns normally, so callers must check the
                // token themselves afterwards.
                await Task.Delay(delay, cancellationToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// 校验登录请求是否合法，仅在当前没有在进行登录流程时允许。
        /// </summary>
        private bool CanLogin() => !IsLoggingIn;

        /// <summary>
        /// 校验登出请求是否合法，仅在已登录时允许。
        /// </summary>
        private bool CanLogout() => IsLoggedIn;

        /// <summary>
        /// 处理登录请求：若已登录则先确认并清理会话，再弹出扫码登录窗口。
        /// </summary>
        private async void OnLogin()
        {
            // The IsLoggingIn re-check also covers callers that bypass CanLogin, such as
            // OnUserCard and OnLoginRequested.
            LogUi(string.Format(ResourceStrings.Get(-1226048468), IsLoggingIn, IsLoggedIn),
                LogLevel.Info);
            if (IsLoggingIn)
            {
                LogUi(ResourceStrings.Get(-1226048404), LogLevel.Info);
                return;
            }

            if (IsLoggedIn)
            {
                LogUi(ResourceStrings.Get(-1226048093), LogLevel.Info);
                // Logging in while already logged in needs confirmation; declining keeps the
                // current session, accepting clears it before the window opens.
                if (!MessageDialog.ShowMessage(ResourceStrings.Get(-1226048230), ResourceStrings.Get(-1226048245), MessageKind.Question, DialogAction.YesNo, null, null, null))
                {
                    LogUi(ResourceStrings.Get(-1226048170), LogLevel.Info);
                    return;
                }

                ClearSessionAndProfile();
                LogUi(ResourceStrings.Get(-1226047864), LogLevel.Info);
            }

            // AppSettings is rewritten before the window is built, because the window reads the
            // product code, install path and version back from it.
            AppSettings.SetProductName(_deviceId);
            AppSettings.SetProductCode(System.Environment.MachineName);
            AppSettings.SetInstallPath(System.Environment.OSVersion?.VersionString);
            AppSettings.AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            AppSettings.SetEnabled(true);

            var loginWindow = new QrLoginWindow(_qrLoginService, _deviceId, AppSettings.GetProductCode(), AppSettings.GetInstallPath(), AppSettings.AppVersion, true);
            if (Application.Current?.MainWindow != null)
            {
                loginWindow.Owner = Application.Current.MainWindow;
            }

            // Any result but an explicit true, including closing the window, counts as cancelled
            // and leaves the state untouched.
            if (loginWindow.ShowDialog() != true)
            {
                LogUi(ResourceStrings.Get(-1226047799), LogLevel.Info);
                return;
            }

            // IsLoggingIn is raised only after the dialog returns, and it covers result handling
            // and the profile fetch; finally clears it on every path.
            IsLoggingIn = true;
            LogUi(ResourceStrings.Get(-1226047970), LogLevel.Info);
            try
            {
                var loginResult = loginWindow.GetLoginResult();
                if (loginResult == null)
                {
                    LogUi(ResourceStrings.Get(-1226047945), LogLevel.Info);
                    return;
                }

                await HandleLoginResultAsync(loginResult).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                LogUi(ResourceStrings.Get(-1226047799), LogLevel.Info);
            }
            catch (Exception ex)
            {
                LogUi(string.Format(ResourceStrings.Get(-1226047927), ex), LogLevel.Info);
                // Unexpected failures are shown in a modal error box with the exception message.
                MessageBox.Show(ResourceStrings.Get(-1226047588) + ex.Message, ResourceStrings.Get(-1226047615), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsLoggingIn = false;
                LogUi(ResourceStrings.Get(-1226047566), LogLevel.Info);
            }
        }

        private async Task HandleLoginResultAsync(AuthSession loginResult)
        {
            if (!loginResult.IsSucceeded())
            {
                // The reason is the error message, or the error code when the message is blank; it
                // is shown both as a toast and in a modal box.
                var reason = string.IsNullOrWhiteSpace(loginResult.GetErrorMessage())
                    ? loginResult.GetErrorCode()
                    : loginResult.GetErrorMessage();
                LogUi(ResourceStrings.Get(-1226050895) + reason, LogLevel.Info);
                AddToast(ResourceStrings.Get(-1226050869) + reason, MessageLevel.Error);
                MessageBox.Show(ResourceStrings.Get(-1226050869) + reason, ResourceStrings.Get(-1226051139), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            LogUi(ResourceStrings.Get(-1226051380), LogLevel.Info);
            // A result without a refresh token is rejected and any local session cleared, since
            // restore and renewal both depend on a refresh token.
            if (string.IsNullOrWhiteSpace(loginResult.GetRefreshToken()))
            {
                LogUi(ResourceStrings.Get(-1226051581), LogLevel.Info);
                AddToast(ResourceStrings.Get(-1226051466), MessageLevel.Error);
                MessageBox.Show(ResourceStrings.Get(-1226051466), ResourceStrings.Get(-1226051139), MessageBoxButton.OK, MessageBoxImage.Error);
                ClearSessionAndProfile();
                return;
            }

            AccessToken = loginResult.GetAccessToken();
            if (!string.IsNullOrWhiteSpace(loginResult.GetDeviceId()))
            {
                // A device id from the login result replaces the local one for AppSettings and for
                // the session saved below.
                _deviceId = loginResult.GetDeviceId();
                AppSettings.SetProductName(_deviceId);
            }

            // Saved before the access-token check, so a result that carries only a refresh token
            // is still persisted, and InitializeAsync can refresh it on the next start.
            SaveSession(loginResult.GetAccessToken(), loginResult.GetRefreshToken(), loginResult.ExpiresAt, _deviceId);
            if (string.IsNullOrWhiteSpace(AccessToken))
            {
                LogUi(ResourceStrings.Get(-1226051291), LogLevel.Info);
                AddToast(ResourceStrings.Get(-1226050918), MessageLevel.Info);
                return;
            }

            LogUi(ResourceStrings.Get(-1226051154), LogLevel.Info);
            await FetchUserInfoAsync(true).ConfigureAwait(true);
            LogUi(ResourceStrings.Get(-1226051087), LogLevel.Info);
            // Renewal starts after the profile fetch whether or not that fetch succeeded.
            StartSilentTokenRenewal();
        }

        /// <summary>
        /// 执行登出流程：确认后通知服务端、清理本地会话与共享会话。
        /// </summary>
        private async void OnLogout()
        {
            LogUi(string.Format(ResourceStrings.Get(-1226047501), IsLoggedIn), LogLevel.Info);
            if (!IsLoggedIn)
            {
                LogUi(ResourceStrings.Get(-1226047737), LogLevel.Info);
                return;
            }

            // The prompt lives here; PerformLogout itself asks nothing, so internal callers log
            // out without confirmation.
            if (!MessageDialog.ShowMessage(ResourceStrings.Get(-1226047668), ResourceStrings.Get(-1226047619), MessageKind.Question, DialogAction.YesNo, null, null, null))
            {
                LogUi(ResourceStrings.Get(-1226047648), LogLevel.Info);
                return;
            }

            PerformLogout();
            LogUi(ResourceStrings.Get(-1226051399), LogLevel.Info);
        }

        internal void PerformLogout()
        {
            // Started before ClearSessionAndProfile: the heartbeat's synchronous part reads the
            // stored refresh token and device id before the store is cleared. It runs
            // fire-and-forget and its result is ignored.
            _ = SendLogoutHeartbeatAsync();
            ClearSessionAndProfile();
            try
            {
                // Manager errors are ignored so the local logout still finishes with its toast and
                // view refresh.
                _sessionManager?.ClearSession();
            }
            catch
            {
            }

            AddToast(ResourceStrings.Get(-1226060292), MessageLevel.Info);
            RefreshUserProfileView();
        }

        private async Task SendLogoutHeartbeatAsync()
        {
            try
            {
                // With nothing stored, an empty snapshot is used, so only the in-memory device id
                // can be sent.
                var snapshot = _tokenStore.LoadTokens() ?? new AuthTokenSnapshot();
                var url = DrareriaEnvironment.Combine(ResourceStrings.Get(-1226050112));
                var deviceId = snapshot.DeviceId ?? _deviceId;
                var query = string.Empty;
                // Up to two escaped parameters are joined: the device id first, then the refresh
                // token, with the separator added only when a parameter precedes it; the query
                // prefix is appended only when at least one parameter exists.
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    query = query + ResourceStrings.Get(-1226050072) + Uri.EscapeDataString(deviceId);
                }

                if (!string.IsNullOrWhiteSpace(snapshot.RefreshToken))
                {
                    query = query + (query.Length > 0 ? ResourceStrings.Get(-1226170798) : string.Empty) + ResourceStrings.Get(-1226050280) + Uri.EscapeDataString(snapshot.RefreshToken);
                }

                if (query.Length > 0)
                {
                    url = url + ResourceStrings.Get(-1226174497) + query;
                }

                // The request is limited to 5000 ms; the response is disposed unread, and every
                // failure is ignored.
                using (var cts = new CancellationTokenSource(5000))
                using (await UserInfoHttpClient.GetAsync(url, cts.Token).ConfigureAwait(false))
                {
                }
            }
            catch
            {
            }
        }

        internal void AttachAuthorizationHeader(HttpRequestMessage request)
        {
            // A null request is an argument error, while a blank token just leaves the request
            // without an Authorization header.
            if (request == null)
            {
                throw new ArgumentNullException(ResourceStrings.Get(-1226060309));
            }

            if (!string.IsNullOrWhiteSpace(AccessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(ResourceStrings.Get(-1226153142), AccessToken);
            }
        }

        /// <summary>
        /// 拉取当前用户信息；令牌失效时可选择先刷新令牌再重试一次。
        /// </summary>
        private async Task FetchUserInfoAsync(bool allowTokenRefresh)
        {
            LogUi(ResourceStrings.Get(-1226050822), LogLevel.Info);
            // Without a token nothing is fetched, and IsFetchingUserInfo stays unchanged.
            if (string.IsNullOrWhiteSpace(AccessToken))
            {
                LogUi(ResourceStrings.Get(-1226051047), LogLevel.Info);
                return;
            }

            IsFetchingUserInfo = true;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, MeUri))
                {
                    LogUi(ResourceStrings.Get(-1226050981), LogLevel.Info);
                    AttachAuthorizationHeader(request);
                    using (var response = await UserInfoHttpClient.SendAsync(request).ConfigureAwait(true))
                    {
                        LogUi(string.Format(ResourceStrings.Get(-1226050660), (int)response.StatusCode, response.ReasonPhrase), LogLevel.Info);
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
                        // A non-success status becomes an exception that the outer catch reports
                        // as an error toast; the session is kept.
                        if (!response.IsSuccessStatusCode)
                        {
                            LogUi(ResourceStrings.Get(-1226050647), LogLevel.Info);
                            throw new InvalidOperationException(string.Format(ResourceStrings.Get(-1226050582), response.StatusCode));
                        }

                        var json = JObject.Parse(body);
                        var code = json.Value<int?>(ResourceStrings.Get(-1226164381));
                        var success = json.Value<bool?>(ResourceStrings.Get(-1226123354));

                        // Code 20001 gets one refresh-and-retry: the nested call passes false, so
                        // a second 20001 falls through to the warning toast and
                        // ClearSessionAndProfile.
                        if (code.GetValueOrDefault() == 20001)
                        {
                            if (allowTokenRefresh)
                            {
                                LogUi(ResourceStrings.Get(-1226050801), LogLevel.Info);
                                var refreshed = await GetAuthTokenAsync().ConfigureAwait(true);
                                if (refreshed != null && !string.IsNullOrWhiteSpace(refreshed.AccessToken))
                                {
                                    await FetchUserInfoAsync(false).ConfigureAwait(true);
                                    return;
                                }
                            }

                            // Reached when refresh is not allowed or yields no token.
                            AddToast(ResourceStrings.Get(-1226050692), MessageLevel.Warning);
                            ClearSessionAndProfile();
                            return;
                        }

                        // Success needs a code of 10000 or 0 and a true success flag. A missing
                        // code fails: GetValueOrDefault gives 0, which is not 10000, and the
                        // lifted comparison code == 0 is false for null.
                        if ((code.GetValueOrDefault() == 10000 || code == 0) && success.GetValueOrDefault())
                        {
                            // The profile object sits two levels down; absent numeric and boolean
                            // fields become 0 and false, and absent strings stay null.
                            var data = json[ResourceStrings.Get(-1226151058)]?[ResourceStrings.Get(-1226065961)] as JObject;
                            if (data != null)
                            {
                                var profile = new UserProfile();
                                profile.SetTitle(data.Value<string>(ResourceStrings.Get(-1226065977)));
                                profile.Nickname = data.Value<string>(ResourceStrings.Get(-1226177770));
                                profile.Avatar = data.Value<string>(ResourceStrings.Get(-1226173142));
                                profile.SetVerified(data.Value<bool?>(ResourceStrings.Get(-1226066093)).GetValueOrDefault());
                                profile.SetBio(data.Value<string>(ResourceStrings.Get(-1226066112)));
                                profile.Points = data.Value<int?>(ResourceStrings.Get(-1226165971)).GetValueOrDefault();
                                profile.TempPoints = data.Value<int?>(ResourceStrings.Get(-1226065938)).GetValueOrDefault();
                                profile.SetLevel(data.Value<int?>(ResourceStrings.Get(-1226088666)).GetValueOrDefault());
                                profile.SetRank(data.Value<int?>(ResourceStrings.Get(-1226066148)).GetValueOrDefault());
                                profile.SetStreak(data.Value<int?>(ResourceStrings.Get(-1226066168)).GetValueOrDefault());
                                profile.SetMuted(data.Value<bool?>(ResourceStrings.Get(-1226066125)).GetValueOrDefault());
                                profile.SetHidden(data.Value<bool?>(ResourceStrings.Get(-1226066142)).GetValueOrDefault());
                                // The profile is assigned before the avatar download, so
                                // IsLoggedIn and the session publish happen first; the image bytes
                                // reach the manager afterwards.
                                UserProfile = profile;
                                await DownloadAvatarAsync(UserProfile?.Avatar).ConfigureAwait(true);
                            }

                            // Notifications, the welcome toast and the profile view refresh run
                            // even when the profile object is absent.
                            ApplyNotifications(json[ResourceStrings.Get(-1226151058)]?[ResourceStrings.Get(-1226050407)]);
                            AnnounceLogin();
                            RefreshUserProfileView();
                            LogUi(string.Format(ResourceStrings.Get(-1226050430), UserProfile != null, NotificationMessages.Count), LogLevel.Info);
                        }
                        else
                        {
                            // Other codes or a false success flag show the server's message, or a
                            // fixed fallback, as a warning without clearing the session.
                            var message = json.Value<string>(ResourceStrings.Get(-1226151135)) ?? ResourceStrings.Get(-1226050319);
                            LogUi(string.Format(ResourceStrings.Get(-1226050534), code, message), LogLevel.Info);
                            AddToast(message, MessageLevel.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, status and parse failures all end here as an error toast; JObject.Parse
                // throws on a body that is not a JSON object.
                LogUi(string.Format(ResourceStrings.Get(-1226050435), ex), LogLevel.Info);
                AddToast(ResourceStrings.Get(-1226050117) + ex.Message, MessageLevel.Error);
            }
            finally
            {
                // Cleared in finally so the flag drops on every path, including after the nested
                // retry.
                IsFetchingUserInfo = false;
                LogUi(ResourceStrings.Get(-1226050142), LogLevel.Info);
            }
        }

        private static MessageLevel ParseMessageLevel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return MessageLevel.Info;
            }

            // Trimmed and lowercased first, so case and surrounding spaces do not matter; each
            // group of fixed strings maps to one level, and anything unmatched becomes Info.
            var normalized = value.Trim().ToLowerInvariant();
            if (normalized == ResourceStrings.Get(-1226107182) || normalized == ResourceStrings.Get(-1226123354))
            {
                return MessageLevel.Success;
            }

            if (normalized == ResourceStrings.Get(-1226060425) || normalized == ResourceStrings.Get(-1226060439))
            {
                return MessageLevel.Warning;
            }

            if (normalized == ResourceStrings.Get(-1226164395)
                || normalized == ResourceStrings.Get(-1226060141)
                || normalized == ResourceStrings.Get(-1226060130))
            {
                return MessageLevel.Error;
            }

            return MessageLevel.Info;
        }

        private static string FormatMessage(MessageModel message)
        {
            if (message == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(message.Title) && !string.IsNullOrWhiteSpace(message.Content))
            {
                // Title and content are joined with a separator only when both are non-blank;
                // otherwise the first non-null of the two is returned.
                return message.Title + ResourceStrings.Get(-1226153822) + message.Content;
            }

            return message.Title ?? message.Content ?? string.Empty;
        }

        /// <summary>
        /// 通知列表变更时刷新 HasNotifications。
        /// </summary>
        private void OnNotificationMessagesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(ResourceStrings.Get(-1226060483));
        }

        /// <summary>
        /// 清理本地会话与内存中的令牌/用户信息，同时重置通知列表并通知所有页面登录态已失效。
        /// </summary>
        private void ClearSessionAndProfile()
        {
            LogUi(ResourceStrings.Get(-1226060154), LogLevel.Info);
            // The loop is cancelled before the store is cleared; if it runs again it finds no
            // refresh token and exits.
            StopSilentTokenRenewalLoop();
            _tokenStore.ClearTokens();
            AccessToken = null;
            UserProfile = null;
            // The handler is detached around Clear so the reset raises no event through it, and
            // the property is then raised once explicitly.
            NotificationMessages.CollectionChanged -= OnNotificationMessagesChanged;
            NotificationMessages.Clear();
            NotificationMessages.CollectionChanged += OnNotificationMessagesChanged;
            RaisePropertyChanged(ResourceStrings.Get(-1226060483));
            // Clearing toasts and refreshing the profile view go through the UI dispatcher.
            EnqueueUi(() =>
            {
                ActiveToasts.Clear();
                RefreshUserProfileView();
            });
            LogUi(ResourceStrings.Get(-1226060121), LogLevel.Info);
        }

        private void RaiseLoginStateProperties()
        {
            LogUi(
                string.Format(ResourceStrings.Get(-1226060048), IsLoggedIn, UserProfile != null, UserProfile?.GetTitle() ?? ResourceStrings.Get(-1226100593)),
                LogLevel.Debug);
            // Raises five derived display property names, then mirrors the new state into the
            // session manager.
            RaisePropertyChanged(ResourceStrings.Get(-1226060246));
            RaisePropertyChanged(ResourceStrings.Get(-1226060199));
            RaisePropertyChanged(ResourceStrings.Get(-1226060215));
            RaisePropertyChanged(ResourceStrings.Get(-1226060170));
            RaisePropertyChanged(ResourceStrings.Get(-1226060191));
            PublishSessionToManager();
        }

        private void AnnounceLogin()
        {
            if (UserProfile == null)
            {
                LogUi(ResourceStrings.Get(-1226059887), LogLevel.Info);
                return;
            }

            // A blank nickname falls back to a fixed name; the detail is a fixed text for a blank
            // bio, otherwise a prefix plus the bio passed through TimeUtil.FormatDisplayTime.
            var name = string.IsNullOrWhiteSpace(UserProfile.Nickname) ? ResourceStrings.Get(-1226060561) : UserProfile.Nickname;
            var detail = string.IsNullOrWhiteSpace(UserProfile.GetBio())
                ? ResourceStrings.Get(-1226059834)
                : ResourceStrings.Get(-1226059817) + TimeUtil.FormatDisplayTime(UserProfile.GetBio());
            AddToast(ResourceStrings.Get(-1226059789) + name + ResourceStrings.Get(-1226060002) + detail, MessageLevel.Success);
            LogUi(ResourceStrings.Get(-1226060012) + name + ResourceStrings.Get(-1226098454), LogLevel.Info);
        }

        internal void AddToast(string message, MessageLevel level)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            LogUi(string.Format(ResourceStrings.Get(-1226059998), level, message), LogLevel.Info);
            // Each toast gets a fresh Guid, so two toasts with the same text are separate entries
            // and are removed separately.
            var toast = new LogEntry(Guid.NewGuid(), message, level);
            EnqueueUi(() => ShowToastEntry(toast));
            // Shown on the UI thread now, removed ToastDisplayDuration later.
            _ = RemoveToastLaterAsync(toast);
        }

        private async Task RemoveToastLaterAsync(LogEntry toast)
        {
            if (toast == null)
            {
                return;
            }

            try
            {
                // ConfigureAwait(false) resumes on the thread pool, which is why the removal goes
                // back through EnqueueUi.
                await Task.Delay(ToastDisplayDuration).ConfigureAwait(false);
                EnqueueUi(() => RemoveToastEntry(toast));
            }
            catch
            {
            }
        }

        private static void EnqueueUi(Action action)
        {
            // With no application or dispatcher the action is dropped. On the UI thread it runs
            // inline; otherwise Invoke blocks the caller until the UI thread has run it.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || action == null)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action);
        }

        /// <summary>
        /// 记录主界面诊断日志。
        /// </summary>
        private static void LogUi(string message, LogLevel level = LogLevel.Debug)
        {
            // All entries share one fixed category string.
            LocalLogger.Write(ResourceStrings.Get(-1226059908), message, level);
        }

        /// <summary>
        /// 统一诊断字符串，避免日志中出现过长的令牌或会话值。
        /// </summary>
        private static string MaskDiagnosticValue(string value, int prefixLength = 4, int suffixLength = 4)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // Blank values are logged as a fixed marker.
                return ResourceStrings.Get(-1226100450);
            }

            var trimmed = value.Trim();
            // With the default lengths, values of up to 10 characters become asterisks, capped at
            // 8, so a 6-character value prints as six asterisks. Longer values keep 4 characters
            // at each end around a separator, so a 16-character value shows only its first and
            // last four.
            if (trimmed.Length <= prefixLength + suffixLength + 2)
            {
                return new string('*', Math.Min(8, trimmed.Length));
            }

            var prefix = trimmed.Substring(0, Math.Min(prefixLength, trimmed.Length));
            var suffix = trimmed.Substring(trimmed.Length - Math.Min(suffixLength, trimmed.Length));
            return prefix + ResourceStrings.Get(-1226149443) + suffix;
        }

        /// <summary>
        /// 统一构造传递给子页面的导航参数（UserInfo、消息列表与后续方法引用），保证 UserInfo 与当前数据同步。
        /// </summary>
        private NavigationParameters CreateNavigationParameters()
        {
            // Messages are copied with ToList, so the page receives a list that later collection
            // changes do not touch.
            var parameters = new NavigationParameters
            {
                { ResourceStrings.Get(-1226060594), UserProfile },
                { ResourceStrings.Get(-1226059928), NotificationMessages.ToList() },
                { ResourceStrings.Get(-1226063724), LoginCommand },
                { ResourceStrings.Get(-1226063687), LogoutCommand }
            };
            LogUi(string.Format(ResourceStrings.Get(-1226063707), UserProfile != null, NotificationMessages.Count), LogLevel.Info);
            return parameters;
        }

        private void PublishSessionToManager()
        {
            if (_sessionManager == null)
            {
                LocalLogger.Write(ResourceStrings.Get(-1226059908), ResourceStrings.Get(-1226063848), LogLevel.Debug);
                return;
            }

            // Skipped while manager state is being applied, so that state is not echoed back to
            // the manager.
            if (_isSyncingWebSession)
            {
                LocalLogger.Write(ResourceStrings.Get(-1226059908), ResourceStrings.Get(-1226063782), LogLevel.Debug);
                return;
            }

            try
            {
                // The flag stays set across the manager call and is cleared in finally, also on
                // the early return.
                _isPublishingSession = true;
                if (IsLoggedIn)
                {
                    LogUi(string.Format(ResourceStrings.Get(-1226063476), UserProfile != null), LogLevel.Debug);
                    // The manager gets token and profile only when logged in; any other state,
                    // including a token without a profile, clears the manager's session.
                    _sessionManager.RestoreSession(AccessToken, UserProfile);
                    return;
                }

                LogUi(ResourceStrings.Get(-1226063409), LogLevel.Debug);
                _sessionManager.ClearSession();
            }
            finally
            {
                _isPublishingSession = false;
            }
        }

        private void OnSessionManagerSessionChanged(object sender, EventArgs e)
        {
            // Events caused by this instance's own publish are ignored; all others are applied on
            // the UI thread.
            if (_isPublishingSession)
            {
                return;
            }

            EnqueueUi(ApplySessionManagerState);
        }

        private void OnSharedLoginExpired(object sender, EventArgs e)
        {
            // Only shows the warning toast; local tokens and profile stay as they are.
            EnqueueUi(() => AddToast(ResourceStrings.Get(-1226050692), MessageLevel.Warning));
        }

        private void ApplySessionManagerState()
        {
            if (_sessionManager == null)
            {
                return;
            }

            try
            {
                _isSyncingWebSession = true;
                // An inactive manager session logs this window out too; nothing is cleared when it
                // is already logged out.
                if (!_sessionManager.HasActiveSession)
                {
                    if (IsLoggedIn)
                    {
                        ClearSessionAndProfile();
                    }

                    return;
                }

                // The access token comes from the local store and the profile from the manager; a
                // null from either keeps the current value.
                var snapshot = _tokenStore.LoadTokens();
                if (snapshot != null && !string.IsNullOrWhiteSpace(snapshot.AccessToken))
                {
                    AccessToken = snapshot.AccessToken;
                }

                var profile = _sessionManager.GetCredentials();
                if (profile != null)
                {
                    UserProfile = profile;
                }

                RefreshUserProfileView();
            }
            finally
            {
                _isSyncingWebSession = false;
            }
        }

        /// <summary>
        /// 若个人页正在显示，则用最新的用户信息与消息列表重新导航刷新它。
        /// </summary>
        private void RefreshUserProfileView()
        {
            LocalLogger.Write(ResourceStrings.Get(-1226059908), ResourceStrings.Get(-1226063591), LogLevel.Debug);
            if (!_regionManager.Regions.ContainsRegionWithName(NavigationState.PrimaryRegionKey))
            {
                LocalLogger.Write(ResourceStrings.Get(-1226059908), ResourceStrings.Get(-1226063565), LogLevel.Debug);
                return;
            }

            var region = _regionManager.Regions[NavigationState.PrimaryRegionKey];
            // Refreshes by navigating the region to the profile view again with fresh parameters,
            // and only while such a view is active, so other pages are not replaced.
            if (!region.ActiveViews.OfType<UserProfileView>().Any())
            {
                LocalLogger.Write(ResourceStrings.Get(-1226059908), ResourceStrings.Get(-1226063500), LogLevel.Debug);
                return;
            }

            var parameters = CreateNavigationParameters();
            LocalLogger.Write(ResourceStrings.Get(-1226059908), ResourceStrings.Get(-1226063192), LogLevel.Debug);
            region.RequestNavigate(ResourceStrings.Get(-1226060657), OnProfileViewRefreshed, parameters);
        }

        private void OnLoginRequested(object sender, EventArgs e)
        {
            LogUi(string.Format(ResourceStrings.Get(-1226063340), IsLoggingIn), LogLevel.Info);
            EnqueueUi(() =>
            {
                // IsLoggingIn is checked on the UI thread when the action runs, not when the event
                // fired.
                if (!IsLoggingIn)
                {
                    LogUi(ResourceStrings.Get(-1226062934), LogLevel.Info);
                    OnLogin();
                    return;
                }

                LogUi(ResourceStrings.Get(-1226062867), LogLevel.Info);
            });
        }

        private async Task DownloadAvatarAsync(string url)
        {
            LogUi(ResourceStrings.Get(-1226048975) + (url ?? ResourceStrings.Get(-1226100593)), LogLevel.Debug);
            if (_sessionManager == null)
            {
                LogUi(ResourceStrings.Get(-1226048948), LogLevel.Info);
                return;
            }

            // Each outcome past the manager check hands the manager image bytes or null, with null
            // for a blank URL, an error status or an exception.
            if (string.IsNullOrWhiteSpace(url))
            {
                _sessionManager.LoadSession(null);
                LogUi(ResourceStrings.Get(-1226048620), LogLevel.Info);
                return;
            }

            try
            {
                // The avatar URL from the server is fetched with the shared client and no
                // Authorization header.
                using (var response = await UserInfoHttpClient.GetAsync(url).ConfigureAwait(true))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(true);
                        _sessionManager.LoadSession(bytes);
                        LogUi(ResourceStrings.Get(-1226048552), LogLevel.Debug);
                    }
                    else
                    {
                        _sessionManager.LoadSession(null);
                        LogUi(string.Format(ResourceStrings.Get(-1226048533), (int)response.StatusCode), LogLevel.Info);
                    }
                }
            }
            catch
            {
                _sessionManager.LoadSession(null);
                LogUi(ResourceStrings.Get(-1226048708), LogLevel.Info);
            }
        }

        private void OnNavigationCompleted(NavigationResult result)
        {
            if (result.Result == true)
            {
                // This journal from a successful navigation is what GoBack and GoForward use.
                NavigationState.navigationJournal = result.Context.NavigationService.Journal;
                LogUi(ResourceStrings.Get(-1226063268), LogLevel.Info);
                return;
            }

            // A failed result without an Error object is neither shown nor logged.
            if (result.Error != null)
            {
                AddToast(ResourceStrings.Get(-1226063248) + result.Error.Message, MessageLevel.Error);
                LogUi(string.Format(ResourceStrings.Get(-1226062953), result.Error), LogLevel.Info);
            }
        }
    }
}
