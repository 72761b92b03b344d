/*
 * Turns shop settings, order remarks and upgrade requests into JSON bodies for the shared
 * PostJsonAsync helper, and maps returned JSON back into models through ParseRoleDetail and
 * ParseOrderDetail. The settings save packs shop fields, templates and payment methods into one
 * body, taking payment methods from the cachedPaymentMethods field shared with the rest of the
 * class. The lookup and post methods return null when the request yields no data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json.Linq;

internal sealed partial class SelroNexService2 : ISelroNexService
{
    public async Task UpdateSettingsAsync(ShopSettings settings)
    {
        // A null settings object sends no request. Null strings below become empty strings, so
        // every key is always present in the body.
        if (settings == null) return;
        var body = new JObject
        {
            ["shop_name"] = settings.ShopName ?? string.Empty,
            ["avatar_url"] = settings.AvatarUrl ?? string.Empty,
            ["address"] = settings.Address ?? string.Empty,
            ["contact_phone"] = settings.ContactPhone ?? string.Empty,
            ["shop_code"] = settings.ShopCode ?? string.Empty,
        };

        // Templates is always sent, as an empty array when the list is null; a template whose
        // Items is null gets an empty items array.
        var templates = new JArray();
        if (settings.Templates != null)
        {
            foreach (var t in settings.Templates)
            {
                var items = new JArray();
                // Each item carries the same fixed unit string, whatever the input.
                if (t.Items != null)
                    foreach (var it in t.Items)
                        items.Add(new JObject
                        {
                            ["product_id"] = it.ProductId ?? string.Empty,
                            ["product_name"] = it.ProductName ?? string.Empty,
                            ["material_id"] = it.MaterialId ?? string.Empty,
                            ["material_name"] = it.MaterialName ?? string.Empty,
                            ["width"] = it.Width,
                            ["height"] = it.Height,
                            ["unit"] = "公分",
                        });
                templates.Add(new JObject
                {
                    ["name"] = t.Name ?? string.Empty,
                    ["items"] = items,
                });
            }
        }
        body["templates"] = templates;
        // Without a cached list, the defaults from BuildDefaultPaymentMethods are sent instead, so
        // payment_methods is never left out.
        var methods = cachedPaymentMethods ?? BuildDefaultPaymentMethods(true);
        var pmArr = new JArray();
        foreach (var m in methods)
        {
            pmArr.Add(new JObject
            {
                ["method_id"] = m.MethodId,
                ["name"] = m.Name,
                ["color"] = m.Color,
                ["sort_order"] = m.SortOrder,
                ["is_active"] = m.IsActive,
                ["remark"] = m.Remark ?? string.Empty,
            });
        }
        body["payment_methods"] = pmArr;
        // Any data returned by this post is discarded.
        await PostJsonAsync("api/selronex/settings", body);
    }

    public async Task<RoleDetail> GetRoleDetailAsync(string roleName)
    {
        // The role name goes into the path as given, with no escaping.
        var r = await GetDataAsync($"api/nest/lormevia/roles/name/{roleName}");
        // Both a missing result and a JSON null token map to a null detail.
        if (r == null || r.Type == JTokenType.Null) return null;
        return ParseRoleDetail(r);
    }

    public async Task<OrderModel> PostOrderRemarkAsync(string orderId, string remark)
    {
        var body = new JObject();
        // A null or empty remark posts an empty object.
        if (!string.IsNullOrEmpty(remark))
            body["remark"] = remark;
        var data = await PostJsonAsync(
            ResourceStrings.fqv(-1226177697) + orderId + ResourceStrings.fqv(-1226151568), body);
        return data == null ? null : ParseOrderDetail(data);
    }

    public async Task<SubscriptionUpgradeResult> UpgradeSubscriptionAsync(string targetLevel)
    {
        var result = await PostJsonAsync(
            "api/selronex/subscription/upgrade",
            new { target_level = targetLevel ?? string.Empty });
        if (result == null) return null;

        // A missing deduction_cents key reads as 0; for example, a reply with only order_id and
        // pay_url gives DeductionCents 0.
        return new SubscriptionUpgradeResult
        {
            OrderId = (string)result["order_id"],
            PayUrl = (string)result["pay_url"],
            DeductionCents = (int)(result["deduction_cents"] ?? 0),
        };
    }

}
