/*
 * Sends the store back office's requests over HTTP to paths under RetailerApiBase and maps each
 * JSON reply into UI models. The requests cover customer addresses, unpaid orders and receipts,
 * payment methods, reconciliation, dashboard figures, staff and invitations, roles and
 * permissions, settings and product categories. Most methods build a URL with a store id or the
 * OpsGet query, send it through the Http helper with a token, dispose the response in a using
 * block, and hand a parsing lambda to HandleNetResponseAsync. Every GET here turns a send failure
 * into an empty list, zeros, a blank model or null, while most writes throw instead. One piece of
 * state is shared: GetPaymentMethodsAsync reads cachedPaymentMethods, and the upsert, status and
 * sort calls clear it after their response has been handled.
 */
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// 商店后台服务。
/// </summary>
internal sealed partial class SelroNexService2 : ISelroNexService
{
    /// <summary>保存/启停/重排支付方式后调用，下一次拉取列表会强制重新请求。</summary>
    private void ClearPaymentMethodCache() { cachedPaymentMethods = null; }

    /// <summary>后台没有/不通时返回的默认方式（现金/VISA/跨境网联/MYNTS）。</summary>
    private static List<PaymentMethod> BuildDefaultPaymentMethods(bool includeInactive)
    {
        // A new list is built on every call, so a caller that edits or reorders the result never
        // changes what a later call returns. All four entries are created with IsActive set to
        // true and sort orders 1 to 4.
        var all = new List<PaymentMethod>
        {
            new PaymentMethod { MethodId = "CASH", Name = "现金", Color = "#22C55E", SortOrder = 1, IsActive = true },
            new PaymentMethod { MethodId = "VISA", Name = "VISA", Color = "#3B82F6", SortOrder = 2, IsActive = true },
            new PaymentMethod { MethodId = "UNIONPAY_CROSS_BORDER", Name = "跨境网联", Color = "#F59E0B", SortOrder = 3, IsActive = true },
            new PaymentMethod { MethodId = "MYNTS", Name = "MYNTS", Color = "#8B5CF6", SortOrder = 4, IsActive = true }
        };
        // Because every default entry is active, both branches yield the same four methods in the
        // order shown. The filter only decides which list object is returned.
        return includeInactive ? all : all.Where(m => m.IsActive).ToList();
    }

    // ------------------------------------------------------------
    // 客户地址（CRM）
    // ------------------------------------------------------------
    public async Task<CustomerAddress> UpdateCustomerAddressAsync(string customerId, string postalCode,
        string street, string door, bool isDefault)
    {
        // The store id is read before the URL is built because the query string needs it.
        string storeId = Http.RequireStoreId();
        // The path ends in a slash, and BuildQueryString's output for the two name/value pairs is
        // appended directly after it. Customer and store are therefore identified only by the
        // query, never by a path segment.
        var url = $"{RetailerApiBase}/crm/stores/{Http.BuildQueryString("customerId", customerId, "storeId", storeId)}";
        // The anonymous object's property names become the JSON keys. postal_code and is_default
        // are spelled out in snake case, while street and door take the names of the parameters
        // that fill them.
        var body = new
        {
            postal_code = postalCode, street, door, is_default = isDefault
        };

        HttpResponseMessage resp = null;
        // A network failure throws, as does a reply that arrives but fails.
        try { resp = await Http.PutAsNetAsync(url, body, CustomerApiToken); }
        catch { throw new Exception("网络异常，保存客户地址失败"); }
        using (resp)
        {
            // The lambda returns the raw token unchanged, so the shaping into a CustomerAddress
            // happens below rather than inside the helper. This call passes null where most others
            // pass a token.
            var result = await Http.HandleNetResponseAsync(resp, (s, m) => m, null);
            // A reply reported as unsuccessful throws, using the helper's error text when it has
            // one and otherwise a fixed message.
            if (!result.Success) throw new Exception(result.ErrorMessage ?? "保存客户地址失败");
            // If the data is missing or is not a JSON object, data is null and every field below
            // falls back to its default. Example: data {"street":"A"} gives PostalCode "", Street
            // "A", Door "" and IsDefault false.
            var data = result.Data as JObject;
            // IsDefault uses a nullable cast compared with true, so a missing key or a JSON null
            // both read as false rather than throwing.
            return new CustomerAddress
            {
                PostalCode = (string)data?["postal_code"] ?? "",
                Street = (string)data?["street"] ?? "",
                Door = (string)data?["door"] ?? "",
                IsDefault = (bool?)data?["is_default"] == true
            };
        }
    }

    // ------------------------------------------------------------
    // 订单缴费
    // ------------------------------------------------------------
    public async Task<List<OrderModel>> GetUnpaidOrdersAsync(string customerId)
    {
        string storeId = Http.RequireStoreId();
        // Uri.EscapeDataString throws ArgumentNullException for a null customerId. That exception
        // is raised while the URL is built, before the try block, so it reaches the caller rather
        // than becoming an empty list.
        string url = $"{RetailerApiBase}/order/stores/unpaid?customerId={Uri.EscapeDataString(customerId)}&storeId={Uri.EscapeDataString(storeId)}";
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, CustomerApiToken); }
        catch { return new List<OrderModel>(); }
        using (resp)
        {
            // The status code is ignored, and the whole reply token is passed to ParseUnpaidOrders
            // to extract the orders.
            return await Http.HandleNetResponseAsync(resp, (status, jt) => ParseUnpaidOrders(jt), null);
        }
    }

    /// <summary>登记一笔款（单笔），内部转发到收据接口。</summary>
    public async Task RecordPaymentAsync(string orderNo, PaymentRecordModel rec)
    {
        // A default PaidAt means the field was never set, so the local current time is used
        // instead. The operator, voucher and note are copied as they are. Amount fills both
        // TotalAmount and the single allocation, so the receipt's total always equals what it
        // assigns to orderNo.
        var p = new PaymentModel
        {
            PaidAt = rec.PaidAt == default ? DateTime.Now : rec.PaidAt,
            Method = rec.Method,
            TotalAmount = rec.Amount,
            OperatorName = rec.OperatorName,
            VoucherPath = rec.VoucherPath,
            Note = rec.Note,
            Allocations = new List<PaymentAllocation> { new PaymentAllocation { OrderNo = orderNo, Amount = rec.Amount } }
        };
        // The single payment becomes a receipt with exactly one allocation of the full amount to
        // orderNo. Failures propagate, and an overpay result is raised as an exception.
        var r = await RecordReceiptAsync(p);
        // A null result from RecordReceiptAsync is accepted without error. Only the overpay marker
        // turns into an exception, and it carries a generic message.
        if (r != null && r.IsOverpay) throw new Exception("登记失败");
    }

    /// <summary>登记一笔收款（一张收据可核销多单）。</summary>
    public async Task<PaymentModel> RecordReceiptAsync(PaymentModel receipt)
    {
        // Taken before the body is built, because the store id is sent inside the JSON body rather
        // than in the URL.
        string storeId = Http.RequireStoreId();
        string url = $"{RetailerApiBase}/order/stores/pay";
        // A null Allocations list is sent as an empty array instead of being omitted. Each
        // allocation is reduced to order_no and amount, and the sum is not checked against
        // total_amount here.
        var allocs = (receipt.Allocations ?? new List<PaymentAllocation>())
            .Select(a => new { order_no = a.OrderNo, amount = a.Amount }).ToArray();
        // paid_at gets the same default-to-now rule as RecordPaymentAsync. Callers that build a
        // PaymentModel directly therefore also get the current local time when they leave PaidAt
        // unset.
        var reqBody = new
        {
            store_id = storeId,
            paid_at = receipt.PaidAt == default ? DateTime.Now : receipt.PaidAt,
            method = receipt.Method,
            total_amount = receipt.TotalAmount,
            operator_name = receipt.OperatorName,
            voucher_path = receipt.VoucherPath,
            note = receipt.Note,
            allocations = allocs
        };
        HttpResponseMessage resp = null;
        try { resp = await Http.PostAsNetAsync(url, reqBody, CustomerApiToken); }
        catch { throw new Exception("网络异常，登记失败"); }
        using (resp)
        {
            var result = await Http.HandleNetResponseAsync(resp, (statusCode, jt) =>
            {
                // A 409 status is mapped to a bare PaymentModel with only IsOverpay set. All of
                // its other properties keep their defaults, so it must not be read as a real
                // receipt.
                if (statusCode == 409) return new PaymentModel { IsOverpay = true };
                return ParseReceipt(jt);
            }, CustomerApiToken);
            // The order of the checks matters. A successful reply returns the parsed receipt. An
            // unsuccessful one that still carries the 409 marker is handed back so the caller can
            // detect the overpay. Anything else throws with the server's message or the fallback.
            if (result.Success) return result.Data;
            if (result.Data != null && result.Data.IsOverpay) return result.Data;
            throw new Exception(result.ErrorMessage ?? "登记失败");
        }
    }

    /// <summary>查询某张收据，查不到时返回 null。</summary>
    public async Task<PaymentModel> GetReceiptAsync(string receiptNo)
    {
        string storeId = Http.RequireStoreId();
        // Unlike the other query builders, a null receiptNo is replaced by an empty string, so it
        // produces a request rather than an ArgumentNullException.
        var url = $"{RetailerApiBase}/order/stores/receipt?receiptNo={Uri.EscapeDataString(receiptNo ?? "")}&storeId={Uri.EscapeDataString(storeId)}";
        HttpResponseMessage resp = null;
        // A send failure returns null, the same value the lambda gives for a non-200 status.
        // Callers therefore see "not found" and "unreachable" the same way.
        try { resp = await Http.GetAsNetAsync(url, CustomerApiToken); }
        catch { return null; }
        using (resp)
        {
            // Only a 200 reply is parsed. Every other status code maps to null inside the lambda.
            return await Http.HandleNetResponseAsync(resp, (status, jt) => status == 200 ? ParseReceipt(jt) : null, CustomerApiToken);
        }
    }

    /// <summary>作废某张收据。</summary>
    public async Task<PaymentModel> VoidPaymentAsync(string receiptNo, string reason)
    {
        string storeId = Http.RequireStoreId();
        var url = $"{RetailerApiBase}/order/stores/receipt/void";
        // The receipt and the reason are identified only in the body, and the path is fixed.
        var reqBody = new { store_id = storeId, receipt_no = receiptNo, reason = reason };
        HttpResponseMessage resp = null;
        try { resp = await Http.PostAsNetAsync(url, reqBody, CustomerApiToken); }
        catch { throw new Exception("网络异常，作废失败"); }
        using (resp)
        {
            var result = await Http.HandleNetResponseAsync(resp, (statusCode, jt) =>
            {
                // A 409 status becomes a marker with only IsVoided set. Below, it is returned
                // instead of raising an exception.
                if (statusCode == 409) return new PaymentModel { IsVoided = true };
                return ParseReceipt(jt);
            }, CustomerApiToken);
            // Same three-way outcome as RecordReceiptAsync: a parsed receipt on success, the
            // IsVoided marker when the failure came from a 409, and otherwise an exception with
            // the server's message or the fixed text.
            if (result.Success) return result.Data;
            if (result.Data != null && result.Data.IsVoided) return result.Data;
            throw new Exception(result.ErrorMessage ?? "作废失败");
        }
    }

    /// <summary>轻改收据备注/凭证路径（不动金额）。</summary>
    public async Task<bool> UpdateReceiptMetaAsync(string receiptNo, string note, string voucherPath)
    {
        string storeId = Http.RequireStoreId();
        var url = $"{RetailerApiBase}/order/stores/receipt/note";
        // Only the note and the voucher path are sent. No amount, method or allocation fields are
        // included, so this call cannot change money values.
        var reqBody = new { store_id = storeId, receipt_no = receiptNo, note = note, voucher_path = voucherPath };
        HttpResponseMessage resp = null;
        try { resp = await Http.PostAsNetAsync(url, reqBody, CustomerApiToken); }
        catch { return false; }
        using (resp)
        {
            // bool? lets the lambda return null for non-200 replies. The method only reads
            // result.Success and never looks at Data.
            var result = await Http.HandleNetResponseAsync<bool?>(resp, (status, jt) => status == 200 ? true : (bool?)null, CustomerApiToken);
            return result.Success;
        }
    }

    /// <summary>某订单名下的收款记录。</summary>
    public async Task<List<OrderPaymentLine>> GetOrderPaymentsAsync(string orderNo)
    {
        string storeId = Http.RequireStoreId();
        // Both values go through Uri.EscapeDataString, so a null orderNo throws before the request
        // is sent.
        string url = $"{RetailerApiBase}/order/stores/payments?orderNo={Uri.EscapeDataString(orderNo)}&storeId={Uri.EscapeDataString(storeId)}";
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, CustomerApiToken); }
        catch { return new List<OrderPaymentLine>(); }
        using (resp)
        {
            // The payments are read from the reply's data array. A missing or non-array data value
            // is swapped for an empty JArray, so ParseOrderPayments always receives an array.
            return await Http.HandleNetResponseAsync(resp,
                (status, jt) => ParseOrderPayments((jt["data"] as JArray) ?? new JArray()),
                CustomerApiToken);
        }
    }

    /// <summary>
    /// 获取支付方式列表。传 <c>includeInactive=false</c> 只要启用的，传 <c>true</c> 拿全部。
    /// <para>后台没有数据（或请求失败）时回落到默认方式（现金/VISA/跨境网联/MYNTS）。</para>
    /// <para>全量列表缓存在 <see cref="cachedPaymentMethods"/>，保存/启停/重排支付方式后通过
    /// <see cref="ClearPaymentMethodCache"/> 失效，下次调用会重新拉取。</para>
    /// </summary>
    public async Task<List<PaymentMethod>> GetPaymentMethodsAsync(bool includeInactive)
    {
        // The field is copied to a local once, so the null check and the list that is returned are
        // the same object even if ClearPaymentMethodCache runs in between. ToList gives the caller
        // a new list, but the PaymentMethod objects inside it are the same instances as in the
        // cache.
        var cache = cachedPaymentMethods;
        if (cache != null)
            return includeInactive ? cache.ToList() : cache.Where(m => m.IsActive).ToList();

        // The return value is ignored. The code relies on the field being filled by the fresh
        // fetch and reads it again straight after.
        await GetPaymentMethodsFreshAsync(true);
        cache = cachedPaymentMethods;
        // When the field is still null after the fetch, the built-in defaults are returned without
        // being cached. Every later call will therefore try the server again.
        if (cache == null) return BuildDefaultPaymentMethods(includeInactive);
        return includeInactive ? cache.ToList() : cache.Where(m => m.IsActive).ToList();
    }

    /// <summary>新增或更新一条支付方式。</summary>
    public async Task UpsertPaymentMethodAsync(PaymentMethod method)
    {
        string storeId = Http.RequireStoreId();

        // A null or empty MethodId decides both the HTTP verb and the URL. A new method is sent
        // with POST to the collection path, and an existing one with PUT to its own path. The id
        // never appears in the body.
        var isNew = string.IsNullOrEmpty(method.MethodId);
        var url = isNew
            ? $"{RetailerApiBase}/payment/stores/payment-methods"
            : $"{RetailerApiBase}/payment/stores/payment-methods/{Uri.EscapeDataString(method.MethodId)}";
        var reqBody = new
        {
            store_id = storeId,
            name = method.Name,
            color = method.Color,
            sort_order = method.SortOrder,
            is_active = method.IsActive
        };
        HttpResponseMessage resp = null;
        try
        {
            // The verb follows isNew: POST creates a new method, PUT replaces the existing one at
            // its id's URL.
            resp = isNew
                ? await Http.PostAsNetAsync(url, reqBody, CustomerApiToken)
                : await Http.PutAsNetAsync(url, reqBody, CustomerApiToken);
        }
        catch { throw new Exception("网络异常，保存失败"); }
        using (resp)
        {
            await Http.HandleVoidNetResponseAsync(resp, CustomerApiToken);
        }
        // Reached only if neither the send nor the reply handling threw. The cache is therefore
        // left as it was whenever an exception escapes.
        ClearPaymentMethodCache();
    }

    /// <summary>启用/停用支付方式。</summary>
    public async Task SetPaymentMethodActiveAsync(string methodId, bool isActive)
    {
        string storeId = Http.RequireStoreId();

        var url = $"{RetailerApiBase}/payment/stores/payment-methods/{Uri.EscapeDataString(methodId)}/status";
        var reqBody = new { store_id = storeId, is_active = isActive };
        HttpResponseMessage resp = null;
        try { resp = await Http.PatchAsNetAsync(url, reqBody, CustomerApiToken); }
        catch { return; }
        using (resp)
        {
            await Http.HandleVoidNetResponseAsync(resp, CustomerApiToken);
        }
        ClearPaymentMethodCache();
    }

    /// <summary>按给定顺序重排支付方式。items：(methodId, sortOrder)。</summary>
    public async Task SortPaymentMethodsAsync(List<(string MethodId, int SortOrder)> items)
    {
        string storeId = Http.RequireStoreId();

        var url = $"{RetailerApiBase}/payment/stores/payment-methods/sort";
        // Each tuple becomes an object with method_id and sort_order. The array is sent under the
        // key method_ids, so the server receives ids and orders together rather than a plain list
        // of ids. A null items list throws from Select before any request is made.
        var arr = new JArray(items.Select(it => new JObject
        {
            ["method_id"] = it.MethodId,
            ["sort_order"] = it.SortOrder
        }));
        var reqBody = new { store_id = storeId, method_ids = arr };
        HttpResponseMessage resp = null;
        try { resp = await Http.PatchAsNetAsync(url, reqBody, CustomerApiToken); }
        catch { return; }
        using (resp)
        {
            await Http.HandleVoidNetResponseAsync(resp, CustomerApiToken);
        }
        ClearPaymentMethodCache();
    }

    // ------------------------------------------------------------
    // 日结对账（只读；区间 + 按单笔缴款方式筛）
    // ------------------------------------------------------------
    /// <summary>加载商店 App 在指定时间区间创建的订单。</summary>
    public async Task<List<OrderModel>> GetReconciliationAsync(string customer, DateTime? from, DateTime? to, string status, string payMethod = null)
    {
        // StoreIdOrEmpty is used here instead of RequireStoreId, and the keyword, date,
        // payment-status and page-size parameters are appended one at a time after it.
        string url = $"{RetailerApiBase}/order/stores?storeId={Uri.EscapeDataString(StoreIdOrEmpty())}";
        if (!string.IsNullOrEmpty(customer)) url += $"&keyword={Uri.EscapeDataString(customer)}";
        // Only the date part is sent, formatted yyyy-MM-dd. The time of day in from and to is
        // dropped, so the range is whole days.
        if (from.HasValue) url += $"&dateFrom={Uri.EscapeDataString(from.Value.ToString("yyyy-MM-dd"))}";
        if (to.HasValue) url += $"&dateTo={Uri.EscapeDataString(to.Value.ToString("yyyy-MM-dd"))}";
        // The single UI value UNPAID widens to "UNPAID,PARTIAL", so partly paid orders are listed
        // with unpaid ones. Empty or the page's 全部 sends no payment filter at all. Any other value is passed
        // through as it is.
        if (!string.IsNullOrEmpty(status) && status != "全部") url += $"&paymentStatus={Uri.EscapeDataString(status == "UNPAID" ? "UNPAID,PARTIAL" : status)}";
        // One fixed page of 200 is requested, and no page number is sent.
        url += "&pageSize=200";
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, CustomerApiToken); }
        catch { return new List<OrderModel>(); }
        using (resp)
        {
            // The parser receives the original status and the from and to values, not the widened
            // UNPAID,PARTIAL string that was put in the URL.
            return await Http.HandleNetResponseAsync(resp, (code, jt) => ParseSalesOrders(jt, status, from, to), CustomerApiToken);
        }
    }

    /// <summary>
    /// Three-way mapping on ResourceStrings values. One value maps to a fixed result. Two other
    /// values both map to the second of those two values. Anything else, including null, maps to a
    /// third fixed value.
    /// </summary>
    private static string NormalizeStatus(string status)
    {
        if (status == ResourceStrings.fqv(-1226153595)) return ResourceStrings.fqv(-1226170602);
        if (status == ResourceStrings.fqv(-1226153544) || status == ResourceStrings.fqv(-1226170734)) return ResourceStrings.fqv(-1226170734);
        return ResourceStrings.fqv(-1226153557);
    }

    // ------------------------------------------------------------
    // 类型化 API（统计 / 员工 / 权限 / 角色 / 配置）
    // ------------------------------------------------------------

    public async Task<(int todayOrders, decimal todayReceivable, decimal monthCash)> GetTodayStatsAsync()
    {
        // OpsGet supplies the whole query string. The token comes from OpsGetToken rather than
        // CustomerApiToken, as for every call from here down.
        var url = $"{RetailerApiBase}/order/stores/overview{OpsGet()}";
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return (0, 0m, 0m); }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) => ParseTodayStats(jt), OpsGetToken());
        }
    }

    public async Task<MyTasksSummary> GetMyTasksAsync()
    {
        // Same OpsGet query and read token as the statistics call.
        string url = $"{RetailerApiBase}/operations/stores/my-tasks" + OpsGet();
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return new MyTasksSummary(); }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                // If data is missing or not an object, d is null and every count below falls back
                // to 0. TotalCount is read as the server sends it and is not recomputed from the
                // individual counts.
                var d = (jt?["data"] as JObject);
                return new MyTasksSummary
                {
                    ReminderTodoCount = (int?)d?["reminderTodoCount"] ?? 0,
                    ReconciliationTodoCount = (int?)d?["reconciliationTodoCount"] ?? 0,
                    StorefrontTodoCount = (int?)d?["storefrontTodoCount"] ?? 0,
                    CustomerServiceTodoCount = (int?)d?["customerServiceTodoCount"] ?? 0,
                    RechargeTodoCount = (int?)d?["rechargeTodoCount"] ?? 0,
                    StaffCredentialTodoCount = (int?)d?["staffCredentialTodoCount"] ?? 0,
                    ProtectionConfigTodoCount = (int?)d?["protectionConfigTodoCount"] ?? 0,
                    StaffInvitationTodoCount = (int?)d?["staffInvitationTodoCount"] ?? 0,
                    TotalCount = (int?)d?["totalCount"] ?? 0
                };
            }, OpsGetToken());
        }
    }

    // ---- Store dashboard ----

    public async Task<DashboardStats> GetDashboardAsync()
    {
        var url = $"{RetailerApiBase}/dashboard/stores/overview{OpsGet()}";
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return new DashboardStats(); }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                // The reply is walked in nested levels: data, then staffSummary and productSummary
                // inside it, then alertSummary inside the product summary. The null-conditional
                // indexing means a missing level yields null rather than an exception.
                var d = jt?["data"];
                var staff = d?["staffSummary"];
                var product = d?["productSummary"];
                var alert = product?["alertSummary"];
                // Money fields are decimal? or long? casts without a fallback, so a missing key
                // stays null, while counts fall back to 0. The values named Cents are copied in
                // the unit the server sent, with no division here. AlertCounts has twelve entries,
                // and its array position is the only link between a count and its JSON key, so
                // that order defines what each index means.
                return new DashboardStats
                {
                    PreviousFinalizedProfitCents = (long?)d?["previousFinalizedProfitCents"],
                    PreviousFinalizedRefundCents = (long?)d?["previousFinalizedRefundCents"],
                    CurrentProfitCents = (decimal?)d?["currentProfitCents"],
                    Last24HourProfitMoney = (decimal?)d?["last24HourProfitMoney"],
                    Last24HourProfitLabel = (string)d?["last24HourProfitLabel"],
                    PreviousOrderCount = (int?)d?["previousOrderCount"] ?? 0,
                    CurrentOrderCount = (int?)d?["currentOrderCount"] ?? 0,
                    Last24HourOrderCount = (int?)d?["last24HourOrderCount"] ?? 0,
                    PreviousOrderMoney = (decimal?)d?["previousOrderMoney"],
                    CurrentOrderMoney = (decimal?)d?["currentOrderMoney"],
                    Last24HourOrderMoney = (decimal?)d?["last24HourOrderMoney"],
                    PendingFulfillmentCount = (int?)d?["pendingFulfillmentCount"] ?? 0,
                    PendingFinalizationCount = (int?)d?["pendingFinalizationCount"] ?? 0,
                    PendingV2FinalizationCount = (int?)d?["pendingV2FinalizationCount"] ?? 0,
                    PendingStockDeductionCount = (int?)d?["pendingStockDeductionCount"] ?? 0,
                    PendingStockReturnCount = (int?)d?["pendingStockReturnCount"] ?? 0,
                    CompletedOrderCount = (int?)d?["completedOrderCount"] ?? 0,
                    CurrentCommissionMoney = (decimal?)d?["currentCommissionMoney"],
                    CustomerTotalCount = (int?)d?["customerTotalCount"] ?? 0,
                    NewCustomerCount = (int?)d?["newCustomerCount"] ?? 0,
                    CustomerAddressCount = (int?)d?["customerAddressCount"] ?? 0,
                    CustomerTagCount = (int?)d?["customerTagCount"] ?? 0,
                    DistinctCustomerTagCount = (int?)d?["distinctCustomerTagCount"] ?? 0,
                    GroupBuyOrderCount = (int?)d?["groupBuyOrderCount"] ?? 0,
                    GroupBuyCurrentCommissionMoney = (decimal?)d?["groupBuyCurrentCommissionMoney"],
                    PendingGroupBuyCommissionCount = (int?)d?["pendingGroupBuyCommissionCount"] ?? 0,
                    ManagementAwardMoney = (decimal?)d?["managementAwardMoney"],
                    PlatformAwardMoney = (decimal?)d?["platformAwardMoney"],
                    QuotaAwardMoney = (decimal?)d?["quotaAwardMoney"],
                    PerformanceAwardMoney = (decimal?)d?["performanceAwardMoney"],
                    ActivityAwardMoney = (decimal?)d?["activityAwardMoney"],
                    OtherAwardMoney = (decimal?)d?["otherAwardMoney"],
                    StaffMemberCount = (int?)staff?["staffMemberCount"] ?? 0,
                    ActiveStaffMemberCount = (int?)staff?["activeStaffMemberCount"] ?? 0,
                    ProductCategoryCount = (int?)product?["productCategoryCount"] ?? 0,
                    SkuCategoryCount = (int?)product?["skuCategoryCount"] ?? 0,
                    NormalProductCount = (int?)product?["normalProductCount"] ?? 0,
                    NormalSkuCount = (int?)product?["normalSkuCount"] ?? 0,
                    LowStockSkuCount = (int?)product?["lowStockSkuCount"] ?? 0,
                    OutOfStockSkuCount = (int?)product?["outOfStockSkuCount"] ?? 0,
                    StockAmount = (decimal?)product?["stockAmount"],
                    RefreshedAt = (string)d?["refreshedAt"],
                    AlertCounts = new[]
                    {
                        (int?)alert?["outOfStockSkuCount"] ?? 0,
                        (int?)alert?["lowStockSkuCount"] ?? 0,
                        (int?)alert?["storefrontSkuCount"] ?? 0,
                        (int?)alert?["productCategoryMissingCount"] ?? 0,
                        (int?)alert?["skuCategoryMissingCount"] ?? 0,
                        (int?)alert?["productImageMissingCount"] ?? 0,
                        (int?)alert?["skuImageMissingCount"] ?? 0,
                        (int?)alert?["productWithoutSkuCount"] ?? 0,
                        (int?)alert?["productInAbnormalCategoryCount"] ?? 0,
                        (int?)alert?["skuInAbnormalCategoryCount"] ?? 0,
                        (int?)alert?["skuPrimaryImageGapCount"] ?? 0,
                        (int?)alert?["skuAudioGapCount"] ?? 0
                    }
                };
            }, OpsGetToken());
        }
    }

    public async Task<List<DailyTrendPoint>> GetDailyTrendAsync(
        string granularity = null, string startDate = null, string endDate = null)
    {
        // The store id is always sent. startDate, endDate and granularity are each added only when
        // they are not blank, so the server's own defaults apply to any that are left out.
        var url = $"{RetailerApiBase}/dashboard/stores/daily-trend?storeId=" + Uri.EscapeDataString(StoreIdOrEmpty());
        if (!string.IsNullOrWhiteSpace(startDate)) url += "&startDate=" + Uri.EscapeDataString(startDate);
        if (!string.IsNullOrWhiteSpace(endDate)) url += "&endDate=" + Uri.EscapeDataString(endDate);
        if (!string.IsNullOrWhiteSpace(granularity)) url += "&granularity=" + Uri.EscapeDataString(granularity);

        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return new List<DailyTrendPoint>(); }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                var points = new List<DailyTrendPoint>();
                var data = jt?["data"];
                var arr = data as JArray;
                // Two reply shapes are accepted: data may itself be the array, or an object whose
                // points or items property holds the array, with points checked first.
                if (arr == null && data is JObject o) arr = o["points"] as JArray ?? o["items"] as JArray;
                if (arr == null) return points;
                // OfType skips any element that is not an object, so stray values in the array are
                // ignored instead of failing the whole parse.
                foreach (var item in arr.OfType<JObject>())
                {
                    // Each field tries several key names in turn. Example: an item
                    // {"totalOrder":5,"turnover":12.5} gives OrderCount 5 and CurrentProfitMoney
                    // 12.5, while PreviousProfitMoney and BusinessMoney stay null. Date is null if
                    // none of its three keys is present.
                    points.Add(new DailyTrendPoint
                    {
                        Date = (string)item["date"] ?? (string)item["statDate"] ?? (string)item["label"],
                        OrderCount = (int?)item["orderCount"] ?? (int?)item["totalOrder"] ?? (int?)item["successOrder"] ?? 0,
                        CurrentProfitMoney = (decimal?)item["currentProfitMoney"] ?? (decimal?)item["profitMoney"] ?? (decimal?)item["turnover"] ?? 0m,
                        PreviousProfitMoney = (decimal?)item["previousProfitMoney"] ?? (decimal?)item["lastProfitMoney"],
                        BusinessMoney = (decimal?)item["effectiveAmount"] ?? (decimal?)item["totalAmount"]
                    });
                }
                return points;
            }, OpsGetToken());
        }
    }

    /// <summary>读取以分为单位的可空金额并换算成元；字段缺失或为 null 时返回 null。</summary>
    private static decimal? ReadOptionalDecimal(JToken token, string key)
    {
        // A null token, a missing key and an explicit JSON null all return null. Any other value
        // is cast to long and divided by 100m, so 1234 becomes 12.34.
        var value = token != null ? token[key] : null;
        if (value == null || value.Type == JTokenType.Null) return null;
        return (long)value / 100m;
    }

    public async Task<StaffMember> GetCurrentUserAsync()
    {
        var url = $"{RetailerApiBase}/user/stores/me" + OpsGet();
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return null; }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                // A data value that is not an object gives null, the same result as a failed send.
                var jo = jt?["data"] as JObject;
                if (jo == null) return null;
                // A missing role defaults to STAFF, and a missing active flag counts as active.
                // IsOwner is true only when isOwner is literally true. The id is read from uid
                // first and then from userId.
                return new StaffMember
                {
                    StaffId = (int?)jo[JsonKeys.StaffId] ?? 0,
                    Uid = (string)jo["uid"] ?? (string)jo["userId"],
                    Name = (string)jo[JsonKeys.Name],
                    LoginName = (string)jo[JsonKeys.LoginName],
                    Password = (string)jo[JsonKeys.Password],
                    IsOwner = (bool?)jo["isOwner"] == true,
                    Role = (string)jo[JsonKeys.Role] ?? "STAFF",
                    IsActive = (bool?)jo[JsonKeys.Active] ?? true
                };
            }, OpsGetToken());
        }
    }

    // ---- 员工管理 ----

    public async Task<List<StaffMember>> GetStaffAsync()
    {
        // OpsGet is given PageQuery, so this list is requested with that paging query rather than
        // the bare store query.
        var url = $"{RetailerApiBase}/user/stores" + OpsGet(PageQuery);
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return new List<StaffMember>(); }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                var result = new List<StaffMember>();
                var root = jt as JObject;
                // Either shape is accepted: a data object wrapping the list, or the list fields
                // sitting on the root itself.
                var data = (root?["data"] as JObject) ?? root;
                // The first of items, records and list that holds an array is used. If none does,
                // an empty list is returned.
                var items = (data?["items"] as JArray) ?? (data?["records"] as JArray) ?? (data?["list"] as JArray) as JArray;
                if (items == null) return result;
                foreach (var item in items.OfType<JObject>())
                {
                    // ShopRole prefers shopRole, then the Role key, then STAFF. IsOwner is true
                    // when isOwner is true or when that role string equals OWNER, ignoring case. A
                    // member counts as inactive if status is INACTIVE or if either the Disabled
                    // key or isDisabled is true, so a member with none of these keys is active.
                    result.Add(new StaffMember
                    {
                        StaffId = (int?)item[JsonKeys.StaffId] ?? 0,
                        Uid = (string)item["uid"] ?? (string)item["userId"],
                        Name = (string)item[JsonKeys.Name] ?? "",
                        LoginName = (string)item[JsonKeys.LoginName],
                        ShopRole = (string)item["shopRole"] ?? (string)item[JsonKeys.Role] ?? "STAFF",
                        IsOwner = (bool?)item["isOwner"] == true
                                  || string.Equals((string)item["shopRole"] ?? (string)item[JsonKeys.Role], "OWNER", StringComparison.OrdinalIgnoreCase),
                        IsActive = !(string.Equals((string)item["status"], "INACTIVE", StringComparison.OrdinalIgnoreCase)
                                     || (bool?)item[JsonKeys.Disabled] == true || (bool?)item["isDisabled"] == true)
                    });
                }
                return result;
            }, OpsGetToken());
        }
    }

    /// <summary>员工详情；含剩余名额 remainSeats、超额 isOverflow 等。</summary>
    public async Task<StaffMember> GetStaffDetailAsync(int staffId)
    {
        string url = $"{RetailerApiBase}/user/stores/{staffId}" + OpsGet();
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return null; }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                // A data value that is not an object yields null, so callers cannot tell it apart
                // from a failed send.
                var d = jt?["data"] as JObject;
                if (d == null) return null;
                // IsActive here also treats an Active key equal to false as inactive. IsOverflow
                // takes the server's flag when present; otherwise it is true only if Active is
                // true, CountsAgainstPackageSeats is true and RemainSeats is 0 or less. Example:
                // true, true and 0 give true. A missing RemainSeats makes the lifted comparison
                // false, so the result is false.
                return new StaffMember
                {
                    StaffId = (int?)d[JsonKeys.StaffId] ?? 0,
                    Uid = (string)d["uid"] ?? (string)d["userId"],
                    Name = (string)d[JsonKeys.Name],
                    LoginName = (string)d[JsonKeys.LoginName],
                    Phone = (string)d[JsonKeys.Phone],
                    Password = (string)d["password"],
                    Role = (string)d[JsonKeys.Role] ?? "STAFF",
                    ShopRole = (string)d["shopRole"] ?? (string)d[JsonKeys.Role] ?? "STAFF",
                    IsOwner = (bool?)d["isOwner"] == true
                              || string.Equals((string)d["shopRole"] ?? (string)d[JsonKeys.Role], "OWNER", StringComparison.OrdinalIgnoreCase),
                    CanEditPermissions = (bool?)d["canEditPermissions"] == true,
                    IsActive = !(string.Equals((string)d["status"], "INACTIVE", StringComparison.OrdinalIgnoreCase)
                                 || (bool?)d[JsonKeys.Disabled] == true || (bool?)d[JsonKeys.Active] == false),
                    RemainSeats = (int?)d[JsonKeys.RemainSeats],
                    IsOverflow = (bool?)d[JsonKeys.IsOverflow] ?? ((bool?)d[JsonKeys.Active] == true
                                                                   && (bool?)d[JsonKeys.CountsAgainstPackageSeats] == true
                                                                   && (int?)d[JsonKeys.RemainSeats] <= 0),
                    CreatedAt = (string)d[JsonKeys.CreatedAt]
                };
            }, OpsGetToken());
        }
    }

    public async Task AddStaffAsync(StaffMember staff)
    {
        var url = $"{RetailerApiBase}/operations/stores/staff-members";
        // A blank role is sent as STAFF. The password is sent exactly as it is set on the model,
        // including null.
        var body = new
        {
            name = staff.Name,
            login_name = staff.LoginName,
            phone = staff.Phone,
            password = staff.Password,
            role = string.IsNullOrWhiteSpace(staff.Role) ? "STAFF" : staff.Role
        };
        // The URL, the body, the write token from OpsPostToken and a failure text are passed to
        // PostBySliceAsync, which performs the request.
        await PostBySliceAsync(url, body, OpsPostToken(), "保存员工失败");
    }

    public async Task UpdateStaffAsync(StaffMember staff)
    {
        var url = $"{RetailerApiBase}/operations/stores/staff-members/{staff.StaffId}";
        // disabled is the inverse of IsActive, so saving an edited member also sets whether the
        // member is enabled. The staff id is in the path only.
        var body = new
        {
            name = staff.Name,
            login_name = staff.LoginName,
            phone = staff.Phone,
            password = staff.Password,
            role = string.IsNullOrWhiteSpace(staff.Role) ? "STAFF" : staff.Role,
            disabled = !staff.IsActive
        };
        await PutBySliceAsync(url, body, OpsPostToken(), "保存员工失败");
    }

    public async Task DeactivateStaffAsync(int staffId)
    {
        var url = $"{RetailerApiBase}/operations/stores/staff-members/{staffId}/deactivate";
        // An empty object is sent as the body, because the action is carried entirely by the
        // deactivate path.
        await PostBySliceAsync(url, new { }, OpsPostToken(), "停用员工失败");
    }

    public async Task ReactivateStaffAsync(int staffId)
    {
        var url = $"{RetailerApiBase}/operations/stores/staff-members/{staffId}/reactivate";
        // Same shape as deactivation: an empty body, with the reactivate path carrying the action.
        await PostBySliceAsync(url, new { }, OpsPostToken(), "启用员工失败");
    }

    public async Task RemoveStaffAsync(int staffId)
    {
        var url = $"{RetailerApiBase}/operations/stores/staff-members/{staffId}";
        HttpResponseMessage resp = null;
        try { resp = await Http.DeleteAsNetAsync(url, OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        // The reply is checked by HandleVoidNetResponseAsync inside the using block, and nothing
        // is returned to the caller.
        using (resp) await Http.HandleVoidNetResponseAsync(resp, OpsPostToken());
    }

    public async Task<StaffInvitationPage> GetStaffInvitationsAsync()
    {
        // The extra pendingOnly=true parameter is passed through OpsGet, so the request asks for
        // pending invitations only.
        var url = $"{RetailerApiBase}/operations/stores/staff-invitations" + OpsGet("pendingOnly=true");
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return new StaffInvitationPage(); }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                var root = jt as JObject;
                var data = (root?["data"] as JObject) ?? root;
                // When neither a data object nor a root object is present, an empty page is
                // returned with its lists left as the model initialises them.
                if (data == null) return new StaffInvitationPage();
                // The current store's invitations are the ones it sent; the others were sent to
                // this user, as the demo data splits them.
                var items = ParseStaffInvitations(data["items"] as JArray);
                // An invitation counts as sent only when its StoreId is non-null and equal to
                // Http.CurrentStoreId. A null StoreId therefore lands in Received. Because
                // Received uses the negated predicate, every item falls into exactly one of the
                // two lists. Example: with current store S1, shopId S1 goes to Sent, and shopId S2
                // or null goes to Received.
                Predicate<StaffInvitation> sent = i => i.StoreId != null && i.StoreId == Http.CurrentStoreId;
                return new StaffInvitationPage
                {
                    Items = items,
                    Sent = items.FindAll(sent),
                    Received = items.FindAll(i => !sent(i)),
                    TotalElements = (int?)data[JsonKeys.TotalElements] ?? 0,
                    TotalPages = (int?)data["totalPages"] ?? 0,
                    PageNumber = (int?)data[JsonKeys.PageNumber] ?? 0,
                    PageSize = (int?)data[JsonKeys.PageSize] ?? 0
                };
            }, OpsGetToken());
        }
    }

    /// <summary>accept=true 接受，false 拒绝。</summary>
    public async Task<StaffMember> RespondToInvitationAsync(int inviteId, bool accept)
    {
        // The last path segment is accept or reject, chosen by the flag. The body is an empty
        // object.
        var url = $"{RetailerApiBase}/operations/stores/staff-invitations/{inviteId}/{(accept ? "accept" : "reject")}";
        HttpResponseMessage resp = null;
        try { resp = await Http.PostAsNetAsync(url, new { }, OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        using (resp)
        {
            // The reply is parsed into a StaffMember with the same field rules as
            // GetStaffDetailAsync, except that IsOverflow is copied from the server without the
            // fallback calculation.
            var result = await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                var d = jt?["data"] as JObject;
                if (d == null) return null;
                return new StaffMember
                {
                    StaffId = (int?)d[JsonKeys.StaffId] ?? 0,
                    Uid = (string)d["uid"] ?? (string)d["userId"],
                    Name = (string)d[JsonKeys.Name],
                    LoginName = (string)d[JsonKeys.LoginName],
                    Password = (string)d["password"],
                    Role = (string)d[JsonKeys.Role] ?? "STAFF",
                    ShopRole = (string)d["shopRole"] ?? (string)d[JsonKeys.Role] ?? "STAFF",
                    IsOwner = (bool?)d["isOwner"] == true
                              || string.Equals((string)d["shopRole"] ?? (string)d[JsonKeys.Role], "OWNER", StringComparison.OrdinalIgnoreCase),
                    CanEditPermissions = (bool?)d["canEditPermissions"] == true,
                    IsActive = !(string.Equals((string)d["status"], "INACTIVE", StringComparison.OrdinalIgnoreCase)
                                 || (bool?)d[JsonKeys.Disabled] == true || (bool?)d[JsonKeys.Active] == false),
                    RemainSeats = (int?)d[JsonKeys.RemainSeats],
                    IsOverflow = (bool?)d[JsonKeys.IsOverflow],
                    CreatedAt = (string)d[JsonKeys.CreatedAt]
                };
            }, OpsPostToken());
            // A failed reply throws with the server's message, or with the accept or reject text
            // otherwise. A successful reply whose data is not an object returns null.
            if (!result.Success) throw new Exception(result.ErrorMessage ?? (accept ? "接受失败" : "拒绝失败"));
            return result.Data;
        }
    }

    /// <summary>
    /// A null or non-array token gives an empty list. StoreId is read from the shopId key and the
    /// store nickname from roleNickname. RoleCode and RoleName come from a nested role object, and
    /// a missing role leaves both null. A missing invitationId becomes 0 through the JToken
    /// fallback. Dates are read through ReadDateTime, except respondedAt, which uses the nullable
    /// variant.
    /// </summary>
    private static List<StaffInvitation> ParseStaffInvitations(JToken arr)
    {
        var result = new List<StaffInvitation>();
        if (arr == null) return result;
        foreach (var item in (arr as JArray) ?? new JArray())
        {
            result.Add(new StaffInvitation
            {
                InvitationId = (int)(item["invitationId"] ?? 0),
                StoreId = (string)item["shopId"],
                StoreName = (string)item["storeName"],
                InviterMember = ParseStaffMember(item["inviterMember"]),
                InviteeUid = (string)item["inviteeUid"],
                InviteeName = (string)item["inviteeName"],
                StoreNickname = (string)item["roleNickname"],
                RoleCode = (string)item["role"]?["roleCode"],
                RoleName = (string)item["role"]?["roleName"],
                Status = (string)item["status"],
                IsExpired = (bool?)item["isExpired"] == true,
                ExpiresAt = ReadDateTime(item, "expiresAt"),
                CreatedAt = ReadDateTime(item, "createdAt"),
                RespondedAt = ReadNullableDateTime(item, "respondedAt")
            });
        }
        return result;
    }

    // ---- 权限管理（/admin/permission-management） ----

    public async Task<List<RoleSummary>> GetRolesAsync()
    {
        string url = $"{RetailerApiBase}/admin/permission-management/roles" + OpsGet();
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return new List<RoleSummary>(); }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                var result = new List<RoleSummary>();
                // A data value that is not an array is treated as empty. Each element is passed to
                // ParseRoleSummary as a JObject, or as null when it is not an object.
                var arr = jt?["data"] as JArray;
                foreach (var item in arr ?? new JArray())
                    result.Add(ParseRoleSummary(item as JObject));
                return result;
            }, OpsGetToken());
        }
    }

    public async Task<RoleSummary> CreateRoleAsync(string roleName, List<string> permissions, string description = null)
    {
        var url = $"{RetailerApiBase}/admin/permission-management/roles";
        // The body is a JObject with keys taken from JsonKeys. description is added only when it
        // is not null, so an empty string is still sent. A null permissions list is sent as an
        // empty array.
        var body = new JObject { [JsonKeys.Role] = roleName };
        if (description != null) body["description"] = description;
        var arr = new JArray();
        foreach (var code in (permissions ?? new List<string>())) arr.Add(code);
        body[JsonKeys.Permissions] = arr;

        HttpResponseMessage resp = null;
        try { resp = await Http.PostAsNetAsync(url, body, OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        using (resp)
        {
            var result = await Http.HandleNetResponseAsync(resp,
                (status, jt) => ParseRoleSummary(jt?["data"] as JObject), OpsPostToken());
            // On failure the server's message is thrown, or the fixed text when there is none. On
            // success the parsed summary is returned, which comes from the data object.
            if (!result.Success) throw new Exception(result.ErrorMessage ?? "新增角色失败");
            return result.Data;
        }
    }

    public async Task<RoleSummary> UpdateRoleAsync(string roleCode, string roleName, List<string> permissions)
    {
        // A null roleCode becomes an empty segment, so the path ends at /roles/. Unlike
        // CreateRoleAsync, no description is sent.
        var url = $"{RetailerApiBase}/admin/permission-management/roles/{Uri.EscapeDataString(roleCode ?? "")}";
        var body = new JObject { [JsonKeys.Role] = roleName };
        var arr = new JArray();
        foreach (var code in (permissions ?? new List<string>())) arr.Add(code);
        body[JsonKeys.Permissions] = arr;

        HttpResponseMessage resp = null;
        try { resp = await Http.PutAsNetAsync(url, body, OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        using (resp)
        {
            var result = await Http.HandleNetResponseAsync(resp,
                (status, jt) => ParseRoleSummary(jt?["data"] as JObject), OpsPostToken());
            // Same failure handling as creation, with its own fallback text.
            if (!result.Success) throw new Exception(result.ErrorMessage ?? "修改角色失败");
            return result.Data;
        }
    }

    /// <summary>删除角色。</summary>
    public async Task DeleteRoleAsync(string roleCode)
    {
        // The role code is escaped into the path, with null again becoming an empty segment. The
        // request has no body.
        var url = $"{RetailerApiBase}/admin/permission-management/roles/{Uri.EscapeDataString(roleCode ?? "")}";
        HttpResponseMessage resp = null;
        try { resp = await Http.DeleteAsNetAsync(url, OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        using (resp) await Http.HandleVoidNetResponseAsync(resp, OpsPostToken());
    }

    public async Task SetRoleActiveAsync(string roleCode, bool active)
    {
        var url = $"{RetailerApiBase}/admin/permission-management/roles/{Uri.EscapeDataString(roleCode ?? "")}/status";
        // Only the active flag is sent, under the JsonKeys.Active name, and the role is identified
        // by the path.
        var body = new JObject { [JsonKeys.Active] = active };
        HttpResponseMessage resp = null;
        try { resp = await Http.PatchAsNetAsync(url, body, OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        using (resp) await Http.HandleVoidNetResponseAsync(resp, OpsPostToken());
    }

    public async Task<StaffPermissionDetail> GetStaffPermissionsAsync(int staffId)
    {
        string url = $"{RetailerApiBase}/admin/permission-management/staff/{staffId}/permissions" + OpsGet();
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return null; }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                // A data value that is not an object gives null, just like a failed send.
                var d = jt?["data"] as JObject;
                if (d == null) return null;
                // EditablePermissions is true if either of its two keys is true. Each permission
                // group is read through ParsePermissionList from its own JsonKeys entry.
                return new StaffPermissionDetail
                {
                    Role = (string)d[JsonKeys.Role],
                    EditablePermissions = (bool?)d[JsonKeys.EditablePermissions] == true
                                          || (bool?)d["canEditPermissions"] == true,
                    UnmanagedRoleReason = (string)d["unmanagedRoleReason"],
                    RolePermissions = ParsePermissionList(d[JsonKeys.RolePermissions]),
                    Allows = ParsePermissionList(d[JsonKeys.StaffAllow]),
                    Denies = ParsePermissionList(d[JsonKeys.StaffDeny]),
                    Effective = ParsePermissionList(d[JsonKeys.EffectivePermissions]),
                    Missing = ParsePermissionList(d[JsonKeys.MissingPermissions])
                };
            }, OpsGetToken());
        }
    }

    public async Task SetStaffPermissionOverridesAsync(int staffId, List<PermissionOverride> overrides)
    {
        var url = $"{RetailerApiBase}/admin/permission-management/staff/{staffId}/permissions";
        var arr = new JArray();
        // Each override becomes an object holding its permission code and allowed flag. The array
        // is wrapped under JsonKeys.Data, and a null list sends an empty array.
        foreach (var o in (overrides ?? new List<PermissionOverride>()))
            arr.Add(new JObject { [JsonKeys.Permission] = o.Permission, [JsonKeys.Allowed] = o.Allowed });
        var body = new JObject { [JsonKeys.Data] = arr };

        await PostBySliceAsync(url, body, OpsPostToken(), "保存个人权限失败");
    }

    public async Task ResetStaffPermissionOverridesAsync(int staffId)
    {
        var url = $"{RetailerApiBase}/admin/permission-management/staff/{staffId}/permissions";
        // The same URL and verb as SetStaffPermissionOverridesAsync. The only difference is the
        // empty body object, which carries no data array.
        await PostBySliceAsync(url, new { }, OpsPostToken(), "恢复角色权限失败");
    }

    /// <summary>upsert 前预览：返回用户将失去/将获得的权限。</summary>
    public async Task<RoleImpactReport> PreviewRoleImpactAsync(string roleCode, List<string> permissions)
    {
        // OpsGetOrEmpty supplies the query here instead of OpsGet, and the proposed permissions go
        // in a POST body, even though the call only reads an impact report.
        string url = $"{RetailerApiBase}/admin/permission-management/roles/{Uri.EscapeDataString(roleCode ?? "")}/impact-preview{OpsGetOrEmpty()}";
        var arr = new JArray();
        foreach (var code in (permissions ?? new List<string>())) arr.Add(code);
        var body = new JObject { [JsonKeys.Permissions] = arr };

        HttpResponseMessage resp = null;
        try { resp = await Http.PostAsNetAsync(url, body, OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                var d = jt?["data"] as JObject;
                if (d == null) return null;
                var report = new RoleImpactReport
                {
                    Role = ParseRoleSummary((d[JsonKeys.Role] as JObject) ?? d),
                    AffectedStaffCount = (int?)d[JsonKeys.AffectedStaffCount] ?? 0
                };
                // Missing or non-array removed and added lists are skipped. Each entry is cast to
                // a string and added to the report's own list, so the report is expected to start
                // with those lists in place.
                foreach (var item in (d[JsonKeys.RemovedPermissions] as JArray) ?? new JArray()) report.RemovedPermissions.Add((string)item);
                foreach (var item in (d[JsonKeys.AddedPermissions] as JArray) ?? new JArray()) report.AddedPermissions.Add((string)item);
                return report;
            }, OpsPostToken());
        }
    }

    // ---- 配置（settings 是单对象，不是列表） ----

    public async Task<ShopSettings> GetSettingsAsync()
    {
        string url = $"{RetailerApiBase}/store-app/stores/settings" + OpsGet();
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return null; }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                var d = jt?["data"] as JObject;
                if (d == null) return null;
                var s = new ShopSettings();
                // BusinessHours is copied straight from the reply, and a missing key leaves it
                // null.
                s.BusinessHours = (string)d[JsonKeys.BusinessHours];
                // BloodType and RhType are filled only when Http.TryUnpackAddress succeeds on the
                // Address value. Otherwise both keep their ShopSettings defaults.
                if (Http.TryUnpackAddress(d[JsonKeys.Address], out var b, out var r))
                {
                    s.BloodType = b;
                    s.RhType = r;
                }
                return s;
            }, OpsGetToken());
        }
    }

    public async Task SaveSettingsAsync(ShopSettings settings)
    {
        var url = $"{RetailerApiBase}/store-app/stores/settings";
        var body = new JObject();
        // businessHours is written through SettingsService.AssignIfKnown, while the address object
        // is always written. Its two fields become empty strings when they are null, so saving
        // never sends a null for either.
        SettingsService.AssignIfKnown(body, "businessHours", settings.BusinessHours);
        body["address"] = new JObject
        {
            ["bloodType"] = settings.BloodType ?? "",
            ["rhType"] = settings.RhType ?? ""
        };

        // The settings are saved as one object with PUT, through PutBySliceAsync, with the write
        // token and a failure text.
        await PutBySliceAsync(url, body, OpsPostToken(), "保存配置失败");
    }

    // ---- 商品分类 ----

    public async Task UpdateProductCategoryAsync(ProductCategory cat)
    {
        var url = $"{RetailerApiBase}/store-app/stores/product-category";
        HttpResponseMessage resp = null;
        // The body is cat.ToJson wrapped by Http.JsonContent, rather than an anonymous object. The
        // category is identified only by what ToJson writes, since the path is fixed.
        try { resp = await Http.PutAsNetAsync(url, Http.JsonContent(cat.ToJson()), OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        using (resp) await Http.HandleVoidNetResponseAsync(resp, OpsPostToken());
    }
}
