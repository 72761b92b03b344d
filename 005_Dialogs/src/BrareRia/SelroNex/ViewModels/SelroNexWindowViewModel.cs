/*
 * Drives the main window of the local photo-sales client: it decides whether a gate (login, no
 * store, lost store, load error) or the working area is shown, and which business page fills the
 * content area. RefreshStoreStateAsync is the central gate check. It runs at start-up, on login
 * changes, after store creation or invitation changes, on retry and when leaving demo mode. When
 * it lets the user in, it calls ResetSessionAsync, which drops every cached page, reloads the
 * current user and subscription together, rebuilds the navigation list minus forbidden pages, and
 * navigates. Pages are built lazily by CreatePage and kept in fields until the next reset, while
 * NavigateTo and GoBack share a stack of page keys. Static members hold the latest window
 * instance, a one-shot pending route and ready callbacks that other code can register.
 */
using BrareRia.SelroNex.Views;
using BrareRia.Common;
using DrareriaShared.UI.Controls;
using Dialogs;
using Prism.Commands;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SilverUtil.Logging;
using LogLevel = SilverUtil.Logging.LogLevel;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 光影照片销售本地客户端窗口 ViewModel，负责当前前端业务页面切换。
    /// </summary>
    internal sealed class SelroNexWindowViewModel : BindableBase
    {
        /// <summary>
        /// Page keys shared by the navigation items, the CreatePage switch, the permission map in
        /// HidePagesWithoutPermission and any pending route; a key used in one place must match the
        /// others exactly, since lookups compare with ==.
        /// </summary>
        private const string DashboardPage = "dashboard";
        private const string OrderListPage = "orderlist";
        private const string CustomerListPage = "customerlist";
        private const string ReconciliationPage = "reconciliation";
        private const string OperationLogPage = "operationlog";
        private const string PointsPage = "points";
        private const string StaffPage = "staff";
        private const string SettingsPage = "settings";
        private const string StoreListPage = "stores";

        /// <summary>
        /// Permission keys passed to HasPermission; StaffManagePermission guards two pages
        /// (operation log and staff) in HidePagesWithoutPermission.
        /// </summary>
        private const string StaffManagePermission = "staff.manage";
        private const string CustomerViewPermission = "customer.view";
        private const string FinanceViewPermission = "finance.view";
        /// <summary>
        /// Plan code compared against Subscription.PlanCode by FooterRightLabel and IsPaidPlan.
        /// </summary>
        private const string FreePlanCode = "free";

        /// <summary>
        /// Values written to OrderListViewModel.SelectedFilter by the dashboard drill-down: "all"
        /// is the reset value and "overdue" is the one filter that replaces it.
        /// </summary>
        private const string DefaultOrderFilter = "all";
        private const string OverdueOrderFilter = "overdue";

        /// <summary>
        /// Title and message pairs for the no-store gate: the first pair is the "create a store
        /// first" prompt, the second the "store access revoked" wording chosen when a store name is
        /// passed to ShowNoStoreState.
        /// </summary>
        private const string NoStoreTitleText = "请先创建店铺";
        private const string NoStoreMessageText = "当前账号下还没有光影照片销售店铺，请先在本地客户端创建店铺。";
        private const string StoreRevokedTitleText = "店铺访问被收回";
        private const string StoreRevokedMessageText = "当前账号下没有可用店铺，请创建新店铺后继续使用。";

        private readonly ISelroNexService _service;
        private readonly ISessionManager _authProvider;
        private readonly IEventSource _shell;
        /// <summary>
        /// Starts true so the checking indicator is visible from construction until the first
        /// RefreshStoreStateAsync reaches its finally block.
        /// </summary>
        private bool _isCheckingAccess = true;
        private bool _showLoginGate;
        private bool _showNoStoreGate;
        private bool _showStoreLostGate;
        private bool _showLoadErrorGate;
        private bool _showStoreNotice;
        private string _storeNoticeTitle;
        private string _storeNoticeDetail;
        private string _noStoreTitle = NoStoreTitleText;
        private string _noStoreMessage = NoStoreMessageText;
        private string _lostStoreName;
        /// <summary>
        /// Re-entrancy flag for RefreshStoreStateAsync; a call made while another is running
        /// returns at once and is not queued.
        /// </summary>
        private bool _isRefreshingAccess;
        private string _pendingNoticeId;
        private bool _isReady;
        private ObservableCollection<StoreInfo> _storeCandidates = new ObservableCollection<StoreInfo>();
        private DelegateCommand _goLoginCommand;
        private DelegateCommand _goCreateStoreCommand;
        private DelegateCommand _openInvitationsCommand;
        private DelegateCommand _enterDemoCommand;
        private DelegateCommand _exitDemoCommand;
        private DelegateCommand<StoreInfo> _chooseStoreCommand;
        private DelegateCommand _dismissStoreNoticeCommand;
        private DelegateCommand _openStorePickerCommand;
        private DelegateCommand _retryAccessCommand;
        private bool _showInvitationHint;
        private string _invitationHint;
        private int _pendingInvitationCount;
        /// <summary>
        /// Static multicast delegate invoked each time the window becomes usable (after a
        /// successful gate check or entering demo mode); shared by every instance of this view
        /// model.
        /// </summary>
        private static Action _readyCallbacks;
        private bool _isDemoMode;
        /// <summary>
        /// One-shot route read and cleared by ResetSessionAsync when it is given no explicit page
        /// key.
        /// </summary>
        private static string _pendingRoute;
        /// <summary>
        /// Most recently initialised window view model; RefreshStoreStateAsync uses it so only that
        /// instance runs gate checks.
        /// </summary>
        private static SelroNexWindowViewModel _current;

        /// <summary>左侧导航菜单项集合，绑定到窗口底部导航栏。</summary>
        private ObservableCollection<NavItem> _navItems;
        /// <summary>当前选中的业务菜单项。</summary>
        private NavItem _selectedNavItem;
        private UserControl _currentPage;
        private string _pageTitle;
        /// <summary>
        /// Page keys visited before the current one; NavigateTo pushes, GoBack pops,
        /// ResetSessionAsync clears.
        /// </summary>
        private readonly Stack<string> _backstack = new Stack<string>();
        private string _currentPageKey;

        /// <summary>
        /// Lazily built page views, one per page key, reused by CreatePage until ResetSessionAsync
        /// sets them all back to null so the next visit builds them with the new user and
        /// permission delegate.
        /// </summary>
        private ChartPanelView _dashboardView;
        private OrderListView _orderListView;
        private CustomerListView _customerListView;
        private ReconciliationView _reconciliationView;
        private StaffView _staffView;
        private CreateStoreView _storeListView;
        private SelroNexSettingsView _settingsView;
        private OperationLogView _operationLogView;
        private PointsView _pointsView;

        private SelroNexAssistantViewModel _assistant;
        private bool _isAssistantOpen;
        private DelegateCommand _toggleAssistantCommand;

        private bool _isStoreSwitching;
        private int _todayOrderCount;
        private decimal _todayPayment;
        private decimal _totalBalance;
        private ICommand _minimizeCommand;
        private ICommand _goBackCommand;
        private StaffMember _currentUser;
        private Subscription _subscription;
        /// <summary>
        /// Permission state fed by Update with the current user and subscription and cleared by
        /// Reset; every HasPermission call and the pages' permission delegates read it.
        /// </summary>
        private SelroNexPermissionService _permission = new SelroNexPermissionService(null, null);

        public SelroNexWindowViewModel(ISelroNexService service, ISessionManager authProvider, IEventSource shell)
        {
            // The constructor order matters: navigation items exist before the assistant, whose
            // context callback reads NavItems, and commands exist before the gate check that views
            // bind to.
            _service = service;
            _authProvider = authProvider;
            _shell = shell;
            // Installs this instance's subscription dialog as the global confirm action of
            // ErrorNotifier; a later window view model replaces it.
            ErrorNotifier.ConfirmAction = ShowSubscriptionDialogAsync;
            InitializeNavItems();
            Assistant = new SelroNexAssistantViewModel(RebuildAssistantContext, NavigateIfKnown, null);
            Assistant.AddCloseRequestedHandler(CloseAssistant);
            InitializeCommands();
            // Fire-and-forget: the constructor does not wait for the gate check, so
            // IsCheckingAccess stays true until it ends.
            _ = InitializeAsync();
        }

        /// <summary>
        /// 窗口初始化：登记当前实例、订阅登录与门店事件，然后执行门店门禁检查。
        /// </summary>
        private async Task InitializeAsync()
        {
            // Runs synchronously inside the constructor, before the first await, so this instance
            // is registered as current before any gate check starts.
            SetCurrent(this);
            _authProvider.SessionChanged += OnLoginSessionChanged;
            // Only the failover service exposes the backup (demo) switch and the primary-store
            // events; with any other service these hooks are skipped and
            // CanReportStoreHandlerMissing always returns false.
            var failoverService = _service as FailoverSelroNexService;
            if (failoverService != null)
            {
                failoverService.AddUsingBackupListener(OnUsingBackupChanged);
                failoverService.AddPrimaryStoreEventHandler(OnStoreNoticeReceived);
            }

            await RefreshStoreStateAsync(true);
        }

        /// <summary>
        /// 登录状态变化时重新执行门店门禁。
        /// </summary>
        private void OnLoginSessionChanged(object sender, EventArgs e)
        {
            // Dispatcher.Invoke runs RefreshAccessOnUiAsync on the UI thread and returns the task
            // without awaiting it; the session event may be raised off the UI thread.
            Application.Current?.Dispatcher?.Invoke<Task>(RefreshAccessOnUiAsync);
        }

        /// <summary>
        /// 读取最新的门店列表，并重新计算当前门禁状态。
        /// </summary>
        private async Task RefreshStoreStateAsync(bool updateCheckingState)
        {
            // An older window view model still subscribed to events does nothing once a newer
            // instance has registered itself as current.
            if (GetCurrent() != null && GetCurrent() != this)
            {
                return;
            }

            if (_isRefreshingAccess)
            {
                return;
            }

            _isRefreshingAccess = true;
            // Only the start-up and retry paths show the checking indicator; the finally block
            // clears it in every case, including refreshes that did not set it.
            if (updateCheckingState)
            {
                IsCheckingAccess = true;
            }

            try
            {
                // Every run starts from a blank gate state so exactly one gate, or none, is
                // visible when it ends.
                ResetStoreGateState();
                if (!(_authProvider?.HasActiveSession ?? false))
                {
                    ShowLoginGate = true;
                    IsReady = false;
                    CloseAssistant();
                    return;
                }

                // The primary store name and code are read before the store list is fetched, so a
                // change of primary store caused by the fetch can be detected afterwards.
                var failoverService = _service as FailoverSelroNexService;
                string originalStoreName = failoverService?.GetPrimaryStoreName();
                string originalStoreCode = failoverService?.GetPrimaryStoreCode();
                List<StoreInfo> stores = null;
                try
                {
                    // A failed fetch is swallowed and leaves stores null, which reaches the
                    // resolver as "stores not loaded".
                    stores = await _service.GetMyStoresAsync();
                }
                catch
                {
                }

                StoreSelectionEventArgs storeNotice = null;
                // A store notice is built only when there was a primary store name before the
                // fetch and it differs afterwards; for example, a name of "A" before and "B" after
                // yields a notice holding A's name and code plus B's name and code.
                if (failoverService != null &&
                    !string.IsNullOrEmpty(originalStoreName) &&
                    !string.Equals(originalStoreName, failoverService.GetPrimaryStoreName(), StringComparison.Ordinal))
                {
                    storeNotice = new StoreSelectionEventArgs();
                    storeNotice.SetProductId(originalStoreName);
                    storeNotice.SetProductName(originalStoreCode);
                    storeNotice.SetCategory(failoverService.GetPrimaryStoreName());
                    storeNotice.SetSourceUrl(failoverService.GetPrimaryStoreCode());
                    storeNotice.SetStores(stores);
                    _pendingNoticeId = storeNotice.GetProductId();
                }

                // The first store flagged IsDefault is the one the session will use; null when
                // none is flagged or the list is null.
                StoreInfo selectedStore = stores?.FirstOrDefault(store => store.IsDefault);
                // The resolver turns five facts (a constant true, stores loaded, store count, a
                // default store found, a store notice present) into one AccessState, and each case
                // below shows exactly one gate or enters the working area.
                switch (BillingModeResolver.ResolveBillingMode(
                    true,
                    stores != null,
                    stores?.Count ?? 0,
                    selectedStore != null,
                    storeNotice != null))
                {
                    case AccessState.LoginRequired:
                        ShowLoginGate = true;
                        IsReady = false;
                        CloseAssistant();
                        return;
                    case AccessState.LoadError:
                        ShowLoadErrorGate = true;
                        IsReady = false;
                        CloseAssistant();
                        return;
                    case AccessState.NoStore:
                        ShowNoStoreState(null);
                        // The invitation hint is refreshed in the background so a user with no
                        // store can see pending invitations on the gate.
                        _ = RefreshInvitationHintAsync();
                        return;
                    case AccessState.StoreLost:
                        ShowNoStoreState(storeNotice.GetProductName());
                        _ = RefreshInvitationHintAsync();
                        return;
                    case AccessState.StoreLostPicker:
                        ShowStoreLostState(stores, storeNotice?.GetProductName());
                        CloseAssistant();
                        return;
                    default:
                        // The working area is marked ready before the session loads; every failure
                        // path below sets IsReady back to false.
                        IsReady = true;
                        RefreshDemoMode();
                        await _service.SetCurrentStoreAsync(selectedStore.StoreId);
                        await ResetSessionAsync(null);

                        // When no user can be loaded for the default store but the primary store
                        // is ready, the first other store in the list is tried once before giving
                        // up.
                        if (CurrentUser == null && CanReportStoreHandlerMissing())
                        {
                            StoreInfo otherStore = stores.FirstOrDefault(s => !string.Equals(s.StoreId, selectedStore.StoreId, StringComparison.Ordinal));
                            if (otherStore != null)
                            {
                                await _service.SetCurrentStoreAsync(otherStore.StoreId);
                                await ResetSessionAsync(null);
                            }
                        }

                        // Still no user: with the primary store ready this is reported as a lost
                        // store (picker when there are several stores, revoked message when there
                        // is one); otherwise it is treated as a load error.
                        if (CurrentUser == null)
                        {
                            if (CanReportStoreHandlerMissing())
                            {
                                if (stores.Count > 1)
                                {
                                    ShowStoreLostState(stores, selectedStore.StoreName);
                                }
                                else
                                {
                                    ShowNoStoreState(selectedStore.StoreName);
                                }
                            }
                            else
                            {
                                ShowLoadErrorGate = true;
                                IsReady = false;
                            }

                            CloseAssistant();
                            return;
                        }

                        // The notice bar is shown only after a user has been loaded, because every
                        // earlier failure path returns before this point.
                        if (storeNotice != null)
                        {
                            DisplayStoreNotice(storeNotice);
                        }

                        // Ready callbacks run last, after the session, navigation and notice are
                        // in place.
                        _readyCallbacks?.Invoke();
                        break;
                }
            }
            finally
            {
                // Both flags are cleared even when an exception escapes, so a later call is never
                // blocked by a stale re-entrancy flag.
                _isRefreshingAccess = false;
                IsCheckingAccess = false;
            }
        }

        /// <summary>
        /// 清空当前的店铺相关门禁状态，准备进入下一轮检查。
        /// </summary>
        private void ResetStoreGateState()
        {
            // Each gate flag, the notice texts, the no-store wording and the store candidates go
            // back to their defaults; the picker gets a new empty collection rather than a cleared
            // one.
            ShowLoginGate = false;
            ShowNoStoreGate = false;
            ShowStoreLostGate = false;
            ShowLoadErrorGate = false;
            ShowStoreNotice = false;
            StoreNoticeTitle = string.Empty;
            StoreNoticeDetail = string.Empty;
            NoStoreTitle = NoStoreTitleText;
            NoStoreMessage = NoStoreMessageText;
            LostStoreName = string.Empty;
            StoreCandidates = new ObservableCollection<StoreInfo>();
        }

        /// <summary>
        /// 只有主门店已就绪的服务才允许显示“仍无法确认商户档案”的提示。
        /// </summary>
        private bool CanReportStoreHandlerMissing()
        {
            // True only for a failover service whose primary store reports ready; callers use it
            // to tell "this store has no user for us" apart from a loading failure.
            var failoverService = _service as FailoverSelroNexService;
            return failoverService != null && failoverService.IsPrimaryStoreReady();
        }

        private static void CloseAllSelroNexDialogs()
        {
            var app = Application.Current;
            if (app == null) return;

            // The window list is copied first because closing a dialog changes Application.Windows
            // during the loop; a dialog that fails to close is skipped so the rest still close.
            foreach (var dialog in app.Windows.OfType<SelroNexDialogBase>().ToList())
            {
                try
                {
                    dialog.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 显示“当前账号没有店铺”的空状态。
        /// </summary>
        private void ShowNoStoreState(string detail)
        {
            // Open dialogs are closed first so nothing stays on top of the gate.
            CloseAllSelroNexDialogs();
            ShowLoginGate = false;
            ShowStoreLostGate = false;
            ShowLoadErrorGate = false;
            ShowStoreNotice = false;
            // The detail only picks the wording and is not shown itself: null or empty gives the
            // create-store prompt, while any store name such as "Main" gives the access-revoked
            // title and message.
            NoStoreTitle = string.IsNullOrEmpty(detail) ? NoStoreTitleText : StoreRevokedTitleText;
            NoStoreMessage = string.IsNullOrEmpty(detail)
                ? NoStoreMessageText
                : StoreRevokedMessageText;
            ShowNoStoreGate = true;
            IsReady = false;
        }

        /// <summary>
        /// 显示“原店铺丢失、需要重新选店”的界面。
        /// </summary>
        private void ShowStoreLostState(IEnumerable<StoreInfo> stores, string lostStoreName)
        {
            CloseAllSelroNexDialogs();
            ShowLoginGate = false;
            ShowNoStoreGate = false;
            ShowLoadErrorGate = false;
            ShowStoreNotice = false;
            // A null name becomes empty, which makes StoreLostTitle fall back to the generic
            // revoked title.
            LostStoreName = lostStoreName ?? string.Empty;
            // The candidates are copied into a new collection; passing null here would throw, so
            // callers pass a loaded store list.
            StoreCandidates = new ObservableCollection<StoreInfo>(stores);
            ShowStoreLostGate = true;
            IsReady = false;
        }

        /// <summary>
        /// 显示一次性的换号通知条，让旧账号数据保留但对用户可见。
        /// </summary>
        private void DisplayStoreNotice(StoreSelectionEventArgs notice)
        {
            // The title names the account taken from the notice's source URL field, or a generic
            // "new store created" text when it is empty; the detail names the account from the
            // product name field and is empty when that is missing.
            StoreNoticeTitle = string.IsNullOrEmpty(notice.GetSourceUrl())
                ? "系统已自动创建新店。"
                : "账号 " + notice.GetSourceUrl() + " 在跳转时创建了新的商户数据。";
            StoreNoticeDetail = string.IsNullOrEmpty(notice.GetProductName())
                ? string.Empty
                : "原账户数据已保留，如需查看请切换回 " + notice.GetProductName() + " 账号。";
            ShowStoreNotice = true;
        }

        /// <summary>
        /// Primary-store events may come from a background thread, so the work is queued on the UI
        /// dispatcher; with no application running the event is dropped.
        /// </summary>
        private void OnStoreNoticeReceived(object sender, StoreSelectionEventArgs e)
        {
            var app = Application.Current;
            if (app == null) return;

            app.Dispatcher.BeginInvoke(new Action(() => { _ = ApplyStoreNoticeAsync(e); }));
        }

        /// <summary>
        /// Handles a primary-store switch reported by the failover service: the session is reloaded
        /// on the dashboard, and if no user comes back the window falls to the revoked-store or
        /// load-error gate.
        /// </summary>
        private async Task ApplyStoreNoticeAsync(StoreSelectionEventArgs notice)
        {
            CloseAllSelroNexDialogs();
            IsStoreSwitching = true;
            try
            {
                await ResetSessionAsync(DashboardPage);
                if (CurrentUser == null)
                {
                    ShowStoreNotice = false;
                    if (CanReportStoreHandlerMissing())
                    {
                        ShowNoStoreState(notice.GetProductName());
                    }
                    else
                    {
                        ShowLoadErrorGate = true;
                    }

                    IsReady = false;
                    CloseAssistant();
                }
            }
            finally
            {
                // The switching indicator is cleared whether the reload succeeds, fails or throws.
                IsStoreSwitching = false;
            }
        }

        /// <summary>
        /// Invoked from the store-lost picker: a store without an id is ignored; otherwise it
        /// becomes the current store and the session reloads on the dashboard.
        /// </summary>
        private async void ChooseStore(StoreInfo store)
        {
            if (store == null || string.IsNullOrEmpty(store.StoreId)) return;

            ShowStoreLostGate = false;
            CloseAllSelroNexDialogs();
            IsStoreSwitching = true;
            try
            {
                // Any exception from switching or reloading lands in the catch below and shows the
                // load-error gate.
                await _service.SetCurrentStoreAsync(store.StoreId);
                IsReady = true;
                await ResetSessionAsync(DashboardPage);
                if (CurrentUser == null)
                {
                    ShowStoreNotice = false;
                    if (CanReportStoreHandlerMissing())
                    {
                        ShowNoStoreState(store.StoreName);
                    }
                    else
                    {
                        ShowLoadErrorGate = true;
                    }

                    IsReady = false;
                    CloseAssistant();
                }
            }
            catch (Exception)
            {
                ShowLoadErrorGate = true;
                IsReady = false;
                CloseAssistant();
            }
            finally
            {
                IsStoreSwitching = false;
            }
        }

        /// <summary>
        /// Opens the store list page and highlights its menu item; the notice bar is hidden first.
        /// </summary>
        private void OpenStorePicker()
        {
            ShowStoreNotice = false;
            NavigateTo(StoreListPage);
            SelectedNavItem = NavItems.FirstOrDefault(n => n.PageKey == StoreListPage);
        }

        /// <summary>
        /// Retry shows the checking indicator again, unlike the other refresh paths which pass
        /// false.
        /// </summary>
        private void RetryAccess()
        {
            _ = RefreshStoreStateAsync(true);
        }

        public bool IsCheckingAccess
        {
            get => _isCheckingAccess;
            set => SetProperty(ref _isCheckingAccess, value);
        }

        public bool ShowLoginGate
        {
            get => _showLoginGate;
            set => SetProperty(ref _showLoginGate, value);
        }

        public bool ShowNoStoreGate
        {
            get => _showNoStoreGate;
            set => SetProperty(ref _showNoStoreGate, value);
        }

        public bool ShowStoreLostGate
        {
            get => _showStoreLostGate;
            set => SetProperty(ref _showStoreLostGate, value);
        }

        public bool ShowLoadErrorGate
        {
            get => _showLoadErrorGate;
            set => SetProperty(ref _showLoadErrorGate, value);
        }

        public bool ShowStoreNotice
        {
            get => _showStoreNotice;
            set => SetProperty(ref _showStoreNotice, value);
        }

        public string StoreNoticeTitle
        {
            get => _storeNoticeTitle;
            set => SetProperty(ref _storeNoticeTitle, value);
        }

        public string StoreNoticeDetail
        {
            get => _storeNoticeDetail;
            set => SetProperty(ref _storeNoticeDetail, value);
        }

        /// <summary>
        /// A change of LostStoreName also raises StoreLostTitle because that title is derived from
        /// it.
        /// </summary>
        public string LostStoreName
        {
            get => _lostStoreName;
            set
            {
                if (SetProperty(ref _lostStoreName, value))
                {
                    RaisePropertyChanged(nameof(StoreLostTitle));
                }
            }
        }

        /// <summary>
        /// Derived title: for a lost store named "Main" it reads "店铺「Main」访问被收回"; with no name it
        /// falls back to the generic revoked title.
        /// </summary>
        public string StoreLostTitle
        {
            get
            {
                if (!string.IsNullOrEmpty(LostStoreName))
                {
                    return "店铺「" + LostStoreName + "」访问被收回";
                }

                return StoreRevokedTitleText;
            }
        }

        public string NoStoreTitle
        {
            get => _noStoreTitle;
            set => SetProperty(ref _noStoreTitle, value);
        }

        public string NoStoreMessage
        {
            get => _noStoreMessage;
            set => SetProperty(ref _noStoreMessage, value);
        }

        public ObservableCollection<StoreInfo> StoreCandidates
        {
            get => _storeCandidates;
            set => SetProperty(ref _storeCandidates, value);
        }

        /// <summary>
        /// IsReady feeds both the demo indicator and the today-stats visibility, so their change
        /// notifications are raised only when IsReady actually changes.
        /// </summary>
        public bool IsReady
        {
            get => _isReady;
            set
            {
                if (!SetProperty(ref _isReady, value)) return;
                RaisePropertyChanged(nameof(IsDemoIndicatorVisible));
                RaisePropertyChanged(nameof(CanViewTodayStats));
            }
        }

        public DelegateCommand GoLoginCommand
        {
            get => _goLoginCommand;
            private set => _goLoginCommand = value;
        }

        public DelegateCommand GoCreateStoreCommand
        {
            get => _goCreateStoreCommand;
            private set => _goCreateStoreCommand = value;
        }

        public DelegateCommand OpenInvitationsCommand
        {
            get => _openInvitationsCommand;
            private set => _openInvitationsCommand = value;
        }

        public DelegateCommand EnterDemoCommand
        {
            get => _enterDemoCommand;
            private set => _enterDemoCommand = value;
        }

        public DelegateCommand ExitDemoCommand
        {
            get => _exitDemoCommand;
            private set => _exitDemoCommand = value;
        }

        public DelegateCommand<StoreInfo> ChooseStoreCommand
        {
            get => _chooseStoreCommand;
            private set => _chooseStoreCommand = value;
        }

        public DelegateCommand DismissStoreNoticeCommand
        {
            get => _dismissStoreNoticeCommand;
            private set => _dismissStoreNoticeCommand = value;
        }

        public DelegateCommand OpenStorePickerCommand
        {
            get => _openStorePickerCommand;
            private set => _openStorePickerCommand = value;
        }

        public DelegateCommand RetryAccessCommand
        {
            get => _retryAccessCommand;
            private set => _retryAccessCommand = value;
        }

        public bool ShowInvitationHint
        {
            get => _showInvitationHint;
            set => SetProperty(ref _showInvitationHint, value);
        }

        public string InvitationHint
        {
            get => _invitationHint;
            set => SetProperty(ref _invitationHint, value);
        }

        /// <summary>
        /// The count drives the hint text; for a value of 2 the hint becomes "您有 2 条待处理的店铺邀请", and
        /// 0 hides the hint and empties the text.
        /// </summary>
        public int PendingInvitationCount
        {
            get => _pendingInvitationCount;
            set
            {
                if (SetProperty(ref _pendingInvitationCount, value))
                {
                    ShowInvitationHint = value > 0;
                    InvitationHint = value > 0 ? string.Format("您有 {0} 条待处理的店铺邀请", value) : string.Empty;
                }
            }
        }

        private void GoLogin()
        {
            // Resets the shell through its event source; with no shell this does nothing.
            _shell?.Reset();
        }

        /// <summary>
        /// The gate check reruns only when the dialog returns a created store; a cancelled dialog
        /// leaves the no-store gate as it is.
        /// </summary>
        private async void CreateStore()
        {
            var dialog = new CreateStoreDialog(_service) { Owner = Application.Current.MainWindow };
            StoreInfo created = await dialog.ShowDialogAsync(Application.Current.MainWindow);
            if (created == null) return;

            await RefreshStoreStateAsync(false);
        }

        /// <summary>
        /// The invitation dialog is modal; when nothing changed only the hint count is refreshed,
        /// while an accepted or changed invitation reruns the full gate check since the store list
        /// may now differ.
        /// </summary>
        private async void OpenInvitations()
        {
            var dialog = new InvitationListDialog(_service, Application.Current.MainWindow);
            dialog.ShowDialog();
            if (!dialog.HasChanges())
            {
                _ = RefreshInvitationHintAsync();
                return;
            }

            await RefreshStoreStateAsync(false);
        }

        /// <summary>
        /// Counts received invitations that are still pending; a missing page, missing list or
        /// failed call all set the count to 0, which hides the hint.
        /// </summary>
        private async Task RefreshInvitationHintAsync()
        {
            try
            {
                StaffInvitationPage page = await _service.GetStaffInvitationsAsync();
                if (page?.Received != null)
                {
                    PendingInvitationCount = page.Received.FindAll(invitation => invitation.IsPending).Count;
                }
                else
                {
                    PendingInvitationCount = 0;
                }
            }
            catch
            {
                PendingInvitationCount = 0;
            }
        }

        /// <summary>
        /// Demo mode switches the failover service to its backup source, clears every gate without
        /// running the gate check, loads a session and fires the ready callbacks.
        /// </summary>
        private async void EnterDemo()
        {
            var failoverService = _service as FailoverSelroNexService;
            failoverService?.SetUsingBackup(true);
            ShowLoginGate = false;
            ShowNoStoreGate = false;
            ShowStoreLostGate = false;
            ShowLoadErrorGate = false;
            ShowStoreNotice = false;
            IsReady = true;
            IsCheckingAccess = false;
            RefreshDemoMode();
            await ResetSessionAsync(null);
            _readyCallbacks?.Invoke();
        }

        /// <summary>
        /// Static registration: callbacks run for whichever instance becomes ready, so subscribers
        /// remove themselves with RemoveReadyCallback.
        /// </summary>
        public static void AddReadyCallback(Action callback)
        {
            _readyCallbacks += callback;
        }

        public static void RemoveReadyCallback(Action callback)
        {
            _readyCallbacks -= callback;
        }

        /// <summary>
        /// Leaving demo mode switches the service back to its primary source and reruns the full
        /// gate check, which may land on any gate.
        /// </summary>
        private async void ExitDemo()
        {
            var failoverService = _service as FailoverSelroNexService;
            failoverService?.SetUsingBackup(false);
            RefreshDemoMode();
            await RefreshStoreStateAsync(false);
        }

        public bool IsDemoMode
        {
            get => _isDemoMode;
            set
            {
                if (SetProperty(ref _isDemoMode, value))
                {
                    RaisePropertyChanged(nameof(IsDemoIndicatorVisible));
                }
            }
        }

        /// <summary>
        /// The demo badge needs both demo mode and a usable window, so it is hidden behind any
        /// gate.
        /// </summary>
        public bool IsDemoIndicatorVisible => IsDemoMode && IsReady;

        /// <summary>
        /// Demo mode wins; otherwise a subscription with a non-null plan other than "free" shows
        /// nothing, and a free plan, a null plan code or no subscription at all shows the
        /// free-edition label.
        /// </summary>
        public string FooterRightLabel
        {
            get
            {
                if (IsDemoMode)
                {
                    return "演示模式";
                }

                if (_subscription != null && _subscription.PlanCode != FreePlanCode && _subscription.PlanCode != null)
                {
                    return string.Empty;
                }

                return "免费版";
            }
        }

        /// <summary>
        /// Reads the backup flag from the failover service (false for any other service) and
        /// refreshes the footer label, which depends on it.
        /// </summary>
        private void RefreshDemoMode()
        {
            var failoverService = _service as FailoverSelroNexService;
            IsDemoMode = failoverService?.GetUsingBackup() ?? false;
            RaisePropertyChanged(nameof(FooterRightLabel));
        }

        public async Task ReloadAsync()
        {
            await ResetSessionAsync(null);
        }

        /// <summary>
        /// Installed as ErrorNotifier.ConfirmAction: after the modal subscription dialog closes,
        /// the subscription is fetched again and the current page is rebuilt only when it changed.
        /// </summary>
        private async Task ShowSubscriptionDialogAsync(Window owner)
        {
            new SubscriptionDialog(_service) { Owner = owner ?? Application.Current.MainWindow }.ShowDialog();
            if (await SyncSubscriptionAsync())
            {
                await ReloadCurrentPageAsync();
            }
        }

        /// <summary>
        /// 重新拉取订阅；返回订阅内容是否发生变化。
        /// </summary>
        public async Task<bool> SyncSubscriptionAsync()
        {
            Subscription latest = null;
            bool useFallback = false;
            try
            {
                // Error code 40260 from the status call switches to GetSubscriptionAsync; any
                // other exception propagates to the caller.
                latest = await _service.GetSubscriptionStatusAsync();
            }
            catch (CodedException ex) when (ex.GetCode() == 40260)
            {
                useFallback = true;
            }

            if (useFallback)
            {
                latest = await _service.GetSubscriptionAsync();
            }

            // A null result keeps the current subscription and reports no change.
            if (latest == null)
            {
                return false;
            }

            // Compared against the previous value before it is replaced; when there was no
            // previous subscription AreSubscriptionsEqual returns false, so the first successful
            // sync always reports a change.
            bool changed = !AreSubscriptionsEqual(_subscription, latest);
            _subscription = latest;
            _permission.Update(CurrentUser, _subscription);
            RaisePropertyChanged(nameof(FooterRightLabel));
            return changed;
        }

        public Task ReloadCurrentPageAsync()
        {
            // The current key is passed as an argument before ResetSessionAsync clears the field,
            // so the same page is rebuilt; a null key falls through to the pending route or the
            // dashboard.
            return ResetSessionAsync(_currentPageKey);
        }

        internal static bool AreSubscriptionsEqual(Subscription left, Subscription right)
        {
            // A null on either side, including both null, counts as not equal.
            if (left == null || right == null)
            {
                return false;
            }

            // A missing Entitlements object compares as a default one, so null entitlements equal
            // default entitlements.
            var leftEnt = left.Entitlements ?? new Entitlements();
            var rightEnt = right.Entitlements ?? new Entitlements();
            return string.Equals(left.PlanCode, right.PlanCode, StringComparison.Ordinal)
                && string.Equals(left.Status, right.Status, StringComparison.Ordinal)
                && left.ExpiresAt == right.ExpiresAt
                && leftEnt.OrderFlowGranularity == rightEnt.OrderFlowGranularity
                && leftEnt.PermissionManagement == rightEnt.PermissionManagement
                && leftEnt.StaffAssignEnabled == rightEnt.StaffAssignEnabled
                && leftEnt.MaxStaff == rightEnt.MaxStaff
                && leftEnt.PerformanceReport == rightEnt.PerformanceReport
                && leftEnt.MultiStore == rightEnt.MultiStore
                && leftEnt.MaxMonthlyOrders == rightEnt.MaxMonthlyOrders
                && leftEnt.CloudStorageGB == rightEnt.CloudStorageGB
                && leftEnt.AiPointsMonthly == rightEnt.AiPointsMonthly
                && leftEnt.WatermarkFree == rightEnt.WatermarkFree
                && leftEnt.MobileAccess == rightEnt.MobileAccess;
        }

        /// <summary>
        /// 丢弃所有已缓存的页面与会话数据，重新加载当前用户与订阅后跳到目标页。
        /// </summary>
        private async Task ResetSessionAsync(string pageKey)
        {
            // Everything tied to the previous user or store is cleared first: user, subscription,
            // permissions, every cached page, the current key and the back stack, so the first
            // NavigateTo below pushes nothing.
            CurrentUser = null;
            _subscription = null;
            _permission.Reset();
            _dashboardView = null;
            _orderListView = null;
            _customerListView = null;
            _reconciliationView = null;
            _staffView = null;
            _settingsView = null;
            _operationLogView = null;
            _storeListView = null;
            _pointsView = null;
            _currentPageKey = null;
            _backstack.Clear();

            // User and subscription load concurrently; each loader calls _permission.Update with
            // the fields as they stand when it finishes, so the loader that finishes last updates
            // permissions with both values.
            await Task.WhenAll(LoadCurrentUserAsync(), LoadSubscriptionAsync());

            // The full menu is rebuilt before filtering because the previous session may have
            // removed pages that the new permissions allow.
            InitializeNavItems();
            RaisePropertyChanged(nameof(NavItems));
            HidePagesWithoutPermission();

            // An explicit key wins, then a pending route, then the dashboard; the pending route is
            // cleared so it applies once.
            string targetPage = pageKey ?? GetPendingRoute() ?? DashboardPage;
            SetPendingRoute(null);
            NavigateTo(targetPage);
            // NavigateTo has already set the selected item, so this setter normally finds no
            // change; when the target page is not in the filtered menu, the selection becomes null
            // and the page is still shown.
            SelectedNavItem = NavItems.FirstOrDefault(n => n.PageKey == targetPage);
            // Today's stats refresh in the background and are not awaited.
            _ = RefreshTodayStatsAsync();
        }

        public static string GetPendingRoute()
        {
            return _pendingRoute;
        }

        public static void SetPendingRoute(string pageKey)
        {
            _pendingRoute = pageKey;
        }

        public static SelroNexWindowViewModel GetCurrent()
        {
            return _current;
        }

        private static void SetCurrent(SelroNexWindowViewModel current)
        {
            _current = current;
        }

        #region 导航区

        public ObservableCollection<NavItem> NavItems
        {
            get => _navItems;
            set => SetProperty(ref _navItems, value);
        }

        /// <summary>当前选中的业务菜单项，仅用于高亮显示选中态。</summary>
        public NavItem SelectedNavItem
        {
            get => _selectedNavItem;
            set
            {
                // Selecting a menu item navigates to its page; a null selection only clears the
                // highlight.
                if (SetProperty(ref _selectedNavItem, value) && value != null)
                {
                    NavigateTo(value.PageKey);
                }
            }
        }

        /// <summary>当前业务页面对应的用户控件实例；内容区直接绑定此属性。</summary>
        public UserControl CurrentPage
        {
            get => _currentPage;
            set => SetProperty(ref _currentPage, value);
        }

        public string PageTitle
        {
            get => _pageTitle;
            set => SetProperty(ref _pageTitle, value);
        }

        /// <summary>
        /// 初始化左侧业务菜单项集合。
        /// </summary>
        private void InitializeNavItems()
        {
            // All nine pages are listed here; HidePagesWithoutPermission removes up to four of
            // them afterwards.
            var items = new ObservableCollection<NavItem>();
            items.Add(new NavItem { Title = "首页", PageKey = DashboardPage, Icon = "Home" });
            items.Add(new NavItem { Title = "订单", PageKey = OrderListPage, Icon = "OrderReport" });
            items.Add(new NavItem { Title = "客户", PageKey = CustomerListPage, Icon = "Customers" });
            items.Add(new NavItem { Title = "运营", PageKey = ReconciliationPage, Icon = "ReconciliationCenter" });
            items.Add(new NavItem { Title = "操作日志", PageKey = OperationLogPage, Icon = "OperationLog" });
            items.Add(new NavItem { Title = "点卡", PageKey = PointsPage, Icon = "Points", IconGlyph = "📣" });
            items.Add(new NavItem { Title = "权限管理", PageKey = StaffPage, Icon = "Staff" });
            items.Add(new NavItem { Title = "设置", PageKey = SettingsPage, Icon = "Settings" });
            items.Add(new NavItem { Title = "门店", PageKey = StoreListPage, Icon = "Stores" });
            NavItems = items;
        }

        /// <summary>
        /// 切换到指定页面，并把上一页压入回退栈。
        /// </summary>
        public void NavigateTo(string pageKey)
        {
            // Re-selecting the current page returns early, so it is neither rebuilt nor pushed on
            // the back stack.
            if (_currentPageKey == pageKey) return;

            // The page being left is pushed; for example dashboard → orders → customers leaves the
            // stack as [dashboard, orders].
            if (_currentPageKey != null)
            {
                _backstack.Push(_currentPageKey);
            }

            (GoBackCommand as DelegateCommand)?.RaiseCanExecuteChanged();

            // The key is set before CreatePage so that the page build and any handlers it fires
            // see the new key.
            _currentPageKey = pageKey;
            CurrentPage = CreatePage(pageKey);
            // The highlight is written to the field and announced directly instead of through the
            // SelectedNavItem setter, which would call NavigateTo again.
            NavItem target = NavItems.FirstOrDefault(n => n.PageKey == pageKey);
            if (target != null && _selectedNavItem != target)
            {
                _selectedNavItem = target;
                RaisePropertyChanged(nameof(SelectedNavItem));
            }
        }

        #endregion

        #region Assistant

        public SelroNexAssistantViewModel Assistant
        {
            get => _assistant;
            private set => _assistant = value;
        }

        /// <summary>
        /// Constant false, so ToggleAssistant returns at its first check and the panel stays
        /// closed.
        /// </summary>
        public bool IsAssistantAvailable => false;

        public bool IsAssistantOpen
        {
            get => _isAssistantOpen;
            set => SetProperty(ref _isAssistantOpen, value);
        }

        public DelegateCommand ToggleAssistantCommand
        {
            get => _toggleAssistantCommand;
            private set => _toggleAssistantCommand = value;
        }

        private void ToggleAssistant()
        {
            if (!IsAssistantAvailable) return;
            if (IsAssistantOpen)
            {
                CloseAssistant();
                return;
            }

            IsAssistantOpen = true;
            Assistant.ShowWelcomeMessage();
        }

        private void CloseAssistant()
        {
            // Closing also cancels any pending assistant request; gate paths call this whenever
            // they leave the working area.
            IsAssistantOpen = false;
            Assistant.CancelPending();
        }

        /// <summary>
        /// 上下文提供者：每次打开 / 提问时现算「当前页面 + 全部可到达页」。
        /// </summary>
        private SearchQuery RebuildAssistantContext()
        {
            // Builds the context from the menu as currently filtered, so the assistant only learns
            // about pages the user can reach, with the current page key as the search text.
            var pages = new List<AssistantPage>();
            if (NavItems != null)
            {
                foreach (var item in NavItems)
                {
                    if (item != null && !string.IsNullOrEmpty(item.PageKey))
                    {
                        var page = new AssistantPage();
                        page.SetPageKey(item.PageKey);
                        page.Title = item.Title;
                        pages.Add(page);
                    }
                }
            }

            var query = new SearchQuery();
            query.SetSearchText(_currentPageKey);
            query.SetFilters(pages);
            return query;
        }

        /// <summary>
        /// 导航回调：仅允许跳转到本窗可到达的页面（PageKey 属于可见导航），以免深链到无权页面。
        /// </summary>
        public void NavigateIfKnown(string pageKey)
        {
            // Empty keys and keys not in the current menu are ignored, so the assistant cannot
            // open a page hidden for lack of permission.
            if (!IsKnownPageKey(pageKey)) return;
            NavigateTo(pageKey);
            SelectedNavItem = NavItems.FirstOrDefault(x => x.PageKey == pageKey);
        }

        public bool IsKnownPageKey(string pageKey)
        {
            if (string.IsNullOrEmpty(pageKey)) return false;
            return NavItems != null && NavItems.Any(n => n.PageKey == pageKey);
        }

        #endregion

        /// <summary>
        /// 首页卡片钻取：切到订单台并把过滤条件收敛到命中的筛选（避免各条件叠加导致空集）。
        /// </summary>
        private void OnDashboardNavigate(string filter)
        {
            LocalLogger.Write("SelroNexNav", "首页钻取 filter=" + filter, SilverUtil.Logging.LogLevel.Debug);
            // The "pending_payment" card opens the reconciliation page with no filter changes.
            if (filter == "pending_payment")
            {
                NavigateTo(ReconciliationPage);
                return;
            }

            // Navigating creates the order list if needed, so the view model is normally present;
            // the null check covers a DataContext of another type.
            NavigateTo(OrderListPage);
            var orderList = _orderListView?.DataContext as OrderListViewModel;
            if (orderList == null) return;

            // Every filter write sits between SuspendReload and ResumeReload; new filter writes
            // belong inside that bracket.
            orderList.SuspendReload();
            // All filters reset first, so exactly one card's condition applies afterwards instead
            // of adding to filters left from earlier use.
            orderList.SelectedFilter = DefaultOrderFilter;
            orderList.SelectedStageCode = null;
            orderList.AssignedToMe = orderList.SubmittedByMe = orderList.ReviewingByMe = false;
            orderList.CreatedByMe = orderList.UrgentOnly = orderList.UnassignedOnly = orderList.PendingAdvanceOnly = false;
            orderList.IsDispatchMode = false;
            orderList.IsRecycleBin = false;

            // Each known card sets its own flags; for example "my_unassigned" sets CreatedByMe and
            // UnassignedOnly, and any unknown value such as a stage code is used as
            // SelectedStageCode.
            if (filter == "today")
            {
                orderList.SelectedFilter = DefaultOrderFilter;
                // The "today" card selects the "today" time preset when the list offers one;
                // otherwise only the filter reset applies.
                TimePreset preset = orderList.TimePresets.FirstOrDefault(p => p.Key == "today");
                if (preset != null)
                {
                    orderList.SelectedPreset = preset;
                }
            }
            else if (filter == "overdue")
            {
                orderList.SelectedFilter = OverdueOrderFilter;
            }
            else if (filter == "assigned_to_me")
            {
                orderList.AssignedToMe = true;
                orderList.SubmittedByMe = orderList.ReviewingByMe = false;
            }
            else if (filter == "submitted_by_me")
            {
                orderList.SubmittedByMe = true;
                orderList.AssignedToMe = orderList.ReviewingByMe = false;
            }
            else if (filter == "reviewing_by_me")
            {
                orderList.ReviewingByMe = true;
                orderList.AssignedToMe = orderList.SubmittedByMe = false;
            }
            else if (filter == "created_by_me")
            {
                orderList.CreatedByMe = true;
            }
            else if (filter == "urgent")
            {
                orderList.UrgentOnly = true;
            }
            else if (filter == "my_unassigned")
            {
                orderList.CreatedByMe = true;
                orderList.UnassignedOnly = true;
            }
            else if (filter == "my_pending_advance")
            {
                orderList.CreatedByMe = true;
                orderList.PendingAdvanceOnly = true;
            }
            else if (filter == "dispatch_unassigned")
            {
                orderList.IsDispatchMode = true;
                orderList.UnassignedOnly = true;
            }
            else if (filter == "dispatch_pending_advance")
            {
                orderList.IsDispatchMode = true;
                orderList.PendingAdvanceOnly = true;
            }
            else
            {
                orderList.SelectedStageCode = filter;
            }

            orderList.ResumeReload();
        }

        /// <summary>
        /// 窗口内「新建订单」入口：弹出新建对话框，提交后刷新订单列表并打开详情。
        /// </summary>
        private async void NewOrder()
        {
            // A cancelled dialog returns null and nothing else happens.
            Window owner = Application.Current.MainWindow;
            OrderModel order = await _service.ShowNewOrderDialogAsync(owner, null, null);
            if (order == null) return;

            // An existing order list reloads before the detail opens; otherwise the cached field
            // is cleared so the next visit builds a fresh list.
            var orderList = _orderListView?.DataContext as OrderListViewModel;
            if (orderList != null)
            {
                await orderList.ReloadOrdersAsync();
            }
            else
            {
                _orderListView = null;
            }

            ShowOrderDetail(order.OrderNo);
        }

        /// <summary>
        /// 打开订单详情窗口。
        /// </summary>
        private void ShowOrderDetail(string orderNo)
        {
            // Opens the order detail owned by the main window; used by several pages as their
            // "open order" handler.
            Window parent = Application.Current.MainWindow;
            new OrderDetailDialog(_service, orderNo).ShowOwned(parent);
        }

        /// <summary>
        /// Loads the order, then reopens the new-order dialog with it for editing; the list reload
        /// after saving is not awaited, and any exception is swallowed.
        /// </summary>
        private async void EditOrder(string orderNo)
        {
            try
            {
                OrderModel order = await _service.GetOrderDetailAsync(orderNo);
                if (order == null) return;

                Window owner = Application.Current.MainWindow;
                OrderModel saved = await _service.ShowNewOrderDialogAsync(owner, order, null);
                if (saved != null)
                {
                    (_orderListView?.DataContext as OrderListViewModel)?.ReloadOrdersAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 打开顾客详情窗口，关闭后刷新订单与顾客列表。
        /// </summary>
        public void OpenCustomerDetail(string customerId)
        {
            // The customer detail can open orders through ShowOrderDetail; after it is shown, the
            // order and customer lists are asked to reload.
            Window parent = Application.Current.MainWindow;
            var vm = new CustomerDetailViewModel(_service, null, customerId);
            vm.AddOrderNoListener(ShowOrderDetail);
            new CustomerDetailDialog { DataContext = vm }.ShowWithOwner(parent);
            RefreshListViews();
        }

        /// <summary>
        /// Handler for operation-log entries that may carry no customer id; empty ids are ignored.
        /// </summary>
        public void OpenCustomerDetailIfAny(string customerId)
        {
            if (string.IsNullOrEmpty(customerId)) return;
            OpenCustomerDetail(customerId);
        }

        /// <summary>
        /// Receipt, product, price book and shop dialogs are modal and owned by the main window;
        /// the receipt and shop dialogs ignore empty ids.
        /// </summary>
        private void ShowReceiptDetail(string receiptId)
        {
            if (string.IsNullOrEmpty(receiptId)) return;
            new ReceiptDetailDialog(_service, receiptId) { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        private void ShowProductManage(string localImagePath)
        {
            var dialog = new ProductManageDialog(_service, "edit") { Owner = Application.Current.MainWindow };
            dialog.SetLocalImagePath(localImagePath);
            dialog.ShowDialog();
        }

        private void ShowPriceBookManage(string priceBookId)
        {
            var dialog = new PriceBookManageDialog(_service) { Owner = Application.Current.MainWindow };
            dialog.SetRequestedId(priceBookId);
            dialog.ShowDialog();
        }

        private void ShowShopEdit(string shopId)
        {
            if (string.IsNullOrEmpty(shopId)) return;
            new ShopEditDialog(_service, shopId) { Owner = Application.Current.MainWindow }.ShowDialog();
        }

        public void GoBack()
        {
            // Going back pops without pushing the current page, so repeated GoBack walks the
            // history down to an empty stack, at which point CanGoBack turns false.
            if (_backstack.Count > 0)
            {
                string pageKey = _backstack.Pop();
                (GoBackCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                // The previous page is rebuilt through CreatePage, which reuses the cached view
                // when one exists.
                _currentPageKey = pageKey;
                CurrentPage = CreatePage(pageKey);
                PageTitle = null;
                NavItem target = NavItems.FirstOrDefault(n => n.PageKey == pageKey);
                if (target != null && _selectedNavItem != target)
                {
                    _selectedNavItem = target;
                    RaisePropertyChanged(nameof(SelectedNavItem));
                }
            }
        }

        /// <summary>
        /// 挑选页面内容：各页面首次访问时构建并缓存，未知 PageKey 回落到订单台。
        /// </summary>
        private UserControl CreatePage(string pageKey)
        {
            // Each call clears the page title; cached views are returned as they are, except the
            // dashboard, which starts a refresh on every revisit without awaiting it.
            PageTitle = null;
            switch (pageKey)
            {
                case DashboardPage:
                    if (_dashboardView == null)
                    {
                        // Pages receive HasPermission as a delegate, so their checks always read
                        // the current permission state.
                        var dashboard = new DashboardViewModel(_service, CurrentUser, HasPermission);
                        dashboard.Subscribe(OnDashboardNavigate);
                        _dashboardView = new ChartPanelView { DataContext = dashboard };
                    }
                    else
                    {
                        var dashboard = _dashboardView.DataContext as DashboardViewModel;
                        if (dashboard != null)
                        {
                            dashboard.RefreshAsync();
                        }
                    }

                    return _dashboardView;
                case StoreListPage:
                    if (_storeListView == null)
                    {
                        // The store list reports a switch in two steps: SwitchingStore turns on
                        // the indicator and goes to the dashboard, and CurrentStoreChanged reloads
                        // the session through OnStoreChosen.
                        var storeList = new StoreListViewModel(_service, HasPermission);
                        storeList.SwitchingStore += OnStoreSwitching;
                        storeList.CurrentStoreChanged += storeId => OnStoreChosen(storeList, storeId);
                        _storeListView = new CreateStoreView { DataContext = storeList };
                    }

                    return _storeListView;
                case OrderListPage:
                    if (_orderListView == null)
                    {
                        // The order list opens details, edits orders and starts a new order
                        // through these handlers.
                        var orderList = new OrderListViewModel(_service, HasPermission);
                        orderList.AddOpenRequestedHandler(ShowOrderDetail);
                        orderList.AddEditRequestedHandler(EditOrder);
                        orderList.AddRefreshRequestedHandler(new Action(NewOrder));
                        _orderListView = new OrderListView { DataContext = orderList };
                    }

                    return _orderListView;
                case CustomerListPage:
                    if (_customerListView == null)
                    {
                        var customerList = new CustomerListViewModel(_service, HasPermission);
                        customerList.AddSelectionHandler(OpenCustomerDetail);
                        _customerListView = new CustomerListView { DataContext = customerList };
                    }

                    return _customerListView;
                case ReconciliationPage:
                    if (_reconciliationView == null)
                    {
                        var reconciliation = new ReconciliationViewModel(_service, HasPermission);
                        reconciliation.AddChangeListener(ShowOrderDetail);
                        _reconciliationView = new ReconciliationView { DataContext = reconciliation };
                    }

                    return _reconciliationView;
                case OperationLogPage:
                    if (_operationLogView == null)
                    {
                        // The operation log navigates to six kinds of target: orders, customers,
                        // receipts, products (by local image path), price books and shops.
                        var operationLog = new OperationLogViewModel(_service, HasPermission);
                        operationLog.AddPrimaryNavigated(ShowOrderDetail);
                        operationLog.AddSecondaryNavigated(OpenCustomerDetailIfAny);
                        operationLog.AddStaffNavigated(ShowReceiptDetail);
                        operationLog.AddTertiaryNavigated(ShowProductManage);
                        operationLog.AddQuaternaryNavigated(ShowPriceBookManage);
                        operationLog.AddQuinaryNavigated(ShowShopEdit);
                        _operationLogView = new OperationLogView { DataContext = operationLog };
                    }

                    return _operationLogView;
                case StaffPage:
                    if (_staffView == null)
                    {
                        // The staff page gets the current member id plus delegates for the
                        // permission-management entitlement and the paid-plan check, read whenever
                        // the page calls them.
                        _staffView = new StaffView
                        {
                            DataContext = new StaffViewModel(_service, HasPermission, CurrentUser?.MemberId, HasPermissionManagement, IsPaidPlan)
                        };
                    }

                    return _staffView;
                case PointsPage:
                    if (_pointsView == null)
                    {
                        _pointsView = new PointsView { DataContext = new PointsViewModel(_service, HasPermission) };
                    }

                    return _pointsView;
                case SettingsPage:
                    if (_settingsView == null)
                    {
                        _settingsView = new SelroNexSettingsView { DataContext = new SelroNexSettingsViewModel(_service) };
                    }

                    return _settingsView;
                default:
                    // Unknown keys fall back to the order list; when it is built here it gets a
                    // null permission delegate and no handlers.
                    if (_orderListView == null)
                    {
                        _orderListView = new OrderListView { DataContext = new OrderListViewModel(_service, null) };
                    }

                    return _orderListView;
            }
        }

        /// <summary>
        /// Runs after the store list has switched the current store: the session reloads on the
        /// dashboard, and with no user the window falls to the revoked-store gate (named from the
        /// store list) or the load-error gate.
        /// </summary>
        private async void OnStoreChosen(StoreListViewModel storeList, string storeId)
        {
            CloseAllSelroNexDialogs();
            try
            {
                await ResetSessionAsync(DashboardPage);
                if (CurrentUser == null)
                {
                    string storeName = storeList.Stores?.FirstOrDefault(s => s.StoreId == storeId)?.StoreName;
                    if (CanReportStoreHandlerMissing())
                    {
                        ShowNoStoreState(storeName);
                    }
                    else
                    {
                        ShowLoadErrorGate = true;
                    }

                    IsReady = false;
                    CloseAssistant();
                }
            }
            finally
            {
                // Clears the indicator turned on by OnStoreSwitching, whatever the outcome.
                IsStoreSwitching = false;
            }
        }

        /// <summary>
        /// Both reloads are started without awaiting; lists not yet built are skipped.
        /// </summary>
        private void RefreshListViews()
        {
            (_orderListView?.DataContext as OrderListViewModel)?.ReloadOrdersAsync();
            (_customerListView?.DataContext as CustomerListViewModel)?.LoadCustomersAsync();
        }

        public bool IsStoreSwitching
        {
            get => _isStoreSwitching;
            set => SetProperty(ref _isStoreSwitching, value);
        }

        public int TodayOrderCount
        {
            get => _todayOrderCount;
            set => SetProperty(ref _todayOrderCount, value);
        }

        public decimal TodayPayment
        {
            get => _todayPayment;
            set => SetProperty(ref _todayPayment, value);
        }

        public decimal TotalBalance
        {
            get => _totalBalance;
            set => SetProperty(ref _totalBalance, value);
        }

        /// <summary>
        /// For 3 orders, 120.5 received and 800 balance this reads "今日订单 3 单 · 收款 ¥120.50 · 余额
        /// ¥800.00"; it is raised by hand because the three setters only notify their own
        /// properties.
        /// </summary>
        public string TodayStatsDisplay => string.Format("今日订单 {0} 单 · 收款 ¥{1:N2} · 余额 ¥{2:N2}", TodayOrderCount, TodayPayment, TotalBalance);

        /// <summary>
        /// Depends on the permission state, which is why IsReady raises it after gate changes.
        /// </summary>
        public bool CanViewTodayStats => HasPermission(FinanceViewPermission);

        private async Task RefreshTodayStatsAsync()
        {
            // Without the finance permission the figures are zeroed rather than fetched.
            if (!CanViewTodayStats)
            {
                TodayOrderCount = 0;
                TodayPayment = 0m;
                TotalBalance = 0m;
                RaisePropertyChanged(nameof(TodayStatsDisplay));
                return;
            }

            try
            {
                // Item1 to Item3 are the order count, payment and balance; on failure the previous
                // figures stay.
                var stats = await _service.GetTodayStatsAsync();
                TodayOrderCount = stats.Item1;
                TodayPayment = stats.Item2;
                TotalBalance = stats.Item3;
                RaisePropertyChanged(nameof(TodayStatsDisplay));
            }
            catch
            {
            }
        }

        public ICommand MinimizeCommand
        {
            get => _minimizeCommand;
            private set => _minimizeCommand = value;
        }

        public ICommand GoBackCommand
        {
            get => _goBackCommand;
            private set => _goBackCommand = value;
        }

        /// <summary>
        /// Fixed display name, independent of the current store.
        /// </summary>
        public string ShopName => "光影照片销售";

        public StaffMember CurrentUser
        {
            get => _currentUser;
            set => SetProperty(ref _currentUser, value);
        }

        public SelroNexPermissionService Perm => _permission;

        public bool HasPermission(string permissionKey)
        {
            return _permission.Can(permissionKey);
        }

        /// <summary>
        /// 读取当前用户；未取到且主门店未就绪时最多重试三次。
        /// </summary>
        private async Task LoadCurrentUserAsync()
        {
            // Up to three attempts with a 600 ms pause between them (at most two pauses, about 1.2
            // s); a thrown call counts as a failed attempt.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    CurrentUser = await _service.GetCurrentUserAsync();
                    if (CurrentUser != null) break;
                }
                catch
                {
                }

                // Once the primary store is ready a missing user is final, so retrying stops and
                // the caller decides between the no-store and lost-store gates.
                if (CanReportStoreHandlerMissing()) break;

                if (attempt < 2)
                {
                    await Task.Delay(600);
                }
            }

            // Runs even when all attempts fail, so permissions match a null user.
            _permission.Update(CurrentUser, _subscription);
        }

        private async Task LoadSubscriptionAsync()
        {
            try
            {
                // A failed fetch leaves the subscription null (as ResetSessionAsync set it), which
                // the footer shows as the free label.
                _subscription = await _service.GetSubscriptionAsync();
                _permission.Update(CurrentUser, _subscription);
                RaisePropertyChanged(nameof(FooterRightLabel));
            }
            catch
            {
            }
        }

        /// <summary>
        /// 移除当前用户无权限访问的导航页。
        /// </summary>
        private void HidePagesWithoutPermission()
        {
            // Only these four pages are permission-gated; the dashboard, orders, points, settings
            // and stores always stay in the menu.
            var pagePermissions = new Dictionary<string, string>
            {
                [OperationLogPage] = StaffManagePermission,
                [CustomerListPage] = CustomerViewPermission,
                [StaffPage] = StaffManagePermission,
                [ReconciliationPage] = FinanceViewPermission,
            };

            foreach (var entry in pagePermissions)
            {
                if (!HasPermission(entry.Value))
                {
                    NavItem item = NavItems.FirstOrDefault(n => n.PageKey == entry.Key);
                    if (item != null)
                    {
                        NavItems.Remove(item);
                    }
                }
            }
        }

        private void InitializeCommands()
        {
            // Only the back command has a can-execute check, refreshed by NavigateTo and GoBack
            // when the stack changes.
            GoBackCommand = new DelegateCommand(GoBack, CanGoBack);
            GoLoginCommand = new DelegateCommand(GoLogin);
            GoCreateStoreCommand = new DelegateCommand(CreateStore);
            OpenInvitationsCommand = new DelegateCommand(OpenInvitations);
            EnterDemoCommand = new DelegateCommand(EnterDemo);
            ExitDemoCommand = new DelegateCommand(ExitDemo);
            ChooseStoreCommand = new DelegateCommand<StoreInfo>(ChooseStore);
            DismissStoreNoticeCommand = new DelegateCommand(DismissStoreNotice);
            OpenStorePickerCommand = new DelegateCommand(OpenStorePicker);
            RetryAccessCommand = new DelegateCommand(RetryAccess);
            ToggleAssistantCommand = new DelegateCommand(ToggleAssistant);
        }

        /// <summary>
        /// The flag argument is not used; the demo state is read again from the service.
        /// </summary>
        private void OnUsingBackupChanged(bool usingBackup)
        {
            RefreshDemoMode();
        }

        /// <summary>
        /// Dispatcher target for login-session changes; it reruns the gate check without showing
        /// the checking indicator.
        /// </summary>
        private async Task RefreshAccessOnUiAsync()
        {
            await RefreshStoreStateAsync(false);
        }

        /// <summary>
        /// First half of a store switch from the store list; OnStoreChosen turns the indicator off.
        /// </summary>
        private void OnStoreSwitching()
        {
            IsStoreSwitching = true;
            NavigateTo(DashboardPage);
        }

        private bool HasPermissionManagement()
        {
            // False when there is no subscription or no entitlements.
            return _subscription?.Entitlements?.PermissionManagement ?? false;
        }

        private bool IsPaidPlan()
        {
            // A subscription with a null plan code counts as paid here, whereas FooterRightLabel
            // shows the free label for it.
            return _subscription != null && _subscription.PlanCode != FreePlanCode;
        }

        private bool CanGoBack()
        {
            return _backstack.Count > 0;
        }

        /// <summary>
        /// Hides the notice bar only; the next gate check shows it again if a new notice arises.
        /// </summary>
        private void DismissStoreNotice()
        {
            ShowStoreNotice = false;
        }
    }
}
