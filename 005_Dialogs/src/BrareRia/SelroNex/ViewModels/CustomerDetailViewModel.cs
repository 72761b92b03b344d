/*
 * Backs a customer detail screen. The constructor wires the commands and starts ReloadCustomer,
 * which fetches the customer record, the signed-in staff member and the customer's orders in
 * parallel. It then fills Master, a CustomerInfo projection of it, the permission flags and the
 * unfiltered order list. Computed properties such as HasAnyAction, CanGenerateStatement and
 * CanSubmitStatement read that state, so each setter that feeds them raises their change
 * notifications by hand. Command handlers open modal dialogs or call the service, and reload after
 * a save; the statement popup validates a date range before asking the service for a preview link
 * to open in the browser.
 */
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using DrareriaShared.UI.Views;
using Dialogs;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// Inherits SetProperty and RaisePropertyChanged from Prism's BindableBase; SetProperty returns
    /// true only when the value actually changed, and that result gates the extra notifications in
    /// the setters below.
    /// </summary>
    internal sealed class CustomerDetailViewModel : BindableBase
    {
        /// <summary>
        /// Upper bound on the difference between end and start dates in days, so an inclusive count
        /// of up to 367 days passes; StatementRangeError adds one when it reports the limit.
        /// </summary>
        private const int MaxStatementRangeDays = 366;

        /// <summary>
        /// Display strings for the three order filters, also used as the options list;
        /// ApplyOrderFilter picks its branch by comparing the selection with them as strings.
        /// </summary>
        private static readonly string AllOrdersFilter = ResourceStrings.fqv(-1226170570);
        private static readonly string FormalOrdersFilter = ResourceStrings.fqv(-1226168836);
        private static readonly string QuotationOrdersFilter = ResourceStrings.fqv(-1226168887);
        /// <summary>
        /// Preset key applied by the constructor; if no preset from TimePreset.Defaults has this
        /// key, both statement dates stay null.
        /// </summary>
        private static readonly string DefaultStatementPreset = ResourceStrings.fqv(-1226157378);

        private readonly ISelroNexService service;
        private readonly string customerCode;
        private readonly string customerId;
        private CustomerInfo customer;
        private Customer master;
        private bool canTag;
        private bool canCollectPayment;
        private bool canEditCustomer;
        private bool canCreateOrder;
        private bool canViewPhone;
        private bool canViewFinancial;
        /// <summary>
        /// Set on each successful load; IsPermitted answers false for every non-empty key while it
        /// is null, including before the first load finishes.
        /// </summary>
        private StaffMember currentUser;
        private bool isStatementPopupOpen;
        private DateTime? statementFromDate;
        private DateTime? statementToDate;
        private bool isGeneratingStatement;
        private ObservableCollection<OrderModel> orders;
        /// <summary>
        /// Unfiltered orders from the last successful load; Orders is always rebuilt from it, and
        /// it stays null until a load completes.
        /// </summary>
        private ObservableCollection<OrderModel> allOrders;
        private readonly ObservableCollection<string> orderModeFilterOptions;
        private string selectedOrderModeFilter;
        private LoadState state;
        private readonly DelegateCommand<OrderModel> viewOrderCommand;
        private readonly DelegateCommand editCustomerCommand;
        private readonly DelegateCommand toggleFavoriteCommand;
        private readonly DelegateCommand editTagsCommand;
        private readonly DelegateCommand collectPaymentCommand;
        private readonly DelegateCommand createOrderCommand;
        private readonly DelegateCommand<CustomerPhone> revealPhoneCommand;
        private readonly DelegateCommand reloadCommand;
        private readonly DelegateCommand showStatementCommand;
        private readonly DelegateCommand closeStatementCommand;
        private readonly DelegateCommand<string> statementPresetCommand;
        private readonly DelegateCommand generateStatementCommand;

        /// <summary>
        /// Multicast delegate changed only through the compare-and-swap loops in AddOrderNoListener
        /// and RemoveOrderNoListener.
        /// </summary>
        private Action<string> orderNoListeners;

        /// <summary>
        /// Token source of the newest phone reveal; replacing it cancels the wait of any earlier
        /// reveal.
        /// </summary>
        private CancellationTokenSource revealPhoneCts;

        /// <summary>
        /// Phone of the most recent reveal request, compared by reference when an earlier reveal is
        /// cancelled.
        /// </summary>
        private CustomerPhone revealingPhone;

        /// <summary>
        /// 初始化客户详情视图模型。
        /// </summary>
        /// <param name="service">广告扣审核服务。</param>
        /// <param name="customerCode">客户标识。</param>
        /// <param name="customerId">要展示的客户编号，为空时不加载。</param>
        public CustomerDetailViewModel(ISelroNexService service, string customerCode, string customerId = null)
        {
            // The filter options and the selected filter are set before ReloadCustomer runs,
            // because ApplyOrderFilter reads them when a load finishes.
            this.orderModeFilterOptions = new ObservableCollection<string>
            {
                CustomerDetailViewModel.AllOrdersFilter,
                CustomerDetailViewModel.FormalOrdersFilter,
                CustomerDetailViewModel.QuotationOrdersFilter
            };
            this.selectedOrderModeFilter = CustomerDetailViewModel.AllOrdersFilter;
            this.service = service;
            this.customerCode = customerCode;
            this.customerId = customerId;
            this.viewOrderCommand = new DelegateCommand<OrderModel>(this.ViewOrder);
            this.editCustomerCommand = new DelegateCommand(this.EditCustomer);
            this.toggleFavoriteCommand = new DelegateCommand(this.ToggleFavorite);
            this.editTagsCommand = new DelegateCommand(this.EditTags);
            this.collectPaymentCommand = new DelegateCommand(this.CollectPayment);
            this.createOrderCommand = new DelegateCommand(this.CreateOrder);
            this.revealPhoneCommand = new DelegateCommand<CustomerPhone>(this.RevealPhone);
            this.reloadCommand = new DelegateCommand(this.Reload);
            this.showStatementCommand = new DelegateCommand(this.ShowStatement);
            this.closeStatementCommand = new DelegateCommand(this.CloseStatement);
            this.statementPresetCommand = new DelegateCommand<string>(this.ApplyStatementPreset);
            this.generateStatementCommand = new DelegateCommand(this.GenerateStatement);
            // Runs before the load, so the statement dates are filled even when customerId is
            // empty and no load happens.
            this.ApplyStatementPreset(CustomerDetailViewModel.DefaultStatementPreset);
            // Started without awaiting; ReloadCustomer catches its own exceptions and reports
            // failure through State, and it runs synchronously up to its first await, so State is
            // already Loading when the constructor returns if customerId is set.
            _ = this.ReloadCustomer();
        }

        /// <summary>
        /// 基础客户信息（客户、电话、标签、订单统计）。
        /// </summary>
        public CustomerInfo Customer
        {
            get => this.customer;
            // Set by ReloadCustomer as a projection of Master; ToggleFavorite changes IsFavorite
            // on this same instance.
            set => this.SetProperty(ref this.customer, value);
        }

        /// <summary>
        /// 完整客户详情（地址、备注、归属与时间戳），供基础信息页签完整展示。
        /// </summary>
        public Customer Master
        {
            get => this.master;
            set
            {
                // Every property raised here is computed from Master, so bindings to them refresh
                // only through these notifications; HasAnyAction is included because it reads
                // CanGenerateStatement.
                if (this.SetProperty(ref this.master, value))
                {
                    this.RaisePropertyChanged(nameof(this.HasAddresses));
                    this.RaisePropertyChanged(nameof(this.HasPhones));
                    this.RaisePropertyChanged(nameof(this.HasNote));
                    this.RaisePropertyChanged(nameof(this.CreatedInfo));
                    this.RaisePropertyChanged(nameof(this.UpdatedInfo));
                    this.RaisePropertyChanged(nameof(this.CanGenerateStatement));
                    this.RaisePropertyChanged(nameof(this.CanSubmitStatement));
                    this.RaisePropertyChanged(nameof(this.HasAnyAction));
                }
            }
        }

        /// <summary>
        /// 当客户存在地址列表时为真。
        /// </summary>
        public bool HasAddresses => this.Master?.Addresses != null && this.Master.Addresses.Count > 0;

        /// <summary>
        /// 当客户存在电话列表时为真。
        /// </summary>
        public bool HasPhones => this.Master?.Phones != null && this.Master.Phones.Count > 0;

        /// <summary>
        /// 当客户备注非空时为真。
        /// </summary>
        public bool HasNote => !string.IsNullOrWhiteSpace(this.Master?.Note);

        /// <summary>
        /// 用于展示创建人/创建时间的字符串摘要。
        /// </summary>
        public string CreatedInfo
        {
            get
            {
                if (this.Master != null)
                {
                    // Example: with CreatorDisplay empty the text is just the CreatedAt value;
                    // otherwise two spaces separate it from the creator name.
                    return $"{this.Master.CreatedAt}{(string.IsNullOrEmpty(this.Master.CreatorDisplay) ? string.Empty : "  " + this.Master.CreatorDisplay)}";
                }

                return "—";
            }
        }

        /// <summary>
        /// 用于展示更新人/更新时间的字符串摘要。
        /// </summary>
        public string UpdatedInfo
        {
            get
            {
                // Also covers a null Master, since the null-conditional yields null; UpdatedBy is
                // appended after two spaces only when non-empty.
                if (this.Master?.UpdatedAt == null)
                {
                    return "—";
                }

                return $"{this.Master.UpdatedAt}{(string.IsNullOrEmpty(this.Master.UpdatedBy) ? string.Empty : "  " + this.Master.UpdatedBy)}";
            }
        }

        /// <summary>当前用户是否有权限调整客户标签。</summary>
        public bool CanTag
        {
            get => this.canTag;
            set => this.SetProperty(ref this.canTag, value);
        }

        /// <summary>
        /// 当前用户是否有权限登记收款。
        /// </summary>
        public bool CanCollectPayment
        {
            get => this.canCollectPayment;
            set
            {
                // HasAnyAction reads this flag, so it is re-raised whenever the value changes;
                // CanEditCustomer and CanCreateOrder follow the same pattern.
                if (this.SetProperty(ref this.canCollectPayment, value))
                {
                    this.RaisePropertyChanged(nameof(this.HasAnyAction));
                }
            }
        }

        /// <summary>当前用户是否有权限编辑客户档案。</summary>
        public bool CanEditCustomer
        {
            get => this.canEditCustomer;
            set
            {
                if (this.SetProperty(ref this.canEditCustomer, value))
                {
                    this.RaisePropertyChanged(nameof(this.HasAnyAction));
                }
            }
        }

        /// <summary>当前用户是否有权限创建新的订单。</summary>
        public bool CanCreateOrder
        {
            get => this.canCreateOrder;
            set
            {
                if (this.SetProperty(ref this.canCreateOrder, value))
                {
                    this.RaisePropertyChanged(nameof(this.HasAnyAction));
                }
            }
        }

        /// <summary>当前用户是否有权限查看完整电话。</summary>
        public bool CanViewPhone
        {
            get => this.canViewPhone;
            set => this.SetProperty(ref this.canViewPhone, value);
        }

        /// <summary>
        /// 当前用户是否有权限查看账户金额。
        /// </summary>
        public bool CanViewFinancial
        {
            get => this.canViewFinancial;
            set
            {
                // CanGenerateStatement requires this flag, and CanSubmitStatement and HasAnyAction
                // in turn read CanGenerateStatement, so all three are re-raised.
                if (this.SetProperty(ref this.canViewFinancial, value))
                {
                    this.RaisePropertyChanged(nameof(this.CanGenerateStatement));
                    this.RaisePropertyChanged(nameof(this.CanSubmitStatement));
                    this.RaisePropertyChanged(nameof(this.HasAnyAction));
                }
            }
        }

        /// <summary>
        /// 供视图进行权限检查的谓词；权限键为空时视为允许。
        /// </summary>
        public bool IsPermitted(string permission)
            => string.IsNullOrEmpty(permission) || (this.currentUser?.HasPermission(permission) ?? false);

        /// <summary>
        /// 当前用户是否有权限为该客户生成账户对账单。
        /// </summary>
        public bool CanGenerateStatement
        {
            get
            {
                if (!this.CanViewFinancial)
                {
                    return false;
                }

                // Needs a loaded Master with a customer id; before the first load, or after a load
                // that returns no customer, this is false.
                return !string.IsNullOrEmpty(this.Master?.CustomerId);
            }
        }

        /// <summary>对账单日期浮层的开关。</summary>
        public bool IsStatementPopupOpen
        {
            get => this.isStatementPopupOpen;
            set => this.SetProperty(ref this.isStatementPopupOpen, value);
        }

        /// <summary>对账区间的起始日期。</summary>
        public DateTime? StatementFromDate
        {
            get => this.statementFromDate;
            set
            {
                // Changing either bound re-raises the error text and the submit flag through
                // NotifyStatementRangeChanged.
                if (this.SetProperty(ref this.statementFromDate, value))
                {
                    this.NotifyStatementRangeChanged();
                }
            }
        }

        /// <summary>对账区间的结束日期。</summary>
        public DateTime? StatementToDate
        {
            get => this.statementToDate;
            set
            {
                if (this.SetProperty(ref this.statementToDate, value))
                {
                    this.NotifyStatementRangeChanged();
                }
            }
        }

        /// <summary>
        /// 指示对账单是否正在生成中，用于禁用提交按钮，避免重复发起请求。
        /// </summary>
        public bool IsGeneratingStatement
        {
            get => this.isGeneratingStatement;
            set
            {
                // CanSubmitStatement reads this value, so it is re-raised; GenerateStatement sets
                // it true before the request and false in its finally block.
                if (this.SetProperty(ref this.isGeneratingStatement, value))
                {
                    this.RaisePropertyChanged(nameof(this.CanSubmitStatement));
                }
            }
        }

        /// <summary>当前区间的本地校验错误提示，为空字符串表示校验通过。</summary>
        public string StatementRangeError
        {
            get
            {
                DateTime? fromDate = this.StatementFromDate;
                DateTime? toDate = this.StatementToDate;
                // A missing bound is not a validation error here; either date may be null, for
                // example when a preset leaves it open, and the request is then sent with that
                // null.
                if (!fromDate.HasValue || !toDate.HasValue)
                {
                    return string.Empty;
                }

                // Only the calendar dates are compared, so time-of-day parts never push a range
                // over the limit.
                DateTime from = fromDate.Value.Date;
                DateTime to = toDate.Value.Date;
                if (to < from)
                {
                    return "结束日期不能早于起始日期";
                }

                // Example: a start on day 0 and an end on day 366 gives 366 and passes; an end on
                // day 367 gives 367 and fails, reported as a maximum of 367 days.
                if ((to - from).TotalDays > CustomerDetailViewModel.MaxStatementRangeDays)
                {
                    return "时间区间最多 " + (CustomerDetailViewModel.MaxStatementRangeDays + 1).ToString() + " 天，请缩小区间";
                }

                return string.Empty;
            }
        }

        /// <summary>确认按钮是否允许点击：必须有权限、区间校验通过，并且当前没有正在请求中。</summary>
        public bool CanSubmitStatement
            => this.CanGenerateStatement && this.StatementRangeError.Length == 0 && !this.IsGeneratingStatement;

        /// <summary>通知与日期区间相关的属性，使确认按钮随时刷新状态。</summary>
        private void NotifyStatementRangeChanged()
        {
            this.RaisePropertyChanged(nameof(this.StatementRangeError));
            this.RaisePropertyChanged(nameof(this.CanSubmitStatement));
        }

        /// <summary>
        /// 根据常用时间预设的标识刷新起止日期。
        /// </summary>
        private void ApplyStatementPreset(string presetKey)
        {
            // Presets come from TimePreset.Defaults and are matched by Key; an unknown or null key
            // leaves both dates unchanged.
            TimePreset preset = TimePreset.Defaults().FirstOrDefault(p => p.Key == presetKey);
            if (preset == null)
            {
                return;
            }

            // A preset bound equal to default(DateTime) becomes null, leaving that side of the
            // range open; each assignment triggers NotifyStatementRangeChanged.
            this.StatementFromDate = preset.From == default(DateTime) ? (DateTime?)null : preset.From;
            this.StatementToDate = preset.To == default(DateTime) ? (DateTime?)null : preset.To;
        }

        /// <summary>
        /// 使用选定的区间向网关申请一次性预览令牌，并在浏览器中打开返回的链接。
        /// </summary>
        private async void GenerateStatement()
        {
            // The command is built without a can-execute predicate, so this check is what stops a
            // second request while one is in flight or while the range is invalid.
            if (!this.CanSubmitStatement)
            {
                return;
            }

            // Captured into a local before the request; a null Master here ends the call before
            // IsGeneratingStatement is touched.
            string id = this.Master?.CustomerId;
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // This makes CanSubmitStatement false until the finally block clears it, on every exit
            // path including the early returns below.
            this.IsGeneratingStatement = true;
            try
            {
                StatementPreviewTokenResult result = await this.service.CreateStatementPreviewTokenAsync(
                    id,
                    this.StatementFromDate,
                    this.StatementToDate);
                // A null result ends quietly: the popup stays open and no message is shown.
                if (result == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(result.Url))
                {
                    MessageBox.Show(
                        "账户对账单已经生成，但网关没有返回可打开的链接，请稍后重新确认",
                        "对账单不可用",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // 在默认浏览器中打开链接；失败时提示用户手动复制。
                try
                {
                    // UseShellExecute hands the URL to the shell, so it opens in the default
                    // browser instead of being started as a program path.
                    Process.Start(new ProcessStartInfo(result.Url) { UseShellExecute = true });
                }
                catch (Exception openError)
                {
                    MessageBox.Show(
                        "无法用浏览器打开对账单：" + openError.Message + "\n请手动复制链接访问：" + result.Url,
                        "对账单不可用",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The popup closes only after the browser was started; every failure path above
                // leaves it open so the user can retry.
                this.IsStatementPopupOpen = false;
            }
            catch (Exception error)
            {
                // Any exception from the service call is shown as a warning carrying its message.
                MessageBox.Show(error.Message, "对账单不可用", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                this.IsGeneratingStatement = false;
            }
        }

        /// <summary>
        /// 订单列表（按当前过滤条件过滤后的结果）。
        /// </summary>
        public ObservableCollection<OrderModel> Orders
        {
            get => this.orders;
            set => this.SetProperty(ref this.orders, value);
        }

        /// <summary>
        /// 订单类型过滤选项。
        /// </summary>
        public ObservableCollection<string> OrderModeFilterOptions => this.orderModeFilterOptions;

        /// <summary>
        /// 当前选中的订单类型过滤值，用于过滤订单记录。
        /// </summary>
        public string SelectedOrderModeFilter
        {
            get => this.selectedOrderModeFilter;
            set
            {
                // Re-filtering happens only when the selection actually changes.
                if (this.SetProperty(ref this.selectedOrderModeFilter, value))
                {
                    this.ApplyOrderFilter();
                }
            }
        }

        /// <summary>
        /// 根据当前过滤选项重新计算可见订单集合。
        /// </summary>
        private void ApplyOrderFilter()
        {
            // Before the first successful load there is nothing to filter, so Orders stays null.
            if (this.allOrders == null)
            {
                this.Orders = null;
            }
            else if (this.SelectedOrderModeFilter == CustomerDetailViewModel.AllOrdersFilter)
            {
                // Each branch builds a new collection, so Orders gets a new reference and
                // SetProperty raises a change even when the content is the same.
                this.Orders = new ObservableCollection<OrderModel>(this.allOrders);
            }
            else if (this.SelectedOrderModeFilter == CustomerDetailViewModel.FormalOrdersFilter)
            {
                this.Orders = new ObservableCollection<OrderModel>(this.allOrders.Where(order => order.IsFormal));
            }
            else
            {
                // Any selection other than the all and formal strings, not only the quotation one,
                // falls into this branch.
                this.Orders = new ObservableCollection<OrderModel>(this.allOrders.Where(order => order.IsQuotation));
            }
        }

        /// <summary>
        /// 是否具有任何值得展示在操作栏内的客户级操作权限。
        /// </summary>
        public bool HasAnyAction => this.CanEditCustomer || this.CanCreateOrder || this.CanGenerateStatement || this.CanCollectPayment;

        /// <summary>
        /// 尚未收款的正式订单列表。
        /// </summary>
        public List<OrderModel> UnpaidFormalOrders => this.allOrders?.Where(order => order.IsFormal && !order.IsReceiptCancelled).ToList() ?? new List<OrderModel>();

        /// <summary>
        /// 当前加载状态。
        /// </summary>
        public LoadState State
        {
            get => this.state;
            set => this.SetProperty(ref this.state, value);
        }

        /// <summary>
        /// 命令：查看历史订单详情。
        /// </summary>
        public DelegateCommand<OrderModel> ViewOrderCommand => this.viewOrderCommand;

        /// <summary>
        /// Runs EditCustomer, which opens the edit dialog and reloads after a confirmed save.
        /// </summary>
        public DelegateCommand EditCustomerCommand => this.editCustomerCommand;

        /// <summary>
        /// 命令：切换客户收藏状态。
        /// </summary>
        public DelegateCommand ToggleFavoriteCommand => this.toggleFavoriteCommand;

        /// <summary>
        /// 命令：编辑客户标签（打开标签选择弹框）。
        /// </summary>
        public DelegateCommand EditTagsCommand => this.editTagsCommand;

        /// <summary>
        /// 命令：登记收款。
        /// </summary>
        public DelegateCommand CollectPaymentCommand => this.collectPaymentCommand;

        /// <summary>
        /// 命令：在此客户下新建订单。
        /// </summary>
        public DelegateCommand CreateOrderCommand => this.createOrderCommand;

        /// <summary>
        /// 命令：查看完整未截断的客户电话号码。
        /// </summary>
        public DelegateCommand<CustomerPhone> RevealPhoneCommand => this.revealPhoneCommand;

        /// <summary>
        /// 命令：重新获取客户详情数据（例如客户标签修改后）。
        /// </summary>
        public DelegateCommand ReloadCommand => this.reloadCommand;

        /// <summary>
        /// 命令：打开账户对账单浮层。
        /// </summary>
        public DelegateCommand ShowStatementCommand => this.showStatementCommand;

        /// <summary>
        /// 命令：关闭账户对账单浮层而不提交任何修改。
        /// </summary>
        public DelegateCommand CloseStatementCommand => this.closeStatementCommand;

        /// <summary>
        /// 命令：运用某个常用时间预设，刷新区间起止日期，需要传入该预设的标识。
        /// </summary>
        public DelegateCommand<string> StatementPresetCommand => this.statementPresetCommand;

        /// <summary>
        /// 命令：生成并在浏览器中打开账户对账单，需有效无误的区间且不与另一个生成请求重叠才可提交。
        /// </summary>
        public DelegateCommand GenerateStatementCommand => this.generateStatementCommand;

        /// <summary>
        /// 注册回调，当此视图选择一笔订单时以订单单号触发。
        /// </summary>
        /// <param name="listener">回调，接受被选中的订单单号。</param>
        public void AddOrderNoListener(Action<string> listener)
        {
            // Lock-free registration: the listener is combined with the value just read and
            // published only if the field still holds that value; if another thread swapped it
            // meanwhile, CompareExchange returns the newer delegate and the loop retries with it.
            // Adding the same listener twice makes it run twice per selection.
            Action<string> current = this.orderNoListeners;
            Action<string> expected;
            do
            {
                expected = current;
                Action<string> combined = (Action<string>)Delegate.Combine(expected, listener);
                current = System.Threading.Interlocked.CompareExchange(ref this.orderNoListeners, combined, expected);
            }
            while ((object)current != (object)expected);
        }

        /// <summary>
        /// 移除先前注册的选中订单回调。
        /// </summary>
        /// <param name="listener">与注册时相同的回调委托实例。</param>
        public void RemoveOrderNoListener(Action<string> listener)
        {
            // Same retry loop as AddOrderNoListener; Delegate.Remove drops the last occurrence of
            // the listener, leaves the list unchanged when the listener is absent, and yields null
            // once the last listener is removed.
            Action<string> current = this.orderNoListeners;
            Action<string> expected;
            do
            {
                expected = current;
                Action<string> remaining = (Action<string>)Delegate.Remove(expected, listener);
                current = System.Threading.Interlocked.CompareExchange(ref this.orderNoListeners, remaining, expected);
            }
            while ((object)current != (object)expected);
        }

        /// <summary>
        /// 返回弹框使用的宿主窗口；优先选择当前已激活的应用程序窗口。
        /// </summary>
        private static Window GetOwnerWindow()
            => Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
               ?? Application.Current.MainWindow;

        /// <summary>
        /// 加载客户档案、当前用户权限及订单列表。
        /// </summary>
        private async Task ReloadCustomer()
        {
            // With no customer id nothing is fetched and State keeps its current value.
            if (string.IsNullOrEmpty(this.customerId))
            {
                return;
            }

            this.State = LoadState.Loading;

            try
            {
                // The three requests run concurrently; WhenAll throws if any of them fails, and
                // the catch below then sets Error while Master, Customer, the flags and the order
                // lists keep their previous values.
                Task<Customer> customerTask = this.service.GetCustomerByIdAsync(this.customerId);
                Task<StaffMember> userTask = this.service.GetCurrentUserAsync();
                Task<List<OrderModel>> ordersTask = this.service.GetCustomerOrdersByIdAsync(this.customerId);
                await Task.WhenAll(customerTask, userTask, ordersTask);

                // Master is assigned first because the CustomerInfo projection below is built from
                // it; a null customer leaves Customer null as well.
                this.Master = customerTask.Result;
                this.Customer = this.Master == null ? null : new CustomerInfo
                {
                    CustomerId = this.Master.CustomerId,
                    Name = this.Master.Name,
                    Phone = this.Master.PrimaryPhone,
                    IsFavorite = this.Master.IsFavorite,
                    CreatedAt = this.Master.CreatedAt,
                    TotalOrders = this.Master.TotalOrders,
                    FormalOrderCount = this.Master.FormalOrderCount,
                    QuotationOrderCount = this.Master.QuotationOrderCount,
                    TotalBalance = this.Master.TotalBalance,
                    LastOrderDate = this.Master.LastOrderDate,
                    Tags = this.Master.Tags
                };

                StaffMember user = userTask.Result;
                this.currentUser = user;
                // Each flag is false when there is no user; the keys are resource strings passed
                // to HasPermission as they stand.
                this.CanTag = user?.HasPermission(ResourceStrings.fqv(-1226152654)) ?? false;
                this.CanCollectPayment = user?.HasPermission(ResourceStrings.fqv(-1226152686)) ?? false;
                this.CanEditCustomer = user?.HasPermission(ResourceStrings.fqv(-1226152654)) ?? false;
                this.CanCreateOrder = user?.HasPermission(ResourceStrings.fqv(-1226152480)) ?? false;
                this.CanViewPhone = user?.HasPermission(ResourceStrings.fqv(-1226152671)) ?? false;
                this.CanViewFinancial = user?.HasPermission(ResourceStrings.fqv(-1226152702)) ?? false;

                // Copied into a new collection and then filtered into Orders; a null order list
                // makes the ObservableCollection constructor throw, which lands in the catch and
                // sets Error.
                this.allOrders = new ObservableCollection<OrderModel>(ordersTask.Result);
                this.ApplyOrderFilter();
                // Ready is set only after every field above has been filled.
                this.State = LoadState.Ready;
            }
            catch
            {
                this.State = LoadState.Error;
            }
        }

        /// <summary>
        /// 返回收款状态的提示文本。
        /// </summary>
        /// <returns>已格式化字符串，或用于隐藏的空值。</returns>
        public string GetPaymentStatusText()
        {
            // Empty unless the user may view finances, the balance is above zero and at least one
            // loaded order is an unsettled receivable; a missing Customer counts as a zero
            // balance, so for example a balance of 0 always returns empty.
            if (!this.CanViewFinancial)
            {
                return string.Empty;
            }

            decimal balance = this.Customer?.TotalBalance ?? 0m;
            if (balance <= 0m)
            {
                return string.Empty;
            }

            var loadedOrders = this.allOrders;
            if (loadedOrders != null && loadedOrders.Any(order => order.IsUnsettledReceivable))
            {
                return "餐点";
            }

            return string.Empty;
        }

        /// <summary>
        /// 命令响应：在此客户下新建订单，保存后刷新档案。
        /// </summary>
        private async void CreateOrder()
        {
            // Does nothing until a customer has loaded.
            if (this.Master?.CustomerId == null)
            {
                return;
            }

            // The dialog is modal and owned by the active window; ShowDialog returns a nullable
            // bool, and GetValueOrDefault treats null as cancel.
            var dialog = new NewOrderDialog(this.service) { Owner = CustomerDetailViewModel.GetOwnerWindow() };
            dialog.SetCustomer(this.Master);
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                await this.ReloadCustomer();
            }
        }

        /// <summary>
        /// 保存客户标签，成功后刷新档案。
        /// </summary>
        internal async Task<bool> ApplyCustomerTags(List<string> tags)
        {
            try
            {
                // Without a loaded customer the save is not attempted and false is returned.
                if (this.Master?.CustomerId == null)
                {
                    return false;
                }

                // A null tag list is sent as an empty list; ReloadCustomer catches its own
                // failures, so a false result comes from the save call or the null check.
                await this.service.SetCustomerTagsAsync(this.Master.CustomerId, tags ?? new List<string>());
                await this.ReloadCustomer();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 命令响应：通过标签选择弹框编辑客户标签。
        /// </summary>
        private async void EditTags()
        {
            if (this.Master?.CustomerId == null)
            {
                return;
            }

            // The picker starts from the customer's current TagIds; if it is cancelled nothing is
            // saved.
            CustomerTagPickerDialog dialog = new CustomerTagPickerDialog(this.service, this.Master.TagIds) { Owner = CustomerDetailViewModel.GetOwnerWindow() };
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // Selected ids go through ApplyCustomerTags, which saves and reloads; the error box is
            // shown only when it returns false.
            bool saved = await this.ApplyCustomerTags(dialog.GetSelectedTagIds());
            if (!saved)
            {
                MessageBox.Show("标签修改未能完成，该客户未执行找零自动结清。", "标签修改", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 命令响应：为未收款的正式订单登记收款，保存后刷新档案。
        /// </summary>
        private async void CollectPayment()
        {
            // Formal orders whose IsReceiptCancelled is false, taken from the unfiltered list, so
            // the current order filter does not change what is offered.
            List<OrderModel> unpaidOrders = this.UnpaidFormalOrders;
            if (unpaidOrders.Count == 0)
            {
                // With no eligible orders the status text is shown instead of the dialog, and that
                // text can be an empty string.
                MessageBox.Show(this.GetPaymentStatusText(), "免补条信", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PaymentDialog dialog = new PaymentDialog(this.service, unpaidOrders, false) { Owner = CustomerDetailViewModel.GetOwnerWindow() };
            dialog.ShowDialog();
            // The reload depends on the dialog's SaveSucceeded flag, not on the ShowDialog result.
            if (dialog.SaveSucceeded)
            {
                await this.ReloadCustomer();
            }
        }

        /// <summary>
        /// 命令响应：重新加载客户详情。
        /// </summary>
        private async void Reload() => await this.ReloadCustomer();

        /// <summary>
        /// 命令响应：切换客户收藏状态。
        /// </summary>
        private async void ToggleFavorite()
        {
            // Guards against running before a load, or when the load returned no customer.
            if (this.Customer?.CustomerId == null)
            {
                return;
            }

            CustomerInfo target = this.Customer;
            // The flag is flipped on the shared CustomerInfo before the request so the view
            // updates at once, and flipped back if the call throws; no reload follows and Master
            // is not changed.
            target.IsFavorite = !target.IsFavorite;
            try
            {
                await this.service.SetCustomerFavoriteAsync(target.CustomerId, target.IsFavorite);
            }
            catch (Exception)
            {
                target.IsFavorite = !target.IsFavorite;
            }
        }

        /// <summary>
        /// 命令响应：编辑客户档案，保存后刷新档案。
        /// </summary>
        private async void EditCustomer()
        {
            if (this.Customer?.CustomerId == null)
            {
                return;
            }

            // Uses the id from the CustomerInfo projection; a confirmed dialog triggers a full
            // reload.
            var dialog = new CustomerEditDialog(this.service, this.Customer.CustomerId) { Owner = CustomerDetailViewModel.GetOwnerWindow() };
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                await this.ReloadCustomer();
            }
        }

        /// <summary>
        /// 命令响应：获取完整电话号码并展示五秒，之后恢复为屏蔽显示。
        /// </summary>
        private async void RevealPhone(CustomerPhone phone)
        {
            // Ignores a null phone, an unloaded customer and a non-positive PhoneId before any
            // token source is touched.
            if (phone == null || this.Master?.CustomerId == null || phone.PhoneId <= 0)
            {
                return;
            }

            // Every exception, including one from RevealPhoneAsync, is swallowed by the outer
            // catch, so a failed reveal shows nothing and gives no message.
            try
            {
                // Cancelling the previous source makes a pending earlier reveal stop waiting and
                // restore its masked display at once, unless this reveal is for the same phone.
                this.revealingPhone = phone;
                this.revealPhoneCts?.Cancel();
                this.revealPhoneCts = new CancellationTokenSource();
                CancellationToken token = this.revealPhoneCts.Token;
                string number = await this.service.RevealPhoneAsync(this.Master.CustomerId, phone.PhoneId);
                // A null number, or a newer reveal started while this request was pending, ends
                // this one without showing anything.
                if (number == null || token.IsCancellationRequested)
                {
                    return;
                }

                phone.Number = number;
                try
                {
                    // The number stays visible for 5000 ms unless a newer reveal cancels the
                    // token.
                    await Task.Delay(5000, token);
                }
                catch (TaskCanceledException)
                {
                    // Compared by reference; when the newer reveal is for the same phone, that
                    // reveal's own flow sets and later clears Number.
                    if (this.revealingPhone != phone)
                    {
                        phone.Number = null;
                    }

                    return;
                }

                // Cleared only if no newer reveal cancelled the token just as the delay completed.
                if (!token.IsCancellationRequested)
                {
                    phone.Number = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 命令响应：以订单单号通知已注册的回调。
        /// </summary>
        private void ViewOrder(OrderModel order)
        {
            // Listeners receive null when the command parameter is null; the field is read once,
            // so a listener removed during the call still runs this time.
            this.orderNoListeners?.Invoke(order?.OrderNo);
        }

        /// <summary>
        /// 命令响应：打开对账单浮层。
        /// </summary>
        private void ShowStatement()
        {
            // Only opens the popup; the dates chosen earlier are kept.
            this.IsStatementPopupOpen = true;
        }

        /// <summary>
        /// 命令响应：关闭对账单浮层。
        /// </summary>
        private void CloseStatement()
        {
            // Leaves the dates as they are, so reopening shows the last range.
            this.IsStatementPopupOpen = false;
        }
    }
}
