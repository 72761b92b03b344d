using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Services
{
    /// <summary>
    /// The SelroNex store back end: orders, customers, payments, catalogue, staff and store settings.
    /// The offline demo service and the online HTTP client both implement it; the failover wrapper
    /// forwards each call to whichever of the two is active.
    /// </summary>
    public interface ISelroNexService
    {
        /// <summary>
        /// Every filter after pageSize is optional and defaults to null or false, so a caller may
        /// pass only the first eight arguments.
        /// </summary>
        Task<OrderPageResult> GetOrdersAsync(string status, string search, DateTime? dateFrom, DateTime? dateTo, string scope, bool paginationEnabled, int pageIndex, int pageSize, string customer = null, string productCategory = null, bool filterSubscribed = false, bool filterThisWeek = false, bool filterThisMonth = false, bool filterThisYear = false, bool filterUnpaid = false, bool filterDispatched = false, bool filterInvoiced = false, string paymentMethod = null);
        Task<OrderPageResult> GetDispatchListAsync(string status, string search, bool filterSubscribed, bool filterThisWeek, bool filterThisMonth, bool filterThisYear, bool filterUnpaid, bool filterOverdue, bool filterInvoiced, string paymentMethod, DateTime? dateFrom, DateTime? dateTo, string productCategory, bool filterUrgent, int pageIndex, int pageSize);
        Task<OrderPageResult> GetRecycleBinAsync(string search, DateTime? dateFrom, DateTime? dateTo, int pageIndex, int pageSize);
        Task<OrderModel> CancelOrderAsync(string id, string reason);
        Task<OrderModel> RestoreOrderAsync(string id);
        Task<OrderModel> GetOrderDetailAsync(string id);
        Task<OrderModel> CreateOrderAsync(OrderModel order);
        Task<OrderModel> UpdateOrderAsync(OrderModel order);
        /// <summary>
        /// The update is an untyped object. AttachmentUploader passes one holding only
        /// linkedAttachmentId.
        /// </summary>
        Task<OrderModel> UpdateOrderLineAsync(string orderId, string lineId, object lineUpdate);
        Task<OrderModel> DeleteOrderLineAsync(string orderId, string lineId);
        Task<bool> DeleteOrderAsync(string id);
        Task<List<CustomerInfo>> GetCustomersAsync(string status);
        /// <summary>
        /// This one and GetCustomerOrdersAsync look a customer up by name, while
        /// GetCustomerOrdersByIdAsync takes the id.
        /// </summary>
        Task<CustomerInfo> GetCustomerDetailAsync(string customerName);
        Task<List<OrderModel>> GetCustomerOrdersAsync(string customerName);
        Task<List<OrderModel>> GetCustomerOrdersByIdAsync(string customerId);
        Task<List<Customer>> SearchCustomersAsync(string keyword);
        Task<List<Customer>> FindCustomersByPhoneAsync(string phone);
        Task<Customer> GetCustomerByIdAsync(string id);
        Task<Customer> CreateCustomerAsync(Customer customer);
        Task<Customer> UpdateCustomerAsync(Customer customer);
        Task<List<CustomerTag>> GetCustomerTagsAsync();
        Task SetCustomerFavoriteAsync(string id, bool isFavorite);
        Task SetCustomerTagsAsync(string id, List<string> tagIds);
        Task UpsertCustomerTagAsync(CustomerTag tag);
        Task<int> DeleteCustomerTagAsync(string id);
        Task<List<OrderModel>> GetUnpaidOrdersAsync(string customer);
        Task RecordPaymentAsync(string orderId, PaymentRecordModel record);
        Task<PaymentModel> RecordReceiptAsync(PaymentModel payment);
        Task<PaymentModel> GetReceiptAsync(string id);
        Task<PaymentModel> VoidPaymentAsync(string id, string reason);
        Task<bool> UpdateReceiptMetaAsync(string id, string receiptNo, string payerName);
        Task<List<OrderPaymentLine>> GetOrderPaymentsAsync(string orderId);
        Task<List<PaymentMethod>> GetPaymentMethodsAsync(bool includeInactive);
        Task UpsertPaymentMethodAsync(PaymentMethod method);
        Task SetPaymentMethodActiveAsync(string id, bool active);
        /// <summary>
        /// Each pair gives an id and its new sort position. SortCustomerTagsAsync takes the same
        /// shape.
        /// </summary>
        Task SortPaymentMethodsAsync(List<(string id, int sortOrder)> orders);
        Task<List<OrderModel>> GetReconciliationAsync(string customer, DateTime? from, DateTime? to, string bucket, string paymentMethod = null);
        /// <summary>
        /// Voided payments are left out unless includeVoided is passed as true.
        /// </summary>
        Task<List<PaymentModel>> GetPaymentsAsync(DateTime? from, DateTime? to, string paymentMethod, string customer, bool includeVoided = false);
        Task<StaffMember> GetCurrentUserAsync();
        Task<List<StaffMember>> GetStaffAsync();
        Task<StaffMember> GetStaffDetailAsync(int staffId);
        Task AddStaffAsync(StaffMember member);
        Task UpdateStaffAsync(StaffMember member);
        Task<ShopSettings> GetSettingsAsync();
        Task SaveSettingsAsync(ShopSettings settings);
        /// <summary>
        /// The tuple holds today's order count, today's receivable amount and this month's cash, in
        /// that order.
        /// </summary>
        Task<(int todayOrders, decimal todayReceivable, decimal monthCash)> GetTodayStatsAsync();
        Task<DashboardStats> GetDashboardAsync();
        Task<MyTasksSummary> GetMyTasksAsync();
        /// <summary>
        /// The preset and both dates are plain strings, not DateTime values.
        /// </summary>
        Task<List<DailyTrendPoint>> GetDailyTrendAsync(string preset = null, string dateFrom = null, string dateTo = null);
        Task<List<StoreInfo>> GetMyStoresAsync();
        Task<StoreInfo> CreateStoreAsync(StoreCreateRequest request);
        Task<Subscription> GetSubscriptionAsync();
        Task SetCurrentStoreAsync(string storeId);

        /// <summary>
        /// The handler receives only a string, with no sender, since the event is declared as
        /// Action&lt;string&gt;.
        /// </summary>
        event Action<string> CurrentStoreChanged;

        /// <summary>
        /// operatorId and level are nullable, separate from the keyword filters.
        /// </summary>
        Task<OperationLogPageResult> GetOperationLogsAsync(DateTime? from, DateTime? to, string keyword, int? operatorId, LogLevel? level, string ipKeyword, int pageIndex, int pageSize);
        Task<PermissionCatalog> GetPermissionCatalogAsync();
        Task<List<RoleSummary>> GetRolesAsync();
        Task<RoleDetail> GetRoleDetailAsync(string roleId);
        Task<RoleSummary> CreateRoleAsync(string name, List<string> permissions, string description = null);
        Task<RoleSummary> UpdateRoleAsync(string roleId, string name, List<string> permissions);
        Task DeleteRoleAsync(string roleId);
        Task SetRoleActiveAsync(string roleId, bool isActive);
        Task<StaffPermissionDetail> GetStaffPermissionsAsync(int staffId);
        Task SetStaffPermissionOverridesAsync(int staffId, List<PermissionOverride> overrides);
        Task ResetStaffPermissionOverridesAsync(int staffId);
        Task<RoleImpactReport> PreviewRoleImpactAsync(string roleId, List<string> permissions);
        Task<OrderModel> AdvanceOrderStatusAsync(string id, string toStatus);
        Task<OrderModel> OverrideOrderStatusAsync(string id, string toStatus, string reason);
        Task<OrderModel> SetOrderInvoiceAsync(string id, bool invoice);
        /// <summary>
        /// AttachmentUploader passes the order number as id and the uploaded storage path, else the
        /// file key, as fileKey. The MIME type may be null.
        /// </summary>
        Task<OrderAttachment> AttachOrderFileAsync(string id, string fileKey, string kind, string fileName, string mimeType = null);
        Task DeleteOrderAttachmentAsync(string id, string attachmentId);
        Task SetCustomerTagActiveAsync(string id, bool isActive);
        Task SortCustomerTagsAsync(List<(string id, int sortOrder)> orders);
        Task<CustomerPhone> AddCustomerPhoneAsync(string customerId, string phone, string remark, bool isPrimary);
        Task<CustomerPhone> UpdateCustomerPhoneAsync(string customerId, string phoneId, string phone, string remark, bool isPrimary);
        Task DeleteCustomerPhoneAsync(string customerId, string phoneId);
        Task<string> RevealPhoneAsync(string customerId, int phoneIndex);
        Task<string> RevealOrderPhoneAsync(string orderId);
        Task<CustomerAddress> AddCustomerAddressAsync(string customerId, string address, string remark, bool isPrimary);
        Task<CustomerAddress> UpdateCustomerAddressAsync(string customerId, string addressId, string address, string remark, bool isPrimary);
        Task DeleteCustomerAddressAsync(string customerId, string addressId);
        Task DeactivateStaffAsync(int staffId);
        Task ReactivateStaffAsync(int staffId);
        Task RemoveStaffAsync(int staffId);
        Task<StaffInvitationPage> GetStaffInvitationsAsync();
        Task<StaffMember> RespondToInvitationAsync(int invitationId, bool accept);
        Task<PerformanceReport> GetPerformanceReportAsync(string month);
        Task<AiUsageReport> GetAiUsageReportAsync(string month);
        Task<Subscription> GetSubscriptionStatusAsync();
        Task<SubscriptionUpgradeResult> UpgradeSubscriptionAsync(string plan);
        Task<SubscriptionUpgradeResult> RenewSubscriptionAsync();
        Task<PlanListResult> GetSubscriptionPlansAsync();
        Task<StorePoints> GetStorePointsAsync();
        Task RechargePointsAsync(string packageId, long pointsAmount, string paymentMethod, string remark);
        Task<PointsUsagePage> GetPointsUsageAsync(int? subscribedCustomerId, DateTime? from, DateTime? to, int pageIndex, int pageSize);
        Task<PointsUsagePage> GetPointsLogAsync(int? staffId, DateTime? from, DateTime? to, int pageIndex, int pageSize);
        Task<List<ProductTemplate>> GetProductTemplatesAsync();
        Task SaveProductTemplatesAsync(List<ProductTemplate> templates);
        Task<FileSearchResult> SearchFilesAsync(string query);
        Task<FlowTemplate> GetFlowTemplateAsync();
        Task<OrderModel> SubmitStageAsync(string orderId, string comment = null);
        Task<OrderModel> ReviewStageAsync(string orderId, bool approved, string comment);
        /// <summary>
        /// The plan times are strings. overBudget and conflictOverride default to false, so they
        /// must be passed explicitly to use them.
        /// </summary>
        Task<OrderModel> AssignStageAsync(string orderId, int assigneeId, int? planHours = null, string planStart = null, string planEnd = null, bool overBudget = false, bool conflictOverride = false);
        Task<OrderModel> AdvanceStageAsync(string orderId);
        Task<OrderModel> SkipToCompleteAsync(string orderId);
        Task<OrderModel> ChangeOrderModeAsync(string orderId, string mode, string customFlowTemplateId = null);
        /// <summary>
        /// With the defaults, each call asks for a PDF with the BOM and forces regeneration. Pass
        /// false to reuse an existing quotation.
        /// </summary>
        Task<QuotationGenerateResult> GenerateQuotationAsync(string orderId, string format = "pdf", bool includeBom = true, bool forceRegenerate = true);
        Task<QuotationPreviewTokenResult> GenerateQuotationPreviewTokenAsync(string orderId);
        Task<StatementPreviewTokenResult> CreateStatementPreviewTokenAsync(string customer, DateTime? from, DateTime? to);
        Task<List<ProductCategory>> GetProductCategoriesAsync();
        Task<ProductCategory> CreateProductCategoryAsync(ProductCategory category);
        Task UpdateProductCategoryAsync(ProductCategory category);
        Task DeleteProductCategoryAsync(string id);
        /// <summary>
        /// Every filter is optional, and a null isActive passes no active filter.
        /// </summary>
        Task<List<Product>> GetProductsAsync(string keyword = null, string categoryId = null, bool? isActive = null, string kind = null);
        Task<Product> CreateProductAsync(Product product);
        Task UpdateProductAsync(Product product);
        Task DeleteProductAsync(string id);
        Task<List<Material>> GetMaterialsAsync(string search = null, bool? isActive = null);
        Task<Material> CreateMaterialAsync(Material material);
        Task UpdateMaterialAsync(Material material);
        Task DeleteMaterialAsync(string id);
        Task<List<PriceBook>> GetPriceBooksAsync(string categoryId = null, string productId = null, string materialId = null);
        Task<PriceBook> CreatePriceBookAsync(PriceBook priceBook);
        Task<PriceBook> UpdatePriceBookAsync(PriceBook priceBook);
        Task DeletePriceBookAsync(string id);
        /// <summary>
        /// The owner is typed as object, so the signature does not tie it to any window type.
        /// </summary>
        Task<OrderModel> ShowNewOrderDialogAsync(object owner, OrderModel prefillFromQuotation = null, DesignSubmitData initialDesignSubmitData = null);
        Task<OrderLineModel> ShowProductEditDialogAsync(object owner, OrderLineModel product, List<Product> productTemplates, List<Material> availableMaterials, List<string> existingProductNames, List<OrderAttachment> attachments = null, bool sharedCustomFields = true, bool canEditProductWorkflow = true);
    }
}
