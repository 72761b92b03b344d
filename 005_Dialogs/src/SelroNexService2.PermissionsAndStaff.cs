/*
 * Turns backend JSON replies into UI models for the permission catalog, staff, subscription plans,
 * assets and orders, using the class's shared GetDataAsync, GetJsonAsync and PostJsonAsync
 * helpers. Most methods handle missing fields by substituting empty collections, zero or "free"
 * rather than failing. GetMyStaffAsync also updates state shared across the class: sessionReady,
 * cachedToken and cachedShopCode, and it raises statusCallback when the token changes.
 */
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal sealed partial class SelroNexService2 : ISelroNexService
{
    // ==================== 权限目录（后端共享权限模版） ====================

    public async Task<PermissionCatalog> GetPermissionCatalogAsync()
    {
        var root = await GetDataAsync(ResourceStrings.Get(-1226174285));
        // A null reply yields an empty catalog rather than null, so callers can iterate it
        // directly.
        if (root == null) return new PermissionCatalog();

        var cat = new PermissionCatalog();

        var plans = root["plans"] as JObject;
        if (plans != null)
        {
            foreach (var p in plans.Properties())
            {
                // Each plan property maps a plan name to its tier number; for example
                // {"free":0,"pro":2} gives PlanTiers["pro"] = 2.
                cat.PlanTiers[p.Name] = (int)p.Value;
            }
        }

        var labels = root["planLabels"] as JObject;
        if (labels != null)
        {
            foreach (var l in labels.Properties())
            {
                cat.PlanLabels[l.Name] = (string)l.Value;
            }
        }

        var categories = root["grps"] as JArray;
        if (categories != null)
        {
            foreach (var cat2 in categories)
            {
                var cat3 = new PermissionGroup
                {
                    Key = (string)cat2["keycat"],
                    Label = (string)cat2["catLabel"],
                    SortOrder = (int)(cat2["sortOrd"] ?? 0)
                };

                // "perms" is used when it is present as an array; otherwise "tiers" is tried.
                var tierArray = cat2["perms"] as JArray
                                ?? cat2["tiers"] as JArray;
                if (tierArray != null)
                {
                    foreach (var tier in tierArray)
                    {
                        // A tier without minPlan is treated as available from "free", and missing
                        // owner or sens flags count as false.
                        cat3.Tiers.Add(new TierItem
                        {
                            Code = (string)tier["tierc"],
                            Label = (string)tier["catLabel"],
                            Descriptions = ParseTierDescriptions(tier),
                            IsOwnerOnly = (bool?)tier["owner"] ?? false,
                            IsSensitive = (bool?)tier["sens"] ?? false,
                            MinPlan = (string)tier["minPlan"] ?? "free"
                        });
                    }
                }

                // A group is added even when it has no tier array, leaving its Tiers empty.
                cat.Groups.Add(cat3);
            }
        }

        return cat;
    }

    // ==================== 员工管理 ====================

    public async Task<StaffMember> GetMyStaffAsync()
    {
        try
        {
            var root = await GetDataAsync("selronex/store/mine");
            // sessionReady starts false and becomes true only for the no-staff reply or error code
            // 40260; it stays false after a successful parse and after other failures.
            sessionReady = false;

            var me = (string)root?["me"]?[ResourceStrings.Get(-1226178356)];
            // The callback fires only for a non-empty value that differs ordinally from the cached
            // token, so repeating the same value does not fire it again.
            if (!string.IsNullOrEmpty(me) && !string.Equals(me, cachedToken, StringComparison.Ordinal))
            {
                cachedToken = me;
                statusCallback?.Invoke(me);
            }

            var shopCode = (string)root?["me"]?[ResourceStrings.Get(-1226171653)];
            if (!string.IsNullOrEmpty(shopCode))
            {
                // An empty or missing shop code keeps the previously cached value.
                cachedShopCode = shopCode;
            }

            var staff = root?[ResourceStrings.Get(-1226171669)];
            // A missing field and an explicit JSON null both mean the caller has no staff record.
            if (staff == null || staff.Type == JTokenType.Null)
            {
                sessionReady = true;
                return null;
            }

            return ParseStaffMember2(staff);
        }
        catch (CodedException ex) when (ex.GetCode() == 40260)
        {
            // Code 40260 is treated as a definite "no staff" answer. Other exceptions also return
            // null but leave sessionReady false, so only that flag tells the two cases apart.
            sessionReady = true;
            return null;
        }
        catch
        {
            sessionReady = false;
            return null;
        }
    }

    public async Task<List<StaffMember>> ListStaffAsync()
    {
        // Only the first page of up to 100 entries is requested, with the caller included.
        var body = new JObject
        {
            ["includeSelf"] = true,
            ["page"] = 1,
            ["pageSize"] = 100
        };

        var root = await PostJsonAsync("selronex/staff/list", body);
        if (root == null) return new List<StaffMember>();

        // A reply without "items" produces an empty list.
        var items = root["items"] ?? new JArray();
        var list = new List<StaffMember>();
        foreach (var t in items)
        {
            list.Add(ParseStaffMember2(t));
        }
        return list;
    }

    public async Task InviteStaffAsync(StaffMember staff)
    {
        // No request is sent when there is no staff object or invitee id.
        if (staff == null || string.IsNullOrEmpty(staff.InviteeUid)) return;
        var body = new JObject
        {
            ["inviteeUid"] = staff.InviteeUid,
            ["roleCode"] = staff.RoleCode
        };
        // The name is sent only when it has non-whitespace content.
        if (!string.IsNullOrWhiteSpace(staff.Nickname))
        {
            body["inviteeName"] = staff.Nickname;
        }
        await PostJsonAsync("selronex/staff/invite", body);
    }

    public async Task ToggleStaffAsync(string sid, bool enabled)
    {
        // The staff id is placed between fixed route segments, and the body carries only the
        // enabled flag.
        await PostJsonAsync("selronex/staff/" + sid + ResourceStrings.Get(-1226151836),
            new JObject { [ResourceStrings.Get(-1226177843)] = enabled });
    }

    public async Task<PlanListResult> GetSubscriptionPlansAsync()
    {
        var root = await GetJsonAsync("selronex/store/plan/list", false, null, false);
        if (root == null) return new PlanListResult();

        // A reply without currentPlan reports "free".
        var result = new PlanListResult
        {
            CurrentPlan = (string)root["currentPlan"] ?? "free"
        };

        var items = root["plans"] ?? new JArray();

        foreach (var t in items)
        {
            result.Plans.Add(new PlanInfo
            {
                PlanCode = (string)t["PlanCode"],
                PlanName = (string)t["planName"],
                PriceYearlyFen = (long)(t["priceYearlyFen"] ?? 0),
                AiPointsMonthly = (int)(t["aiPointsMonthly"] ?? 0),
                Entitlements = ParseEntitlements(t["entitlements"]),
                IsCurrent = (bool?)t["isCurrent"] ?? false,
                Upgradable = (bool?)t["upgradable"] ?? false
            });
        }

        return result;
    }

    // ==================== 素材 / 订单 ====================

    public async Task DeleteAssetAsync(string materialId)
    {
        // An empty id sends no request.
        if (string.IsNullOrEmpty(materialId)) return;
        await PostJsonAsync(ResourceStrings.Get(-1226172165) + materialId + ResourceStrings.Get(-1226172275), new { });
    }

    public async Task<OrderModel> ChangeOrderModeAsync(string orderNo, string orderMode, string tag)
    {
        var body = new JObject { [ResourceStrings.Get(-1226177272)] = orderMode };
        if (!string.IsNullOrEmpty(tag))
        {
            body[ResourceStrings.Get(-1226177040)] = tag;
        }

        var result = await PostJsonAsync(ResourceStrings.Get(-1226177697) + orderNo + ResourceStrings.Get(-1226177224), body);
        // The returned model is built from the arguments, not from the reply, and tag is not
        // copied into it. A null reply gives null.
        return result != null
            ? new OrderModel { OrderNo = orderNo, OrderMode = orderMode }
            : null;
    }

    public async Task DeleteByIdAsync(int id)
    {
        // The id is inserted into a route template with string.Format, and the body is an empty
        // object.
        await PostJsonAsync(string.Format(ResourceStrings.Get(-1226172822), id), new { });
    }
}
