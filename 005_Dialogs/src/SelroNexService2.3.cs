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
        var all = new List<PaymentMethod>
        {
            new PaymentMethod { MethodId = "CASH", Name = "现金", Color = "#22C55E", SortOrder = 1, IsActive = true },
            new PaymentMethod { MethodId = "VISA", Name = "VISA", Color = "#3B82F6", SortOrder = 2, IsActive = true },
            new PaymentMethod { MethodId = "UNIONPAY_CROSS_BORDER", Name = "跨境网联", Color = "#F59E0B", SortOrder = 3, IsActive = true },
            new PaymentMethod { MethodId = "MYNTS", Name = "MYNTS", Color = "#8B5CF6", SortOrder = 4, IsActive = true }
        };
        // All four defaults are active, so both branches currently yield the same four items. The
        // filter keeps the includeInactive contract if an inactive default is ever added.
        return includeInactive ? all : all.Where(m => m.IsActive).ToList();
    }

    // ------------------------------------------------------------
    // 客户地址（CRM）
    // ------------------------------------------------------------
    public async Task<CustomerAddress> UpdateCustomerAddressAsync(string customerId, string postalCode,
        string street, string door, bool isDefault)
    {
        string storeId = Http.RequireStoreId();
        var url = $"{RetailerApiBase}/crm/stores/{Http.BuildQueryString("customerId", customerId, "storeId", storeId)}";
        var body = new
        {
            postal_code = postalCode, street, door, is_default = isDefault
        };

        HttpResponseMessage resp = null;
        // A network failure returns an empty address instead of throwing. Only a reply that
        // arrives but fails raises an exception.
        try { resp = await Http.PutAsNetAsync(url, body, CustomerApiToken); }
        catch { return new CustomerAddress(); }
        using (resp)
        {
            var result = await Http.HandleNetResponseAsync(resp, (s, m) => m, null);
            // The server message is preferred, and the fixed text is used only when it is null.
            if (!result.Success) throw new Exception(result.ErrorMessage ?? "保存客户地址失败");
            var data = result.Data as JObject;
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
        string url = $"{RetailerApiBase}/order/stores/unpaid?customerId={Uri.EscapeDataString(customerId)}&storeId={Uri.EscapeDataString(storeId)}";
        HttpResponseMessage resp = null;
        try { resp = await Http.GetAsNetAsync(url, CustomerApiToken); }
        catch { return new List<OrderModel>(); }
        using (resp)
        {
            // A network failure yields an empty list. The reply itself is handed to
            // ParseUnpaidOrders.
            return await Http.HandleNetResponseAsync(resp, (status, jt) => ParseUnpaidOrders(jt), null);
        }
    }

    /// <summary>登记一笔款（单笔），内部转发到收据接口。</summary>
    public Task RecordPaymentAsync(string orderNo, PaymentRecordModel rec)
    {
        // A PaidAt left at default(DateTime) is replaced with local now at the moment of the call.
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
        // orderNo. The continuation only changes the result type to a plain Task.
        return RecordReceiptAsync(p).ContinueWith(_ => (object)null);
    }

    // ------------------------------------------------------------
    // 日结对账（只读；区间 + 按单笔缴款方式筛）
    // ------------------------------------------------------------

    /// <summary>
    /// Any value that matches neither check maps to one fixed fallback, and the second check
    /// returns the same value it matched.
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
        var url = $"{RetailerApiBase}/order/stores/overview{OpsGet()}";
        HttpResponseMessage resp = null;
        // A network failure reports zero orders and zero amounts, which looks the same as a day
        // with no sales.
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()); }
        catch { return (0, 0m, 0m); }
        using (resp)
        {
            return await Http.HandleNetResponseAsync(resp, (status, jt) => ParseTodayStats(jt), OpsGetToken());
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
                var d = jt?["data"];
                var staff = d?["staffSummary"];
                var product = d?["productSummary"];
                var alert = product?["alertSummary"];
                // AlertCounts is positional. The index of each entry is the only thing that ties a
                // count to its alert, so reordering or inserting entries shifts the meaning of
                // every later slot.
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
        string startDate = null, string endDate = null, string granularity = null)
    {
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
                // The trend data may be a bare array, or an object holding it under "points" or
                // "items". Any other shape yields an empty list.
                if (arr == null && data is JObject o) arr = o["points"] as JArray ?? o["items"] as JArray;
                if (arr == null) return points;
                foreach (var item in arr.OfType<JObject>())
                {
                    // Each field tries several server names in order, and the first present wins.
                    // Order count and current profit fall back to 0, while previous profit and
                    // business money stay null when absent.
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
        var value = token != null ? token[key] : null;
        if (value == null || value.Type == JTokenType.Null) return null;
        // The value is read as whole cents and divided by 100. Example: 12345 becomes 123.45, and
        // -50 becomes -0.50.
        return (long)value / 100m;
    }

    // ---- 员工管理 ----

    /// <summary>accept=true 接受，false 拒绝。</summary>
    public async Task<StaffMember> RespondToInvitationAsync(int inviteId, bool accept)
    {
        var url = $"{RetailerApiBase}/operations/stores/staff-invitations/{inviteId}/{(accept ? "accept" : "reject")}";
        HttpResponseMessage resp = null;
        try { resp = await Http.PostAsNetAsync(url, new { }, OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        using (resp)
        {
            var result = await Http.HandleNetResponseAsync(resp, (status, jt) =>
            {
                var d = jt?["data"] as JObject;
                if (d == null) return null;
                // Unlike the detail call, IsOverflow here is taken only from the server and has no
                // derived fallback, so it stays null when the field is absent.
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
            // The fixed fallback text follows the accept flag, so a reject failure never reports
            // as an accept failure.
            if (!result.Success) throw new Exception(result.ErrorMessage ?? (accept ? "接受失败" : "拒绝失败"));
            return result.Data;
        }
    }

    private static List<StaffInvitation> ParseStaffInvitations(JToken arr)
    {
        var result = new List<StaffInvitation>();
        if (arr == null) return result;
        // A token that is not an array is iterated as empty, so the result is never null.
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
                // The roles are expected directly under "data" as an array. Any other shape gives
                // an empty list.
                var arr = jt?["data"] as JArray;
                foreach (var item in arr ?? new JArray())
                    result.Add(ParseRoleSummary(item as JObject));
                return result;
            }, OpsGetToken());
        }
    }

    public async Task SetRoleActiveAsync(string roleCode, bool active)
    {
        var url = $"{RetailerApiBase}/admin/permission-management/roles/{Uri.EscapeDataString(roleCode ?? "")}/status";
        var body = new JObject { [JsonKeys.Active] = active };
        HttpResponseMessage resp = null;
        try { resp = await Http.PatchAsNetAsync(url, body, OpsPostToken()); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        using (resp) await Http.HandleVoidNetResponseAsync(resp, OpsPostToken());
    }

    // ---- 配置（settings 是单对象，不是列表） ----

    // ---- 商品分类 ----

}
