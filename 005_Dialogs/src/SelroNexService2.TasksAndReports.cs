/*
 * Calls the backend's JSON endpoints and maps the returned tokens into UI models, falling back to
 * zero, empty or default values wherever a field is missing. Requests go through the GetJsonAsync
 * and PostJsonAsync helpers, and a null response becomes an empty model, except for order detail,
 * which becomes null. Fetching shop settings also replaces the shared cachedPaymentMethods field.
 */
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

internal sealed partial class SelroNexService2 : ISelroNexService
{
    public async Task<List<ProductTemplate>> GetProductTemplatesAsync()
    {
        var response = await GetJsonAsync("api/quotation/product-templates", false, null, false);
        if (response == null)
            return new List<ProductTemplate>();
        // If the response has no "items" key, null is passed straight to ParseProductTemplates.
        var array = response["items"];
        return ParseProductTemplates(array);
    }
    public async Task<MyTasksSummary> GetMyTasksSummaryAsync()
    {
        // The catch takes every exception, including a field that cannot be cast to int, and
        // returns an all-zero summary. A missing field alone only zeroes that one count.
        try
        {
            var response = await GetJsonAsync("api/orders/my-tasks/summary", false, null, false);
            if (response == null) return new MyTasksSummary();
            return new MyTasksSummary
            {
                AssignedCount = (int?)response["assignedCount"] ?? 0,
                SubmittedCount = (int?)response["submittedCount"] ?? 0,
                ReviewingCount = (int?)response["reviewingCount"] ?? 0,
                CreatedCount = (int?)response["createdCount"] ?? 0,
                UrgentCount = (int?)response["urgentCount"] ?? 0,
                UnassignedCount = (int?)response["unassignedCount"] ?? 0,
                PendingAdvanceCount = (int?)response["pendingAdvanceCount"] ?? 0,
            };
        }
        catch
        {
            return new MyTasksSummary();
        }
    }

    public async Task<PerformanceReport> GetPerformanceReportAsync(string month)
    {
        // A null month is sent as an empty string, but the fallback report keeps the original null
        // as its Month.
        var body = new JObject { ["month"] = month ?? string.Empty };
        var response = await PostJsonAsync("api/staff/performance", body);
        if (response == null)
            return new PerformanceReport { Month = month };

        // The month echoed by the server wins. The requested month is used only when the server
        // sends none.
        var report = new PerformanceReport { Month = (string)response["month"] ?? month };
        // A missing "items" key becomes an empty array, so the loop adds nothing.
        var items = response["items"] ?? new JArray();
        foreach (var item in items)
        {
            // totalAmount is read as a long and converted by CentsToAmount. A missing total gives
            // CentsToAmount(0).
            report.Items.Add(new PerformanceItem
            {
                MemberId = (int?)item["memberId"] ?? 0,
                StaffNo = (string)item["staffNo"],
                Nickname = (string)item["nickname"],
                RoleName = (string)item["roleName"],
                OrderCount = (int?)item["orderCount"] ?? 0,
                TotalAmount = CentsToAmount((long?)item["totalAmount"] ?? 0L),
                AvgCycleDays = (double?)item["avgCycleDays"] ?? 0.0,
                QuotationCount = (int?)item["quotationCount"] ?? 0
            });
        }
        return report;
    }

    public async Task<int> GetCountAsync(string code)
    {
        // The path is built by placing code between two fixed segments, and the body is an empty
        // object.
        var response = await PostJsonAsync(string.Concat("[unreadable]", code, "[unreadable]"), new { });
        // A null response or a missing count both give 0.
        return response != null ? (int?)response["[unreadable]"] ?? 0 : 0;
    }

    private async Task<JToken> GetJsonAsync(string url, bool flag, int[] values, bool option)
    {
        // Every GET goes through SendRequestAsync with no body, passing flag, values and option on
        // unchanged.
        return await SendRequestAsync("[unreadable]", url, null, flag, values, option);
    }

    public async Task<OrderModel> GetOrderDetailAsync(string orderId, string merchantId)
    {
        // orderId is sent as "open_id" exactly as given. Only merchantId is defaulted to an empty
        // string.
        var body = new JObject
        {
            ["open_id"] = orderId,
            ["merchant_id"] = merchantId ?? string.Empty
        };
        var response = await PostJsonAsync("api/orders/detail", body);
        // Unlike the other readers, this one returns null rather than an empty model when there is
        // no data.
        return response != null && response.Type != JTokenType.Null ? ParseOrderDetail(response) : null;
    }
    public async Task<ShopSettings> GetShopSettingsAsync()
    {
        var response = await GetJsonAsync("api/merchant/settings", false, null, false);
        // An empty response returns default settings and leaves the payment-method cache
        // untouched.
        if (response == null || response.Type == JTokenType.Null)
            return new ShopSettings();

        var settings = new ShopSettings
        {
            ShopName = (string)response["shopName"],
            AvatarUrl = BuildImageUrl(response),
            Address = (string)response["address"],
            ContactPhone = (string)response["contactPhone"],
            ShopCode = (string)response["shopCode"],
        };

        var payments = new List<PaymentMethod>();
        var items = response["paymentMethods"] ?? new JArray();
        foreach (var item in items)
        {
            // A method without an "isActive" flag counts as active.
            payments.Add(new PaymentMethod
            {
                MethodId = (string)item["methodId"],
                Name = (string)item["name"],
                Color = (string)item["color"],
                SortOrder = (int?)item["sortOrder"] ?? 0,
                IsActive = (bool?)item["isActive"] ?? true,
                Remark = (string)item["remark"]
            });
        }
        // The cache is replaced on each successful fetch, becoming an empty list when
        // "paymentMethods" is absent.
        cachedPaymentMethods = payments;

        return settings;
    }

    public async Task SetPrimaryPhoneAsync(string customerId, bool isPrimary)
    {
        var body = new JObject { ["[unreadable]"] = isPrimary };
        // customerId is placed inside the path, and the response is discarded.
        await PostJsonAsync(string.Concat("api/orders/", customerId, "[unreadable]"), body);
    }

}
