/*
 * Backs the home dashboard view. It loads summary statistics and the user's current store through
 * ISelroNexService, builds the banner greeting and date text, and drives a daily trend line chart
 * over a selectable period. The constructor stores the service and the permission check first. It
 * then fills the period list, whose first selection starts the chart load, and finally starts
 * RefreshAsync without awaiting it. RefreshAsync and the property setters raise change
 * notifications for dependent read-only properties such as HasStore, GreetingLine and TodayLabel.
 * Card clicks go through CardCommand to the handlers registered with Subscribe, which receive a
 * view identifier.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Wpf;
using Prism.Commands;
using Prism.Mvvm;
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 首页仪表盘VM
    /// </summary>
    internal sealed partial class DashboardViewModel : BindableBase
    {
        #region 字段

        private readonly ISelroNexService _service;
        /// <summary>
        /// Checks a permission key. CanViewFinancial and CanViewDashboard are computed from it on
        /// every read, so it has to be set before anything reads them.
        /// </summary>
        private readonly Func<string, bool> _hasPermission;

        // 当前登录工作人员资料;未登录时为 null
        private readonly StaffMember _currentUser;

        // 门店=经销商
        private StoreInfo _currentStore;

        // 问候语
        private string _greeting;

        // 仪表盘数据
        private DashboardStats _stats = new DashboardStats();

        // 加载状态
        private LoadState _state = LoadState.Loading;

        // 刷新命令
        private readonly DelegateCommand _refreshCommand;

        // 卡片点击命令,参数为目标页面标识
        private readonly DelegateCommand<string> _cardCommand;
        /// <summary>
        /// Multicast delegate built up by Subscribe and Unsubscribe. Adding the same handler twice
        /// makes it run twice per click, and it stays null until something subscribes.
        /// </summary>
        private Action<string> _cardNavigated;

        #endregion

        #region 构造

        public DashboardViewModel(ISelroNexService service,
            StaffMember currentUser = null,
            Func<string, bool> hasPermission = null)
        {
            _service = service;
            _currentUser = currentUser;
            // With no checker supplied, every permission counts as granted, so the dashboard data
            // and the financial figures are both shown.
            _hasPermission = hasPermission ?? (_ => true);
            // No can-execute predicate is given, so the command stays enabled while a refresh is
            // running.
            _refreshCommand = new DelegateCommand(async () => await RefreshAsync());
            _cardCommand = new DelegateCommand<string>(NavigateCard);
            // Must run after _service is assigned, because setting SelectedPeriod inside it starts
            // LoadChartAsync, which calls the service.
            InitChartPeriods();
            UpdateGreeting();
            // The returned task is discarded, so the constructor returns before any data arrives.
            // State starts as Loading to cover that gap.
            _ = RefreshAsync();
        }

        #endregion

        #region 公开属性

        /// <summary>
        /// 仪表盘统计
        /// </summary>
        public DashboardStats Stats
        {
            get => _stats;
            set => SetProperty(ref _stats, value);
        }

        /// <summary>
        /// 当前登录工作人员资料(用于头部横幅显示姓名/角色),未登录为 null
        /// </summary>
        public StaffMember CurrentUser => _currentUser;

        /// <summary>
        /// 横幅显示用名字:有昵称用昵称,否则"员工"
        /// </summary>
        public string UserName => !string.IsNullOrEmpty(CurrentUser?.Nickname) ? CurrentUser.Nickname : "员工";

        /// <summary>
        /// 横幅显示用角色(职位),只读
        /// </summary>
        public string UserRole => CurrentUser?.Role;

        /// <summary>
        /// 头像取首字,避免 XAML 里做字符串子串
        /// </summary>
        public string UserInitial => UserName.Substring(0, 1);

        /// <summary>
        /// 横幅问候行,如"下午好，张三"
        /// </summary>
        public string GreetingLine => $"{Greeting}{"，"}{UserName}";

        /// <summary>
        /// 当前门店(经销商),未分配时为 null
        /// </summary>
        public StoreInfo CurrentStore
        {
            get => _currentStore;
            set
            {
                if (SetProperty(ref _currentStore, value))
                {
                    // HasStore has no setter of its own, so its change is announced here whenever
                    // the store reference actually changes.
                    RaisePropertyChanged(nameof(HasStore));
                }
            }
        }

        /// <summary>
        /// 是否已分配门店
        /// </summary>
        public bool HasStore => CurrentStore != null;

        /// <summary>
        /// 加载状态
        /// </summary>
        public LoadState State
        {
            get => _state;
            set => SetProperty(ref _state, value);
        }

        /// <summary>
        /// 是否显示金额统计(持有"金额"子权限才显示)
        /// </summary>
        public bool CanViewFinancial => _hasPermission(SelroNexPermission.DashboardKpi);

        /// <summary>
        /// 是否拥有仪表盘访问权限
        /// </summary>
        public bool CanViewDashboard => _hasPermission(SelroNexPermission.DashboardView)
            || _hasPermission(SelroNexPermission.DashboardKpi);

        /// <summary>
        /// 问候语
        /// </summary>
        public string Greeting
        {
            get => _greeting;
            set
            {
                if (SetProperty(ref _greeting, value))
                {
                    // GreetingLine depends on Greeting and on UserName. UserName cannot change
                    // after construction, so only a greeting change needs to refresh the line.
                    RaisePropertyChanged(nameof(GreetingLine));
                }
            }
        }

        /// <summary>
        /// 今天显示文本,如"2026年05月30日 周六"
        /// </summary>
        public string TodayLabel => $"{DateTime.Now:yyyy年MM月dd日} {ToWeekLabel(DateTime.Now.DayOfWeek)}";

        /// <summary>
        /// 刷新命令
        /// </summary>
        public DelegateCommand RefreshCommand => _refreshCommand;

        /// <summary>
        /// 卡片点击命令,参数为目标页面标识(view 代号)
        /// </summary>
        public DelegateCommand<string> CardCommand => _cardCommand;

        /// <summary>
        /// 订阅卡片跳转:参数为目标页面标识(view 代号)
        /// </summary>
        public void Subscribe(Action<string> onNavigate) => _cardNavigated += onNavigate;

        /// <summary>
        /// 取消订阅
        /// </summary>
        public void Unsubscribe(Action<string> onNavigate) => _cardNavigated -= onNavigate;

        /// <summary>
        /// 执行卡片跳转
        /// </summary>
        private void NavigateCard(string view)
        {
            if (!string.IsNullOrEmpty(view))
            {
                // Each subscribed handler gets the identifier. Null or empty parameters from the
                // view are dropped before this point.
                _cardNavigated?.Invoke(view);
            }
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        public async Task RefreshAsync()
        {
            // Loading is set before the first await, so the view switches to its loading state
            // straight away on every refresh.
            State = LoadState.Loading;
            try
            {
                // 无仪表盘权限时不拉统计数据
                Stats = CanViewDashboard
                    ? (await _service.GetDashboardAsync() ?? new DashboardStats())
                    : new DashboardStats();

                // A null result leaves CurrentStore null through the ?. operator. A list with no
                // store whose Id equals App.CurrentOrgId also gives null, and HasStore then reads
                // false.
                var det2 = await _service.GetMyStoresAsync();
                CurrentStore = det2?.FirstOrDefault(x => x.Id == App.CurrentOrgId);
                State = LoadState.Ready;
            }
            catch
            {
                // Any exception from either service call ends up here. If Stats was assigned
                // before GetMyStoresAsync threw, it keeps that new value.
                State = LoadState.Error;
            }
            finally
            {
                // Runs on both success and failure, so the greeting and the date label follow the
                // clock after every refresh. TodayLabel is recomputed on each read and only needs
                // the notification.
                UpdateGreeting();
                RaisePropertyChanged(nameof(TodayLabel));
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 根据当前小时更新问候
        /// </summary>
        private void UpdateGreeting()
        {
            var hour = DateTime.Now.Hour;
            // Hour thresholds are exclusive upper bounds: hour 5 gives "夜深了", 12 gives "中午好", and
            // 18 gives "晚上好".
            Greeting = hour < 6 ? "夜深了"
                : hour < 11 ? "早上好"
                : hour < 13 ? "中午好"
                : hour < 18 ? "下午好"
                : "晚上好";
        }

        /// <summary>
        /// 星期转中文
        /// </summary>
        private static string ToWeekLabel(DayOfWeek day) => day switch
        {
            DayOfWeek.Monday => "周一",
            DayOfWeek.Tuesday => "周二",
            DayOfWeek.Wednesday => "周三",
            DayOfWeek.Thursday => "周四",
            DayOfWeek.Friday => "周五",
            DayOfWeek.Saturday => "周六",
            _ => "周日"
        };

        #endregion

        #region 折线图

        // 图形数据列
        private SeriesCollection _chartSeries = new SeriesCollection();

        // X轴标签列
        private string[] _chartLabels = new string[0];

        // X轴日期显示格式
        private Func<double, string> _dateAxisFormatter = value => DateTime.Today.AddDays(value).ToString("M月d日", System.Globalization.CultureInfo.CurrentCulture);

        // X轴显示步长
        private int _chartXAxisStep = 7;

        // 自定义图例项
        private IEnumerable<LegendItem> _chartLegendItems = new List<LegendItem>();

        // 可选图表周期
        private readonly ObservableCollection<PeriodOption> _chartPeriodOptions = new ObservableCollection<PeriodOption>();

        // 当前图表周期
        private PeriodOption _selectedPeriod;

        /// <summary>
        /// 图形数据列
        /// </summary>
        public SeriesCollection ChartSeries
        {
            get => _chartSeries;
            // The setter only assigns the field and raises no PropertyChanged, unlike
            // ChartLegendItems below. The same holds for ChartLabels, DateAxisFormatter and
            // ChartXAxisStep.
            private set => _chartSeries = value;
        }

        /// <summary>
        /// X轴标签列
        /// </summary>
        public string[] ChartLabels
        {
            get => _chartLabels;
            private set => _chartLabels = value;
        }

        /// <summary>
        /// X轴日期格式化
        /// </summary>
        public Func<double, string> DateAxisFormatter
        {
            get => _dateAxisFormatter;
            private set => _dateAxisFormatter = value;
        }

        /// <summary>
        /// Y轴按中文数字单位展示；超过10,000手动转换，10,000及以下原始数值。
        /// </summary>
        public Func<double, string> YAxisFormatter => value =>
        {
            // The thresholds compare the absolute value, so negative numbers get the same units
            // with their sign kept.
            var absolute = Math.Abs(value);
            const string UnitUnit = "\u4e07"; // 万
            const string CentUnit = "\u5343\u4e07"; // 千万
            const string TenthThousand = "\u4ebf"; // 亿
            // 25,000 shows as 2.5万, 35,000,000 as 3.5千万, and 1,500,000,000 as 15亿. A value such as
            // 500,000,000 falls in the middle branch and shows as 50千万.
            if (absolute >= 1000000000)
            {
                return $"{value / 100000000:0.#}{TenthThousand}";
            }
            if (absolute >= 10000000)
            {
                return $"{value / 10000000:0.#}{CentUnit}";
            }
            if (absolute >= 10000)
            {
                return $"{value / 10000:0.#}{UnitUnit}";
            }
            // Below 10,000 the value is rounded to a whole number, so 9,999.6 shows as 10000.
            return value.ToString("0", System.Globalization.CultureInfo.CurrentCulture);
        };

        /// <summary>
        /// X轴显示步长
        /// </summary>
        public int ChartXAxisStep
        {
            get => _chartXAxisStep;
            private set => _chartXAxisStep = value;
        }

        /// <summary>
        /// 自定义图例项
        /// </summary>
        public IEnumerable<LegendItem> ChartLegendItems
        {
            get => _chartLegendItems;
            private set => SetProperty(ref _chartLegendItems, value);
        }

        /// <summary>
        /// 可选图表周期
        /// </summary>
        public ObservableCollection<PeriodOption> ChartPeriodOptions => _chartPeriodOptions;

        /// <summary>
        /// 当前图表周期
        /// </summary>
        public PeriodOption SelectedPeriod
        {
            get => _selectedPeriod;
            set
            {
                // A reload starts only when the reference changes and the new value is not null.
                // Reselecting the current period does nothing.
                if (SetProperty(ref _selectedPeriod, value) && value != null)
                {
                    _ = LoadChartAsync(value);
                }
            }
        }

        /// <summary>
        /// 初始化折线图周期
        /// </summary>
        private void InitChartPeriods()
        {
            var today = DateTime.Today;
            var firstOfMonth = new DateTime(today.Year, today.Month, 1);
            // The window from today.AddDays(-29) through today covers 30 days, counting both ends.
            // The RangeKey is set, so LoadChartAsync queries by key and these dates are not sent.
            _chartPeriodOptions.Add(new PeriodOption
            {
                Name = "ui.home_dashboard.period.7_days",
                RangeKey = "30d",
                DateFrom = today.AddDays(-29),
                DateTo = today
            });
            _chartPeriodOptions.Add(new PeriodOption
            {
                Name = "ui.home_dashboard.period.90_days",
                RangeKey = "90d",
                DateFrom = today.AddDays(-89),
                DateTo = today
            });
            // This option and the next have no RangeKey, so LoadChartAsync sends their dates
            // instead.
            _chartPeriodOptions.Add(new PeriodOption
            {
                Name = "ui.home_dashboard.period.current_month",
                DateFrom = firstOfMonth,
                DateTo = today
            });
            // The range covers all of the previous month. If today is 15 March, it runs from 1
            // February to the last day of February.
            _chartPeriodOptions.Add(new PeriodOption
            {
                Name = "ui.home_dashboard.period.last_month",
                DateFrom = firstOfMonth.AddMonths(-1),
                DateTo = firstOfMonth.AddDays(-1)
            });
            // Goes through the SelectedPeriod setter, which immediately starts loading the chart
            // for the first option.
            SelectedPeriod = _chartPeriodOptions[0];
        }

        /// <summary>
        /// 加载当前周期日报
        /// </summary>
        private async Task LoadChartAsync(PeriodOption period)
        {
            List<DailyTrendPoint> points;
            // A non-empty RangeKey takes precedence, and the dates are sent as null. Otherwise the
            // dates pass through SelroNexDateHelper and no key is sent.
            if (!string.IsNullOrEmpty(period.RangeKey))
            {
                points = await _service.GetDailyTrendAsync(period.RangeKey, null, null);
            }
            else
            {
                points = await _service.GetDailyTrendAsync(
                    null,
                    SelroNexDateHelper.ToUtcFrom(period.DateFrom),
                    SelroNexDateHelper.ToUtcTo(period.DateTo));
            }
            // The points are passed to CreateChartGroups whichever query branch produced them.
            CreateChartGroups(points);
        }

        #endregion

        #region 嵌套类型

        /// <summary>
        /// 图表周期选项
        /// </summary>
        public sealed class PeriodOption
        {
            /// <summary>
            /// 显示名称
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// 预设区间标识,非空时按该标识查询
            /// </summary>
            public string RangeKey { get; set; }

            /// <summary>
            /// 起始日期
            /// </summary>
            public DateTime DateFrom { get; set; }

            /// <summary>
            /// 结束日期
            /// </summary>
            public DateTime DateTo { get; set; }

            public override string ToString()
            {
                // When no item template is set, WPF item controls display this string, which is
                // the Name key.
                return Name;
            }
        }

        /// <summary>
        /// 自定义图例项
        /// </summary>
        public sealed class LegendItem
        {
            public string Title { get; set; }

            public Brush Stroke { get; set; }

            public Brush Fill { get; set; }

            /// <summary>
            /// Typed as object, so any series instance can be attached without a cast.
            /// </summary>
            public object Series { get; set; }
        }

        #endregion
    }
}
