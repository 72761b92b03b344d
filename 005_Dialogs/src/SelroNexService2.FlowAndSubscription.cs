/*
 * Fetches shop data from the SelroNex backend through the shared PostJsonAsync and GetJsonAsync
 * helpers, then maps each JSON reply into model objects by reading fields one at a time. A missing
 * reply gives an empty result object, a default subscription or null, depending on the method.
 * Missing numeric fields fall back to fixed defaults. SavePaymentMethodAsync also writes the new
 * id back into the caller's object and clears the payment-method cache. LoadPointsUsageAsync takes
 * the endpoint path as an argument, so several callers can share one mapping.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

/// <summary>
/// 广告店铺服务实现 - 对接 SelroNex 后端
/// </summary>
internal sealed partial class SelroNexService2 : ISelroNexService
{
    #region 团队成员

    /// <summary>
    /// 搜索商家文件（订单/报价单上传文件）。对应后端 /SelroNex/SearchFiles
    /// </summary>
    public async Task<FileSearchResult> SearchFilesAsync(string keyword)
    {
        // A null keyword is sent as an empty string, so the request body always carries the field.
        var body = new JObject { ["keyword"] = keyword ?? string.Empty };
        var result = await PostJsonAsync("/SelroNex/SearchFiles", body);
        if (result == null) return new FileSearchResult();

        var list = new List<FileSearchItem>();
        // A missing "items" key is replaced with an empty array, so the result simply has no
        // items.
        foreach (var it in result["items"] ?? new JArray())
        {
            list.Add(new FileSearchItem
            {
                FileKey = (string)it["fileKey"],
                FileName = (string)it["fileName"],
                FileSize = (long)(it["fileSize"] ?? 0),
                Kind = (string)it["kind"],
                OrderNo = (string)it["orderNo"],
                OrderName = (string)it["orderName"],
                CustomerName = (string)it["customerName"],
                AddedAt = ReadDateTime(it, "addedAt")
            });
        }
        // Total is read from the reply's "total", not from list.Count, so it can be larger than
        // the number of items returned.
        return new FileSearchResult
        {
            Items = list,
            Total = (int)(result["total"] ?? 0)
        };
    }

    #endregion

    #region 客户/报价单

    public async Task<Customer> GetCustomerAsync(string customerId)
    {
        var result = await GetJsonAsync("/SelroNex/Customers/" + customerId, false, null, false);
        // Both a missing reply and a JSON null token give null.
        return result == null || result.Type == JTokenType.Null ? null : ParseCustomer(result);
    }

    public async Task DeleteCustomerAddressAsync(string customerId, string addressId)
    {
        // The reply is discarded, so this method tells the caller nothing about whether the delete
        // succeeded.
        await PostJsonAsync("/SelroNex/Customers/" + customerId + "/Addresses/" + addressId + "/Delete", new { });
    }

    public async Task<QuotationPreviewTokenResult> GenerateQuotationPreviewTokenAsync(string orderNo)
    {
        var result = await PostJsonAsync("/SelroNex/Orders/" + orderNo + "/EnsureQuotationPreviewToken", new { });
        if (result == null) return null;
        return new QuotationPreviewTokenResult
        {
            Token = (string)result["token"],
            Url = (string)result["url"],
            ExpiresIn = (int)(result["expiresIn"] ?? 3600)
        };
    }

    #endregion

    #region 业务流程

    /// <summary>
    /// 当前商家流程模板
    /// </summary>
    public async Task<FlowTemplate> GetFlowTemplateAsync()
    {
        var result = await GetJsonAsync("/SelroNex/GetCurrentFlowTemplate", false, null, false);
        // An empty template is returned instead of null, so callers can read it without a null
        // check.
        if (result == null || result.Type == JTokenType.Null) return new FlowTemplate();

        var tpl = new FlowTemplate
        {
            TemplateKey = (string)result["templateKey"]
        };
        foreach (var st in result["stages"] ?? new JArray())
        {
            tpl.Stages.Add(new FlowStage
            {
                Code = (string)st["code"],
                Name = (string)st["name"],
                Index = (int)(st["index"] ?? 0)
            });
        }
        return tpl;
    }

    public async Task<PaymentModel> GetPaymentModelAsync(string paymentNo)
    {
        var result = await GetJsonAsync("/SelroNex/GetPayment/" + paymentNo, false, null, false);
        return result == null || result.Type == JTokenType.Null ? null : ParsePaymentDetail(result);
    }

    public async Task SavePaymentMethodAsync(PaymentMethod method)
    {
        // A null method is ignored without any request.
        if (method is null)
            return;
        var body = new JObject
        {
            ["methodId"] = string.IsNullOrEmpty(method.MethodId) ? null : method.MethodId,
            ["name"] = method.Name ?? "",
            ["color"] = method.Color ?? "#1890FF",
            ["sortOrder"] = method.SortOrder,
            ["isActive"] = method.IsActive,
            ["remark"] = method.Remark ?? ""
        };
        var result = await PostJsonAsync("/SelroNex/SavePaymentModel", body);
        if (result != null)
        {
            // The returned id is copied into the caller's object only when it is non-empty. The
            // cache is cleared only when a reply came back.
            var id = (string)result["methodId"];
            if (!string.IsNullOrEmpty(id))
                method.MethodId = id;
            ClearPaymentMethodCache();
        }
    }

    public async Task<OrderModel> GetOrderDetailAsync(string orderNo)
    {
        var result = await GetJsonAsync("/SelroNex/Orders/" + orderNo, true, errorCodeList, false);
        return result == null || result.Type == JTokenType.Null ? null : ParseOrderDetail(result);
    }

    public async Task<bool> DeleteOrderAsync(string orderNo)
    {
        var result = await PostJsonAsync("/SelroNex/Orders/" + orderNo + "/Delete", new { });
        // Success requires the reply to echo the same order number; a missing "orderNo" compares
        // as null and gives false.
        return result != null && (string)result["orderNo"] == orderNo;
    }

    public async Task<Subscription> GetSubscriptionAsync()
    {
        var result = await GetJsonAsync("/SelroNex/GetSubscription", false, null, false);
        // Never returns null: an empty reply becomes CreateDefaultSubscription().
        return result == null || result.Type == JTokenType.Null ? CreateDefaultSubscription() : ParseSubscription(result);
    }

    private async Task<PointsUsagePage> LoadPointsUsageAsync(string path, int? orderId, DateTime? startDate, DateTime? endDate, int pageNo, int pageSize)
    {
        var body = new JObject
        {
            ["from"] = SelroNexDateHelper.ToUtcFrom(startDate),
            ["to"] = SelroNexDateHelper.ToUtcTo(endDate),
            ["page"] = pageNo,
            ["pageSize"] = pageSize
        };
        if (orderId.HasValue)
            body["operatorType"] = orderId.Value;
        var result = await PostJsonAsync(path, body);
        if (result == null) return new PointsUsagePage();

        var list = new List<PointsUsageEntry>();
        foreach (var it in result["items"] ?? new JArray())
        {
            // op may be null. For example, with no "operatorMember" and "operatorName" set to "A",
            // OperatorName becomes "A". OperatorMemberId has no such fallback and stays null.
            var op = ParseStaffMember(it["operatorMember"]);
            list.Add(new PointsUsageEntry
            {
                FlowNo = (string)it["flowNo"],
                ChangeAmount = (int)(it["changeAmount"] ?? 0),
                Balance = (int)(it["balance"] ?? 0),
                BalanceTemp = (int)(it["balanceTemp"] ?? 0),
                BalanceAfter = (int)(it["balanceAfter"] ?? 0),
                Descriptions = ParseDescriptions(it),
                OperatorMemberId = op?.MemberId,
                OperatorName = op?.Nickname ?? (string)it["operatorName"],
                StaffNo = op?.StaffNo ?? (string)it["staffNo"],
                OperatorMember = op,
                OrderId = (int?)it["orderId"],
                CreatedAt = ReadDateTime(it, "createdAt")
            });
        }
        return new PointsUsagePage
        {
            Items = list,
            Total = (int)(result["total"] ?? 0)
        };
    }

    #endregion
}
