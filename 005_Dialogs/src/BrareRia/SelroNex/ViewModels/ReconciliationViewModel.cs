/*
 * Backs the reconciliation screen: it fetches orders, payments and dashboard statistics from
 * ISelroNexService and turns them into bindable totals and display strings. The constructor
 * selects the "today" preset, which sets the date range and starts an order load, then starts the
 * dashboard and payment-method loads without awaiting them. FromDate, ToDate and CustomerPhone are
 * shared by the order and payment queries. Changing a preset, the completion filter, the active
 * tab or a payment filter starts the matching reload. Most loaders swallow exceptions and keep
 * their previous values, while a failed order load sets State to Error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Dialogs;

using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 对账视图模型：筛选/加载订单与收款记录，渲染统计摘要卡片
    /// </summary>
    internal sealed class ReconciliationViewModel : BindableBase
    {
        private readonly ISelroNexService _service;
        private readonly Func<string, bool> _permChecker;

        public ReconciliationViewModel(ISelroNexService service, Func<string, bool> permChecker = null)
        {
            _service = service;
            // With no checker supplied, every permission check passes, so CanViewPayment is true.
            _permChecker = permChecker ?? (_ => true);
            // This command sits in the Commands field and is exposed as SearchCommand; it is the
            // only path that reloads orders after CustomerPhone, FromDate or ToDate change, since
            // those setters start no load.
            Commands = new DelegateCommand(ExecuteCommand);
            BuildNavCommands();
            // Assigning the preset runs its setter, which fills the dates and starts
            // LoadOrdersAsync. If no preset has the key "today", FirstOrDefault gives null,
            // SetProperty sees no change, and no order load starts here.
            SelectedPreset = TimePresets.FirstOrDefault(p => p.Key == "today");
            // Fire-and-forget: the constructor returns before these finish, and their results
            // arrive later through property-change notifications.
            _ = LoadDashboardAsync();
            _ = LoadPaymentMethodsAsync();
        }

        #region 时间预设
        public ObservableCollection<TimePreset> TimePresets { get; } = new ObservableCollection<TimePreset>(TimePreset.Defaults());

        private TimePreset _selectedPreset;
        public TimePreset SelectedPreset
        {
            get { return _selectedPreset; }
            set
            {
                // Only a real, non-null change updates the dates and reloads, so picking the same
                // preset again does nothing.
                if (SetProperty(ref _selectedPreset, value) && value != null)
                {
                    // Clears the flag on every other preset so exactly one preset is marked as
                    // selected in the bound list.
                    foreach (var p in TimePresets) p.IsSelected = (p == value);
                    // A preset whose From or To is default(DateTime) means no bound on that side;
                    // it becomes null, and null is what the order and payment queries receive.
                    FromDate = value.From == default(DateTime) ? (DateTime?)null : value.From;
                    ToDate = value.To == default(DateTime) ? (DateTime?)null : value.To;
                    _ = LoadOrdersAsync();
                }
            }
        }

        public DelegateCommand<TimePreset> PresetCommand { get; private set; }

        private void BuildNavCommands()
        {
            ViewCommand = new DelegateCommand<OrderModel>(ExecuteViewCommand);
            PresetCommand = new DelegateCommand<TimePreset>(ExecutePresetCommand);
            ShowOverviewCommand = new DelegateCommand(ExecuteShowOverview);
            ShowDetailCommand = new DelegateCommand(ExecuteShowDetail);
            ShowPaymentsCommand = new DelegateCommand(ExecuteShowPayments);
        }

        #endregion

        #region Tab 切换

        private string _activeTab = "overview";
        public string ActiveTab
        {
            get { return _activeTab; }
            set
            {
                // The flags below derive from ActiveTab, so each must be raised by hand. The
                // overview tab reloads the dashboard on every switch, the payments tab reloads
                // payments, and the detail tab loads nothing.
                if (SetProperty(ref _activeTab, value))
                {
                    RaisePropertyChanged(nameof(IsOverviewTab));
                    RaisePropertyChanged(nameof(IsDetailTab));
                    RaisePropertyChanged(nameof(IsPaymentsTab));
                    RaisePropertyChanged(nameof(ShowFilterBar));
                    RaisePropertyChanged(nameof(ShowPaymentsPanel));
                    if (IsOverviewTab) _ = LoadDashboardAsync();
                    if (IsPaymentsTab) _ = LoadPaymentsAsync();
                }
            }
        }

        public bool IsOverviewTab { get { return ActiveTab == "overview"; } }
        public bool IsDetailTab { get { return ActiveTab == "detail"; } }
        public bool IsPaymentsTab { get { return ActiveTab == "payments"; } }
        public bool ShowFilterBar { get { return !IsOverviewTab; } }

        public DelegateCommand ShowOverviewCommand { get; private set; }
        public DelegateCommand ShowDetailCommand { get; private set; }
        public DelegateCommand ShowPaymentsCommand { get; private set; }

        #endregion

        #region 概览数据

        // TopDebtors — 欠款客户 Top 列表
        private readonly ObservableCollection<DebtorSummary> _topDebtors = new ObservableCollection<DebtorSummary>();
        public ObservableCollection<DebtorSummary> TopDebtors { get { return _topDebtors; } }
        public bool HasDebtors { get { return TopDebtors.Count > 0; } }
        public bool NoDebtors { get { return TopDebtors.Count == 0; } }

        // OverviewBalance — 欠款总额
        private decimal _overviewBalance;
        public decimal OverviewBalance
        {
            get { return _overviewBalance; }
            set { SetProperty(ref _overviewBalance, value); RaisePropertyChanged(nameof(OverviewBalanceDisplay)); }
        }
        public string OverviewBalanceDisplay { get { return string.Format("¥{0:N}", OverviewBalance); } }

        // OverviewSettlementRateDisplay — 结清率
        private string _overviewSettlementRateDisplay = "--";
        public string OverviewSettlementRateDisplay
        {
            get { return _overviewSettlementRateDisplay; }
            set { SetProperty(ref _overviewSettlementRateDisplay, value); }
        }

        /// <summary>加载概览数据：欠款总额、结清率、欠款客户与通道占比</summary>
        public async Task LoadDashboardAsync()
        {
            try
            {
                var stats = await _service.GetDashboardAsync();
                // A null result returns early and leaves every earlier overview value on screen.
                if (stats == null) return;

                // 欠款总额
                OverviewBalance = stats.UnpaidTotal;

                // 结清率
                OverviewSettlementRateDisplay = stats.SettlementRate > 0
                    ? string.Format("结清率 {0:N1}%", stats.SettlementRate * 100)
                    : "--";

                // 填充欠款客户
                _topDebtors.Clear();
                int rank = 1;
                // Rank follows the order the service returns, starting at 1, and is written onto
                // the items themselves before they are added.
                foreach (var d in stats.TopDebtors)
                {
                    d.Rank = rank++;
                    _topDebtors.Add(d);
                }

                // 通道占比 → 通道占比卡片
                MonthChannelTotal = stats.ChannelBreakdown.Sum(x => x.Amount);
                _channels.Clear();
                // A zero or negative total is replaced by 1 to avoid dividing by zero. Amounts of
                // 300 and 100 give a total of 400 and ratios of 0.75 and 0.25. If every amount is
                // 0, every ratio is 0.
                var totalForRatio = MonthChannelTotal <= 0 ? 1 : MonthChannelTotal;
                foreach (var ch in stats.ChannelBreakdown)
                {
                    ch.Ratio = Convert.ToDouble(ch.Amount) / Convert.ToDouble(totalForRatio);
                    _channels.Add(ch);
                }
                // Count-based flags do not notify when their collections change, so they are
                // raised once after both lists are refilled.
                RaisePropertyChanged(nameof(HasDebtors));
                RaisePropertyChanged(nameof(NoDebtors));
                RaisePropertyChanged(nameof(HasChannels));
                RaisePropertyChanged(nameof(NoChannels));
                RaisePropertyChanged(nameof(MonthChannelTotalDisplay));
            }
            catch { }
        }

        #endregion

        #region 收款记录

        private ObservableCollection<PaymentModel> _payments;

        /// <summary>
        /// Index 0 always holds the "全部" entry, and LoadPaymentMethodsAsync keeps it when it
        /// rebuilds the list.
        /// </summary>
        public ObservableCollection<string> MethodOptions { get; } = new ObservableCollection<string> { "全部" };

        private string _paymentMethodFilter = "全部";
        public string PaymentMethodFilter
        {
            get { return _paymentMethodFilter; }
            set { if (SetProperty(ref _paymentMethodFilter, value)) _ = LoadPaymentsAsync(); }
        }

        private bool _showVoidedPayments;
        public bool ShowVoidedPayments
        {
            get { return _showVoidedPayments; }
            set { if (SetProperty(ref _showVoidedPayments, value)) _ = LoadPaymentsAsync(); }
        }

        public ObservableCollection<PaymentModel> Payments
        {
            get { return _payments; }
            set { SetProperty(ref _payments, value); }
        }

        private readonly ObservableCollection<ChannelSummary> _channels = new ObservableCollection<ChannelSummary>();
        public ObservableCollection<ChannelSummary> Channels { get { return _channels; } }

        private decimal _monthChannelTotal;
        public decimal MonthChannelTotal
        {
            get { return _monthChannelTotal; }
            set { SetProperty(ref _monthChannelTotal, value); RaisePropertyChanged(nameof(MonthChannelTotalDisplay)); }
        }
        public string MonthChannelTotalDisplay { get { return string.Format("¥{0:N0}", MonthChannelTotal); } }
        public bool HasChannels { get { return Channels.Count > 0; } }
        public bool NoChannels { get { return Channels.Count == 0; } }

        private int _voidedPaymentCount;
        private decimal _paymentsTotal;
        public decimal PaymentsTotal
        {
            get { return _paymentsTotal; }
            set { SetProperty(ref _paymentsTotal, value); RaisePropertyChanged(nameof(PaymentsTotalDisplay)); }
        }
        public string PaymentsTotalDisplay
        {
            get
            {
                // Counts active rows in the list currently shown. This matches the active total
                // only while Payments and PaymentsTotal come from the same load.
                var vc = Payments?.Count(p => p.IsActive) ?? 0;
                var display = string.Format("¥{0:N0} · {1}笔有效", PaymentsTotal, vc);
                if (_voidedPaymentCount > 0) display += string.Format(" · {0}条已作废", _voidedPaymentCount);
                return display;
            }
        }

        public async Task LoadPaymentsAsync()
        {
            try
            {
                // Uses the same date range and phone as the order query, plus the method filter
                // and the voided flag. The list is replaced as a whole instead of being edited in
                // place.
                var data = await _service.GetPaymentsAsync(FromDate, ToDate, PaymentMethodFilter, CustomerPhone, ShowVoidedPayments);
                data = data ?? new List<PaymentModel>();
                Payments = new ObservableCollection<PaymentModel>(data);
                // Voided rows are counted for the display suffix but left out of the sum. Two
                // active payments of 100 and 50 plus one voided payment give 150, "2笔有效" and
                // "1条已作废".
                _voidedPaymentCount = data.Count(p => !p.IsActive);
                PaymentsTotal = data.Where(p => p.IsActive).Sum(p => p.Amount);
                RaisePropertyChanged(nameof(PaymentsTotalDisplay));
            }
            catch { }
        }

        private async Task LoadPaymentMethodsAsync()
        {
            // Removes every entry after the first, then adds each method name not already present,
            // so duplicate names from the service appear once.
            var list = await _service.GetPaymentMethodsAsync(true) ?? new List<PaymentMethod>();
            while (MethodOptions.Count > 1) MethodOptions.RemoveAt(MethodOptions.Count - 1);
            foreach (var m in list)
                if (!MethodOptions.Contains(m.Name))
                    MethodOptions.Add(m.Name);
        }

        /// <summary>
        /// A null payment is ignored. After ShowOwnedDialog returns, payments are reloaded and
        /// awaited, and then the dashboard reload starts, so totals reflect any change made through
        /// the receipt.
        /// </summary>
        public async void PrintReceipt(PaymentModel p)
        {
            if (p == null) return;
            var owner = Application.Current.MainWindow;
            new ReceiptDetailDialog(_service, p.ReceiptNo).ShowOwnedDialog(owner);

            await LoadPaymentsAsync();
            _ = LoadDashboardAsync();
        }

        #endregion

        #region 筛选

        /// <summary>
        /// Setting the phone starts no query; it takes effect on the next search, preset change,
        /// completion-filter change or payment reload.
        /// </summary>
        private string _customerPhone;
        public string CustomerPhone
        {
            get { return _customerPhone; }
            set { SetProperty(ref _customerPhone, value); }
        }

        private DateTime? _fromDate;
        public DateTime? FromDate
        {
            get { return _fromDate; }
            set { SetProperty(ref _fromDate, value); }
        }

        private DateTime? _toDate;
        public DateTime? ToDate
        {
            get { return _toDate; }
            set { SetProperty(ref _toDate, value); }
        }

        /// <summary>
        /// These strings are the choices bound to CompletionFilter, which is passed unchanged to
        /// GetReconciliationAsync.
        /// </summary>
        public List<string> CompletionOptions { get; } = new List<string> { "全部", "进行中", "已完成" };

        private string _completionFilter = "全部";
        public string CompletionFilter
        {
            get { return _completionFilter; }
            set
            {
                if (SetProperty(ref _completionFilter, value)) _ = LoadOrdersAsync();
            }
        }

        #endregion

        #region 加载

        private LoadState _state = LoadState.Empty;
        public LoadState State
        {
            get { return _state; }
            // IsEmpty derives from State, so it is raised along with it.
            set { SetProperty(ref _state, value); RaisePropertyChanged(nameof(IsEmpty)); }
        }

        public bool IsEmpty { get { return State == LoadState.Empty; } }

        private ObservableCollection<OrderModel> _orders;
        public ObservableCollection<OrderModel> Orders
        {
            get { return _orders; }
            set { SetProperty(ref _orders, value); }
        }

        #endregion

        #region 统计

        private int _totalCount;
        public int TotalCount
        {
            get { return _totalCount; }
            set { SetProperty(ref _totalCount, value); }
        }

        private decimal _totalAmount;
        public decimal TotalAmount
        {
            get { return _totalAmount; }
            set { SetProperty(ref _totalAmount, value); RaisePropertyChanged(nameof(TotalAmountDisplay)); }
        }
        public string TotalAmountDisplay { get { return string.Format("¥{0:N}", TotalAmount); } }

        private decimal _totalPaid;
        public decimal TotalPaid
        {
            get { return _totalPaid; }
            set { SetProperty(ref _totalPaid, value); RaisePropertyChanged(nameof(TotalPaidDisplay)); }
        }
        public string TotalPaidDisplay { get { return string.Format("¥{0:N}", TotalPaid); } }

        private decimal _totalBalance;
        public decimal TotalBalance
        {
            get { return _totalBalance; }
            set { SetProperty(ref _totalBalance, value); RaisePropertyChanged(nameof(TotalBalanceDisplay)); }
        }
        public string TotalBalanceDisplay { get { return string.Format("¥{0:N}", TotalBalance); } }

        private int _settledCount;
        public int SettledCount
        {
            get { return _settledCount; }
            set { SetProperty(ref _settledCount, value); RaisePropertyChanged(nameof(UnsettledCountDisplay)); }
        }

        private int _completedCount;
        public int CompletedCount
        {
            get { return _completedCount; }
            set { SetProperty(ref _completedCount, value); RaisePropertyChanged(nameof(UnsettledCountDisplay)); RaisePropertyChanged(nameof(SettlementRateDisplay)); }
        }

        private int _completedSettledCount;
        public int CompletedSettledCount
        {
            get { return _completedSettledCount; }
            set { SetProperty(ref _completedSettledCount, value); RaisePropertyChanged(nameof(UnsettledCountDisplay)); RaisePropertyChanged(nameof(SettlementRateDisplay)); }
        }

        public string SettlementRateDisplay
        {
            // Integer division truncates: 2 settled out of 3 completed gives 200 / 3 = 66, shown
            // as "66%". With no completed orders it shows "--".
            get { return CompletedCount > 0 ? string.Format("{0}%", CompletedSettledCount * 100 / CompletedCount) : "--"; }
        }

        public string CompletedSettledDisplay
        {
            get { return string.Format("\u7ed3\u6e05 {0} / {1}", CompletedSettledCount, CompletedCount); }
        }

        public string TotalCountDisplay { get { return string.Format("{0} 笔", TotalCount); } }
        public string SettledCountDisplay { get { return string.Format("{0} 笔", SettledCount); } }
        /// <summary>
        /// Unsettled is total minus settled, for example 10 orders with 7 settled shows "3 笔". The
        /// SettledCount and CompletedCount setters raise it, but TotalCount's setter does not, so
        /// CalcTotals raises it again.
        /// </summary>
        public string UnsettledCountDisplay { get { return string.Format("{0} 笔", TotalCount - SettledCount); } }

        public string SummaryDisplay
        {
            get
            {
                return string.Format("合计 {0} 笔 · 共 ¥{1:N} · 已付 ¥{2:N} · 未付 ¥{3:N}",
                    TotalCount, TotalAmount, TotalPaid, TotalBalance);
            }
        }

        #endregion

        #region 命令

        /// <summary>
        /// The search command's backing field; SearchCommand returns this same instance.
        /// </summary>
        private readonly DelegateCommand Commands;

        public DelegateCommand SearchCommand { get { return Commands; } }

        public DelegateCommand<OrderModel> ViewCommand { get; private set; }

        /// <summary>
        /// Evaluated on each read with this permission key, so a checker whose answer changes is
        /// reflected only when the binding rereads it.
        /// </summary>
        public bool CanViewPayment { get { return _permChecker("selronex.reconciliation.payment"); } }

        public bool ShowPaymentTab { get { return CanViewPayment; } }

        public bool ShowPaymentsPanel { get { return IsPaymentsTab && CanViewPayment; } }

        /// <summary>
        /// Multicast delegate: every added handler receives each order number passed to
        /// NotifyChange, and removing a handler that was never added has no effect.
        /// </summary>
        private Action<string> _changeHandler;
        public void AddChangeListener(Action<string> handler) => _changeHandler += handler;
        public void RemoveChangeListener(Action<string> handler) => _changeHandler -= handler;

        public void NotifyChange(string orderNo)
        {
            _changeHandler?.Invoke(orderNo);
        }

        private void ExecuteViewCommand(OrderModel order)
        {
            // A null order passes a null order number on to the listeners instead of being
            // filtered out.
            NotifyChange(order?.OrderNo);
        }

        private void ExecutePresetCommand(TimePreset preset)
        {
            // A null parameter is ignored, so SelectedPreset and the current dates stay as they
            // are.
            if (preset == null)
            {
                return;
            }

            SelectedPreset = preset;
        }

        private void ExecuteShowOverview()
        {
            ActiveTab = "overview";
        }

        private void ExecuteShowDetail()
        {
            ActiveTab = "detail";
        }

        private void ExecuteShowPayments()
        {
            ActiveTab = "payments";
        }

        /// <summary>
        /// Awaits the load so that its exceptions stay inside the command; LoadOrdersAsync itself
        /// maps failures to LoadState.Error.
        /// </summary>
        private async void ExecuteCommand()
        {
            await LoadOrdersAsync();
        }

        public async Task LoadOrdersAsync()
        {
            // Set before the query so the view can show progress. A failure leaves Orders and the
            // totals from the last successful load.
            State = LoadState.Loading;
            try
            {
                var orders = await _service.GetReconciliationAsync(CustomerPhone, FromDate, ToDate, CompletionFilter) ?? new List<OrderModel>();
                Orders = new ObservableCollection<OrderModel>(orders);
                // An empty result counts as Empty, not Success, and a null result from the service
                // is treated the same as an empty list.
                State = Orders.Count > 0 ? LoadState.Success : LoadState.Empty;
                CalcTotals();
                // Payments share the order filters, so they are refreshed only when their tab is
                // visible. A hidden payments tab reloads when it is activated.
                if (IsPaymentsTab) await LoadPaymentsAsync();
            }
            catch
            {
                State = LoadState.Error;
            }
        }

        #endregion

        /// <summary>
        /// Sums the shown orders into the summary statistics. An order counts as settled only when
        /// its Balance is exactly 0, whatever its status. An order counts as completed only when
        /// its status display text equals "已完成". Three orders with balances 0, 0 and 20, of which
        /// the first and third are completed, give settled 2, completed 2 and completed-settled 1.
        /// </summary>
        private void CalcTotals()
        {
            TotalCount = Orders?.Count ?? 0;
            decimal amount = 0, paid = 0, balance = 0;
            int settled = 0, completed = 0, completedSettled = 0;
            if (Orders != null)
            {
                foreach (var o in Orders)
                {
                    amount += o.TotalAmount;
                    paid += o.PaidAmount;
                    balance += o.Balance;
                    if (o.Balance == 0) settled++;
                    if (OrderStatus.ToDisplay(o.Status) == "已完成")
                    {
                        completed++;
                        if (o.Balance == 0) completedSettled++;
                    }
                }
            }
            // The setters notify only some of the dependent display strings, so the remaining ones
            // are raised explicitly after all six values are assigned.
            TotalAmount = amount;
            TotalPaid = paid;
            TotalBalance = balance;
            SettledCount = settled;
            CompletedCount = completed;
            CompletedSettledCount = completedSettled;

            RaisePropertyChanged(nameof(TotalCountDisplay));
            RaisePropertyChanged(nameof(SettledCountDisplay));
            RaisePropertyChanged(nameof(CompletedSettledDisplay));
            RaisePropertyChanged(nameof(UnsettledCountDisplay));
            RaisePropertyChanged(nameof(SettlementRateDisplay));
            RaisePropertyChanged(nameof(SummaryDisplay));
        }
    }
}
