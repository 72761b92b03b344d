/*
 * Wraps remote order, customer, role and points endpoints in typed async calls. Each method builds
 * a request path from ResourceStrings.fqv fragments plus caller IDs, sends it through the shared
 * GetJsonAsync, PostJsonAsync or PutJsonAsync helpers, and maps the JSON reply into models with
 * static Parse helpers. Empty replies become null, an empty list or zeros, depending on the
 * method, so callers must check for these rather than expect an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil;

internal sealed partial class SelroNexService2 : ISelroNexService
{
    public async Task<RoleImpactReport> GetRoleImpactReportAsync(string roleId, List<string> productCodes)
    {
        // A null productCodes is sent as an empty array, so the body always carries the list
        // field. A missing member count reads as 0.
        JToken data = await this.PutJsonAsync(ResourceStrings.fqv(-1226172318) + roleId + ResourceStrings.fqv(-1226172774), new JObject { [ResourceStrings.fqv(-1226176904)] = JArray.FromObject(productCodes ?? new List<string>()) });
        if (data == null || data.Type == JTokenType.Null)
        {
            return null;
        }
        return new RoleImpactReport
        {
            Changes = SelroNexService2.ParseRoleImpactChanges(data[ResourceStrings.fqv(-1226172796)] as JArray),
            AffectedMemberCount = (int)(data[ResourceStrings.fqv(-1226172746)] ?? 0)
        };
    }

    public async Task<CustomerInfo> FindCustomerInfoAsync(string searchText)
    {
        // Only a customer whose CorpPhone matches searchText exactly, ignoring case, is accepted.
        // Other search hits are dropped. The match then costs a second request to load full
        // details by CustomerId.
        Customer customer = (await this.SearchCustomersAsync(searchText) ?? new List<Customer>()).FirstOrDefault((Customer x) => string.Equals(x.CorpPhone, searchText, StringComparison.OrdinalIgnoreCase));
        if (customer == null)
        {
            return null;
        }
        return await LoadCustomerInfoAsync(customer.CustomerId);
    }

    public async Task<List<OrderPaymentLine>> GetOrderPaymentLinesAsync(string orderId)
    {
        // Passing false and null to GetJsonAsync keeps the same flags as the points summary call.
        JToken data = await this.GetJsonAsync(string.Concat(ResourceStrings.fqv(-1226177697), orderId, ResourceStrings.fqv(-1226170424)), false, null, false);
        if (data == null)
        {
            return new List<OrderPaymentLine>();
        }
        List<OrderPaymentLine> list = new List<OrderPaymentLine>();
        // A reply that is not a JSON array is treated as empty, so the method returns an empty
        // list instead of throwing.
        foreach (JToken item in data as JArray ?? new JArray())
        {
            list.Add(SelroNexService2.ParseOrderPaymentLine(item));
        }
        return list;
    }

    public async Task<PointsUsagePage> GetPointsUsageAsync(int? statusFilter, DateTime? fromDate, DateTime? toDate, int pageNumber, int pageSize)
    {
        // Pagination and date filtering are handled by LoadPointsUsageAsync; this overload only
        // fixes the endpoint path.
        return await this.LoadPointsUsageAsync(ResourceStrings.fqv(-1226174023), statusFilter, fromDate, toDate, pageNumber, pageSize);
    }

    public async Task DeleteOrderAttachmentAsync(string parentId, string childId)
    {
        await this.PostJsonAsync(ResourceStrings.fqv(-1226177697) + parentId + ResourceStrings.fqv(-1226172190) + childId + ResourceStrings.fqv(-1226172275), new { });
    }

    /// <summary>
    /// The server reports amounts as whole cents in long fields. For example, 12345 becomes 123.45
    /// after CentsToAmount. Any missing field falls back to zero.
    /// </summary>
    public async Task<(int Total, decimal GrossPayAmount, decimal NetPayAmount)> GetPointsSummaryAsync()
    {
        JToken data = await this.GetJsonAsync(ResourceStrings.fqv(-1226173404), false, null, false);
        if (data == null || data.Type == JTokenType.Null)
        {
            return (0, 0m, 0m);
        }
        return (
            Total: (int)(data[ResourceStrings.fqv(-1226171527)] ?? 0),
            GrossPayAmount: SelroNexService2.CentsToAmount((long)(data[ResourceStrings.fqv(-1226171545)] ?? ((JToken)0L))),
            NetPayAmount: SelroNexService2.CentsToAmount((long)(data[ResourceStrings.fqv(-1226171356)] ?? ((JToken)0L)))
        );
    }

    public async Task<OrderModel> AdvanceStageAsync(string orderNumber)
    {
        // An empty object is posted because the endpoint takes no payload. A null reply yields a
        // null order.
        JToken data = await this.PostJsonAsync(ResourceStrings.fqv(-1226177697) + orderNumber + ResourceStrings.fqv(-1226177669), new { });
        return data == null ? null : SelroNexService2.ParseOrderDetail(data);
    }

    public async Task<OrderModel> SetOrderInvoiceAsync(string orderId, bool includeItems)
    {
        // The reply is checked for both a C# null and a JSON null token before ParseOrderDetail is
        // called.
        JToken data = await this.PostJsonAsync(ResourceStrings.fqv(-1226177697) + orderId + ResourceStrings.fqv(-1226151493), new JObject { [ResourceStrings.fqv(-1226151542)] = includeItems });
        if (data == null || data.Type == JTokenType.Null)
        {
            return null;
        }
        return SelroNexService2.ParseOrderDetail(data);
    }

    public async Task ExecuteFormattedRequestAsync(int id)
    {
        // The id is placed into the format placeholders of the resource string, unlike the
        // concatenated paths used elsewhere.
        await this.PutJsonAsync(string.Format(ResourceStrings.fqv(-1226172451), id), new { });
    }

    public async Task<OrderModel> UpdateOrderLineAsync(string orderId, string subPath, object requestBody)
    {
        // The body must serialize to a JSON object, because JObject.FromObject throws for arrays
        // or primitive values. A null body is replaced by an empty object.
        JToken data = await this.PostJsonAsync(ResourceStrings.fqv(-1226177697) + orderId + ResourceStrings.fqv(-1226172402) + subPath, JObject.FromObject(requestBody ?? new { }));
        return data == null ? null : SelroNexService2.ParseOrderDetail(data);
    }
}
