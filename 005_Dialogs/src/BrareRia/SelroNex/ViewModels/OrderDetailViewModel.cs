/*
 * Backs the order detail screen. Construction starts LoadAsync, which fetches the order,
 * subscription and current user, derives permission flags and button visibility from them, loads
 * payments, splits attachments into invoice and other groups, and fetches the staff list before
 * raising change notifications for every derived property. Stage actions (submit, review, advance,
 * skip, cancel, assign) send the order number to the service, replace Order with the returned
 * copy, and then call RefreshButtonVisibility to recompute what the view may show. Local status
 * edits first capture a revert action with KeepOrderState, change Order in place, add a log entry
 * and call SaveOrderAsync, which restores the captured state if the save throws. Attachment, line
 * and payment commands open dialogs and call the service, then rebuild the attachment groups or
 * reload payments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrareRia.SelroNex.Views;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Dialogs;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 订单详情页 ViewModel
    /// </summary>
    internal sealed class OrderDetailViewModel : BindableBase
    {
        /// <summary>
        /// Every load and action goes through this service. Several methods also cast it to
        /// FailoverSelroNexService to get the store name used for uploads; with any other
        /// implementation the store name is empty.
        /// </summary>
        private readonly ISelroNexService _apiService;
        /// <summary>
        /// May be null. When it is null, UploadInvoiceAsync sends the local file path as the file
        /// key and UploadLinePhotoIfNeededAsync skips the photo upload.
        /// </summary>
        private readonly ISelroNexFileUploadService? _fileUploadService;
        /// <summary>
        /// Set once at construction. LoadAsync, RefreshOrderAsync, LoadPaymentsAsync and the
        /// quotation request use it, while stage actions use Order.OrderNo from the loaded order.
        /// OpenOrder compares against it so this same order is not opened twice.
        /// </summary>
        private readonly string _orderNo;
        private OrderModel? _order;
        private LoadState _state;
        /// <summary>
        /// Kept from LoadAsync and passed, with the current user, into SelroNexPermissionService.
        /// </summary>
        private Subscription? _subscription;
        /// <summary>
        /// Null until LoadAsync finishes, or when the service returns no user. In both cases
        /// HasPermission2 returns false for any non-empty code.
        /// </summary>
        private StaffMember? _currentUser;
        private bool _canViewPhone;
        /// <summary>
        /// Works together with _phoneCache to drive PhoneDisplay. The full number shows only while
        /// this flag is true and the cache is non-empty; otherwise the order's stored ContactPhone,
        /// or a dash, is shown.
        /// </summary>
        private bool _phoneVisible;
        private string? _phoneCache;
        /// <summary>
        /// Belongs to the most recent reveal. A new reveal cancels the previous source, so an older
        /// five-second timer cannot hide a number that a later click has shown.
        /// </summary>
        private CancellationTokenSource? _phoneRevealCts;
        /// <summary>
        /// Built in LoadAsync from the current user and subscription. While it is null,
        /// RefreshButtonVisibility returns without recomputing anything.
        /// </summary>
        private SelroNexPermissionService? _permissionService;
        /// <summary>
        /// The three collections are replaced as whole new instances through their property
        /// setters, so a bound view gets a single property change instead of per-item events.
        /// </summary>
        private ObservableCollection<OrderPaymentLine> _orderPayments = new ObservableCollection<OrderPaymentLine>();
        private ObservableCollection<OrderAttachment> _invoiceAttachments = new ObservableCollection<OrderAttachment>();
        private ObservableCollection<OrderAttachment> _otherAttachments = new ObservableCollection<OrderAttachment>();

        /// <summary>
        /// Wires each command to its async method and starts the first load without awaiting it.
        /// The view model is returned while State is still Loading; exceptions inside LoadAsync are
        /// caught there and become LoadState.Error.
        /// </summary>
        public OrderDetailViewModel(ISelroNexService apiService, ISelroNexFileUploadService? fileUploadService, string orderNo)
        {
            _apiService = apiService;
            _fileUploadService = fileUploadService;
            _orderNo = orderNo;

            // Each lambda is async but is passed where a plain Action is expected. The command
            // therefore returns at the first await while the called method carries on.
            MarkDesignDoneCommand = new DelegateCommand(async () => await MarkDesignDoneAsync());
            MarkConfirmedCommand = new DelegateCommand(async () => await MarkConfirmedAsync());
            // MarkDeliveredCommand and MarkCompletedCommand both run CompleteOrderAsync, so either
            // one sets the status to COMPLETED after the deposit check.
            MarkDeliveredCommand = new DelegateCommand(async () => await CompleteOrderAsync());
            OverrideStatusCommand = new DelegateCommand(async () => await OverrideStatusAsync());
            MarkCompletedCommand = new DelegateCommand(async () => await CompleteOrderAsync());
            RevertToProductionCommand = new DelegateCommand(async () => await RevertToProductionAsync());
            RecordPaymentCommand = new DelegateCommand(async () => await RecordPaymentAsync());
            AddAttachmentCommand = new DelegateCommand(async () => await AddAttachmentAsync());
            UploadInvoiceCommand = new DelegateCommand(async () => await UploadInvoiceAsync());
            RemoveAttachmentCommand = new DelegateCommand<OrderAttachment>(async a => await RemoveAttachmentAsync(a));
            EditPaymentCommand = new DelegateCommand<OrderPaymentLine>(async p => await EditPaymentAsync(p));
            VoidPaymentCommand = new DelegateCommand<OrderPaymentLine>(async p => await VoidPaymentAsync(p));
            EditLineCommand = new DelegateCommand<OrderLineModel>(async l => await EditLineAsync(l));
            RemoveLineCommand = new DelegateCommand<OrderLineModel>(async l => await RemoveLineAsync(l));
            ViewCustomerCommand = new DelegateCommand(() => NavigateToCustomer());
            EditOrderCommand = new DelegateCommand(async () => await EditOrderAsync());
            ReloadCommand = new DelegateCommand(async () => await LoadAsync());
            SubmitStageCommand = new DelegateCommand(async () => await SubmitStageAsync());
            // Approval goes straight to ReviewStageAsync(true) with no prompt. Rejection goes
            // through RejectReviewAsync, which asks for confirmation first.
            ApproveReviewCommand = new DelegateCommand(async () => await ReviewStageAsync(true));
            RejectReviewCommand = new DelegateCommand(async () => await RejectReviewAsync());
            AdvanceStageCommand = new DelegateCommand(async () => await AdvanceStageAsync());
            SkipToCompleteCommand = new DelegateCommand(async () => await SkipToCompleteAsync());
            CancelOrderCommand = new DelegateCommand(async () => await CancelOrderAsync());
            RevealPhoneCommand = new DelegateCommand(async () => await StartPhoneRevealLoopAsync());
            GenerateQuotationCommand = new DelegateCommand(async () => await GenerateQuotationAsync());
            ChangeToFormalCommand = new DelegateCommand(async () => await ChangeToFormalAsync());

            // The task is discarded because a constructor cannot await. Callers see State change
            // to Ready or Error once loading finishes.
            _ = LoadAsync();
        }

        #region 属性

        /// <summary>
        /// Most server calls replace this whole object. Its setter raises only Order itself, so
        /// derived properties such as StatusText or PhoneDisplay are raised separately by
        /// RefreshButtonVisibility, RefreshLogs or LoadAsync.
        /// </summary>
        public OrderModel? Order
        {
            get => _order;
            set => SetProperty(ref _order, value);
        }

        /// <summary>
        /// Goes from Loading to Ready, or to Error, in LoadAsync. It is never reset by the stage or
        /// payment actions.
        /// </summary>
        public LoadState State
        {
            get => _state;
            set => SetProperty(ref _state, value);
        }

        /// <summary>权限验证：是否拥有指定权限</summary>
        public bool HasPermission2(string permCode) =>
            string.IsNullOrEmpty(permCode) || _currentUser?.HasPermission(permCode) == true;

        /// <summary>专属状态机：是否可直接覆盖订单状态（APP_MENU:SELRONEX_PRICING_COMPLETE_OVERRIDE）</summary>
        public bool CanOverrideStatus { get; private set; } // 在LoadAsync中初始化

        /// <summary>订单编辑权限（SUBMISSION:EDIT）</summary>
        public bool CanEditOrder { get; private set; }

        /// <summary>发票快捷编辑权限（SUBMISSION:FINANCIAL_VIEW）</summary>
        public bool CanEditInvoice { get; private set; }

        /// <summary>全状态推进权限（与订单编辑权限一致）</summary>
        public bool CanAdvanceFullStatus { get; private set; }

        /// <summary>财务数据查看权限（SUBMISSION:FINANCIAL_VIEW）</summary>
        public bool CanViewFinancial { get; private set; }

        /// <summary>客户手机查看权限（CUSTOMER:SHOW_PHONE，且订单有手机号）</summary>
        public bool CanViewPhone => _canViewPhone && HasPhone;

        /// <summary>订单是否有手机号</summary>
        public bool HasPhone => !string.IsNullOrEmpty(Order?.ContactPhone);

        /// <summary>脱敏手机号（默认隐藏，查看后临时显示）</summary>
        public string PhoneDisplay => _phoneVisible && !string.IsNullOrEmpty(_phoneCache) ? _phoneCache! :
            (string.IsNullOrEmpty(Order?.ContactPhone) ? "—" : Order!.ContactPhone);

        /// <summary>明细修改权限（SUBMISSION:EDIT）</summary>
        public bool CanEditPricing { get; private set; }

        /// <summary>收款录入权限（SUBMISSION:RECORD_PAYMENT）</summary>
        public bool CanRecordPayment { get; private set; }

        /// <summary>收款查看权限（SUBMISSION:VIEW_PAYMENT）</summary>
        public bool CanViewPayment { get; private set; }

        /// <summary>是否可生成在线报价（有明细且非草稿）</summary>
        public bool CanGenerateQuotation => !IsGeneratingQuotation && Order != null && Order.Lines != null && Order.Lines.Count > 0 && Order.Status != "DRAFT";

        /// <summary>是否正在生成报价（防止重复点击）</summary>
        public bool IsGeneratingQuotation { get; private set; }

        #endregion

        #region 订单模式属性（报价/正式）

        /// <summary>当前订单是否为报价</summary>
        public bool IsQuotation => Order?.IsQuotation == true;

        /// <summary>当前订单是否为正式订单</summary>
        public bool IsFormal => !IsQuotation;

        /// <summary>是否可推进当前生产节点（报价禁止）</summary>
        public bool CanAdvanceStage { get; private set; }

        /// <summary>是否可跳过生产直接到已完成（管理员兜底，报价禁止）</summary>
        public bool CanSkipToComplete => ShowDispatchPanel && IsFormal;

        /// <summary>是否可录入收款（报价禁止）</summary>
        public bool CanRecordPaymentForOrder => CanRecordPayment && IsFormal;

        /// <summary>是否显示"正式化"按钮（仅报价可见）</summary>
        public bool ShowConvertButton => IsQuotation && CanEditOrder;

        /// <summary>订单模式标签（报价单显示"报价"）</summary>
        public string OrderModeLabel => IsQuotation ? "报价" : string.Empty;

        #endregion
        // 操作按钮可见性
        public bool ShowReviewPanel { get; private set; }
        /// <summary>
        /// Comes from the permission service. CanSkipToComplete is derived from it, so the two are
        /// raised together whenever it is recomputed.
        /// </summary>
        public bool ShowDispatchPanel { get; private set; }
        /// <summary>
        /// Recomputed against each new Order by RefreshButtonVisibility after stage actions.
        /// </summary>
        public bool CanSubmitStage { get; private set; }

        // 标题栏
        public string TitleBarText => Order == null ? "订单详情" : $"订单详情 — {Order.OrderNo} - {Order.OrderName}";
        /// <summary>
        /// For a DRAFT order the label comes from OrderStatus.ToDisplay on the raw status; for any
        /// other status the order's own StatusDisplay is used. It is empty while no order is
        /// loaded.
        /// </summary>
        public string StatusText => Order == null ? string.Empty : (Order.Status == "DRAFT" ? OrderStatus.ToDisplay(Order.Status) : Order.StatusDisplay);

        /// <summary>
        /// Replaced as a whole by LoadPaymentsAsync rather than changed item by item.
        /// </summary>
        public ObservableCollection<OrderPaymentLine> OrderPayments
        {
            get => _orderPayments;
            set => SetProperty(ref _orderPayments, value);
        }

        /// <summary>加载收款记录（从后端拿订单维度数据）</summary>
        private async Task LoadPaymentsAsync()
        {
            // A failed call or a null result both leave an empty list. Rows from an earlier load
            // are therefore cleared, not kept, when a reload fails.
            try
            {
                var payments = await _apiService.GetOrderPaymentsAsync(_orderNo);
                // A null reply is treated as no payments.
                OrderPayments = new ObservableCollection<OrderPaymentLine>(payments ?? new List<OrderPaymentLine>());
            }
            catch
            {
                OrderPayments = new ObservableCollection<OrderPaymentLine>();
            }
        }

        public ObservableCollection<OrderAttachment> InvoiceAttachments
        {
            get => _invoiceAttachments;
            set => SetProperty(ref _invoiceAttachments, value);
        }

        public ObservableCollection<OrderAttachment> OtherAttachments
        {
            get => _otherAttachments;
            set => SetProperty(ref _otherAttachments, value);
        }

        /// <summary>
        /// Splits Order.Attachments by IsInvoice into two fresh collections. These are snapshots,
        /// so every method that adds or removes attachments on Order calls this again for the view
        /// to see the change. With no order or no attachments, both groups are empty.
        /// </summary>
        private void RebuildAttachmentGroups()
        {
            InvoiceAttachments = new ObservableCollection<OrderAttachment>(
                Order?.Attachments?.Where(a => a.IsInvoice) ?? Enumerable.Empty<OrderAttachment>());
            OtherAttachments = new ObservableCollection<OrderAttachment>(
                Order?.Attachments?.Where(a => !a.IsInvoice) ?? Enumerable.Empty<OrderAttachment>());
        }

        /// <summary>开票状态：是否已开票</summary>
        public bool IsInvoiced
        {
            // False when no order is loaded, so a bound checkbox shows unchecked.
            get => Order?.Invoiced == true;
            // Setting the current value, or any value with no order loaded, does nothing.
            // Otherwise it stamps or clears InvoicedAt, logs the change and starts a save that is
            // not awaited. If the save fails, the previous invoice state is restored and
            // IsInvoiced is raised again, so a bound checkbox flips back.
            set
            {
                if (Order == null || Order.Invoiced == value) return;
                // Must run before the changes below, because it records the times, flags and log
                // count as they are now.
                var revert = KeepOrderState();
                Order.Invoiced = value;
                Order.InvoicedAt = value ? DateTime.Now : (DateTime?)null;
                Order.UpdatedAt = DateTime.Now;
                Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = value ? "订单标记为已开票" : "订单标记为未开票" });
                RaisePropertyChanged(nameof(IsInvoiced));
                RaisePropertyChanged(nameof(InvoicedDisplay));
                // Not awaited because a property setter cannot await. The save and any revert
                // finish later.
                _ = SaveOrderAsync(revert);
            }
        }

        /// <summary>开票状态摘要：已开票/未开票 + 时间</summary>
        public string InvoicedDisplay => Order?.InvoicedDisplay ?? "未开票";

        #region 命令

        /// <summary>
        /// Prefers the active window so dialogs open over whichever window the user is working in.
        /// Falls back to MainWindow when no window is active.
        /// </summary>
        private static Window GetActiveWindow()
        {
            return Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
        }

        /// <summary>打开关联客户详情弹窗（在其中点击订单时打开对应订单详情）</summary>
        private void NavigateToCustomer()
        {
            // Without a customer id on the order there is no customer to show, so the method
            // returns.
            string? cid = Order?.CustomerId;
            if (string.IsNullOrEmpty(cid)) return;
            var vm = new CustomerDetailViewModel(_apiService, null, cid);
            // When the user clicks an order inside the customer dialog, it calls OpenOrder.
            // OpenOrder ignores this same order and opens any other in a new detail dialog.
            vm.AddOrderNoListener(OpenOrder);
            new CustomerDetailDialog { DataContext = vm }.ShowWithOwner(GetActiveWindow());
        }

        public DelegateCommand ViewCustomerCommand { get; }
        public DelegateCommand ReloadCommand { get; }
        public DelegateCommand RevealPhoneCommand { get; }
        public DelegateCommand MarkDesignDoneCommand { get; }
        public DelegateCommand MarkConfirmedCommand { get; }
        public DelegateCommand MarkDeliveredCommand { get; }
        public DelegateCommand OverrideStatusCommand { get; }
        public DelegateCommand MarkCompletedCommand { get; }
        public DelegateCommand RevertToProductionCommand { get; }
        public DelegateCommand RecordPaymentCommand { get; }
        #endregion

        #region 钱相关命令

        /// <summary>添加附件</summary>
        public DelegateCommand AddAttachmentCommand { get; }

        /// <summary>上传发票（专用快捷入口，默认类型=发票）</summary>
        public DelegateCommand UploadInvoiceCommand { get; }

        /// <summary>删除附件</summary>
        public DelegateCommand<OrderAttachment> RemoveAttachmentCommand { get; }

        /// <summary>编辑已录入的收款</summary>
        public DelegateCommand<OrderPaymentLine> EditPaymentCommand { get; }

        /// <summary>作废已录入的收款</summary>
        public DelegateCommand<OrderPaymentLine> VoidPaymentCommand { get; }

        /// <summary>编辑品类明细</summary>
        public DelegateCommand<OrderLineModel> EditLineCommand { get; }

        /// <summary>删除品类明细</summary>
        public DelegateCommand<OrderLineModel> RemoveLineCommand { get; }

        #endregion

        #region 状态流转命令


        /// <summary>员工列表（用于指派面板下拉）</summary>
        public List<StaffMember>? StaffList { get; private set; }

        #region 操作命令

        /// <summary>编辑订单基本信息和品类明细</summary>
        public DelegateCommand EditOrderCommand { get; }

        /// <summary>提交审核</summary>
        public DelegateCommand SubmitStageCommand { get; }

        /// <summary>审核通过</summary>
        public DelegateCommand ApproveReviewCommand { get; }

        /// <summary>审核拒绝</summary>
        public DelegateCommand RejectReviewCommand { get; }

        /// <summary>推进生产节点</summary>
        public DelegateCommand AdvanceStageCommand { get; }

        /// <summary>跳过生产直接到已完成（管理员兜底）</summary>
        public DelegateCommand SkipToCompleteCommand { get; }

        /// <summary>作废订单</summary>
        public DelegateCommand CancelOrderCommand { get; }

        /// <summary>生成在线报价链接</summary>
        public DelegateCommand GenerateQuotationCommand { get; }

        /// <summary>将报价转换为正式订单</summary>
        public DelegateCommand ChangeToFormalCommand { get; }

        #endregion

        #endregion

        #region 数据加载

        /// <summary>
        /// Runs on construction, on ReloadCommand, after editing the order and after converting a
        /// quotation. The order is fetched first because the permission service below evaluates it.
        /// An exception from the order, subscription or user call skips everything after it and
        /// sets Error, leaving the permission flags at their earlier values.
        /// </summary>
        private async Task LoadAsync()
        {
            State = LoadState.Loading;
            try
            {
                // Later calls here use this returned order, including the permission checks and
                // the attachment split.
                Order = await _apiService.GetOrderDetailAsync(_orderNo);

                var sub = await _apiService.GetSubscriptionAsync();
                _subscription = sub;
                var current = await _apiService.GetCurrentUserAsync();
                _currentUser = current;

                // 权限属性初始化
                CanOverrideStatus = current != null && current.HasPermission("APP_MENU:SELRONEX_PRICING_COMPLETE_OVERRIDE");
                // CanEditOrder and CanEditPricing both check SUBMISSION:EDIT, and CanEditInvoice
                // and CanViewFinancial both check SUBMISSION:FINANCIAL_VIEW. CanAdvanceFullStatus
                // copies CanEditOrder, so it must be assigned after it.
                CanEditOrder = current != null && current.HasPermission("SUBMISSION:EDIT");
                CanEditInvoice = current != null && current.HasPermission("SUBMISSION:FINANCIAL_VIEW");
                CanEditPricing = current != null && current.HasPermission("SUBMISSION:EDIT");
                CanAdvanceFullStatus = CanEditOrder;
                CanViewFinancial = current != null && current.HasPermission("SUBMISSION:FINANCIAL_VIEW");
                // Records only the permission. CanViewPhone also requires the order to have a
                // phone number.
                _canViewPhone = current != null && current.HasPermission("CUSTOMER:SHOW_PHONE");
                CanRecordPayment = current != null && current.HasPermission("SUBMISSION:RECORD_PAYMENT");
                CanViewPayment = current != null && current.HasPermission("SUBMISSION:VIEW_PAYMENT");
                // The service is kept so later stage actions can recompute panel visibility
                // against the updated order without fetching the user again.
                _permissionService = new SelroNexPermissionService(current, _subscription);
                ShowReviewPanel = _permissionService.CanReviewStage(Order);
                ShowDispatchPanel = _permissionService.CanDispatchOrder(Order);
                CanSubmitStage = _permissionService.CanSubmitStage(Order);
                // Quotations never get the advance button, whatever the permission service
                // returns.
                CanAdvanceStage = _permissionService.CanAdvanceStage(Order) && IsFormal;

                await LoadPaymentsAsync();

                RebuildAttachmentGroups();

                // A failure here is absorbed and becomes an empty list, so it does not put the
                // whole screen into the error state.
                try { StaffList = await _apiService.GetStaffAsync(); } catch { StaffList = new List<StaffMember>(); }

                // 通知 View 层：业务动作数据已到位，可以展示操作按钮
                RaisePropertyChanged(nameof(StaffList));

                // State turns Ready before the notifications below. The permission properties use
                // private auto setters that raise nothing, so each one is raised explicitly here
                // for the view to pick it up.
                State = LoadState.Ready;
                RaisePropertyChanged(nameof(CanOverrideStatus));
                RaisePropertyChanged(nameof(CanEditOrder));
                RaisePropertyChanged(nameof(CanEditInvoice));
                RaisePropertyChanged(nameof(CanAdvanceFullStatus));
                RaisePropertyChanged(nameof(CanViewFinancial));
                RaisePropertyChanged(nameof(CanViewPhone));
                RaisePropertyChanged(nameof(HasPhone));
                RaisePropertyChanged(nameof(CanEditPricing));
                RaisePropertyChanged(nameof(CanRecordPayment));
                RaisePropertyChanged(nameof(CanViewPayment));
                RaisePropertyChanged(nameof(ShowReviewPanel));
                RaisePropertyChanged(nameof(ShowDispatchPanel));
                RaisePropertyChanged(nameof(CanSubmitStage));
                RaisePropertyChanged(nameof(StatusText));
                RaisePropertyChanged(nameof(IsInvoiced));
                RaisePropertyChanged(nameof(InvoicedDisplay));
                RaisePropertyChanged(nameof(PhoneDisplay));
                RaisePropertyChanged(nameof(TitleBarText));
                RaisePropertyChanged(nameof(CanGenerateQuotation));
                RaisePropertyChanged(nameof(IsQuotation));
                RaisePropertyChanged(nameof(IsFormal));
                RaisePropertyChanged(nameof(CanAdvanceStage));
                RaisePropertyChanged(nameof(CanSkipToComplete));
                RaisePropertyChanged(nameof(CanRecordPaymentForOrder));
                RaisePropertyChanged(nameof(ShowConvertButton));
                RaisePropertyChanged(nameof(OrderModeLabel));
            }
            catch
            {
                // Any failure in the order, subscription, user or permission steps ends here with
                // no message; ReloadCommand can retry.
                State = LoadState.Error;
            }
        }

        /// <summary>重新拉取订单与收款记录（保留本地操作日志）</summary>
        private async Task RefreshOrderAsync()
        {
            // Errors are absorbed and leave the screen as it was. Because payments and RefreshLogs
            // sit inside the try, they are skipped when the order fetch throws.
            try
            {
                var refreshed = await _apiService.GetOrderDetailAsync(_orderNo);
                if (refreshed != null)
                {
                    // Moves the local Logs collection onto the refreshed order, so entries added
                    // on this screen survive the reload. A null reply keeps the current order.
                    refreshed.Logs = Order?.Logs;
                    Order = refreshed;
                }
                await LoadPaymentsAsync();
                // Raises Order and its title, status and phone displays. Button visibility is not
                // recomputed here.
                RefreshLogs();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Called after every action that replaces Order with a server copy. It returns early until
        /// LoadAsync has built the permission service, then recomputes the review, dispatch, submit
        /// and advance flags against the new order and raises those along with the order-derived
        /// display properties.
        /// </summary>
        private void RefreshButtonVisibility()
        {
            if (_permissionService == null || Order == null) return;
            ShowReviewPanel = _permissionService.CanReviewStage(Order);
            ShowDispatchPanel = _permissionService.CanDispatchOrder(Order);
            CanSubmitStage = _permissionService.CanSubmitStage(Order);
            CanAdvanceStage = _permissionService.CanAdvanceStage(Order) && IsFormal;
            RaisePropertyChanged(nameof(ShowReviewPanel));
            RaisePropertyChanged(nameof(ShowDispatchPanel));
            RaisePropertyChanged(nameof(CanSubmitStage));
            RaisePropertyChanged(nameof(Order));
            RaisePropertyChanged(nameof(StatusText));
            RaisePropertyChanged(nameof(TitleBarText));
            RaisePropertyChanged(nameof(CanViewPhone));
            RaisePropertyChanged(nameof(HasPhone));
            RaisePropertyChanged(nameof(PhoneDisplay));
            RaisePropertyChanged(nameof(CanGenerateQuotation));
            RaisePropertyChanged(nameof(IsQuotation));
            RaisePropertyChanged(nameof(IsFormal));
            RaisePropertyChanged(nameof(CanAdvanceStage));
            RaisePropertyChanged(nameof(CanSkipToComplete));
            RaisePropertyChanged(nameof(CanRecordPaymentForOrder));
            RaisePropertyChanged(nameof(ShowConvertButton));
            RaisePropertyChanged(nameof(OrderModeLabel));
        }

        #endregion

        #region 命令实现

        /// <summary>生成在线报价链接：向后端获取预览 URL，再用默认浏览器打开</summary>
        private async Task GenerateQuotationAsync()
        {
            // CanGenerateQuotation includes !IsGeneratingQuotation, so a second click while a
            // request is running returns here. It is also false for drafts and for orders with no
            // lines.
            if (!CanGenerateQuotation) return;
            // IsGeneratingQuotation has a plain auto setter, which is why both properties are
            // raised by hand here and in finally.
            IsGeneratingQuotation = true;
            RaisePropertyChanged(nameof(CanGenerateQuotation));
            RaisePropertyChanged(nameof(IsGeneratingQuotation));
            try
            {
                var result = await _apiService.GenerateQuotationPreviewTokenAsync(_orderNo);
                // Only an absolute http or https URL is opened. A null result, empty URL, relative
                // URL or any other scheme shows the warning instead; for example, a file: URL is
                // rejected.
                if (result == null || string.IsNullOrEmpty(result.Url)
                    || !Uri.TryCreate(result.Url, UriKind.Absolute, out var url)
                    || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
                {
                    MessageBox.Show("生成报价链接失败，请稍后重试。", "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // 用默认浏览器打开
                try
                {
                    // UseShellExecute lets the shell open the URL in the default browser. A launch
                    // failure has its own message and does not reach the outer catch.
                    Process.Start(new ProcessStartInfo(result.Url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"无法打开浏览器：{ex.Message}", "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every path, including the early return after the warning, so the button
                // is always re-enabled.
                IsGeneratingQuotation = false;
                RaisePropertyChanged(nameof(CanGenerateQuotation));
                RaisePropertyChanged(nameof(IsGeneratingQuotation));
            }
        }

        /// <summary>
        /// Passes null as the second argument. A null result or any exception leaves Order and the
        /// buttons unchanged, with no message.
        /// </summary>
        private async Task SubmitStageAsync()
        {
            if (Order == null) return;
            try
            {
                var updated = await _apiService.SubmitStageAsync(Order.OrderNo, null);
                if (updated != null) { Order = updated; RefreshButtonVisibility(); }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Approval sends an empty reason and rejection sends a fixed reason. Only
        /// ApproveReviewCommand calls it, and always with true.
        /// </summary>
        private async Task ReviewStageAsync(bool approved)
        {
            if (Order == null) return;
            var reason = approved ? string.Empty : "审核拒绝";
            try
            {
                var updated = await _apiService.ReviewStageAsync(Order.OrderNo, approved, reason);
                if (updated != null) { Order = updated; RefreshButtonVisibility(); }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Makes the same server call as a rejection through ReviewStageAsync, but only after the
        /// user confirms the Yes/No prompt.
        /// </summary>
        private async Task RejectReviewAsync()
        {
            if (Order == null) return;
            if (MessageBox.Show("确定审核拒绝该订单？", "审核确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                var updated = await _apiService.ReviewStageAsync(Order.OrderNo, false, "审核拒绝");
                if (updated != null) { Order = updated; RefreshButtonVisibility(); }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves the order one production stage forward on the server. Failures are absorbed and
        /// the order stays as shown.
        /// </summary>
        private async Task AdvanceStageAsync()
        {
            if (Order == null) return;
            try
            {
                var updated = await _apiService.AdvanceStageAsync(Order.OrderNo);
                if (updated != null)
                {
                    Order = updated;
                    RefreshButtonVisibility();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Asks for confirmation because it skips the whole production flow. The button is shown
        /// only when CanSkipToComplete is true, meaning the dispatch panel is visible and the order
        /// is formal.
        /// </summary>
        private async Task SkipToCompleteAsync()
        {
            if (Order == null) return;
            if (MessageBox.Show("确定将订单直接标记为已完成？\n此操作将跳过生产全流程。", "跳过确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var updated = await _apiService.SkipToCompleteAsync(Order.OrderNo);
                if (updated != null)
                {
                    Order = updated;
                    RefreshButtonVisibility();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Confirmation is required because the prompt states the action cannot be undone.
        /// </summary>
        private async Task CancelOrderAsync()
        {
            if (Order == null) return;
            if (MessageBox.Show("确定将此订单标记为作废？\n此操作不可撤销。", "作废确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // Sends a fixed reason string with the cancel request.
                var updated = await _apiService.CancelOrderAsync(Order.OrderNo, "手动作废");
                if (updated != null)
                {
                    Order = updated;
                    RefreshButtonVisibility();
                }
            }
            catch (Exception) { }
        }

        #endregion

        #region 钱相关命令实现

        /// <summary>记录收款：打开收款录入弹窗，传入当前客户与订单号</summary>
        private async Task RecordPaymentAsync()
        {
            // A balance of zero or less counts as fully paid, so the dialog does not open. For
            // example, a balance of 0 shows the notice, while a balance of 0.01 opens the dialog.
            if (Order == null) return;
            if (Order.Balance <= 0)
            {
                MessageBox.Show("该订单已收齐，无需再录入收款。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Owned by MainWindow rather than the active window, unlike the customer and
            // edit-order dialogs.
            var owner = Application.Current.MainWindow;
            var win = new PaymentDialog(_apiService, Order.CustomerId, Order.OrderNo)
            {
                Owner = owner,
            };
            win.ShowDialog();
            // Only a saved payment triggers a refresh. Cancelling the dialog leaves the order and
            // payments as they were.
            if (win.SaveSucceeded)
            {
                // 重新从后端拉取订单以获取新的 PaidAmount
                await RefreshOrderAsync();
            }
        }

        /// <summary>添加附件（可多选）</summary>
        private async Task AddAttachmentAsync()
        {
            // Nothing can be attached until an order is loaded.
            if (Order == null) return;
            var dialog = new OpenFileDialog
            {
                Title = "选择附件（可多选）",
                Filter = "单据附件|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.zip;*.rar;*.dxf;*.eps;*.ai;*.psd|所有文件|*.*",
                Multiselect = true,
            };
            // ShowDialog returns a nullable bool, so comparing against true treats both cancel and
            // null as no selection.
            if (dialog.ShowDialog() != true) return;

            var fileUpload = _fileUploadService;
            // The store name is empty unless the service is a FailoverSelroNexService.
            string storeName = (_apiService as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty;
            // Each file is uploaded on its own. A failure on one file shows a message, unless
            // ErrorNotifier handles it, and moves on to the next file, so successCount counts only
            // attachments the service returned.
            int successCount = 0;
            foreach (var filePath in dialog.FileNames)
            {
                try
                {
                    // Uploads under category DESIGN_SUPPORTING. The uploader receives both
                    // services and the store name and decides how the file is stored.
                    var att = await AttachmentUploader.UploadAttachmentAsync(_apiService, fileUpload, Order.OrderNo, filePath, storeName, "DESIGN_SUPPORTING", null, null);
                    if (att != null)
                    {
                        // Created on first use, so an order without an attachment collection can
                        // still receive its first file.
                        Order.Attachments ??= new ObservableCollection<OrderAttachment>();
                        Order.Attachments.Add(att);
                        successCount++;
                    }
                }
                catch (Exception ex)
                {
                    // When ErrorNotifier.TryShowError returns true, it has handled the exception
                    // and the generic message box is skipped.
                    if (ErrorNotifier.TryShowError(ex, "操作已取消。", "已取消操作。")) continue;
                    MessageBox.Show($"上传失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // The log entry and the group rebuild happen once per batch. When nothing succeeded,
            // nothing is logged and the groups stay as they were.
            if (successCount > 0)
            {
                Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = $"上传附件 {successCount} 个文件" });
                RebuildAttachmentGroups();
                RaisePropertyChanged(nameof(Order));
            }
        }

        /// <summary>上传发票文件：自动打标已开票</summary>
        private async Task UploadInvoiceAsync()
        {
            // Same picker and per-file loop as AddAttachmentAsync, but the files are attached as
            // invoices and the order is then marked invoiced.
            if (Order == null) return;
            var dialog = new OpenFileDialog
            {
                Title = "选择发票文件（可多选）",
                Filter = "单据附件|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.zip;*.rar;*.dxf;*.eps;*.ai;*.psd|所有文件|*.*",
                Multiselect = true,
            };
            if (dialog.ShowDialog() != true) return;

            var fileUpload = _fileUploadService;
            string storeName = (_apiService as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty;
            int successCount = 0;
            foreach (var filePath in dialog.FileNames)
            {
                try
                {
                    string fileKey;
                    string originalName;
                    // With an upload service and a store name, the file goes to storage first and
                    // its returned key and name are used. Otherwise the local path itself is sent
                    // as the key and the file name as the display name.
                    if (fileUpload != null && !string.IsNullOrEmpty(storeName))
                    {
                        var upload = await fileUpload.UploadFileAsync(filePath, storeName, null);
                        fileKey = upload.FileKey;
                        originalName = upload.OriginalName;
                    }
                    else
                    {
                        var fi = new System.IO.FileInfo(filePath);
                        fileKey = filePath;
                        originalName = fi.Name;
                    }
                    // Attaches the file to the order under category INVOICE.
                    var att = await _apiService.AttachOrderFileAsync(Order.OrderNo, fileKey, "INVOICE", originalName, null);
                    if (att != null)
                    {
                        Order.Attachments ??= new ObservableCollection<OrderAttachment>();
                        Order.Attachments.Add(att);
                        successCount++;
                    }
                }
                catch (Exception ex)
                {
                    // If ErrorNotifier handles the exception, the loop continues to the next file
                    // without a second message.
                    if (ErrorNotifier.TryShowError(ex, "选择发票文件（可多选）", "已取消操作。")) continue;
                    MessageBox.Show($"上传发票失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // One uploaded invoice is enough to mark the order invoiced, and an existing
            // InvoicedAt is kept. These fields are changed on the local Order; this method does
            // not call SaveOrderAsync.
            if (successCount > 0)
            {
                if (!Order.Invoiced) { Order.Invoiced = true; Order.InvoicedAt = DateTime.Now; }
                Order.UpdatedAt = DateTime.Now;
                Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = $"上传发票 {successCount} 个文件" });
                RebuildAttachmentGroups();
                RaisePropertyChanged(nameof(IsInvoiced));
                RaisePropertyChanged(nameof(InvoicedDisplay));
                RaisePropertyChanged(nameof(Order));
            }
        }

        /// <summary>
        /// An attachment without an AttachmentId is removed only from the local list. One with an
        /// id is deleted on the server first; if that throws, the attachment stays in the list and
        /// an error is shown.
        /// </summary>
        private async Task RemoveAttachmentAsync(OrderAttachment? att)
        {
            if (Order?.Attachments == null || att == null) return;
            if (MessageBox.Show($"确定删除附件「{att.FileName}」？", "操作确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                if (!string.IsNullOrEmpty(att.AttachmentId))
                    await _apiService.DeleteOrderAttachmentAsync(Order.OrderNo, att.AttachmentId);
                Order.Attachments.Remove(att);
                Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = $"删除附件「{att.FileName}」" });
                RebuildAttachmentGroups();
                RaisePropertyChanged(nameof(Order));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Any non-null result from the dialog triggers a full LoadAsync, which also recomputes
        /// permissions and refetches payments and the staff list.
        /// </summary>
        private async Task EditOrderAsync()
        {
            if (Order == null) return;
            try
            {
                var updated = await _apiService.ShowNewOrderDialogAsync(GetActiveWindow(), Order, null);
                if (updated != null) { await LoadAsync(); }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"修改失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task EditLineAsync(OrderLineModel? line)
        {
            if (Order == null || line == null) return;
            try
            {
                var owner = Application.Current.MainWindow;

                var editDialog = new ProductEditDialog { Owner = owner, CanEditPricing = CanEditPricing, CanViewFinancial = CanViewFinancial };
                // The store name is empty unless the service is a FailoverSelroNexService, as in
                // the upload methods.
                editDialog.SetServices(_apiService, _fileUploadService, (_apiService as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty, Order.OrderNo);

                // 可选项加载
                var products = await _apiService.GetProductsAsync(null, null, true, null) ?? new List<Product>();
                // Null lists from the service become empty lists, so the pickers always receive a
                // collection.
                var materials = await _apiService.GetMaterialsAsync(null, true) ?? new List<Material>();

                // Unit choices are a fixed list passed along with the fetched products and
                // materials.
                editDialog.SetPickerOptions(products, materials, new[] { "平方米", "米", "个" });
                editDialog.SetAttachments(Order.Attachments);
                editDialog.LoadOrderLine(line);
                if (editDialog.ShowDialog() != true) return;

                // SeqNo always comes from the original line. Status also comes from the original
                // unless it is null, so the dialog's result cannot change either field.
                var edited = editDialog.ResolveOrderLine(line);
                edited.SeqNo = line.SeqNo;
                edited.Status = line.Status ?? edited.Status;
                // Runs before the update so a local image path can be replaced with an uploaded
                // file key. If this upload throws, the catch below shows the error and the line is
                // not updated.
                await UploadLinePhotoIfNeededAsync(edited);

                // 更新后端（单独端点）
                var updated = await _apiService.UpdateOrderLineAsync(Order.OrderNo, edited.LineId, new { 
                    productType = edited.ProductType, 
                    width = edited.Width, 
                    height = edited.Height, 
                    unit = edited.Unit, 
                    material = edited.Material, 
                    quantity = edited.Quantity, 
                    unitPrice = (long)Math.Round(edited.UnitPrice * 100, MidpointRounding.AwayFromZero), 
                    amount = (long)Math.Round(edited.Amount * 100, MidpointRounding.AwayFromZero), 
                    remark = edited.Remark, 
                    imagePath = edited.ImagePath, 
                    linkedAttachmentId = !string.IsNullOrEmpty(edited.LinkedAttachmentId) ? edited.LinkedAttachmentId : null
                });
                // The update just above sends unitPrice and amount as whole hundredths, rounding
                // halves away from zero: 12.345 becomes 1235 and 12.344 becomes 1234. An empty
                // LinkedAttachmentId is sent as null. A null reply leaves the old order and adds
                // no log entry.
                if (updated != null)
                {
                    Order = updated;
                    // The entry goes onto the returned order's Logs, because the server copy has
                    // replaced the local order.
                    Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = $"修改货品 #{edited.SeqNo} {edited.ProductType}" });
                }

                RaisePropertyChanged(nameof(Order));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"修改失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uploads only when there is an upload service, a non-empty store name, and an ImagePath
        /// that AttachmentUploader.IsExistingFilePath accepts. Otherwise ImagePath is sent
        /// unchanged. After an upload, ImagePath holds the returned file key.
        /// </summary>
        private async Task UploadLinePhotoIfNeededAsync(OrderLineModel line)
        {
            var fileUpload = _fileUploadService;
            if (fileUpload == null) return;
            string storeName = (_apiService as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty;
            if (string.IsNullOrEmpty(storeName)) return;
            if (!AttachmentUploader.IsExistingFilePath(line.ImagePath)) return;
            var upload = await fileUpload.UploadFileAsync(line.ImagePath, storeName, null);
            line.ImagePath = upload.FileKey;
        }

        /// <summary>查看收款单详情，关闭后刷新订单</summary>
        public async void ViewReceipt(OrderPaymentLine? p)
        {
            // Called directly rather than through a command, hence async void. The order and
            // payments refresh after the dialog closes, whatever was done in it.
            if (p == null || string.IsNullOrEmpty(p.ReceiptNo)) return;
            var owner = Application.Current.MainWindow;
            var win = new ReceiptDetailDialog(_apiService, p.ReceiptNo) { Owner = owner };
            win.ShowDialog();
            await RefreshOrderAsync();
        }

        /// <summary>
        /// A line with a LineId is deleted on the server, and any returned order replaces the local
        /// one. A line without an id is only removed from the local list. The log entry then goes
        /// onto whichever Order is current.
        /// </summary>
        private async Task RemoveLineAsync(OrderLineModel? line)
        {
            if (Order?.Lines == null || line == null) return;
            if (MessageBox.Show($"确定删除货品「{line.ProductType}」{line.Amount} 元？", "操作确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // 调单独的删除端点（不通过OrderUpdateRequest）
                if (!string.IsNullOrEmpty(line.LineId))
                {
                    var updated = await _apiService.DeleteOrderLineAsync(Order.OrderNo, line.LineId);
                    if (updated != null) { Order = updated; }
                }
                else
                {
                    Order.Lines.Remove(line);
                }
                Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = $"删除品类明细 {line.ProductType} {line.Amount} 元" });
                RaisePropertyChanged(nameof(Order));
                // Removing the last line makes CanGenerateQuotation false, so it is raised
                // explicitly here.
                RaisePropertyChanged(nameof(CanGenerateQuotation));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Voided payments cannot be edited. The dialog opens on the existing receipt with the old
        /// amount, method, note and voucher preset. Only a true result adds a log entry and reloads
        /// payments; the order itself is not refetched.
        /// </summary>
        private async Task EditPaymentAsync(OrderPaymentLine? p)
        {
            if (Order == null || p == null) return;
            if (p.IsVoided) { MessageBox.Show("该收款已作废，无法编辑。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var owner = Application.Current.MainWindow;
            var preset = new PaymentRecordModel
            {
                Amount = p.Amount,
                Method = p.Method,
                Note = p.Note,
                VoucherPath = p.VoucherPath,
            };
            // The dialog receives this order as the only entry in its order list.
            var win = new PaymentDialog(_apiService, new List<OrderModel> { Order }, true) { Owner = owner };
            win.ShowExistingReceipt(preset, p.ReceiptNo);
            var ok = win.ShowDialog();
            if (ok == true)
            {
                Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = $"编辑收款 ¥{p.Amount:F2} {p.Method}" });
                await LoadPaymentsAsync();
                RaisePropertyChanged(nameof(Order));
            }
        }

        /// <summary>
        /// Payments that are already voided are ignored. For a shared receipt, the prompt lists
        /// every order with an allocation above zero; for example, allocations A=300, B=0 and C=200
        /// list only A and C. A single payment shows its amount and method.
        /// </summary>
        private async Task VoidPaymentAsync(OrderPaymentLine? p)
        {
            if (Order == null || p == null || p.IsVoided) return;
            var hint = p.IsShared
                ? $"将作废本批次收款：\n  合计 ¥{p.ReceiptTotalDisplay}\n  分摊至 {string.Join("、", p.Allocations.Where(a => a.Allocated > 0).Select(a => a.OrderNo))}（共{p.OrderCount}单）"
                : $"将作废这笔 ¥{p.Amount:F2} {p.Method}，订单的已收款将自动扣回。";
            if (MessageBox.Show(hint, "作废确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // A payment without a receipt number is not sent to the service, but the refresh
                // below still runs.
                if (!string.IsNullOrEmpty(p.ReceiptNo))
                    await _apiService.VoidPaymentAsync(p.ReceiptNo, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"作废失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs after the confirmation whether the void succeeded, failed or was skipped, so
            // the order and payments are reloaded from the server in every case.
            await RefreshOrderAsync();
        }

        /// <summary>
        /// A quotation with no lines cannot be converted. The mode change sends SUBMITTED and, on a
        /// non-null reply, reloads everything so IsQuotation and all mode-dependent buttons are
        /// recomputed. Errors are absorbed without a message.
        /// </summary>
        private async Task ChangeToFormalAsync()
        {
            if (Order == null) return;
            if (Order.Lines == null || Order.Lines.Count == 0)
            {
                MessageBox.Show("报价单没有任何货品明细，无法转为正式订单。", "无法转换", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show("确定将此报价转为正式订单？转换后将不可恢复为报价模式。", "确认操作",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                var result = await _apiService.ChangeOrderModeAsync(Order.OrderNo, "SUBMITTED", null);
                if (result != null) await LoadAsync();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Leaves Status unchanged. It only updates UpdatedAt and adds a log entry, then saves the
        /// whole order. Declining the deposit prompt stops it before anything changes.
        /// </summary>
        private async Task MarkDesignDoneAsync()
        {
            if (Order == null) return;
            if (!CheckDeposit("标记设计完成")) return;
            var revert = KeepOrderState();
            Order.UpdatedAt = DateTime.Now;
            Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = "标记设计完成" });
            await SaveOrderAsync(revert);
        }

        /// <summary>
        /// Like MarkDesignDoneAsync but with no deposit check. The status stays as it is and only
        /// the time and log change before saving.
        /// </summary>
        private async Task MarkConfirmedAsync()
        {
            if (Order == null) return;
            var revert = KeepOrderState();
            Order.UpdatedAt = DateTime.Now;
            Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = "标记客户已确认" });
            await SaveOrderAsync(revert);
        }

        /// <summary>专属header按钮：强制覆盖订单状态（管理员选择目标状态后保存）</summary>
        private async Task OverrideStatusAsync()
        {
            // The picker starts at the current status. Cancelling, choosing nothing, or choosing
            // the same status returns without saving.
            if (Order == null) return;

            var owner = Application.Current.MainWindow;
            var pickerDialog = new OrderStatusDialog { Owner = owner };
            pickerDialog.ApplyStatus(Order.Status);

            if (pickerDialog.ShowDialog() != true) return;

            var targetStatus = pickerDialog.GetSelectedStatus();
            if (string.IsNullOrEmpty(targetStatus) || targetStatus == Order.Status) return;

            // Both labels are taken before Status changes, so the log records the move from the
            // old status to the new one.
            var oldLabel = OrderStatus.ToDisplay(Order.Status);
            var newLabel = OrderStatus.ToDisplay(targetStatus);

            var revert = KeepOrderState();
            Order.Status = targetStatus;
            Order.UpdatedAt = DateTime.Now;
            // Moving to COMPLETED stamps CompletedAt only if it was never set. Moving to any other
            // status leaves CompletedAt untouched.
            if (targetStatus == "COMPLETED")
            {
                if (!Order.CompletedAt.HasValue) Order.CompletedAt = DateTime.Now;
            }

            var reason = pickerDialog.GetSelectedNote();
            Order.Logs?.Add(new OperationLogEntry
            {
                Timestamp = DateTime.Now,
                OperatorName = "当前登录人",
                FieldChanged = "订单状态覆盖",
                OldValue = oldLabel,
                NewValue = newLabel,
                Reason = reason,
                Description = string.IsNullOrEmpty(reason) ? $"强制修改订单状态：{oldLabel} → {newLabel}" : $"强制修改订单状态：{oldLabel} → {newLabel}（原因：{reason}）",
            });
            // If the save fails, the revert restores the old status, times and log count.
            await SaveOrderAsync(revert);
        }

        /// <summary>
        /// Shared by MarkDeliveredCommand and MarkCompletedCommand. The deposit check runs before
        /// KeepOrderState, so declining it changes nothing and needs no revert.
        /// </summary>
        private async Task CompleteOrderAsync()
        {
            if (Order == null) return;
            if (!CheckDeposit("标记完成")) return;
            var revert = KeepOrderState();
            Order.Status = "COMPLETED";
            Order.UpdatedAt = DateTime.Now;
            if (!Order.CompletedAt.HasValue) Order.CompletedAt = DateTime.Now;
            Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = "标记完成" });
            await SaveOrderAsync(revert);
        }

        /// <summary>
        /// Sets PRODUCING after confirmation. CompletedAt is not cleared, so a previous completion
        /// time stays on the order.
        /// </summary>
        private async Task RevertToProductionAsync()
        {
            if (Order == null) return;
            if (MessageBox.Show("确定将订单打回生产中？", "确认操作", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Read before the status is overwritten, so the log names the state the order came
            // from.
            var oldLabel = OrderStatus.ToDisplay(Order.Status);
            var revert = KeepOrderState();
            Order.Status = "PRODUCING";
            Order.UpdatedAt = DateTime.Now;
            Order.Logs?.Add(new OperationLogEntry { Timestamp = DateTime.Now, OperatorName = "当前登录人", Description = $"订单状态由「{oldLabel}」打回生产中" });
            await SaveOrderAsync(revert);
        }

        /// <summary>保存订单并刷新依赖订单的显示字段</summary>
        private async Task SaveOrderAsync(Action revert)
        {
            // Sends the whole Order, and on success the returned order replaces it. On failure,
            // the revert action restores the captured fields on the same object and removes log
            // entries added since. RefreshLogs runs in both cases so the displays match Order.
            try
            {
                // Unlike RefreshOrderAsync, the returned order is taken as is, including its Logs.
                var updated = await _apiService.UpdateOrderAsync(Order);
                // A null reply keeps the locally edited order as the shown state.
                if (updated != null) Order = updated;
            }
            catch (Exception ex)
            {
                // The server did not take the change, so the screen goes back to the order as it
                // was before it.
                revert();
                RaisePropertyChanged(nameof(IsInvoiced));
                RaisePropertyChanged(nameof(InvoicedDisplay));
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            RefreshLogs();
        }

        /// <summary>
        /// Returns what puts the order's status, completion, invoice and update times and its log
        /// back as they are now, for SaveOrderAsync to run when the save fails.
        /// </summary>
        private Action KeepOrderState()
        {
            // Captures the order object itself, not the property. The revert therefore applies to
            // that object even if Order has been replaced by then. Every caller checks Order for
            // null first.
            var order = Order!;
            var status = order.Status;
            var updatedAt = order.UpdatedAt;
            var completedAt = order.CompletedAt;
            var invoiced = order.Invoiced;
            var invoicedAt = order.InvoicedAt;
            // Log entries are undone by count. With 4 entries now and 5 after the edit, the revert
            // removes index 4 until 4 remain, which works because new entries are appended at the
            // end.
            int logCount = order.Logs?.Count ?? 0;
            return () =>
            {
                order.Status = status;
                order.UpdatedAt = updatedAt;
                order.CompletedAt = completedAt;
                order.Invoiced = invoiced;
                order.InvoicedAt = invoicedAt;
                while (order.Logs?.Count > logCount) order.Logs.RemoveAt(logCount);
            };
        }

        /// <summary>
        /// Callback for the customer dialog. Empty numbers and this view's own order are ignored,
        /// so clicking the current order does not open a duplicate window.
        /// </summary>
        public void OpenOrder(string? orderNo)
        {
            if (string.IsNullOrEmpty(orderNo) || orderNo == _orderNo) return;
            var owner = Application.Current.MainWindow;
            new OrderDetailDialog(_apiService, orderNo).ShowOwned(owner);
        }

        /// <summary>检查定金是否已收齐，未收齐时由用户确认是否继续。</summary>
        private bool CheckDeposit(string opKind)
        {
            // No deposit, or a deposit of zero or less, needs no check. Otherwise the method
            // passes when PaidAmount reaches the deposit and asks the user if it does not. For
            // example, a deposit of 500 with 200 paid shows the second message, while 500 paid
            // returns true without asking.
            if (Order == null) return false;
            if (!Order.DepositAmount.HasValue || Order.DepositAmount.Value <= 0) return true;
            decimal required = Order.DepositAmount.GetValueOrDefault();
            if (required <= 0) return true;
            if (Order.PaidAmount >= required) return true;
            string msg = Order.PaidAmount <= 0
                ? $"该订单要求定金 ¥{required}，目前尚未录入任何收款。\n\n是否仍然要{opKind}？"
                : $"该订单要求定金 ¥{required}，目前已录入 ¥{Order.PaidAmount}。\n\n是否仍然要{opKind}？";
            return MessageBox.Show(msg, "定金确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
        /// <summary>
        /// Despite its name, it raises Order and its title, status and phone displays, not a
        /// separate log list.
        /// </summary>
        private void RefreshLogs()
        {
            // 订单变更后刷新订单及标题、状态、手机号显示
            RaisePropertyChanged(nameof(Order));
            RaisePropertyChanged(nameof(StatusText));
            RaisePropertyChanged(nameof(TitleBarText));
            RaisePropertyChanged(nameof(PhoneDisplay));
        }

        // 查看完整手机号，5 秒后自动恢复隐藏
        private async Task StartPhoneRevealLoopAsync()
        {
            // Each click cancels the previous reveal's source, so that reveal's pending delay ends
            // and cannot hide the number shown by this newer request.
            if (Order == null || string.IsNullOrEmpty(Order.OrderNo)) return;
            try
            {
                _phoneRevealCts?.Cancel();
                _phoneRevealCts = new CancellationTokenSource();
                var token = _phoneRevealCts.Token;

                var result = await _apiService.RevealOrderPhoneAsync(Order.OrderNo);
                // A null reply, or a newer click arriving while the request runs, means nothing is
                // shown.
                if (result == null || token.IsCancellationRequested) return;

                _phoneCache = result;
                _phoneVisible = true;
                RaisePropertyChanged(nameof(PhoneDisplay));

                // 5 秒后自动恢复隐藏
                try
                {
                    // If cancelled here, the method returns with the number still visible; the
                    // newer reveal that cancelled it now owns the display and its own timer.
                    await Task.Delay(5000, token);
                }
                catch (TaskCanceledException) { return; }

                // Checked again in case cancellation arrived just as the delay finished.
                if (!token.IsCancellationRequested)
                {
                    // The cache is cleared along with the flag, so PhoneDisplay falls back to the
                    // order's stored ContactPhone.
                    _phoneVisible = false;
                    _phoneCache = null;
                    RaisePropertyChanged(nameof(PhoneDisplay));
                }
            }
            catch { }
        }

        #endregion

        #region 业务动作（仅补齐订单详情页接口）

        /// <summary>按指定员工指派当前节点。</summary>
        public async Task AssignStageAsync(StageRecord? stage, StaffMember? staff, bool selfAssign)
        {
            // With selfAssign, the first id sent is the stage's current assignee if there is one,
            // otherwise the chosen staff id, and the staff id also goes as the second id. Without
            // selfAssign, only the staff id is sent. Example: assignee 7 and staff 12 give (7, 12)
            // with selfAssign and (12, null) without.
            if (Order == null || stage == null || staff == null) return;
            try
            {
                int tid = staff.MemberId;
                var updatedOrder = selfAssign
                    ? await _apiService.AssignStageAsync(Order.OrderNo, stage.Assignee?.MemberId ?? tid, tid, null, stage.StageCode, false, false)
                    : await _apiService.AssignStageAsync(Order.OrderNo, tid, null, null, stage.StageCode, false, false);
                if (updatedOrder != null)
                {
                    Order = updatedOrder;
                    RefreshButtonVisibility();
                    RaisePropertyChanged(nameof(Order));
                }
            }
            catch (Exception ex)
            {
                // Shows the exception text, or a fixed fallback when that text is empty.
                MessageBox.Show(string.IsNullOrEmpty(ex.Message) ? "指派失败，请重试" : ex.Message,
                    "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>不指定员工处理当前节点。</summary>
        public async Task AssignStageAsync(StageRecord? stage, bool selfAssign)
        {
            // No member is named, so id 0 is sent. The two trailing flags are set one or the
            // other: the first when selfAssign is true and the second otherwise.
            if (Order == null || stage == null) return;
            try
            {
                var updated = selfAssign
                    ? await _apiService.AssignStageAsync(Order.OrderNo, 0, null, null, stage.StageCode, true, false)
                    : await _apiService.AssignStageAsync(Order.OrderNo, 0, null, null, stage.StageCode, false, true);
                if (updated != null)
                {
                    Order = updated;
                    RefreshButtonVisibility();
                    RaisePropertyChanged(nameof(Order));
                }
            }
            catch (Exception ex)
            {
                // Same fallback rule as the staff overload, with its own fallback text for this
                // action.
                MessageBox.Show(string.IsNullOrEmpty(ex.Message) ? "提交当前节点失败，请重试" : ex.Message,
                    "操作失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion
    }
}
