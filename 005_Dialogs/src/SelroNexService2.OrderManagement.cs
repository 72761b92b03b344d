/*
 * Builds JSON request bodies for order and customer operations from method arguments, sends them
 * through the shared PostJsonAsync and GetJsonAsync helpers, and maps the returned JSON into UI
 * models with ParseOrder, ParseOrderDetail and related parsers. A null response becomes either an
 * empty page result or a null return value. Many field keys and some endpoint paths come from
 * ResourceStrings.Get. The cancelled-order lookup reuses GetReconciliationAsync and filters its
 * result, and the customer info lookup reuses GetCustomerByIdAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI;
using DrareriaShared.UI.Services;
using Newtonsoft.Json.Linq;
using DrareriaShared.UI.Models;

/// <summary>
/// 後台服務（客戶管理、訂單管理）的 API 實作。
/// </summary>
internal sealed partial class SelroNexService2 : ISelroNexService
{
    // ═══════════════════════════════════════════
    // 訂單管理
    // ═══════════════════════════════════════════

    public async Task<OrderPageResult> GetOrdersPageAsync(
        string keyword, string reference,
        DateTime? fromDate, DateTime? toDate,
        int page, int pageSize,
        string channel, string category,
        bool onlyPending, bool onlyDesign,
        bool excludeCancelled, bool excludeCompleted,
        bool includeArchived, bool includeTest,
        bool sorted, string rawId, bool useNormalized, string source)
    {
        // Null text filters are sent as empty strings, so every key in this initializer is always
        // present in the body. The dates go through SelroNexDateHelper.ToUtcFrom and ToUtcTo
        // before being sent.
        var body = new JObject
        {
            ["keyword"]   = keyword ?? string.Empty,
            ["orderNo"]   = reference ?? string.Empty,
            ["dateFrom"]  = SelroNexDateHelper.ToUtcFrom(fromDate),
            ["dateTo"]    = SelroNexDateHelper.ToUtcTo(toDate),
            ["pageIndex"] = page,
            ["pageSize"]  = pageSize,
            [ResourceStrings.Get(-1226177373)] = channel ?? string.Empty,
            [ResourceStrings.Get(-1226170957)] = category ?? string.Empty,
            [ResourceStrings.Get(-1226170975)] = onlyPending,
            [ResourceStrings.Get(-1226170930)] = onlyDesign,
            [ResourceStrings.Get(-1226170886)] = excludeCancelled,
            [ResourceStrings.Get(-1226170906)] = excludeCompleted,
            [ResourceStrings.Get(-1226171116)] = includeArchived,
            [ResourceStrings.Get(-1226171133)] = includeTest,
            [ResourceStrings.Get(-1226171090)] = sorted,
        };

        // Both id keys are added only when TranslateKey yields a non-empty value. useNormalized is
        // sent only together with that id, so it has no effect when rawId translates to nothing.
        var normalizedId = TranslateKey(rawId);
        if (!string.IsNullOrEmpty(normalizedId))
        {
            body[ResourceStrings.Get(-1226171884)] = normalizedId;
            body[ResourceStrings.Get(-1226171849)] = useNormalized;
        }
        // source is optional, and a null or empty value leaves its key out of the body entirely.
        if (!string.IsNullOrEmpty(source))
        {
            body[ResourceStrings.Get(-1226177272)] = source;
        }

        var result = await PostJsonAsync(ApiEndpoints.ShopAdminOrdersPage, body);
        // With no response, the caller gets an empty item list and every count stays at 0.
        if (result == null)
            return new OrderPageResult { Items = new List<OrderModel>(), TotalCount = 0 };

        var items = new List<OrderModel>();
        // A missing "items" array is treated as empty, so Items is never null.
        foreach (var item in (result["items"] ?? new JArray()))
            items.Add(ParseOrder(item));

        // The counts object may be absent, and the null-conditional access lets each count fall
        // back to 0. For example, a response holding only items and totalCount gives
        // PendingDesignCount, CompletedCount and CancelledCount all equal to 0.
        var counts = result[ResourceStrings.Get(-1226171015)];
        return new OrderPageResult
        {
            Items     = items,
            TotalCount = (int)(result["totalCount"] ?? 0),
            PendingDesignCount = (int)(counts?[ResourceStrings.Get(-1226170389)] ?? 0),
            CompletedCount     = (int)(counts?[ResourceStrings.Get(-1226170602)] ?? 0),
            CancelledCount     = (int)(counts?[ResourceStrings.Get(-1226170618)] ?? 0),
        };
    }

    public async Task<OrderPageResult> GetRecycleBinAsync(
        string keyword,
        DateTime? fromDate, DateTime? toDate,
        int page, int pageSize)
    {
        // The single keyword argument is sent under the orderNo key, and no separate keyword field
        // is sent.
        var body = new JObject
        {
            ["orderNo"]   = keyword ?? string.Empty,
            ["dateFrom"]  = SelroNexDateHelper.ToUtcFrom(fromDate),
            ["dateTo"]    = SelroNexDateHelper.ToUtcTo(toDate),
            ["pageIndex"] = page,
            ["pageSize"]  = pageSize,
        };

        var result = await PostJsonAsync(ResourceStrings.Get(-1226173717), body);
        if (result == null)
            return new OrderPageResult { Items = new List<OrderModel>(), TotalCount = 0 };

        var items = new List<OrderModel>();
        foreach (var item in (result["items"] ?? new JArray()))
        {
            var order = ParseOrder(item);
            // Status is overwritten with a fixed resource string, replacing whatever ParseOrder
            // set for each item.
            order.Status = ResourceStrings.Get(-1226170618);
            items.Add(order);
        }

        // CancelledCount is the number of items on this page, not the total. For example, page 2
        // of a 45-item result with pageSize 20 reports TotalCount 45 but CancelledCount 20.
        return new OrderPageResult
        {
            Items          = items,
            TotalCount     = (int)(result["totalCount"] ?? 0),
            CancelledCount = items.Count,
        };
    }

    public async Task<OrderModel> UpdateOrderStatusAsync(string orderNumber, string subPath)
    {
        // The path is built by concatenating a prefix, the order number, a separator, subPath and
        // a suffix, and the body is an empty object.
        var result = await PostJsonAsync(
            ResourceStrings.Get(-1226177697) + orderNumber + ResourceStrings.Get(-1226172402) + subPath + ResourceStrings.Get(-1226172275),
            new { });
        return result == null ? null : ParseOrderDetail(result);
    }

    public async Task<OrderModel> CreateOrderAsync(OrderModel order)
    {
        // A null order returns null without sending any request.
        if (order == null)
        {
            return null;
        }

        var payload = BuildOrderPayload(order);
        var result = await PostJsonAsync(ResourceStrings.Get(-1226176769), payload);
        return result == null ? null : ParseOrderDetail(result);
    }

    public async Task<OrderModel> AssignStageAsync(
        string id,
        int statusCode,
        int? level,
        string channel,
        string category,
        bool allStatuses,
        bool flagged)
    {
        var body = new JObject();
        // When allStatuses is true, statusCode is not sent and a separate flag is set further down
        // instead. This means the body always carries exactly one of those two keys, while the
        // other fields are added only when they have a value.
        if (!allStatuses)
        {
            body[ResourceStrings.Get(-1226177690)] = statusCode;
        }
        if (level.HasValue)
        {
            body[ResourceStrings.Get(-1226177393)] = level.Value;
        }
        if (!string.IsNullOrEmpty(channel))
        {
            body[ResourceStrings.Get(-1226177352)] = channel;
        }
        if (!string.IsNullOrEmpty(category))
        {
            body[ResourceStrings.Get(-1226177373)] = category;
        }
        if (flagged)
        {
            body[ResourceStrings.Get(-1226177325)] = true;
        }
        if (allStatuses)
        {
            body[ResourceStrings.Get(-1226177281)] = true;
        }

        var result = await PostJsonAsync(ResourceStrings.Get(-1226177697) + id + ResourceStrings.Get(-1226177301), body);
        return result == null ? null : ParseOrderDetail(result);
    }

    public async Task<List<OrderModel>> GetCancelledOrdersByPhoneAsync(string reference)
    {
        var orders = await GetReconciliationAsync(
            null,
            null,
            null,
            ResourceStrings.Get(-1226170734),
            reference);

        // A null reconciliation result becomes an empty list. Only orders whose No starts with "O"
        // in either case are kept, so "o123" stays and "R5" is dropped, and they are sorted newest
        // Ordered first with missing dates last.
        return (orders ?? new List<OrderModel>())
            .Where(o => !string.IsNullOrWhiteSpace(o.No) && o.No.StartsWith("O", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(o => o.Ordered ?? DateTime.MinValue)
            .ToList();
    }

    // ═══════════════════════════════════════════
    // 客戶管理
    // ═══════════════════════════════════════════

    public async Task<PointsUsagePage> GetPointsLogAsync(
        int? type,
        DateTime? fromDate,
        DateTime? toDate,
        int page,
        int pageSize)
    {
        // Passes the customer points-usage endpoint and all arguments unchanged to
        // LoadPointsUsageAsync.
        return await LoadPointsUsageAsync(
            ApiEndpoints.ShopCustomerPointsUsage,
            type,
            fromDate,
            toDate,
            page,
            pageSize);
    }

    public async Task<CustomerInfo> GetCustomerInfoAsync(string customerId)
    {
        var c = await GetCustomerByIdAsync(customerId);
        if (c == null) return null;
        // Copies five fields from the fetched customer, taking PrimaryPhone as Phone.
        return new CustomerInfo
        {
            CustomerId  = c.CustomerId,
            Phone       = c.PrimaryPhone,
            Name        = c.Name,
            IsFavorite  = c.IsFavorite,
            CreatedAt   = c.CreatedAt,
        };
    }

    public async Task<StaffPermissionDetail> GetStaffPermissionAsync(int staffId)
    {
        // The endpoint is formatted with staffId, and the remaining three arguments are fixed at
        // false, null and false.
        var raw = await GetJsonAsync(string.Format(ApiEndpoints.StaffPermission, staffId), false, null, false);
        // Both a missing response and a JSON null token return null, so ParseStaffPermissionDetail
        // only receives a non-null token.
        if (raw == null || raw.Type == Newtonsoft.Json.Linq.JTokenType.Null)
        {
            return null;
        }

        return ParseStaffPermissionDetail(raw);
    }
}
