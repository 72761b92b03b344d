/*
 * Backs an order list screen with three modes (the full list, a recycle bin and a dispatch view).
 * It holds the filter, sort and paging state and asks ISelroNexService for one page at a time.
 * Nearly every filter setter ends in ResetAndReloadService, which goes back to page 1 and starts
 * ReloadOrdersAsync unless the shared _suppressFilterReload flag is set. That flag starts true, so
 * the defaults assigned in the constructor load nothing; InitializeAsync does the first load and
 * then clears it. Opening, editing and creating orders are handed to outside handlers, while
 * cancel, restore and delete confirm with the user, call the service and reload.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Prism.Commands;
using Prism.Mvvm;
using BrareRia.Common;
using SilverUtil.Logging;
using LogLevel = SilverUtil.Logging.LogLevel;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>订单列表主视图模型</summary>
    internal sealed class OrderListViewModel : BindableBase
    {
        /// <summary>
        /// Used for every page load, for the task counts and for the cancel, restore and delete
        /// calls.
        /// </summary>
        private readonly ISelroNexService _service;
        /// <summary>
        /// Permission predicate consulted on every read of the Can* properties, so their values are
        /// never cached.
        /// </summary>
        private readonly Func<string, bool> _hasPerm;
        /// <summary>
        /// While true, ResetAndReloadService returns at once. Starting true keeps each default
        /// assigned in the constructor from starting its own load; InitializeAsync, ResumeReload
        /// and ResetAllFilters set it back to false.
        /// </summary>
        private bool _suppressFilterReload = true;

        public OrderListViewModel(ISelroNexService service, Func<string, bool>? hasPerm = null)
        {
            _service = service;
            // Without a predicate every permission is denied, so all Can* properties are false,
            // though HasPermission still grants a null or empty key.
            _hasPerm = hasPerm ?? (_ => false);
            ViewDetailCommand = new DelegateCommand<OrderModel>(RaiseOpenDetail);
            EditCommand = new DelegateCommand<OrderModel>(RaiseOpenEdit);
            NewOrderCommand = new DelegateCommand(() => _requestCreate?.Invoke());
            SearchCommand = new DelegateCommand(() => ResetAndReloadService());
            RefreshCommand = new DelegateCommand(async () => await ReloadOrdersAsync());
            FilterCommand = new DelegateCommand<string>(ApplyFilter);
            // First and previous are enabled only above page 1, next and last only below
            // TotalPages; RaisePageCommandStates asks for these predicates again after each load.
            FirstPageCommand = new DelegateCommand(() => GoToPage(1), () => CurrentPage > 1);
            PrevPageCommand = new DelegateCommand(() => GoToPage(CurrentPage - 1), () => CurrentPage > 1);
            NextPageCommand = new DelegateCommand(() => GoToPage(CurrentPage + 1), () => CurrentPage < TotalPages);
            LastPageCommand = new DelegateCommand(() => GoToPage(TotalPages), () => CurrentPage < TotalPages);
            // Each tab command writes both mode flags; only a setter whose value actually changes
            // raises its notifications and reloads from page 1.
            ShowActiveCommand = new DelegateCommand(() => { IsDispatchMode = false; IsRecycleBin = false; });
            ShowRecycleCommand = new DelegateCommand(() => { IsDispatchMode = false; IsRecycleBin = true; });
            ShowDispatchCommand = new DelegateCommand(() => { IsDispatchMode = true; IsRecycleBin = false; });
            CancelOrderCommand = new DelegateCommand<OrderModel>(async o => await CancelOrderAsync(o));
            RestoreOrderCommand = new DelegateCommand<OrderModel>(async o => await RestoreOrderAsync(o));
            HardDeleteOrderCommand = new DelegateCommand<OrderModel>(async o => await HardDeleteAsync(o));
            ResetFilterCommand = new DelegateCommand(() => ResetAllFilters());
            // SortCommand is built here rather than inline, before the presets below are assigned.
            InitSortCommands();
            PresetCommand = new DelegateCommand<TimePreset>(OnPresetCommand);
            RecyclePresetCommand = new DelegateCommand<TimePreset>(OnRecyclePresetCommand);
            // Reloads are still suppressed, so these assignments set the presets, their dates and
            // the sort without loading. The first load then sorts by placed_at, newest first.
            SelectedPreset = TimePresets[0];
            RecycleSelectedPreset = RecycleTimePresets[0];
            SortColumn = "placed_at";
            SortAsc = false;
            // Not awaited, so the constructor returns while the first load runs. A load failure
            // ends in State Error rather than reaching the caller.
            _ = InitializeAsync();
        }

        // ---- Enum Filter ----

        /// <summary>阶段过滤选项。</summary>
        public ObservableCollection<string> StageFilterOptions { get; } = new ObservableCollection<string>
        {
            "", "待设计", "设计中", "审核中", "已完成"
        };

        /// <summary>
        /// Maps a display label to the stage code sent to the service. The empty option and any
        /// unknown label give null, which means no stage filter.
        /// </summary>
        private static string? StageFilterToCode(string display) => display switch
        {
            "待设计" => "Ph1",
            "设计中" => "Ph2",
            "审核中" => "QC",
            "已完成" => "Done",
            _ => null
        };

        private string? _selectedStageFilter;
        public string? SelectedStageFilter
        {
            get => _selectedStageFilter;
            set
            {
                if (SetProperty(ref _selectedStageFilter, value))
                {
                    // The derived code goes through the SelectedStageCode setter, which raises
                    // FilterSummary and reloads; choosing "" yields null.
                    SelectedStageCode = StageFilterToCode(value!);
                }
            }
        }

        public DelegateCommand ResetFilterCommand { get; private set; }

        // ---- 权限 ----

        public bool CanViewFinancial => _hasPerm("order.view_financial");
        public bool CanCreateOrder => _hasPerm("order.create");
        public bool CanEditOrder => _hasPerm("order.create");
        public bool CanDeleteOrder => _hasPerm("order.create");

        /// <summary>
        /// A null or empty key counts as granted; any other key is passed to the permission
        /// predicate.
        /// </summary>
        public bool HasPermission(string permission) => string.IsNullOrEmpty(permission) || _hasPerm(permission);

        // ---- Tab 1: 主中心（全部） ----

        public bool ShowRecycleTab => CanDeleteOrder;
        public bool ShowDispatchTab => true;

        /// <summary>
        /// Replaced as a whole collection on each load rather than edited in place.
        /// </summary>
        public ObservableCollection<OrderModel> Orders { get => _orders; set => SetProperty(ref _orders, value); }
        private ObservableCollection<OrderModel> _orders;

        /// <summary>
        /// IsEmpty is derived from State, so it is raised whenever State changes.
        /// </summary>
        public LoadState State { get => _state; set { if (SetProperty(ref _state, value)) RaisePropertyChanged(nameof(IsEmpty)); } }
        private LoadState _state;
        public bool IsEmpty => State == LoadState.Empty;

        // ---- Tab 2: 回收站 ----

        public bool IsRecycleBin
        {
            get => _isRecycleBin;
            set
            {
                if (SetProperty(ref _isRecycleBin, value))
                {
                    // Both derived properties depend on this flag and would show stale values
                    // without these notifications.
                    RaisePropertyChanged(nameof(IsActiveMode));
                    RaisePropertyChanged(nameof(StatsDisplay));
                    // Entering or leaving the recycle bin reloads the list from page 1.
                    ResetAndReloadService();
                }
            }
        }
        private bool _isRecycleBin;
        /// <summary>
        /// Active means neither the recycle bin nor the dispatch view is on.
        /// </summary>
        public bool IsActiveMode => !IsRecycleBin && !IsDispatchMode;

        // ---- Tab 3: 派单中心 ----

        public bool IsDispatchMode
        {
            get => _isDispatchMode;
            set
            {
                if (SetProperty(ref _isDispatchMode, value))
                {
                    // IsNotDispatchMode also has to be raised here because it derives only from
                    // this flag.
                    RaisePropertyChanged(nameof(IsActiveMode));
                    RaisePropertyChanged(nameof(IsNotDispatchMode));
                    RaisePropertyChanged(nameof(StatsDisplay));
                    ResetAndReloadService();
                }
            }
        }
        private bool _isDispatchMode;
        public bool IsNotDispatchMode => !IsDispatchMode;

        // ---- 筛选折叠 ----

        public bool IsFilterOpen
        {
            get => _isFilterOpen;
            set
            {
                // Only opening the panel refreshes the task counts; the call is not awaited, and
                // its failures are logged inside it.
                if (SetProperty(ref _isFilterOpen, value) && value)
                    LoadMyTaskCountsAsync();
            }
        }
        private bool _isFilterOpen;

        public string FilterSummary
        {
            get
            {
                // Counts filter groups, not fields: a date range counts once whether one or both
                // ends are set, and "全部" counts nothing. Example: a stage code, search text "A1"
                // and only FromDate give 3, shown as "已选 3 条件".
                int n = 0;
                if (!string.IsNullOrEmpty(SelectedStageCode)) n++;
                if (SelectedFilter != "全部") n++;
                if (!string.IsNullOrEmpty(SearchText)) n++;
                if (FromDate.HasValue || ToDate.HasValue) n++;
                return n > 0 ? $"已选 {n} 条件" : string.Empty;
            }
        }

        // ---- Tab1/Tab2 公共过滤 ----

        public DelegateCommand ShowDispatchCommand { get; private set; }

        /// <summary>
        /// Setting the text alone does not reload; it is read only by the recycle bin query on the
        /// next load.
        /// </summary>
        public string RecycleSearchText { get => _recycleSearchText; set => SetProperty(ref _recycleSearchText, value); }
        private string _recycleSearchText;
        public DateTime? RecycleFromDate { get => _recycleFromDate; set => SetProperty(ref _recycleFromDate, value); }
        private DateTime? _recycleFromDate;
        public DateTime? RecycleToDate { get => _recycleToDate; set => SetProperty(ref _recycleToDate, value); }
        private DateTime? _recycleToDate;
        public DelegateCommand<TimePreset> RecyclePresetCommand { get; private set; }
        public TimePreset RecycleSelectedPreset
        {
            get => _recycleSelectedPreset;
            set
            {
                // A null preset is ignored. The loop below flags only the chosen preset as
                // selected.
                if (SetProperty(ref _recycleSelectedPreset, value) && value != null)
                {
                    foreach (var p in RecycleTimePresets) p.IsSelected = p == value;
                    // "全部" clears both recycle dates; any other preset copies its From and To
                    // bounds.
                    if (value.Name == "全部") { RecycleFromDate = null; RecycleToDate = null; }
                    else { RecycleFromDate = value.From; RecycleToDate = value.To; }
                    ResetAndReloadService();
                }
            }
        }
        private TimePreset? _recycleSelectedPreset;

        // ---- 命令 ----

        public DelegateCommand ShowActiveCommand { get; private set; }
        public DelegateCommand ShowRecycleCommand { get; private set; }
        public DelegateCommand<OrderModel> CancelOrderCommand { get; private set; }
        public DelegateCommand<OrderModel> RestoreOrderCommand { get; private set; }
        public DelegateCommand<OrderModel> HardDeleteOrderCommand { get; private set; }

        // ---- Filter ----

        public string SelectedFilter
        {
            get => _selectedFilter;
            set
            {
                if (SetProperty(ref _selectedFilter, value))
                {
                    RaisePropertyChanged(nameof(FilterSummary));
                    // Runs ApplyFilter, which assigns the same value back. SetProperty then
                    // returns false, so the setter does not re-enter.
                    FilterCommand.Execute(value);
                }
            }
        }
        private string _selectedFilter = "全部";

        /// <summary>
        /// Typing does not reload; the search text is picked up when SearchCommand or another
        /// filter change reloads.
        /// </summary>
        public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }
        private string _searchText;

        /// <summary>
        /// These five labels are replaced by the three set in InitFilterOptions during
        /// initialization.
        /// </summary>
        public ObservableCollection<string> FilterOptions { get; } = new ObservableCollection<string>
        {
            "全部", "待设计", "已提交", "已完成", "已取消"
        };

        // ---- 时间预设 ----

        public ObservableCollection<TimePreset> TimePresets { get; } = new ObservableCollection<TimePreset>(TimePreset.DefaultsWithoutLastMonth());

        public TimePreset? SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                if (SetProperty(ref _selectedPreset, value) && value != null)
                {
                    // Marks only the chosen preset as selected.
                    foreach (var p in TimePresets) p.IsSelected = p == value;
                    // "全部" clears both dates; any other preset copies its bounds. Each date setter
                    // refreshes FilterSummary.
                    if (value.Name == "全部") { FromDate = null; ToDate = null; }
                    else { FromDate = value.From; ToDate = value.To; }
                    ResetAndReloadService();
                }
            }
        }
        private TimePreset? _selectedPreset;

        /// <summary>
        /// Each date setter refreshes FilterSummary, because a set date adds one condition there.
        /// </summary>
        public DateTime? FromDate { get => _fromDate; set { if (SetProperty(ref _fromDate, value)) RaisePropertyChanged(nameof(FilterSummary)); } }
        private DateTime? _fromDate;
        public DateTime? ToDate { get => _toDate; set { if (SetProperty(ref _toDate, value)) RaisePropertyChanged(nameof(FilterSummary)); } }
        private DateTime? _toDate;

        /// <summary>阶段代码过滤</summary>
        public string? SelectedStageCode { get => _selectedStageCode; set { if (SetProperty(ref _selectedStageCode, value)) { RaisePropertyChanged(nameof(FilterSummary)); ResetAndReloadService(); } } }
        private string? _selectedStageCode;

        public ICommand ViewDetailCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand NewOrderCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand RefreshCommand { get; }

        public ICommand FilterCommand { get; }

        /// <summary>
        /// Multicast handlers fed by the Add/Remove methods below. Open and edit receive the order
        /// number; the create handler receives nothing.
        /// </summary>
        private Action<string>? _requestOpenOrder;
        private Action<string>? _requestEditOrder;
        private Action? _requestCreate;

        public void AddOpenRequestedHandler(Action<string> handler) => _requestOpenOrder += handler;
        public void RemoveOpenRequestedHandler(Action<string> handler) => _requestOpenOrder -= handler;
        public void AddEditRequestedHandler(Action<string> handler) => _requestEditOrder += handler;
        public void RemoveEditRequestedHandler(Action<string> handler) => _requestEditOrder -= handler;
        /// <summary>
        /// Despite the name, these methods subscribe to and unsubscribe from _requestCreate, which
        /// NewOrderCommand invokes.
        /// </summary>
        public void AddRefreshRequestedHandler(Action handler) => _requestCreate += handler;
        public void RemoveRefreshRequestedHandler(Action handler) => _requestCreate -= handler;

        /// <summary>
        /// Each of these toggles reloads from page 1 when its value changes. The toggles are sent
        /// to the dispatch and full-list queries but not to the recycle bin.
        /// </summary>
        public bool AssignedToMe { get => _assignedToMe; set { if (SetProperty(ref _assignedToMe, value)) ResetAndReloadService(); } }
        private bool _assignedToMe;
        public bool SubmittedByMe { get => _submittedByMe; set { if (SetProperty(ref _submittedByMe, value)) ResetAndReloadService(); } }
        private bool _submittedByMe;
        public bool ReviewingByMe { get => _reviewingByMe; set { if (SetProperty(ref _reviewingByMe, value)) ResetAndReloadService(); } }
        private bool _reviewingByMe;
        public bool CreatedByMe { get => _createdByMe; set { if (SetProperty(ref _createdByMe, value)) ResetAndReloadService(); } }
        private bool _createdByMe;
        public bool UrgentOnly { get => _urgentOnly; set { if (SetProperty(ref _urgentOnly, value)) ResetAndReloadService(); } }
        private bool _urgentOnly;
        public bool UnassignedOnly { get => _unassignedOnly; set { if (SetProperty(ref _unassignedOnly, value)) ResetAndReloadService(); } }
        private bool _unassignedOnly;
        public bool PendingAdvanceOnly { get => _pendingAdvanceOnly; set { if (SetProperty(ref _pendingAdvanceOnly, value)) ResetAndReloadService(); } }
        private bool _pendingAdvanceOnly;

        public string OrderModeFilter
        {
            get => _orderModeFilter;
            set
            {
                if (SetProperty(ref _orderModeFilter, value))
                {
                    // Reloads only on an actual change; the value is sent only with the full-list
                    // query.
                    ResetAndReloadService();
                }
            }
        }
        /// <summary>
        /// Null means no mode filter.
        /// </summary>
        private string? _orderModeFilter;

        public ObservableCollection<string> OrderModeFilterOptions { get; } = new ObservableCollection<string>
        {
            "全部", "☆ 精简", "★ 普通"
        };

        public string SelectedOrderModeFilter
        {
            get => _selectedOrderModeFilter;
            set
            {
                if (SetProperty(ref _selectedOrderModeFilter, value))
                {
                    // "全部" gives null, "☆ 精简" gives "A", and any other label gives "F".
                    OrderModeFilter = value == "全部" ? null : value == "☆ 精简" ? "A" : "F";
                }
            }
        }
        private string _selectedOrderModeFilter = "全部";

        // ---- 我的作业角标计数 ----

        public MyTasksSummary MyTaskCounts { get => _myTaskCounts; set => SetProperty(ref _myTaskCounts, value); }
        /// <summary>
        /// Starts with an empty instance so bindings have an object before GetMyTasksAsync returns.
        /// </summary>
        private MyTasksSummary _myTaskCounts = new MyTasksSummary();

        public DelegateCommand<TimePreset> PresetCommand { get; private set; }

        /// <summary>回收站时间预设</summary>
        public ObservableCollection<TimePreset> RecycleTimePresets { get; } = new ObservableCollection<TimePreset>(TimePreset.DefaultsWithoutLastMonth());

        // ---- 统计 ----
        public int TotalCount { get => _totalCount; set => SetProperty(ref _totalCount, value); }
        public int PendingDesignCount { get => _pendingDesignCount; set => SetProperty(ref _pendingDesignCount, value); }
        public int CompletedCount { get => _completedCount; set => SetProperty(ref _completedCount, value); }

        private int _totalCount;
        private int _pendingDesignCount;
        private int _completedCount;
        /// <summary>
        /// The dispatch counts have no public properties; StatsDisplay is the only place that reads
        /// them.
        /// </summary>
        private int _dispatchPendingCount;
        private int _dispatchInProgressCount;
        private int _dispatchSubmittedCount;
        private int _dispatchRejectedCount;
        private int _dispatchUnassignedCount;
        private int _dispatchPendingAdvanceCount;

        public string StatsDisplay
        {
            get
            {
                // The recycle bin is checked first, so it wins if both mode flags were ever true.
                if (IsRecycleBin)
                    return $"🗑 回收站 {TotalCount}";
                // The pending figure adds two fields, e.g. 4 pending and 2 unassigned show as 6.
                if (IsDispatchMode)
                    return $"📊 总数 {TotalCount} | 📋待派 {_dispatchPendingCount + _dispatchUnassignedCount} | ⏳进行中 {_dispatchInProgressCount} | ❓待提交 {_dispatchSubmittedCount} | ❌驳回 {_dispatchRejectedCount} | 🎨待定稿 {_dispatchPendingAdvanceCount}";
                // The total here is the sum of the two counts, not TotalCount.
                return $"📊 合计 {PendingDesignCount + CompletedCount} | ⏳待设计 {PendingDesignCount} | ✅已完成 {CompletedCount}";
            }
        }

        // ---- 分页 ----
        public List<int> PageSizeOptions { get; } = new List<int> { 10, 20, 50, 100 };

        /// <summary>
        /// Changing the page size restarts at page 1.
        /// </summary>
        public int PageSize { get => _pageSize; set { if (SetProperty(ref _pageSize, value)) ResetAndReloadService(); } }
        private int _pageSize = 20;

        /// <summary>
        /// Private setter; the value changes only through GoToPage, ResetAndReloadService,
        /// ClearFiltersAsync and the clamp in ReloadOrdersAsync.
        /// </summary>
        public int CurrentPage { get => _currentPage; private set { if (SetProperty(ref _currentPage, value)) RaisePropertyChanged(nameof(PageInfoDisplay)); } }
        private int _currentPage = 1;

        /// <summary>
        /// Ceiling division: 45 orders at 20 per page give (45 + 19) / 20 = 3. A zero total still
        /// reports 1 page, so the page display never reads "/ 0".
        /// </summary>
        public int TotalPages => TotalCount > 0 ? (TotalCount + PageSize - 1) / PageSize : 1;

        public string PageInfoDisplay => $"第 {CurrentPage} / {TotalPages} 页";

        public DelegateCommand FirstPageCommand { get; private set; }
        public DelegateCommand PrevPageCommand { get; private set; }
        public DelegateCommand NextPageCommand { get; private set; }
        public DelegateCommand LastPageCommand { get; private set; }

        // ---- 排序 ----

        public DelegateCommand<string> SortCommand { get; private set; }

        public string SortColumn { get => _sortColumn; set => SetProperty(ref _sortColumn, value); }
        private string _sortColumn;

        public bool SortAsc { get => _sortAsc; set => SetProperty(ref _sortAsc, value); }
        private bool _sortAsc = true;

        /// <summary>
        /// Clamps to 1..TotalPages, e.g. GoToPage(5) with 3 pages lands on 3. The load is started
        /// without awaiting it.
        /// </summary>
        private void GoToPage(int page)
        {
            if (page < 1) page = 1;
            if (page > TotalPages) page = TotalPages;
            CurrentPage = page;
            _ = ReloadOrdersAsync();
        }

        /// <summary>
        /// The common entry for filter changes: it is skipped while suppressed, otherwise it
        /// returns to page 1 so the list never shows a page beyond the new result.
        /// </summary>
        private void ResetAndReloadService()
        {
            if (_suppressFilterReload) return;
            CurrentPage = 1;
            _ = ReloadOrdersAsync();
        }

        /// <summary>
        /// Prism's DelegateCommand does not requery CanExecute on its own, so the buttons stay
        /// stale until this runs after a load.
        /// </summary>
        private void RaisePageCommandStates()
        {
            FirstPageCommand?.RaiseCanExecuteChanged();
            PrevPageCommand?.RaiseCanExecuteChanged();
            NextPageCommand?.RaiseCanExecuteChanged();
            LastPageCommand?.RaiseCanExecuteChanged();
        }

        // ---- 命令实现 ----

        private async Task CancelOrderAsync(OrderModel? order)
        {
            // A null command parameter is ignored.
            if (order is null) return;
            // The model decides whether cancelling is allowed; a refusal shows the paid amount and
            // makes no service call.
            if (!order.CanCancel)
            {
                MessageBox.Show($"该订单已付款 {order.PaidAmount}，无法取消。", "无法取消",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show(
                    $"确定取消订单「{order.OrderNo}」（{order.CustomerDisplay}）吗？此操作不可撤销。",
                    "确认取消",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // Only exceptions from the service call reach the catch, because ReloadOrdersAsync
                // catches its own.
                await _service.CancelOrderAsync(order.OrderNo, null);
                await ReloadOrdersAsync();
            }
            catch (Exception ex)
            {
                ShowActionFailed("取消订单", ex);
            }
        }

        private async Task RestoreOrderAsync(OrderModel? order)
        {
            if (order is null) return;
            try
            {
                // Restore asks for no confirmation before calling the service.
                await _service.RestoreOrderAsync(order.OrderNo);
                await ReloadOrdersAsync();
            }
            catch (Exception ex)
            {
                ShowActionFailed("恢复订单", ex);
            }
        }

        private async Task HardDeleteAsync(OrderModel? order)
        {
            if (order is null) return;
            // The model decides eligibility; the message states the rule the user sees.
            if (!order.CanHardDelete)
            {
                MessageBox.Show("只有已取消过 30 天的订单才能彻底删除。", "无法删除",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show(
                    $"⚠ 确认彻底删除订单「{order.OrderNo}」吗？此操作不可恢复。",
                    "彻底删除",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // As with cancel, only a failing service call reaches ShowActionFailed.
                await _service.DeleteOrderAsync(order.OrderNo);
                await ReloadOrdersAsync();
            }
            catch (Exception ex)
            {
                ShowActionFailed("删除订单", ex);
            }
        }

        /// <summary>A cancel, restore or delete that fails is told here and leaves the list as it was.</summary>
        private static void ShowActionFailed(string action, Exception ex)
        {
            MessageBox.Show($"{action}失败：{ex.Message}", "操作失败",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Ignores a null parameter; assigning SelectedPreset applies the dates and reloads.
        /// </summary>
        private void OnPresetCommand(TimePreset? preset)
        {
            if (preset != null) SelectedPreset = preset;
        }

        private void OnRecyclePresetCommand(TimePreset? preset)
        {
            if (preset != null) RecycleSelectedPreset = preset;
        }

        private async Task InitializeAsync()
        {
            // The options are replaced before the first load so MapFilterToStatus works against
            // the final list. The task counts are started without awaiting them.
            InitFilterOptions();
            LoadMyTaskCountsAsync();
            await ReloadOrdersAsync();
            // Cleared only after the first load completes, which it always does because
            // ReloadOrdersAsync swallows errors; filter changes made during that first load do not
            // reload.
            _suppressFilterReload = false;
        }

        private void InitFilterOptions()
        {
            // The initial five options give way to three, and the selection is checked against
            // them below.
            FilterOptions.Clear();
            FilterOptions.Add("全部");
            FilterOptions.Add("◆ 已交单");
            FilterOptions.Add("已取消");
            // Writes the backing field directly so the setter's FilterCommand and reload do not
            // run during initialization.
            if (!FilterOptions.Contains(_selectedFilter))
            {
                _selectedFilter = "全部";
                RaisePropertyChanged(nameof(SelectedFilter));
            }
        }

        /// <summary>
        /// "全部" gives null, "◆ 已交单" gives "B" and "已取消" gives "A"; any other label goes to
        /// OrderStatus.FromDisplay.
        /// </summary>
        private string? MapFilterToStatus() =>
            SelectedFilter == "全部" ? null :
            SelectedFilter == "◆ 已交单" ? "B" :
            SelectedFilter == "已取消" ? "A" : OrderStatus.FromDisplay(SelectedFilter);

        /// <summary>
        /// Bypasses both the setter and the suppress flag, so it reloads even while reloads are
        /// suspended, and it resets only the status filter.
        /// </summary>
        internal async Task ClearFiltersAsync()
        {
            _selectedFilter = "全部";
            RaisePropertyChanged(nameof(SelectedFilter));
            InitFilterOptions();
            CurrentPage = 1;
            await ReloadOrdersAsync();
        }

        private void InitSortCommands()
        {
            SortCommand = new DelegateCommand<string>(OnSort);
        }

        public void SuspendReload()
        {
            // Filter changes made after this only update state until ResumeReload or
            // ResetAllFilters.
            _suppressFilterReload = true;
            LocalLogger.Write("MsgViewModel", "Reload suspended", LogLevel.Debug, string.Empty, 0);
        }

        /// <summary>
        /// Resuming reloads at once from page 1, so changes made while suspended take effect
        /// together.
        /// </summary>
        public void ResumeReload()
        {
            _suppressFilterReload = false;
            LocalLogger.Write("MsgViewModel", "Reload resumed", LogLevel.Debug, string.Empty, 0);
            ResetAndReloadService();
        }

        /// <summary>重置所有筛选器到默认状态。</summary>
        public void ResetAllFilters()
        {
            LocalLogger.Write("MsgViewModel", "ResetAllFilters", LogLevel.Debug, string.Empty, 0);
            // Suppressed so each assignment below does not start its own load; one reload runs at
            // the end.
            _suppressFilterReload = true;
            IsDispatchMode = false;
            IsRecycleBin = false;
            SelectedFilter = "全部";
            // "" maps to a null stage code; the next line clears the code even when the label was
            // already "".
            SelectedStageFilter = "";
            SelectedStageCode = null;
            SearchText = string.Empty;
            // The explicit nulls that follow clear the dates even if the first preset carries
            // bounds.
            SelectedPreset = TimePresets[0];
            FromDate = null;
            ToDate = null;
            AssignedToMe = SubmittedByMe = ReviewingByMe = CreatedByMe = UrgentOnly = UnassignedOnly = PendingAdvanceOnly = false;
            SelectedOrderModeFilter = "全部";
            // The flag ends false even if SuspendReload had set it before this call.
            _suppressFilterReload = false;
            ResetAndReloadService();
        }

        private void ApplyFilter(string filter)
        {
            // The SelectedFilter setter runs FilterCommand, which calls back into this method with
            // the same value; that inner assignment changes nothing.
            SelectedFilter = filter;
            ResetAndReloadService();
        }

        /// <summary>
        /// A null row is ignored; handlers receive only the order number.
        /// </summary>
        private void RaiseOpenDetail(OrderModel? o) { if (o != null) _requestOpenOrder?.Invoke(o.OrderNo); }
        private void RaiseOpenEdit(OrderModel? o) { if (o != null) _requestEditOrder?.Invoke(o.OrderNo); }

        // ---- 加载 ----

        public async Task ReloadOrdersAsync()
        {
            // Setting Loading also raises IsEmpty through the State setter.
            State = LoadState.Loading;
            try
            {
                LocalLogger.Write("OrderListViewModel", $"LoadAsync 开始: Mode={(IsRecycleBin ? "回收站" : IsDispatchMode ? "派单" : "全部")}, Stage={SelectedStageCode}, Assigned={AssignedToMe}, Submitted={SubmittedByMe}, Reviewing={ReviewingByMe}, CreatedByMe={CreatedByMe}, Urgent={UrgentOnly}, Unassigned={UnassignedOnly}, PendingAdvance={PendingAdvanceOnly}", LogLevel.Debug, string.Empty, 0);

                OrderPageResult result;
                // The recycle bin takes precedence over the dispatch view. It uses its own search
                // text and dates and ignores the other filters, the sort and the status.
                if (IsRecycleBin)
                {
                    // A null result becomes a default-constructed one so the counts read below do
                    // not throw.
                    result = await _service.GetRecycleBinAsync(
                        RecycleSearchText, RecycleFromDate, RecycleToDate, CurrentPage, PageSize)
                        ?? new OrderPageResult();
                }
                else if (IsDispatchMode)
                {
                    // Arguments in the contract's order; the sort flag there is descending.
                    result = await _service.GetDispatchListAsync(
                        SelectedStageCode, null,
                        AssignedToMe, SubmittedByMe, ReviewingByMe,
                        CreatedByMe, UrgentOnly, UnassignedOnly, PendingAdvanceOnly,
                        SearchText, FromDate, ToDate,
                        SortColumn, !SortAsc,
                        CurrentPage, PageSize)
                        ?? new OrderPageResult();
                }
                else
                {
                    // The full list passes SortAsc as is, plus the status mapped from
                    // SelectedFilter and OrderModeFilter, neither of which the dispatch query
                    // receives.
                    result = await _service.GetOrdersAsync(
                        MapFilterToStatus(), SearchText, FromDate, ToDate,
                        SortColumn, SortAsc, CurrentPage, PageSize,
                        SelectedStageCode, null, AssignedToMe, SubmittedByMe, ReviewingByMe,
                        CreatedByMe, UrgentOnly, UnassignedOnly, PendingAdvanceOnly, OrderModeFilter)
                        ?? new OrderPageResult();
                }
                // The counts are copied before the clamp below so that TotalPages already reflects
                // the new total.
                TotalCount = result.TotalCount;
                PendingDesignCount = result.PendingDesignCount;
                CompletedCount = result.CompletedCount;
                _dispatchPendingCount = result.DispatchPendingCount;
                _dispatchInProgressCount = result.DispatchInProgressCount;
                _dispatchSubmittedCount = result.DispatchSubmittedCount;
                _dispatchRejectedCount = result.DispatchRejectedCount;
                _dispatchUnassignedCount = result.DispatchUnassignedCount;
                _dispatchPendingAdvanceCount = result.DispatchPendingAdvanceCount;
                // Example: on page 3 at 20 per page, a total that drops to 40 gives TotalPages 2,
                // so page 2 is loaded again. The return skips building rows from the out-of-range
                // result.
                if (CurrentPage > TotalPages)
                {
                    CurrentPage = TotalPages;
                    await ReloadOrdersAsync();
                    return;
                }

                // Null items become an empty list, which ends in State Empty.
                var items = result.Items ?? new List<OrderModel>();
                // Row numbers continue across pages: page 3 at 20 per page numbers its rows 41, 42
                // and so on.
                var offset = (CurrentPage - 1) * PageSize;
                for (int i = 0; i < items.Count; i++)
                    items[i].RowIndex = offset + i + 1;
                Orders = new ObservableCollection<OrderModel>(items);
                State = Orders.Count > 0 ? LoadState.Loaded : LoadState.Empty;
                // These values derive from private fields or from CurrentPage and TotalCount,
                // which do not notify them, so they are raised here.
                RaisePropertyChanged(nameof(StatsDisplay));
                RaisePropertyChanged(nameof(TotalPages));
                RaisePropertyChanged(nameof(PageInfoDisplay));
                RaisePageCommandStates();
            }
            catch
            {
                // Any failure ends in Error with no message; Orders keeps the previous page,
                // though counts copied before the failure stay updated.
                State = LoadState.Error;
            }
        }

        /// <summary>
        /// 后台加载各种模式下的"我的任务"角标数字。
        /// </summary>
        private async Task LoadMyTaskCountsAsync()
        {
            // Failures are logged as a warning and leave the previous counts in place.
            try
            {
                LocalLogger.Write("MsgViewModel", "加载 MyTasks 统计", LogLevel.Debug, string.Empty, 0);
                var summary = await _service.GetMyTasksAsync();
                // A null summary also keeps the previous counts.
                if (summary != null)
                {
                    MyTaskCounts = summary;
                    LocalLogger.Write("MsgViewModel", $"MyTasks 统计完成: 待认领={summary.AssignedCount}, 待提交={summary.SubmittedCount}, 待审核={summary.ReviewingCount}, 我创建={summary.CreatedCount}, 未认领={summary.UnassignedCount}, 待定稿={summary.PendingAdvanceCount}, 加急={summary.UrgentCount}", LogLevel.Debug, string.Empty, 0);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("MsgViewModel", $"MyTasks 统计加载失败: {ex.Message}", string.Empty, 0);
            }
        }

        /// <summary>
        /// Clicking the current column flips its direction; another column starts ascending.
        /// Example: from placed_at descending, clicking placed_at gives ascending, and clicking any
        /// other column sorts that column ascending.
        /// </summary>
        private void OnSort(string column)
        {
            if (SortColumn == column)
                SortAsc = !SortAsc;
            else
            {
                SortColumn = column;
                SortAsc = true;
            }
            ResetAndReloadService();
        }
    }
}
