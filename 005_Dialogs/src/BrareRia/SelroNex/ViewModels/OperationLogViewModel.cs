/*
 * Drives an operation-log page by holding filter, paging and load state and fetching one page of
 * log entries at a time from ISelroNexService. The constructor builds the commands and the fixed
 * option lists, applies the preset already marked selected, and starts the operator-list load and
 * the log load without awaiting them. Changing the entity type, operator, level, keyword or preset
 * resets CurrentPage to 1 and starts a reload. FromDate and ToDate only take effect on the next
 * load. Each loaded entry gets CanNavigate from permission checks, and NavigateCommand passes its
 * EntityId to the callback registered for its EntityType.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 操作日志页 ViewModel。
    /// 承担：筛选条件绑定、翻页状态、搜索触发、实体跳转回调。
    /// 业务逻辑全部下沉到 ISelroNexService；本类只管展示协调和用户交互响应。
    /// </summary>
    internal sealed class OperationLogViewModel : BindableBase
    {
        /// <summary>
        /// Supplies the staff list and the paged log data; every load in this class goes through
        /// it.
        /// </summary>
        private readonly ISelroNexService _selroNexService;
        /// <summary>
        /// Permission check keyed by a permission point string; when null, every check here yields
        /// false.
        /// </summary>
        private readonly Func<string, bool>? _hasPermission;

        public OperationLogViewModel(
            ISelroNexService selroNexService,
            Func<string, bool>? hasPermission)
        {
            _selroNexService = selroNexService;
            _hasPermission = hasPermission;

            InitializeCommands();
            LoadFilterOptions();

            // Picks the default preset whose IsSelected is already true. If one exists, its setter
            // copies the range and starts a load. If none exists, FirstOrDefault gives null,
            // SetProperty sees no change and no range is applied.
            SelectedPreset = TimePresets.FirstOrDefault(item => item.IsSelected);
            // Neither task is awaited. Both methods wrap their work in try/catch, so failures show
            // up as an unchanged option list or an Error state rather than escaping the
            // constructor.
            _ = LoadOperatorOptionsAsync();
            _ = LoadLogsAsync();
        }

        #region ==================== 字段 ====================

        /// <summary>
        /// Filled once from TimePreset.Defaults(). The SelectedPreset setter sets IsSelected to
        /// true only on the instance it was given.
        /// </summary>
        private readonly ObservableCollection<TimePreset> _timePresets = new ObservableCollection<TimePreset>(TimePreset.Defaults());
        private TimePreset? _selectedPreset;
        private DateTime? _fromDate;
        private DateTime? _toDate;
        private string? _selectedEntityType;
        private int? _selectedOperatorMemberId;
        private LogLevel? _selectedMinLevel;
        private string? _searchKeyword;
        private List<NameValuePair>? _entityTypeOptions;
        private List<OperatorOption>? _operatorOptions;
        private List<LogFilter>? _logLevelOptions;

        private ObservableCollection<OperationLogEntry>? _items;
        private int _totalCount;
        /// <summary>
        /// Pages are 1-based; HasPrevPage and PageInfoDisplay assume counting from 1.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Sent as the request page size and also used as the divisor in TotalPages.
        /// </summary>
        private int _pageSize = 30;
        private LoadState _state;

        // 跳转回调（外部注入，ViewModel 不直接持有页面引用）
        private Action<string>? _navigateToStore;
        /// <summary>
        /// Each field is a multicast delegate. The Add/Remove methods below combine and detach
        /// handlers, and a null field means no handler for that entity type.
        /// </summary>
        private Action<string>? _navigateToStaff;
        private Action<string>? _navigateToTask;
        private Action<string>? _navigateToCoin;
        private Action<string>? _navigateToContentBlock;
        private Action<string>? _navigateToPermission;

        #endregion

        #region ==================== 筛选属性 ====================

        public ObservableCollection<TimePreset> TimePresets => _timePresets;

        public TimePreset? SelectedPreset
        {
            get { return _selectedPreset; }
            set
            {
                // SetProperty returns false for the current value, so picking the same preset
                // again does nothing. A null value is stored but changes no flags, dates or page.
                if (SetProperty(ref _selectedPreset, value) && value != null)
                {
                    foreach (TimePreset item in TimePresets)
                    {
                        item.IsSelected = ReferenceEquals(item, value);
                    }

                    // 将预设时间范围填充到当前时间筛选
                    FromDate = value.From == default ? null : value.From;
                    ToDate = value.To == default ? null : value.To;
                    // If the page was another number, the CurrentPage setter starts the load, and
                    // the call below returns on the Loading guard. If it was already 1, no change
                    // fires and the call below does the load.
                    CurrentPage = 1;
                    _ = LoadLogsAsync();
                }
            }
        }

        public DelegateCommand<TimePreset>? PresetCommand { get; private set; }

        public DateTime? FromDate
        {
            get { return _fromDate; }
            // Setting a date starts no load. The new range is sent with the next load, for example
            // the one SearchCommand runs.
            set { SetProperty(ref _fromDate, value); }
        }

        public DateTime? ToDate
        {
            get { return _toDate; }
            set { SetProperty(ref _toDate, value); }
        }

        public string? SelectedEntityType
        {
            get { return _selectedEntityType; }
            set
            {
                // Same reset-then-load sequence as SelectedPreset. Null is the value carried by
                // the first entry of EntityTypeOptions.
                if (SetProperty(ref _selectedEntityType, value))
                {
                    CurrentPage = 1;
                    _ = LoadLogsAsync();
                }
            }
        }

        public int? SelectedOperatorMemberId
        {
            get { return _selectedOperatorMemberId; }
            set
            {
                if (SetProperty(ref _selectedOperatorMemberId, value))
                {
                    CurrentPage = 1;
                    _ = LoadLogsAsync();
                }
            }
        }

        public LogLevel? SelectedMinLevel
        {
            get { return _selectedMinLevel; }
            set
            {
                if (SetProperty(ref _selectedMinLevel, value))
                {
                    CurrentPage = 1;
                    _ = LoadLogsAsync();
                }
            }
        }

        public string? SearchKeyword
        {
            get { return _searchKeyword; }
            set
            {
                if (SetProperty(ref _searchKeyword, value))
                {
                    CurrentPage = 1;
                    _ = LoadLogsAsync();
                }
            }
        }

        public List<NameValuePair>? EntityTypeOptions
        {
            get { return _entityTypeOptions; }
            // These setters raise no change notification. The lists are filled in the constructor,
            // and LoadOperatorOptionsAsync raises the OperatorOptions change itself.
            private set { _entityTypeOptions = value; }
        }

        public List<OperatorOption>? OperatorOptions
        {
            get { return _operatorOptions; }
            private set { _operatorOptions = value; }
        }

        public List<LogFilter>? LevelOptions
        {
            get { return _logLevelOptions; }
            private set { _logLevelOptions = value; }
        }

        private void LoadFilterOptions()
        {
            // The Value strings are the EntityType keys that OnNavigateCommand and
            // ApplyNavigationPermission switch on. The first entry carries null.
            EntityTypeOptions = new List<NameValuePair> {
                new NameValuePair { Name = "全部类型", Value = null },
                new NameValuePair { Name = "门店", Value = "Store" },
                new NameValuePair { Name = "员工", Value = "Staff" },
                new NameValuePair { Name = "广告任务", Value = "AdTask" },
                new NameValuePair { Name = "题币商品", Value = "CoinProduct" },
                new NameValuePair { Name = "内容块", Value = "ContentBlock" },
                new NameValuePair { Name = "系统", Value = "System" },
                new NameValuePair { Name = "权限策略", Value = "Permission" },
                new NameValuePair { Name = "其他", Value = "Other" }
            };

            // Placeholder holding only the null entry until LoadOperatorOptionsAsync swaps in the
            // full list. It stays like this if that load fails.
            OperatorOptions = new List<OperatorOption> {
                new OperatorOption { Name = "全部类型", Value = null }
            };

            // Apart from the null entry, only Attention and Critical are offered as
            // SelectedMinLevel values.
            LevelOptions = new List<LogFilter> {
                new LogFilter { Name = "全部类型", Value = null },
                new LogFilter { Name = "注意", Value = LogLevel.Attention },
                new LogFilter { Name = "危机", Value = LogLevel.Critical }
            };
        }

        #endregion

        #region ==================== 列表状态 ====================

        public ObservableCollection<OperationLogEntry>? Items
        {
            get { return _items; }
            set { SetProperty(ref _items, value); }
        }

        public int TotalCount
        {
            get { return _totalCount; }
            set { SetProperty(ref _totalCount, value); }
        }

        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                // Every real change starts a load for the new page, including changes from the
                // Prev/Next commands and filter resets.
                if (SetProperty(ref _currentPage, value))
                {
                    _ = LoadLogsAsync();
                }
            }
        }

        public int PageSize
        {
            get { return _pageSize; }
            set { SetProperty(ref _pageSize, value); }
        }

        /// <summary>
        /// Ceiling division. TotalCount 61 with PageSize 30 gives (61 + 29) / 30 = 3, and
        /// TotalCount 0 gives 0.
        /// </summary>
        public int TotalPages => (TotalCount + PageSize - 1) / PageSize;

        /// <summary>
        /// Math.Max keeps the shown page count at 1 or more, so an empty result reads as page 1 of
        /// 1 with 0 items.
        /// </summary>
        public string PageInfoDisplay => $"第 {CurrentPage} / {Math.Max(1, TotalPages)} 页，共 {TotalCount} 条";

        public bool HasPrevPage => CurrentPage > 1;

        /// <summary>
        /// With TotalPages 0 (no results), CurrentPage 1 is not below it, so there is no next page.
        /// </summary>
        public bool HasNextPage => CurrentPage < TotalPages;

        public LoadState State
        {
            get { return _state; }
            set
            {
                // IsEmpty is derived from State, so its change is raised on every assignment, even
                // when SetProperty found the value unchanged.
                SetProperty(ref _state, value);
                RaisePropertyChanged(nameof(IsEmpty));
            }
        }

        public bool IsEmpty => State == LoadState.Empty;

        #endregion

        #region ==================== 实体跳转注入 ====================

        /// <summary>
        /// Each Add/Remove pair works on one callback field. Primary maps to Store entries, Staff
        /// to Staff, Secondary to AdTask, Tertiary to CoinProduct, Quaternary to ContentBlock and
        /// Quinary to Permission. Removing a handler that was never added leaves the field
        /// unchanged.
        /// </summary>
        public void AddPrimaryNavigated(Action<string> callback)
        {
            _navigateToStore += callback;
        }

        public void RemovePrimaryNavigated(Action<string> callback)
        {
            _navigateToStore -= callback;
        }

        public void AddStaffNavigated(Action<string> callback)
        {
            _navigateToStaff += callback;
        }

        public void RemoveStaffNavigated(Action<string> callback)
        {
            _navigateToStaff -= callback;
        }

        public void AddSecondaryNavigated(Action<string> callback)
        {
            _navigateToTask += callback;
        }

        public void RemoveSecondaryNavigated(Action<string> callback)
        {
            _navigateToTask -= callback;
        }

        public void AddTertiaryNavigated(Action<string> callback)
        {
            _navigateToCoin += callback;
        }

        public void RemoveTertiaryNavigated(Action<string> callback)
        {
            _navigateToCoin -= callback;
        }

        public void AddQuaternaryNavigated(Action<string> callback)
        {
            _navigateToContentBlock += callback;
        }

        public void RemoveQuaternaryNavigated(Action<string> callback)
        {
            _navigateToContentBlock -= callback;
        }

        public void AddQuinaryNavigated(Action<string> callback)
        {
            _navigateToPermission += callback;
        }

        public void RemoveQuinaryNavigated(Action<string> callback)
        {
            _navigateToPermission -= callback;
        }

        #endregion

        #region ==================== 命令 ====================

        /// <summary>
        /// Runs a load with the current filters and page; this is how FromDate/ToDate edits reach
        /// the service.
        /// </summary>
        public ICommand? SearchCommand { get; private set; }
        public DelegateCommand? PrevPageCommand { get; private set; }
        public DelegateCommand? NextPageCommand { get; private set; }
        public DelegateCommand<OperationLogEntry>? NavigateCommand { get; private set; }

        private void InitializeCommands()
        {
            // None of these commands defines CanExecute. The page handlers check
            // HasPrevPage/HasNextPage inside instead.
            PresetCommand = new DelegateCommand<TimePreset>(OnPresetCommand);

            SearchCommand = new DelegateCommand(OnSearch);
            PrevPageCommand = new DelegateCommand(OnPrevPage);
            NextPageCommand = new DelegateCommand(OnNextPage);
            NavigateCommand = new DelegateCommand<OperationLogEntry>(OnNavigateCommand);
        }

        private void OnNavigateCommand(OperationLogEntry? entry)
        {
            // CanNavigate is set by ApplyNavigationPermission during loading for three types. For
            // other types it keeps the value the entry came with.
            if (entry == null || !entry.CanNavigate)
            {
                return;
            }

            // Types with no case here, such as "System" and "Other", do nothing. A type whose
            // callback has no handlers also does nothing, because of the null-conditional invoke.
            switch (entry.EntityType)
            {
                case "Store":
                    _navigateToStore?.Invoke(entry.EntityId);
                    break;
                case "Staff":
                    _navigateToStaff?.Invoke(entry.EntityId);
                    break;
                case "AdTask":
                    _navigateToTask?.Invoke(entry.EntityId);
                    break;
                case "CoinProduct":
                    _navigateToCoin?.Invoke(entry.EntityId);
                    break;
                case "ContentBlock":
                    _navigateToContentBlock?.Invoke(entry.EntityId);
                    break;
                case "Permission":
                    _navigateToPermission?.Invoke(entry.EntityId);
                    break;
            }
        }

        #endregion

        #region ==================== 数据加载 ====================

        /// <summary>
        /// 根据权限判断日志实体是否可跳转。
        /// </summary>
        internal static void ApplyNavigationPermission(OperationLogEntry entry, Func<string, bool>? hasPermission)
        {
            if (entry == null)
            {
                return;
            }

            // Only CoinProduct and Permission (checked against "store.view") and ContentBlock
            // (checked against "staff.view") are changed. Every other type keeps its incoming
            // CanNavigate. A null hasPermission makes these three types non-navigable.
            switch (entry.EntityType)
            {
                case "CoinProduct":
                    entry.CanNavigate = hasPermission?.Invoke("store.view") ?? false;
                    break;
                case "ContentBlock":
                    entry.CanNavigate = hasPermission?.Invoke("staff.view") ?? false;
                    break;
                case "Permission":
                    entry.CanNavigate = hasPermission?.Invoke("store.view") ?? false;
                    break;
            }
        }

        /// <summary>
        /// Adapts the nullable permission delegate to the non-null check ApplyNavigationPermission
        /// receives, returning false when no delegate was given.
        /// </summary>
        private bool TryHasPermission(string point)
        {
            return _hasPermission?.Invoke(point) ?? false;
        }

        internal async Task LoadOperatorOptionsAsync()
        {
            try
            {
                // A null result is treated as an empty staff list, which leaves only the null
                // entry.
                List<StaffMember>? staffList = await _selroNexService.GetStaffAsync();
                if (staffList == null)
                {
                    staffList = new List<StaffMember>();
                }

                var options = new List<OperatorOption> {
                    new OperatorOption { Name = "全部类型", Value = null }
                };

                // Ordered by StaffNo with the default string comparer, so a null StaffNo sorts
                // first. Such staff show only the nickname; the others show number and nickname.
                foreach (StaffMember staff in staffList.OrderBy(item => item.StaffNo))
                {
                    options.Add(new OperatorOption
                    {
                        Name = string.IsNullOrEmpty(staff.StaffNo) ? staff.Nickname : $"{staff.StaffNo} {staff.Nickname}",
                        Value = staff.MemberId
                    });
                }

                // Replaces the whole list instance and raises the change by hand, because the
                // setter does not notify.
                OperatorOptions = options;
                RaisePropertyChanged(nameof(OperatorOptions));
            }
            catch
            {
                // 静默吞掉，下拉保持"全部人员"默认即可，不影响主流程。
            }
        }

        public async Task LoadLogsAsync()
        {
            // A call made while a load is in progress returns without fetching and is not retried
            // afterwards.
            if (State == LoadState.Loading)
            {
                return;
            }

            try
            {
                State = LoadState.Loading;

                // All filters and paging are read from the current property values at this moment.
                OperationLogPageResult? pageResult = await _selroNexService.GetOperationLogsAsync(
                    FromDate,
                    ToDate,
                    SelectedEntityType,
                    SelectedOperatorMemberId,
                    SelectedMinLevel,
                    SearchKeyword,
                    CurrentPage,
                    PageSize);

                if (pageResult == null)
                {
                    // A null result and a null Items list both become an empty page, which ends in
                    // State Empty.
                    pageResult = new OperationLogPageResult { Items = new List<OperationLogEntry>(), TotalCount = 0 };
                }

                List<OperationLogEntry> entries = pageResult.Items ?? new List<OperationLogEntry>();
                foreach (OperationLogEntry entry in entries)
                {
                    // Permission flags are set before the entries are wrapped, so the view binds
                    // to the final CanNavigate values.
                    ApplyNavigationPermission(entry, TryHasPermission);
                }

                Items = new ObservableCollection<OperationLogEntry>(entries);
                TotalCount = pageResult.TotalCount;
                // Empty is decided by this page's item count, not by TotalCount.
                State = Items.Count > 0 ? LoadState.Loaded : LoadState.Empty;

                RaisePropertyChanged(nameof(Items));
                RaisePropertyChanged(nameof(TotalCount));
                // TotalPages and PageInfoDisplay are computed properties without setters, so their
                // changes are raised here after each load.
                RaisePropertyChanged(nameof(TotalPages));
                RaisePropertyChanged(nameof(PageInfoDisplay));
            }
            catch
            {
                // On failure, Items and TotalCount keep their previous values. Leaving the Loading
                // state lets the next call proceed.
                State = LoadState.Error;
            }
        }

        /// <summary>
        /// 尝试进入操作日志模块（检查权限）。
        /// </summary>
        public bool IsVisible
        {
            // Evaluated on every read; false when no permission delegate was supplied.
            get { return _hasPermission?.Invoke("operationlog.view") ?? false; }
        }

        private void OnPresetCommand(TimePreset? preset)
        {
            if (preset != null)
            {
                // Goes through the SelectedPreset setter so the flags, date range, page reset and
                // load all happen together. A null parameter is ignored.
                SelectedPreset = preset;
            }
        }

        private async void OnSearch()
        {
            // Loads even when no filter changed, so the current page is fetched again with the
            // current dates.
            await LoadLogsAsync();
        }

        private void OnPrevPage()
        {
            if (HasPrevPage)
            {
                // The decrement goes through the CurrentPage setter, which starts the load for the
                // new page.
                CurrentPage--;
            }
        }

        private void OnNextPage()
        {
            if (HasNextPage)
            {
                CurrentPage++;
            }
        }

        #endregion
    }
}
