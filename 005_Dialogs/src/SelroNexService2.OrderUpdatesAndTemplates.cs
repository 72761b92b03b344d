/*
 * Sends order, subscription, product-template, staff-role and statement-preview requests to a
 * remote service as JSON posts, and maps the replies into UI models. Each public method that sends
 * a request builds a JObject or an anonymous object and passes it to PostJsonAsync. PostJsonAsync
 * serializes the body with the shared jsonSettings and hands it to SendRequestAsync. The JToken
 * replies are then parsed by ParseOrderDetail or read field by field. LoadCustomerCacheAsync
 * shares one session refresh task under cacheLock, so concurrent callers await the same task
 * instead of each starting its own.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

internal sealed partial class SelroNexService2 : ISelroNexService
{

    public async Task<OrderModel> AdvanceOrderStatusAsync(string orderId, string contentValue)
    {
        JObject jObject = new JObject();
        // A null contentValue is sent as an empty string, so the field is always present in the
        // body.
        jObject[ResourceStrings.fqv(-1226177748)] = (JToken)(contentValue ?? string.Empty);
        JToken response = await PostJsonAsync(ResourceStrings.fqv(-1226177697) + orderId + ResourceStrings.fqv(-1226177718), jObject);
        // A missing reply and a JSON null reply both yield null instead of reaching
        // ParseOrderDetail.
        if (response == null || response.Type == JTokenType.Null)
        {
            return null;
        }
        return ParseOrderDetail(response);
    }

    public async Task SubmitIdListAsync(List<string> idList, string path)
    {
        JObject jObject = new JObject();
        // A null list is sent as an empty array, so the field is never omitted.
        jObject[ResourceStrings.fqv(-1226177208)] = ((idList != null) ? JArray.FromObject(idList) : new JArray());
        await PostJsonAsync(ResourceStrings.fqv(-1226177606) + path + ResourceStrings.fqv(-1226151530), jObject);
    }

    public async Task<OrderModel> UpdateOrderAsync(OrderModel order)
    {
        OrderModel result;
        JToken response;
        // Without an order number no request path can be built, so null is returned and nothing is
        // sent.
        if (order == null || string.IsNullOrEmpty(order.OrderNo))
        {
            return null;
        }
        JObject @object = BuildOrderPayload(order);
        response = await PostJsonAsync(ResourceStrings.fqv(-1226177697) + order.OrderNo + ResourceStrings.fqv(-1226151268), @object);
        // Only a C# null is checked here, so a JSON null token is still passed to
        // ParseOrderDetail.
        if (response == null)
        {
            result = null;
        }
        else
        {
            result = ParseOrderDetail(response);
        }
        return result;
    }

    public async Task<SubscriptionUpgradeResult> RenewSubscriptionAsync()
    {
        JToken response;
        SubscriptionUpgradeResult result;
        // The empty anonymous object serializes to an empty JSON object, so PostJsonAsync takes
        // its non-null branch.
        response = await PostJsonAsync(ResourceStrings.fqv(-1226172533), new { });
        if (response == null)
        {
            result = null;
        }
        else
        {
            // Casting a missing field's null token to string gives null, so an absent OrderId or
            // PayUrl becomes null without an exception.
            result = new SubscriptionUpgradeResult
            {
                OrderId = ((string)response[(object)ResourceStrings.fqv(-1226174073)]),
                PayUrl = ((string)response[(object)ResourceStrings.fqv(-1226172502)])
            };
        }
        return result;
    }

    private async Task<JToken> PostJsonAsync(string path, object body)
    {
        // When body is null, a fixed resource string is sent as the request text in place of
        // serialized JSON.
        string text = (body != null) ? JsonConvert.SerializeObject(body, Formatting.None, jsonSettings) : ResourceStrings.fqv(-1226172379);
        return await SendRequestAsync(ResourceStrings.fqv(-1226176374), path, text, true, null, true);
    }

    public async Task SaveProductTemplatesAsync(List<ProductTemplate> templates)
    {
        JArray jArray = new JArray();
        if (templates != null)
        {
            foreach (ProductTemplate item in templates)
            {
                // Each template becomes an object holding its name and an item array. A template
                // with null Items gets an empty array.
                JArray jArray2 = new JArray();
                if (item.Items != null)
                {
                    foreach (ProductTemplateItem item2 in item.Items)
                    {
                        jArray2.Add((JToken)new JObject
                        {
                            // Null text values are written as empty strings. Width and Height are
                            // written as they are, and the last field is the same constant for
                            // every item.
                            [ResourceStrings.fqv(-1226176966)] = (JToken)(item2.ProductId ?? string.Empty),
                            [ResourceStrings.fqv(-1226151767)] = (JToken)(item2.ProductName ?? string.Empty),
                            [ResourceStrings.fqv(-1226176816)] = (JToken)(item2.MaterialId ?? string.Empty),
                            [ResourceStrings.fqv(-1226151721)] = (JToken)(item2.MaterialName ?? string.Empty),
                            [ResourceStrings.fqv(-1226151740)] = (JToken)item2.Width,
                            [ResourceStrings.fqv(-1226151688)] = (JToken)item2.Height,
                            [ResourceStrings.fqv(-1226176871)] = (JToken)ResourceStrings.fqv(-1226151701)
                        });
                    }
                }
                jArray.Add((JToken)new JObject
                {
                    [ResourceStrings.fqv(-1226177881)] = (JToken)(item.Name ?? string.Empty),
                    [ResourceStrings.fqv(-1226151710)] = (JToken)jArray2
                });
            }
        }

        JObject jObject = new JObject
        {
            [ResourceStrings.fqv(-1226174125)] = (JToken)jArray
        };
        await PostJsonAsync(ResourceStrings.fqv(-1226174156), jObject);
    }

    public async Task AssignStaffRoleAsync(StaffMember staff)
    {
        object obj;
        JObject val;
        if (staff == null)
        {
            return;
        }
        obj = staff.MemberId;
        val = new JObject();
        val[ResourceStrings.fqv(-1226177563)] = (JToken)staff.RoleCode;
        // MemberId is formatted into the request path, and RoleCode is sent as it is, even when
        // null.
        await PostJsonAsync(string.Format(ResourceStrings.fqv(-1226151172), obj), val);
    }

    private async Task LoadCustomerCacheAsync(string path)
    {
        Task connectTask;
        // Returns at once when a token is already cached, or when the path starts with the prefix
        // tested below, ignoring case.
        if (!string.IsNullOrEmpty(cachedToken))
        {
            return;
        }
        if (path != null && path.StartsWith(ResourceStrings.fqv(-1226176757), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        lock (cacheLock)
        {
            // An existing task, running or finished, is reused. A new refresh starts only when
            // there is none, or the last one faulted or was cancelled.
            if (cachedLoadTask == null || cachedLoadTask.IsFaulted || cachedLoadTask.IsCanceled)
            {
                cachedLoadTask = RefreshSessionAsync();
            }
            connectTask = cachedLoadTask;
        }
        // The task is awaited outside the lock, so other callers can join it in the meantime.
        await connectTask.ConfigureAwait(false);
        if (!string.IsNullOrEmpty(cachedToken))
        {
            return;
        }
        lock (cacheLock)
        {
            // A refresh that ends without a token is cleared so the next call retries. The clear
            // happens only if this is still the same task. Example: callers A and B await task T,
            // and A clears it. B then finds null, not T, and leaves alone any newer task.
            if (cachedLoadTask == connectTask)
            {
                cachedLoadTask = null;
            }
        }
    }

    public async Task<StatementPreviewTokenResult> CreateStatementPreviewTokenAsync(
        string accountId,
        DateTime? fromDate,
        DateTime? toDate)
    {
        JObject jObject = new JObject();
        jObject[ResourceStrings.fqv(-1226176636)] = (JToken)(accountId ?? string.Empty);
        // Both dates go through SelroNexDateHelper before being sent.
        jObject[ResourceStrings.fqv(-1226176589)] = (JToken)SelroNexDateHelper.ToUtcFrom(fromDate);
        jObject[ResourceStrings.fqv(-1226176604)] = (JToken)SelroNexDateHelper.ToUtcTo(toDate);
        JObject request = jObject;
        JToken response = await PostJsonAsync(ResourceStrings.fqv(-1226176553), request);
        if (response == null || response.Type == JTokenType.Null)
        {
            return null;
        }
        JToken data = response;
        return new StatementPreviewTokenResult
        {
            Token = (string)data[(object)ResourceStrings.fqv(-1226176527)],
            Url = (string)data[(object)ResourceStrings.fqv(-1226176539)],
            ExpiresIn = (int)(data[(object)ResourceStrings.fqv(-1226176741)] ?? ((JToken)3600))
        };
    }
}
