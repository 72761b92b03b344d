/*
 * Presents two ISelroNexService implementations as one service by forwarding nearly every
 * interface call to whichever one a volatile flag currently selects. The online (primary) service
 * is used by default, and the mock (backup) service is used once SetUsingBackup(true) is called.
 * Each real change of the flag invokes a multicast listener delegate, which callers attach and
 * detach through lock-free compare-and-swap loops. The CurrentStoreChanged event is wired to both
 * services at once, so subscribers hear from either one in any mode. The two Show...Dialog methods
 * are not forwarded; they call handlers that must first be installed through the override setters,
 * and they throw while none is set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

/// <summary>
/// 适配器：组合 SelroNexService 和 SelroNexService2
/// 按开关转发到备用服务或主服务
/// </summary>
internal sealed class FailoverSelroNexService : ISelroNexService
{
    /// <summary>
    /// Backup target. GetActiveService picks it while the flag is true, and GetBackupService
    /// returns it. It is set once in the constructor and is non-null from then on.
    /// </summary>
    private readonly ISelroNexService mockService;
    /// <summary>
    /// Primary target. It is typed as the interface, but the constructor only accepts
    /// SelroNexService2, which is what lets the store helpers below downcast it.
    /// </summary>
    private readonly ISelroNexService onlineService;
    /// <summary>
    /// Volatile, so a switch made on one thread is seen by the next forwarded call on any other
    /// thread without a lock. False means primary mode.
    /// </summary>
    private volatile bool _useMockMode;

    /// <summary>
    /// Multicast delegate of mode-change listeners, or null when there are none. The add and remove
    /// loops replace it with a new delegate instead of changing it, so a reader holding an older
    /// value still invokes a complete list.
    /// </summary>
    private Action<bool> _modeChangedHandler;
    /// <summary>
    /// Consumed by ShowNewOrderDialogAsync and installed by the three-argument
    /// SetDesignSubmitOverride. It stays null until something registers a handler.
    /// </summary>
    private Func<object, OrderModel, DesignSubmitData, Task<OrderModel>> _showNewOrderDialogHandler;
    /// <summary>
    /// Consumed by ShowProductEditDialogAsync. It is set through the second SetDesignSubmitOverride
    /// overload, which differs from the first only in its delegate type.
    /// </summary>
    private Func<object, OrderLineModel, List<Product>, List<Material>, List<string>, List<OrderAttachment>, bool, bool, Task<OrderLineModel>>
        _showProductEditDialogHandler;

    /// <summary>
    /// Takes the concrete types rather than the interface, so every instance built here is
    /// guaranteed to hold a SelroNexService2 as its primary.
    /// </summary>
    public FailoverSelroNexService(SelroNexService mockService, SelroNexService2 onlineService)
    {
        // Rejects a null argument before any field is used, so the forwarding methods never need
        // their own null checks. The exception message comes from a resource lookup.
        this.mockService = mockService ?? throw new ArgumentNullException(ResourceStrings.fqv(-1226152144));
        this.onlineService = onlineService ?? throw new ArgumentNullException(ResourceStrings.fqv(-1226152155));
        // Explicit start state: primary mode. No listener is told, because none can be attached
        // before construction finishes.
        _useMockMode = false;
    }

    /// <summary>
    /// Reads the volatile flag, so the result reflects the latest SetUsingBackup on any thread. A
    /// caller's later GetActiveService can still see a different value if another thread switches
    /// in between.
    /// </summary>
    public bool GetUsingBackup() => _useMockMode;

    /// <summary>
    /// Listeners fire only on an actual change. For example, calling SetUsingBackup(true) twice in
    /// a row writes once and notifies once, and the second call returns at the equality check.
    /// </summary>
    public void SetUsingBackup(bool value)
    {
        if (_useMockMode == value) return;
        _useMockMode = value;
        // Runs after the flag is written, synchronously on the caller's thread, so a listener
        // calling GetActiveService already gets the new target. An exception from a listener
        // propagates out of SetUsingBackup with the mode already switched.
        _modeChangedHandler?.Invoke(value);
    }

    /// <summary>
    /// Evaluated on every call: true selects mockService and false selects onlineService. Every
    /// forwarded member below routes through here, so flipping the flag redirects all later calls
    /// without touching their callers.
    /// </summary>
    public ISelroNexService GetActiveService() => _useMockMode ? mockService : onlineService;

    /// <summary>
    /// Delegate.Combine treats a null side as empty, so the first listener is simply stored. Adding
    /// the same handler twice makes it run twice per mode change.
    /// </summary>
    public void AddUsingBackupListener(Action<bool> handler)
    {
        // Atomically combine delegate
        Action<bool> initial = _modeChangedHandler;
        // Holds the snapshot the new list was built from. Each retry refreshes it with the value
        // CompareExchange actually found.
        Action<bool> comparand;
        do
        {
            comparand = initial;
            // Builds a new delegate from the snapshot only; the field is not written on this line.
            var combined = (Action<bool>)Delegate.Combine(comparand, handler);
            // Stores the combined list only if the field still equals the snapshot. If another
            // thread changed it meanwhile, CompareExchange returns that newer value and the loop
            // rebuilds from it, so concurrent adds cannot overwrite each other.
            initial = Interlocked.CompareExchange(ref _modeChangedHandler, combined, comparand);
        }
        while (initial != comparand);
    }

    /// <summary>
    /// Delegate.Remove drops the last matching occurrence, so a handler added twice needs two
    /// removals. Removing the only listener leaves the field null, so the invoke in SetUsingBackup
    /// is skipped.
    /// </summary>
    public void RemoveUsingBackupListener(Action<bool> handler)
    {
        // Atomically remove delegate
        Action<bool> initial = _modeChangedHandler;
        Action<bool> comparand;
        do
        {
            comparand = initial;
            // If the handler is not in the list, Delegate.Remove returns the snapshot itself, and
            // the exchange just writes the same value back.
            var removed = (Action<bool>)Delegate.Remove(comparand, handler);
            initial = Interlocked.CompareExchange(ref _modeChangedHandler, removed, comparand);
        }
        while (initial != comparand);
    }

    /// <summary>
    /// Always the mock instance, whatever the flag says, so callers can reach the backup directly
    /// even in primary mode.
    /// </summary>
    public ISelroNexService GetBackupService() => mockService;

    /// <summary>
    /// Always the online instance, independent of the current mode.
    /// </summary>
    public ISelroNexService GetPrimaryService() => onlineService;

    /// <summary>（仅主服务为 SelroNexService2 时有效）</summary>
    public string GetPrimaryStoreName()
    {
        // onlineService comes from an SelroNexService2 parameter, so the cast cannot fail. The empty
        // fallback therefore covers only a null from GetToken().
        return (onlineService as SelroNexService2)?.GetToken() ?? string.Empty;
    }

    /// <summary>（仅主服务为 SelroNexService2 时有效）</summary>
    internal string GetPrimaryStoreCode()
    {
        // The null-conditional yields null only if GetShopCode returns null, and that case becomes
        // an empty string rather than null for callers.
        return (onlineService as SelroNexService2)?.GetShopCode() ?? string.Empty;
    }

    /// <summary>（仅主服务为 SelroNexService2 时有效）</summary>
    internal bool IsPrimaryStoreReady()
    {
        // The ?. makes the expression a nullable bool, and ?? false maps a null result to false.
        // Callers therefore get a plain bool.
        return (onlineService as SelroNexService2)?.IsSessionReady() ?? false;
    }

    /// <summary>添加事件监听器（仅主服务为 SelroNexService2 时有效）</summary>
    internal void AddPrimaryStoreEventHandler(EventHandler<StoreSelectionEventArgs> handler)
    {
        (onlineService as SelroNexService2)?.AddStatusChanged(handler);
    }

    /// <summary>移除事件监听器（仅主服务为 SelroNexService2 时有效）</summary>
    internal void RemovePrimaryStoreEventHandler(EventHandler<StoreSelectionEventArgs> handler)
    {
        (onlineService as SelroNexService2)?.RemoveStatusChanged(handler);
    }

    /// <summary>
    /// Defaults declared here apply only when the caller holds a FailoverSelroNexService reference.
    /// Calls through ISelroNexService use the interface's defaults. Arguments are passed
    /// positionally, so their order must stay aligned with the interface.
    /// </summary>
    public Task<OrderPageResult> GetOrdersAsync(string status, string search,
        DateTime? dateFrom, DateTime? dateTo, string scope,
        bool paginationEnabled, int pageIndex, int pageSize, string customer = null,
        string productCategory = null, bool filterSubscribed = false, bool filterThisWeek = false,
        bool filterThisMonth = false, bool filterThisYear = false, bool filterUnpaid = false,
        bool filterDispatched = false, bool filterInvoiced = false, string paymentMethod = null)
        => GetActiveService().GetOrdersAsync(status,
           search,
           dateFrom,
           dateTo,
           scope,
           paginationEnabled,
           pageIndex,
           pageSize,
           customer,
           productCategory,
           filterSubscribed,
           filterThisWeek,
           filterThisMonth,
           filterThisYear,
           filterUnpaid,
           filterDispatched,
           filterInvoiced,
           paymentMethod);

    /// <summary>
    /// Parameter order differs from GetOrdersAsync: the flag filters come first, the date range
    /// follows paymentMethod, and there is no scope or pagination switch. Forwarding is positional,
    /// so any reorder must match the interface exactly.
    /// </summary>
    public Task<OrderPageResult> GetDispatchListAsync(
        string status, string search,
        bool filterSubscribed, bool filterThisWeek, bool filterThisMonth, bool filterThisYear,
        bool filterUnpaid, bool filterOverdue, bool filterInvoiced,
        string paymentMethod, DateTime? dateFrom, DateTime? dateTo,
        string productCategory, bool filterUrgent,
        int pageIndex, int pageSize)
        => GetActiveService().GetDispatchListAsync(
            status, search,
            filterSubscribed, filterThisWeek, filterThisMonth, filterThisYear,
            filterUnpaid, filterOverdue, filterInvoiced, paymentMethod,
            dateFrom, dateTo, productCategory, filterUrgent,
            pageIndex, pageSize);

    /// <summary>
    /// Paging arguments pass through unchanged. Any range checks on pageIndex and pageSize are left
    /// to the active service.
    /// </summary>
    public Task<OrderPageResult> GetRecycleBinAsync(string search, DateTime? dateFrom, DateTime? dateTo,
        int pageIndex, int pageSize)
        => GetActiveService().GetRecycleBinAsync(search, dateFrom, dateTo, pageIndex, pageSize);

    public Task<OrderModel> CancelOrderAsync(string id, string reason)
        => GetActiveService().CancelOrderAsync(id, reason);

    public Task<OrderModel> RestoreOrderAsync(string id)
        => GetActiveService().RestoreOrderAsync(id);

    public Task<OrderModel> GetOrderDetailAsync(string id)
        => GetActiveService().GetOrderDetailAsync(id);

    /// <summary>
    /// The flag is re-read on every call. If the mode switches between CreateOrderAsync and a later
    /// GetOrderDetailAsync for the returned id, the second call goes to the other service.
    /// </summary>
    public Task<OrderModel> CreateOrderAsync(OrderModel order)
        => GetActiveService().CreateOrderAsync(order);

    public Task<OrderModel> UpdateOrderAsync(OrderModel order)
        => GetActiveService().UpdateOrderAsync(order);

    public Task<OrderModel> UpdateOrderLineAsync(string orderId, string lineId, object lineUpdate)
        => GetActiveService().UpdateOrderLineAsync(orderId, lineId, lineUpdate);

    public Task<OrderModel> DeleteOrderLineAsync(string orderId, string lineId)
        => GetActiveService().DeleteOrderLineAsync(orderId, lineId);

    /// <summary>
    /// Unlike most order operations, this returns a bool task rather than the updated order, taken
    /// directly from the active service.
    /// </summary>
    public Task<bool> DeleteOrderAsync(string id)
        => GetActiveService().DeleteOrderAsync(id);

    // ========== Customer Management ==========

    public Task<List<CustomerInfo>> GetCustomersAsync(string status)
        => GetActiveService().GetCustomersAsync(status);

    public Task<CustomerInfo> GetCustomerDetailAsync(string customerName)
        => GetActiveService().GetCustomerDetailAsync(customerName);

    public Task<List<OrderModel>> GetCustomerOrdersAsync(string customerName)
        => GetActiveService().GetCustomerOrdersAsync(customerName);

    public Task<List<OrderModel>> GetCustomerOrdersByIdAsync(string customerId)
        => GetActiveService().GetCustomerOrdersByIdAsync(customerId);

    public Task<List<DrareriaShared.UI.Models.Customer>> SearchCustomersAsync(string keyword)
        => GetActiveService().SearchCustomersAsync(keyword);

    public Task<List<DrareriaShared.UI.Models.Customer>> FindCustomersByPhoneAsync(string phone)
        => GetActiveService().FindCustomersByPhoneAsync(phone);

    public Task<DrareriaShared.UI.Models.Customer> GetCustomerByIdAsync(string id)
        => GetActiveService().GetCustomerByIdAsync(id);

    public Task<DrareriaShared.UI.Models.Customer> CreateCustomerAsync(DrareriaShared.UI.Models.Customer customer)
        => GetActiveService().CreateCustomerAsync(customer);

    public Task<DrareriaShared.UI.Models.Customer> UpdateCustomerAsync(DrareriaShared.UI.Models.Customer customer)
        => GetActiveService().UpdateCustomerAsync(customer);

    public Task<List<CustomerTag>> GetCustomerTagsAsync()
        => GetActiveService().GetCustomerTagsAsync();

    public Task SetCustomerFavoriteAsync(string id, bool isFavorite)
        => GetActiveService().SetCustomerFavoriteAsync(id, isFavorite);

    public Task SetCustomerTagsAsync(string id, List<string> tagIds)
        => GetActiveService().SetCustomerTagsAsync(id, tagIds);

    public Task UpsertCustomerTagAsync(CustomerTag tag)
        => GetActiveService().UpsertCustomerTagAsync(tag);

    /// <summary>
    /// The int result comes straight from the active service; this layer neither interprets nor
    /// checks it.
    /// </summary>
    public Task<int> DeleteCustomerTagAsync(string id)
        => GetActiveService().DeleteCustomerTagAsync(id);

    // ========== Payment / Reconciliation ==========

    public Task<List<OrderModel>> GetUnpaidOrdersAsync(string customer)
        => GetActiveService().GetUnpaidOrdersAsync(customer);

    public Task RecordPaymentAsync(string orderId, PaymentRecordModel record)
        => GetActiveService().RecordPaymentAsync(orderId, record);

    public Task<PaymentModel> RecordReceiptAsync(PaymentModel payment)
        => GetActiveService().RecordReceiptAsync(payment);

    public Task<PaymentModel> GetReceiptAsync(string id)
        => GetActiveService().GetReceiptAsync(id);

    public Task<PaymentModel> VoidPaymentAsync(string id, string reason)
        => GetActiveService().VoidPaymentAsync(id, reason);

    public Task<bool> UpdateReceiptMetaAsync(string id, string receiptNo, string payerName)
        => GetActiveService().UpdateReceiptMetaAsync(id, receiptNo, payerName);

    public Task<List<OrderPaymentLine>> GetOrderPaymentsAsync(string orderId)
        => GetActiveService().GetOrderPaymentsAsync(orderId);

    public Task<List<PaymentMethod>> GetPaymentMethodsAsync(bool includeInactive)
        => GetActiveService().GetPaymentMethodsAsync(includeInactive);

    public Task UpsertPaymentMethodAsync(PaymentMethod method)
        => GetActiveService().UpsertPaymentMethodAsync(method);

    public Task SetPaymentMethodActiveAsync(string id, bool active)
        => GetActiveService().SetPaymentMethodActiveAsync(id, active);

    /// <summary>
    /// The tuple list is handed over as the same reference, with no copying or validation of ids or
    /// sortOrder values.
    /// </summary>
    public Task SortPaymentMethodsAsync(List<(string id, int sortOrder)> orders)
        => GetActiveService().SortPaymentMethodsAsync(orders);

    /// <summary>
    /// The paymentMethod default of null applies only when the caller holds this class. Calls
    /// through the interface use the interface's default.
    /// </summary>
    public Task<List<OrderModel>> GetReconciliationAsync(string customer, DateTime? from, DateTime? to,
        string bucket, string paymentMethod = null)
        => GetActiveService().GetReconciliationAsync(customer, from, to, bucket, paymentMethod);

    /// <summary>
    /// includeVoided defaults to false here, with the same caveat about interface defaults. The
    /// value is forwarded positionally.
    /// </summary>
    public Task<List<PaymentModel>> GetPaymentsAsync(DateTime? from, DateTime? to, string paymentMethod,
        string customer, bool includeVoided = false)
        => GetActiveService().GetPaymentsAsync(from, to, paymentMethod, customer, includeVoided);

    // ========== Staff / Settings / Dashboard ==========

    public Task<StaffMember> GetCurrentUserAsync()
        => GetActiveService().GetCurrentUserAsync();

    public Task<List<StaffMember>> GetStaffAsync()
        => GetActiveService().GetStaffAsync();

    public Task<StaffMember> GetStaffDetailAsync(int staffId)
        => GetActiveService().GetStaffDetailAsync(staffId);

    public Task AddStaffAsync(StaffMember member)
        => GetActiveService().AddStaffAsync(member);

    public Task UpdateStaffAsync(StaffMember member)
        => GetActiveService().UpdateStaffAsync(member);

    public Task<ShopSettings> GetSettingsAsync()
        => GetActiveService().GetSettingsAsync();

    public Task SaveSettingsAsync(ShopSettings settings)
        => GetActiveService().SaveSettingsAsync(settings);

    /// <summary>
    /// The named tuple fields come from the active service's result; each element name matches the
    /// interface declaration.
    /// </summary>
    public Task<(int todayOrders, decimal todayReceivable, decimal monthCash)> GetTodayStatsAsync()
        => GetActiveService().GetTodayStatsAsync();

    public Task<DashboardStats> GetDashboardAsync()
        => GetActiveService().GetDashboardAsync();

    public Task<MyTasksSummary> GetMyTasksAsync()
        => GetActiveService().GetMyTasksAsync();

    /// <summary>
    /// All three filters are optional here, and nulls are forwarded as they are, so any rule for
    /// combining preset with explicit dates belongs to the target service.
    /// </summary>
    public Task<List<DailyTrendPoint>> GetDailyTrendAsync(string dateFrom = null, string dateTo = null, string preset = null)
        => GetActiveService().GetDailyTrendAsync(dateFrom, dateTo, preset);

    // ========== Multi-Store ==========

    public Task<List<StoreInfo>> GetMyStoresAsync()
        => GetActiveService().GetMyStoresAsync();

    public Task<StoreInfo> CreateStoreAsync(StoreCreateRequest request)
        => GetActiveService().CreateStoreAsync(request);

    public Task<Subscription> GetSubscriptionAsync()
        => GetActiveService().GetSubscriptionAsync();

    /// <summary>
    /// Routed to the active service only. The CurrentStoreChanged event below is still subscribed
    /// on both services, so a change raised by either one reaches subscribers.
    /// </summary>
    public Task SetCurrentStoreAsync(string storeId)
        => GetActiveService().SetCurrentStoreAsync(storeId);

    /// <summary>
    /// Has no backing field: custom accessors attach each subscriber to both underlying services. A
    /// handler therefore hears store changes from the mock and from the online service whatever the
    /// current mode is.
    /// </summary>
    public event Action<string> CurrentStoreChanged
    {
        add
        {
            // The mock service is subscribed first. If this line throws, the online subscription
            // on the next line never happens.
            mockService.CurrentStoreChanged += value;
            onlineService.CurrentStoreChanged += value;
        }
        // To detach fully, pass a delegate equal to the one that was added. The same value is
        // removed from both services.
        remove
        {
            // Mirrors the add order: the mock service first, then the online service.
            mockService.CurrentStoreChanged -= value;
            onlineService.CurrentStoreChanged -= value;
        }
    }

    // ========== 操作日志 / 权限 / 角色 ==========

    public Task<OperationLogPageResult> GetOperationLogsAsync(DateTime? from, DateTime? to, string keyword,
        int? operatorId, LogLevel? level, string ipKeyword, int pageIndex, int pageSize)
        => GetActiveService().GetOperationLogsAsync(from, to, keyword,
            operatorId, level, ipKeyword, pageIndex, pageSize);

    public Task<PermissionCatalog> GetPermissionCatalogAsync()
        => GetActiveService().GetPermissionCatalogAsync();

    public Task<List<RoleSummary>> GetRolesAsync()
        => GetActiveService().GetRolesAsync();

    public Task<RoleDetail> GetRoleDetailAsync(string roleId)
        => GetActiveService().GetRoleDetailAsync(roleId);

    /// <summary>
    /// The optional description defaults to null and is forwarded; name and permissions pass
    /// through unchecked.
    /// </summary>
    public Task<RoleSummary> CreateRoleAsync(string name, List<string> permissions, string description = null)
        => GetActiveService().CreateRoleAsync(name, permissions, description);

    public Task<RoleSummary> UpdateRoleAsync(string roleId, string name, List<string> permissions)
        => GetActiveService().UpdateRoleAsync(roleId, name, permissions);

    public Task DeleteRoleAsync(string roleId)
        => GetActiveService().DeleteRoleAsync(roleId);

    public Task SetRoleActiveAsync(string roleId, bool isActive)
        => GetActiveService().SetRoleActiveAsync(roleId, isActive);

    public Task<StaffPermissionDetail> GetStaffPermissionsAsync(int staffId)
        => GetActiveService().GetStaffPermissionsAsync(staffId);

    public Task SetStaffPermissionOverridesAsync(int staffId, List<PermissionOverride> overrides)
        => GetActiveService().SetStaffPermissionOverridesAsync(staffId, overrides);

    public Task ResetStaffPermissionOverridesAsync(int staffId)
        => GetActiveService().ResetStaffPermissionOverridesAsync(staffId);

    public Task<RoleImpactReport> PreviewRoleImpactAsync(string roleId, List<string> permissions)
        => GetActiveService().PreviewRoleImpactAsync(roleId, permissions);

    // ========== 订单扩展 ==========
    public Task<OrderModel> AdvanceOrderStatusAsync(string id, string toStatus)
        => GetActiveService().AdvanceOrderStatusAsync(id, toStatus);

    public Task<OrderModel> OverrideOrderStatusAsync(string id, string toStatus, string reason)
        => GetActiveService().OverrideOrderStatusAsync(id, toStatus, reason);

    public Task<OrderModel> SetOrderInvoiceAsync(string id, bool invoice)
        => GetActiveService().SetOrderInvoiceAsync(id, invoice);

    public Task<OrderAttachment> AttachOrderFileAsync(string id, string quotationId, string fileName, string fileUrl, string mimeType = null)
        => GetActiveService().AttachOrderFileAsync(id, quotationId, fileName, fileUrl, mimeType);

    public Task DeleteOrderAttachmentAsync(string id, string attachmentId)
        => GetActiveService().DeleteOrderAttachmentAsync(id, attachmentId);

    public Task SetCustomerTagActiveAsync(string id, bool isActive)
        => GetActiveService().SetCustomerTagActiveAsync(id, isActive);

    public Task SortCustomerTagsAsync(List<(string id, int sortOrder)> orders)
        => GetActiveService().SortCustomerTagsAsync(orders);

    public Task<CustomerPhone> AddCustomerPhoneAsync(string customerId, string phone, string remark, bool isPrimary)
        => GetActiveService().AddCustomerPhoneAsync(customerId, phone, remark, isPrimary);

    public Task<CustomerPhone> UpdateCustomerPhoneAsync(string customerId, string phoneId, string phone, string remark, bool isPrimary)
        => GetActiveService().UpdateCustomerPhoneAsync(customerId, phoneId, phone, remark, isPrimary);

    public Task DeleteCustomerPhoneAsync(string customerId, string phoneId)
        => GetActiveService().DeleteCustomerPhoneAsync(customerId, phoneId);

    /// <summary>
    /// phoneIndex is passed as given, so any bounds on it are decided by the active service.
    /// </summary>
    public Task<string> RevealPhoneAsync(string customerId, int phoneIndex)
        => GetActiveService().RevealPhoneAsync(customerId, phoneIndex);

    public Task<string> RevealOrderPhoneAsync(string orderId)
        => GetActiveService().RevealOrderPhoneAsync(orderId);

    public Task<CustomerAddress> AddCustomerAddressAsync(string customerId, string address, string remark, bool isPrimary)
        => GetActiveService().AddCustomerAddressAsync(customerId, address, remark, isPrimary);

    public Task<CustomerAddress> UpdateCustomerAddressAsync(string customerId, string addressId, string address, string remark, bool isPrimary)
        => GetActiveService().UpdateCustomerAddressAsync(customerId, addressId, address, remark, isPrimary);

    public Task DeleteCustomerAddressAsync(string customerId, string addressId)
        => GetActiveService().DeleteCustomerAddressAsync(customerId, addressId);

    public Task DeactivateStaffAsync(int staffId)
        => GetActiveService().DeactivateStaffAsync(staffId);

    public Task ReactivateStaffAsync(int staffId)
        => GetActiveService().ReactivateStaffAsync(staffId);

    public Task RemoveStaffAsync(int staffId)
        => GetActiveService().RemoveStaffAsync(staffId);

    public Task<StaffInvitationPage> GetStaffInvitationsAsync()
        => GetActiveService().GetStaffInvitationsAsync();

    public Task<StaffMember> RespondToInvitationAsync(int invitationId, bool accept)
        => GetActiveService().RespondToInvitationAsync(invitationId, accept);

    // ===== 绩效报表 =====
    public Task<PerformanceReport> GetPerformanceReportAsync(string month)
        => GetActiveService().GetPerformanceReportAsync(month);

    // ===== AI 用量统计 =====
    public Task<AiUsageReport> GetAiUsageReportAsync(string month)
        => GetActiveService().GetAiUsageReportAsync(month);

    // ===== 订阅与支付 =====

    public Task<Subscription> GetSubscriptionStatusAsync()
        => GetActiveService().GetSubscriptionStatusAsync();

    public Task<SubscriptionUpgradeResult> UpgradeSubscriptionAsync(string plan)
        => GetActiveService().UpgradeSubscriptionAsync(plan);

    public Task<SubscriptionUpgradeResult> RenewSubscriptionAsync()
        => GetActiveService().RenewSubscriptionAsync();

    public Task<PlanListResult> GetSubscriptionPlansAsync()
        => GetActiveService().GetSubscriptionPlansAsync();

    public Task<StorePoints> GetStorePointsAsync()
        => GetActiveService().GetStorePointsAsync();

    /// <summary>
    /// pointsAmount is a long and is forwarded unchanged; this layer does no sign or range check.
    /// </summary>
    public Task RechargePointsAsync(string packageId, long pointsAmount, string paymentMethod, string remark)
        => GetActiveService().RechargePointsAsync(packageId, pointsAmount, paymentMethod, remark);

    /// <summary>
    /// A null subscribedCustomerId and null dates are forwarded as nulls. Whether null means no
    /// filter is up to the active service.
    /// </summary>
    public Task<PointsUsagePage> GetPointsUsageAsync(int? subscribedCustomerId, DateTime? from, DateTime? to, int pageIndex, int pageSize)
        => GetActiveService().GetPointsUsageAsync(subscribedCustomerId, from, to, pageIndex, pageSize);

    public Task<PointsUsagePage> GetPointsLogAsync(int? staffId, DateTime? from, DateTime? to, int pageIndex, int pageSize)
        => GetActiveService().GetPointsLogAsync(staffId, from, to, pageIndex, pageSize);

    // ===== 商品模板 =====
    public Task<List<ProductTemplate>> GetProductTemplatesAsync()
        => GetActiveService().GetProductTemplatesAsync();

    public Task SaveProductTemplatesAsync(List<ProductTemplate> templates)
        => GetActiveService().SaveProductTemplatesAsync(templates);

    // ===== 全局档案搜索 =====
    public Task<FileSearchResult> SearchFilesAsync(string query)
        => GetActiveService().SearchFilesAsync(query);

    // ========== 工作流 ==========

    public Task<FlowTemplate> GetFlowTemplateAsync()
        => GetActiveService().GetFlowTemplateAsync();

    public Task<OrderModel> SubmitStageAsync(string orderId, string comment = null)
        => GetActiveService().SubmitStageAsync(orderId, comment);

    public Task<OrderModel> ReviewStageAsync(string orderId, bool approved, string comment)
        => GetActiveService().ReviewStageAsync(orderId, approved, comment);

    /// <summary>
    /// Seven parameters, five of them optional, are forwarded positionally. Defaults declared here
    /// take effect only through a FailoverSelroNexService reference.
    /// </summary>
    public Task<OrderModel> AssignStageAsync(string orderId, int assigneeId, int? planHours = null, string planStart = null, string planEnd = null, bool overBudget = false, bool conflictOverride = false)
        => GetActiveService().AssignStageAsync(orderId, assigneeId, planHours, planStart, planEnd, overBudget, conflictOverride);

    public Task<OrderModel> AdvanceStageAsync(string orderId)
        => GetActiveService().AdvanceStageAsync(orderId);

    public Task<OrderModel> SkipToCompleteAsync(string orderId)
        => GetActiveService().SkipToCompleteAsync(orderId);

    public Task<OrderModel> ChangeOrderModeAsync(string orderId, string mode, string customFlowTemplateId = null)
        => GetActiveService().ChangeOrderModeAsync(orderId, mode, customFlowTemplateId);

    // ===== 报价单 / 对账回执 =====
    public Task<QuotationGenerateResult> GenerateQuotationAsync(string orderId,
        string format = "pdf", bool includeBom = true, bool forceRegenerate = true)
        => GetActiveService().GenerateQuotationAsync(orderId, format, includeBom, forceRegenerate);

    /// <summary>
    /// Unlike GenerateQuotationAsync above it, this takes only the order id, with no format or
    /// regeneration options.
    /// </summary>
    public Task<QuotationPreviewTokenResult> GenerateQuotationPreviewTokenAsync(string orderId)
        => GetActiveService().GenerateQuotationPreviewTokenAsync(orderId);

    public Task<StatementPreviewTokenResult> CreateStatementPreviewTokenAsync(string customer, DateTime? from, DateTime? to)
        => GetActiveService().CreateStatementPreviewTokenAsync(customer, from, to);

    public Task<List<ProductCategory>> GetProductCategoriesAsync()
        => GetActiveService().GetProductCategoriesAsync();

    public Task<ProductCategory> CreateProductCategoryAsync(ProductCategory category)
        => GetActiveService().CreateProductCategoryAsync(category);

    public Task UpdateProductCategoryAsync(ProductCategory category)
        => GetActiveService().UpdateProductCategoryAsync(category);
    /// <summary>
    /// Returns a plain Task, so a failure in the active service can surface only as a faulted task
    /// or an exception, not as a result value.
    /// </summary>
    public Task DeleteProductCategoryAsync(string id)
        => GetActiveService().DeleteProductCategoryAsync(id);

    public Task<List<Product>> GetProductsAsync(string categoryId = null, string search = null, bool? isActive = null, string type = null)
        => GetActiveService().GetProductsAsync(categoryId, search, isActive, type);

    public Task<Product> CreateProductAsync(Product product)
        => GetActiveService().CreateProductAsync(product);

    public Task UpdateProductAsync(Product product)
        => GetActiveService().UpdateProductAsync(product);

    public Task DeleteProductAsync(string id)
        => GetActiveService().DeleteProductAsync(id);

    public Task<List<Material>> GetMaterialsAsync(string search = null, bool? isActive = null)
        => GetActiveService().GetMaterialsAsync(search, isActive);

    public Task<Material> CreateMaterialAsync(Material material)
        => GetActiveService().CreateMaterialAsync(material);

    public Task UpdateMaterialAsync(Material material)
        => GetActiveService().UpdateMaterialAsync(material);

    public Task DeleteMaterialAsync(string id)
        => GetActiveService().DeleteMaterialAsync(id);

    public Task<List<PriceBook>> GetPriceBooksAsync(string categoryId = null, string productId = null, string materialId = null)
        => GetActiveService().GetPriceBooksAsync(categoryId, productId, materialId);

    public Task<PriceBook> CreatePriceBookAsync(PriceBook priceBook)
        => GetActiveService().CreatePriceBookAsync(priceBook);

    public Task<PriceBook> UpdatePriceBookAsync(PriceBook priceBook)
        => GetActiveService().UpdatePriceBookAsync(priceBook);

    public Task DeletePriceBookAsync(string id)
        => GetActiveService().DeletePriceBookAsync(id);

    // ==================== 下推回调路由 ====================

    internal Func<object, OrderModel, DesignSubmitData, Task<OrderModel>> GetDesignSubmitOverride()
        => _showNewOrderDialogHandler;
    /// <summary>
    /// A plain field write. Passing null clears the handler, after which ShowNewOrderDialogAsync
    /// throws again.
    /// </summary>
    internal void SetDesignSubmitOverride(Func<object, OrderModel, DesignSubmitData, Task<OrderModel>> value)
        => _showNewOrderDialogHandler = value;

    internal Func<object, OrderLineModel, List<Product>, List<Material>, List<string>, List<OrderAttachment>, bool, bool, Task<OrderLineModel>>
        GetProductEditOverride() => _showProductEditDialogHandler;
    /// <summary>
    /// Shares its name with the setter above but writes _showProductEditDialogHandler. The compiler
    /// picks this overload by the eight-parameter delegate type, so a lambda argument must have
    /// matching parameter types.
    /// </summary>
    internal void SetDesignSubmitOverride(Func<object, OrderLineModel, List<Product>, List<Material>, List<string>, List<OrderAttachment>, bool, bool, Task<OrderLineModel>>
        value) => _showProductEditDialogHandler = value;

    /// <summary>
    /// Does not consult the mode flag. Behavior depends only on whether a handler was installed,
    /// and the optional arguments reach the handler as null when omitted.
    /// </summary>
    public async Task<OrderModel> ShowNewOrderDialogAsync(object owner, OrderModel prefillFromQuotation = null, DesignSubmitData initialDesignSubmitData = null)
    {
        // Copies the field to a local first, so a concurrent SetDesignSubmitOverride(null) between
        // the check and the call cannot cause a null invocation.
        var handler = _showNewOrderDialogHandler;
        if (handler != null)
        {
            // ConfigureAwait(false) lets the continuation run on any thread. That is enough here
            // because the awaited result is returned without touching further state.
            return await handler(owner, prefillFromQuotation, initialDesignSubmitData).ConfigureAwait(false);
        }
        // Reached only while no handler is set, so callers must register one before opening the
        // dialog.
        throw new InvalidOperationException(ResourceStrings.fqv(-1226152036));
    }

    public async Task<OrderLineModel> ShowProductEditDialogAsync(object owner, OrderLineModel product, List<Product> productTemplates, List<Material> availableMaterials, List<string> existingProductNames, List<OrderAttachment> attachments = null, bool sharedCustomFields = true, bool canEditProductWorkflow = true)
    {
        // Local snapshot for the same reason as in ShowNewOrderDialogAsync: clearing the field
        // concurrently cannot cause a null call.
        var handler = _showProductEditDialogHandler;
        if (handler != null)
        {
            // Awaited without ConfigureAwait, so the continuation resumes on the caller's captured
            // context if there is one. Defaults such as sharedCustomFields = true are applied here
            // before reaching the handler.
            return await handler(owner, product, productTemplates, availableMaterials, existingProductNames, attachments, sharedCustomFields, canEditProductWorkflow);
        }
        // Thrown when nothing has been registered through the eight-parameter
        // SetDesignSubmitOverride overload.
        throw new InvalidOperationException(ResourceStrings.fqv(-1226151991));
    }
}
