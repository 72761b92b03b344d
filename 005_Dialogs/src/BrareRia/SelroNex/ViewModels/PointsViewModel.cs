/*
 * View model for a points screen with a paged points list tab and a monthly ranking tab. The
 * constructor builds the two tabs, wires the commands, sets default selections directly on the
 * fields, then starts InitializeAsync without awaiting it, which loads the store totals, the list
 * and the ranking in that order. Changing the tab, time preset, operator filter or page resets
 * paging as needed and reloads the list, while a ranking load also rebuilds the operator filter
 * options. Each loader skips the call if its own state is already Loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    internal sealed class PointsViewModel : BindableBase
    {
        private readonly ISelroNexService _service;
        /// <summary>
        /// Queried by permission key; only a true result enables the operator filter and the
        /// all-report view.
        /// </summary>
        private readonly Func<string, bool> _hasPermission;

        private StorePoints? _points;

        private readonly ObservableCollection<TitleEntry> _tabOptions;
        private TitleEntry? _selectedTab;

        private readonly ObservableCollection<TimePreset> _timePresets = new ObservableCollection<TimePreset>(TimePreset.Defaults());
        private TimePreset? _selectedPreset;

        private DateTime? _fromDate;
        private DateTime? _toDate;

        private ObservableCollection<OperatorOption> _operatorOptions = new ObservableCollection<OperatorOption>();
        private int? _selectedOperatorMemberId;

        private ObservableCollection<PointsUsageEntry>? _items;
        private int _totalCount;
        private int _currentPage = 1;
        private int _pageSize = 20;

        private LoadState _state;

        private readonly ObservableCollection<NameValuePair> _monthOptions = BuildMonthOptions();
        private NameValuePair? _selectedMonth;

        private ObservableCollection<AiUsageItem>? _ranking;
        private LoadState _rankingState;

        public DelegateCommand? PrevPageCommand { get; private set; }
        public DelegateCommand? NextPageCommand { get; private set; }
        public DelegateCommand? RetryCommand { get; private set; }
        public DelegateCommand? RankingRetryCommand { get; private set; }
        public DelegateCommand<AiUsageItem>? RankingJumpCommand { get; private set; }

        /// <summary>
        /// The tab list must exist before InitializeDefaults, which reads its first entry as the
        /// default tab.
        /// </summary>
        public PointsViewModel(ISelroNexService service, Func<string, bool> hasPermission)
        {
            var mineTab = new TitleEntry();
            mineTab.SetName("mine");
            mineTab.Title = "我的积分";

            var rankingTab = new TitleEntry();
            rankingTab.SetName("ranking");
            rankingTab.Title = "积分排行";

            _tabOptions = new ObservableCollection<TitleEntry>
            {
                mineTab,
                rankingTab
            };

            _service = service;
            _hasPermission = hasPermission;

            InitializeCommands();
            InitializeDefaults();

            // Not awaited; its load failures are caught inside the loaders and turned into Error
            // states, or ignored for the store totals.
            _ = InitializeAsync();
        }

        public StorePoints? Points
        {
            get => _points;
            set => SetProperty(ref _points, value);
        }

        /// <summary>
        /// Shows "--" until store totals have loaded, and stays so if that load throws.
        /// </summary>
        public string TotalPointsDisplay => _points?.TotalPoints.ToString("N0") ?? "--";

        public string PermPointsDisplay => _points?.PermPoints.ToString("N0") ?? "--";

        public string TempPointsDisplay => _points?.TempPoints.ToString("N0") ?? "--";

        public bool HasTempPoints => _points != null && _points.TempPoints > 0;

        /// <summary>
        /// A null delegate yields false, because the null-conditional result is compared to true.
        /// </summary>
        public bool CanViewAllReport => _hasPermission?.Invoke("StoreMemberPoints") == true;

        public ObservableCollection<TitleEntry> TabOptions => _tabOptions;

        public TitleEntry? SelectedTab
        {
            get => _selectedTab;
            set
            {
                // Returning on an unchanged value keeps a re-selection of the current tab from
                // reloading.
                if (!SetProperty(ref _selectedTab, value))
                {
                    return;
                }

                // A cleared selection updates the stored value but triggers no load and leaves
                // ShowList and ShowRanking unraised.
                if (value == null)
                {
                    return;
                }

                RaisePropertyChanged(nameof(ShowList));
                RaisePropertyChanged(nameof(ShowRanking));

                // Paging is reset for both tabs, so returning to the list starts on page 1.
                ResetListPaging();
                if (value.GetName() == "ranking")
                {
                    _ = LoadRankingAsync();
                }
                else
                {
                    _ = LoadListAsync();
                }
            }
        }

        public bool ShowList => SelectedTab != null && SelectedTab.GetName() != "ranking";

        public bool ShowRanking => SelectedTab != null && SelectedTab.GetName() == "ranking";

        public ObservableCollection<TimePreset> TimePresets => _timePresets;

        public TimePreset? SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                if (!SetProperty(ref _selectedPreset, value))
                {
                    return;
                }

                if (value == null)
                {
                    return;
                }

                // Flags are set by reference so only the chosen preset is marked, even if two
                // presets compare equal.
                foreach (var item in _timePresets)
                {
                    item.IsSelected = ReferenceEquals(item, value);
                }

                // A bound of DateTime.MinValue in a preset stands for no limit and is sent to the
                // service as null.
                FromDate = value.From == DateTime.MinValue ? default(DateTime?) : value.From;
                ToDate = value.To == DateTime.MinValue ? default(DateTime?) : value.To;

                ResetListPaging();
                _ = LoadListAsync();
            }
        }

        public DelegateCommand<TimePreset>? PresetCommand { get; private set; }

        public DateTime? FromDate
        {
            get => _fromDate;
            set => SetProperty(ref _fromDate, value);
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set => SetProperty(ref _toDate, value);
        }

        public ObservableCollection<OperatorOption> OperatorOptions
        {
            get => _operatorOptions;
            set => SetProperty(ref _operatorOptions, value);
        }

        public int? SelectedOperatorMemberId
        {
            get => _selectedOperatorMemberId;
            set
            {
                if (!SetProperty(ref _selectedOperatorMemberId, value))
                {
                    return;
                }

                // A new operator filter returns to page 1 before reloading; ResetListPaging writes
                // the field, so this is the only load started here.
                ResetListPaging();
                _ = LoadListAsync();
            }
        }

        public ObservableCollection<PointsUsageEntry>? Items
        {
            get => _items;
            set => SetProperty(ref _items, value);
        }

        public int TotalCount
        {
            get => _totalCount;
            set => SetProperty(ref _totalCount, value);
        }

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                if (!SetProperty(ref _currentPage, value))
                {
                    return;
                }

                // Every page change, including those from the prev and next commands, fetches that
                // page.
                _ = LoadListAsync();
            }
        }

        public int PageSize
        {
            get => _pageSize;
            set => SetProperty(ref _pageSize, value);
        }

        /// <summary>
        /// Rounds up: 45 entries at 20 per page gives (45 + 19) / 20 = 3 pages; 0 entries gives 0
        /// pages.
        /// </summary>
        public int TotalPages => (TotalCount + PageSize - 1) / PageSize;

        /// <summary>
        /// Math.Max keeps an empty result showing page 1 of 1 rather than of 0.
        /// </summary>
        public string PageInfoDisplay => $"第 {CurrentPage} 页 / 共 {Math.Max(1, TotalPages)} 页 · 共 {TotalCount} 条";

        public bool HasPrevPage => CurrentPage > 1;

        /// <summary>
        /// On the last page (page 3 of 3) this is false, and with 0 pages it is always false.
        /// </summary>
        public bool HasNextPage => CurrentPage < TotalPages;

        public LoadState State
        {
            get => _state;
            set
            {
                // IsEmpty is raised even when the state did not change, since it is derived and
                // not set by SetProperty.
                SetProperty(ref _state, value);
                RaisePropertyChanged(nameof(IsEmpty));
            }
        }

        public bool IsEmpty => State == LoadState.Empty;

        public ObservableCollection<NameValuePair> MonthOptions => _monthOptions;

        public NameValuePair? SelectedMonth
        {
            get => _selectedMonth;
            set
            {
                if (!SetProperty(ref _selectedMonth, value))
                {
                    return;
                }

                if (value == null)
                {
                    return;
                }

                _ = LoadRankingAsync();
            }
        }

        public ObservableCollection<AiUsageItem>? Ranking
        {
            get => _ranking;
            set => SetProperty(ref _ranking, value);
        }

        public LoadState RankingState
        {
            get => _rankingState;
            set
            {
                SetProperty(ref _rankingState, value);
                RaisePropertyChanged(nameof(IsRankingEmpty));
            }
        }

        public bool IsRankingEmpty => RankingState == LoadState.Empty;

        private void InitializeCommands()
        {
            PresetCommand = new DelegateCommand<TimePreset>(ApplyPreset);
            PrevPageCommand = new DelegateCommand(OnPrevPage);
            NextPageCommand = new DelegateCommand(OnNextPage);
            RetryCommand = new DelegateCommand(OnRetry);
            RankingRetryCommand = new DelegateCommand(OnRankingRetry);
            RankingJumpCommand = new DelegateCommand<AiUsageItem>(gotoOperatorPoints);
        }

        /// <summary>
        /// Fields are written directly instead of through the setters, which would each start a
        /// load; the operator setter would load while the tab still reads "ranking" and hit the
        /// usage endpoint. Writing both first lets the single load below see the new operator and
        /// the "mine" tab together.
        /// </summary>
        private void gotoOperatorPoints(AiUsageItem? item)
        {
            if (item == null)
            {
                return;
            }

            // Ranking rows without an operator id cannot be filtered on, so the jump is ignored
            // for them.
            int? opId = item.OperatorMemberId;
            if (!opId.HasValue)
            {
                return;
            }

            _selectedOperatorMemberId = opId.Value;
            RaisePropertyChanged(nameof(SelectedOperatorMemberId));

            // If no tab is named "mine", the current tab is kept.
            _selectedTab = _tabOptions.FirstOrDefault(t => t.GetName() == "mine") ?? _selectedTab;
            RaisePropertyChanged(nameof(SelectedTab));
            RaisePropertyChanged(nameof(ShowList));
            RaisePropertyChanged(nameof(ShowRanking));

            ResetListPaging();
            _ = LoadListAsync();
        }

        /// <summary>
        /// Defaults go straight into the fields so no setter starts a load; InitializeAsync does
        /// the first loads. FromDate and ToDate go through their properties because their setters
        /// load nothing.
        /// </summary>
        private void InitializeDefaults()
        {
            _selectedTab = _tabOptions[0];
            RaisePropertyChanged(nameof(SelectedTab));

            var defaultPreset = _timePresets.FirstOrDefault(p => p.Id == "today");
            if (defaultPreset != null)
            {
                defaultPreset.IsSelected = true;
                FromDate = defaultPreset.From == DateTime.MinValue ? default(DateTime?) : defaultPreset.From;
                ToDate = defaultPreset.To == DateTime.MinValue ? default(DateTime?) : defaultPreset.To;
            }

            // If no "today" preset exists this stays null and both dates stay null, so the first
            // list load has no date bounds.
            _selectedPreset = defaultPreset;
            RaisePropertyChanged(nameof(SelectedPreset));

            // Index 0 is the current month, as BuildMonthOptions lists months newest first.
            _selectedMonth = _monthOptions[0];
            RaisePropertyChanged(nameof(SelectedMonth));
        }

        /// <summary>
        /// Writes the field rather than CurrentPage so the reset does not start its own load;
        /// callers load afterwards. Page-derived properties are raised by hand because the setter
        /// is bypassed.
        /// </summary>
        private void ResetListPaging()
        {
            if (_currentPage == 1)
            {
                return;
            }

            _currentPage = 1;
            RaisePropertyChanged(nameof(CurrentPage));
            RaisePropertyChanged(nameof(PageInfoDisplay));
            RaisePropertyChanged(nameof(HasPrevPage));
            RaisePropertyChanged(nameof(HasNextPage));
        }

        private async Task LoadStoreOverviewAsync()
        {
            try
            {
                var data = await _service.GetStorePointsAsync();
                // A null result is replaced by an empty object, so the displays leave the "--"
                // fallback once a call returns.
                Points = data ?? new StorePoints();

                // The display properties are computed from _points and are not raised by the
                // Points setter, so they are raised here.
                RaisePropertyChanged(nameof(TotalPointsDisplay));
                RaisePropertyChanged(nameof(PermPointsDisplay));
                RaisePropertyChanged(nameof(TempPointsDisplay));
                RaisePropertyChanged(nameof(HasTempPoints));
            }
            catch
            {
            }
        }

        public async Task InitializeAsync()
        {
            await LoadStoreOverviewAsync();
            await LoadListAsync();
            await LoadRankingAsync();
        }

        private async Task LoadListAsync()
        {
            // A call made while a list load runs returns at once without fetching.
            if (State == LoadState.Loading)
            {
                return;
            }

            State = LoadState.Loading;

            try
            {
                // Without the permission the operator filter is dropped and null is sent, whatever
                // is selected.
                int? searchOperator = CanViewAllReport ? SelectedOperatorMemberId : (int?)null;

                PointsUsagePage? page;
                // Only the "mine" tab reads the points log; any other tab, or no tab, reads the
                // usage endpoint.
                if (SelectedTab?.GetName() == "mine")
                {
                    page = await _service.GetPointsLogAsync(
                        searchOperator,
                        FromDate,
                        ToDate,
                        CurrentPage,
                        PageSize);
                }
                else
                {
                    page = await _service.GetPointsUsageAsync(
                        searchOperator,
                        FromDate,
                        ToDate,
                        CurrentPage,
                        PageSize);
                }

                // A null page or null item list becomes an empty list with total 0, which ends in
                // the Empty state.
                var data = page ?? new PointsUsagePage { Items = new List<PointsUsageEntry>(), Total = 0 };
                Items = new ObservableCollection<PointsUsageEntry>(data.Items ?? new List<PointsUsageEntry>());
                TotalCount = data.Total;

                State = Items.Count > 0 ? LoadState.Success : LoadState.Empty;

                // These are derived from TotalCount and CurrentPage and are raised only here and
                // in ResetListPaging.
                RaisePropertyChanged(nameof(TotalPages));
                RaisePropertyChanged(nameof(PageInfoDisplay));
                RaisePropertyChanged(nameof(HasPrevPage));
                RaisePropertyChanged(nameof(HasNextPage));
            }
            catch
            {
                // Items and TotalCount keep their earlier values on failure; only the state
                // changes.
                State = LoadState.Error;
            }
        }

        private void ApplyPreset(TimePreset? preset)
        {
            if (preset == null)
            {
                return;
            }

            SelectedPreset = preset;
        }

        private void OnPrevPage()
        {
            // The guards keep the page within 1 to TotalPages, so the CurrentPage setter never
            // loads an out-of-range page.
            if (!HasPrevPage)
            {
                return;
            }

            CurrentPage--;
        }

        private void OnNextPage()
        {
            if (!HasNextPage)
            {
                return;
            }

            CurrentPage++;
        }

        private void OnRetry()
        {
            _ = LoadListAsync();
        }

        private void OnRankingRetry()
        {
            _ = LoadRankingAsync();
        }

        private async Task LoadRankingAsync()
        {
            if (RankingState == LoadState.Loading)
            {
                return;
            }

            RankingState = LoadState.Loading;

            try
            {
                // With no month selected, the current month is used in the same "yyyy-MM" form as
                // the month options.
                var month = SelectedMonth?.Value ?? DateTime.Now.ToString("yyyy-MM");
                var report = await _service.GetAiUsageReportAsync(month);
                var items = report?.Items ?? new List<AiUsageItem>();

                // Ranks follow the report's order, 1-based: the first item gets rank 1, the third
                // rank 3. The items are changed in place.
                for (var index = 0; index < items.Count; index++)
                {
                    items[index].Rank = index + 1;
                }

                Ranking = new ObservableCollection<AiUsageItem>(items);
                RankingState = items.Count > 0 ? LoadState.Success : LoadState.Empty;
                // Operator options come only from a successful ranking load; after a failure the
                // previous options stay.
                BuildOperatorOptions(items);
            }
            catch
            {
                RankingState = LoadState.Error;
            }
        }

        /// <summary>
        /// Builds the operator filter list: an "all members" entry with a null value first, then
        /// one entry per distinct operator id, in report order. Items without an id are skipped,
        /// and for a repeated id the first item's name is kept.
        /// </summary>
        private void BuildOperatorOptions(List<AiUsageItem> items)
        {
            var options = new List<OperatorOption>();
            options.Add(new OperatorOption { Name = "全部会员", Value = null });

            foreach (var item in items)
            {
                if (!item.OperatorMemberId.HasValue)
                {
                    continue;
                }

                var options2 = item;
                var opId = options2.OperatorMemberId!.Value;
                if (options.Any(o => o.Value == opId))
                {
                    continue;
                }

                // With staff number "07" and name "X" the label is "07 · X"; with no staff number
                // it is the name alone. A staff number with an empty name still gives the
                // non-empty "07 · ".
                var name = string.IsNullOrEmpty(options2.StaffNo)
                    ? options2.OperatorName
                    : $"{options2.StaffNo} · {options2.OperatorName}";

                options.Add(new OperatorOption
                {
                    Name = string.IsNullOrEmpty(name) ? opId.ToString() : name,
                    Value = opId
                });
            }

            OperatorOptions = new ObservableCollection<OperatorOption>(options);
        }

        /// <summary>
        /// Twelve entries, current month first, each going one month back, with the same "yyyy-MM"
        /// text as name and value. They are built once per view model from the date at
        /// construction.
        /// </summary>
        private static ObservableCollection<NameValuePair> BuildMonthOptions()
        {
            var items = new ObservableCollection<NameValuePair>();
            var baseDate = DateTime.Today;

            for (var offset = 0; offset < 12; offset++)
            {
                var month = baseDate.AddMonths(-offset);
                items.Add(new NameValuePair
                {
                    Name = month.ToString("yyyy-MM"),
                    Value = month.ToString("yyyy-MM")
                });
            }

            return items;
        }
    }
}
