/*
 * Implements part of ISelroNexService by sending JSON requests through the PostJsonAsync,
 * GetJsonAsync and SendRequestAsync helpers and mapping the returned JToken into model objects.
 * When the response is null, most methods return null or an empty list instead of throwing. Some
 * filtering happens on the client after a single fixed-size page is fetched. The two dialog
 * members are not supported here.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using DrareriaShared.UI;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json.Linq;

internal sealed partial class SelroNexService2 : ISelroNexService
{
    /// <summary>
    /// Both dialog members are explicit interface implementations that throw NotSupportedException,
    /// so calling them through ISelroNexService always fails.
    /// </summary>
    Task<OrderModel> ISelroNexService.ShowNewOrderDialogAsync(object owner, OrderModel order, DesignSubmitData designData)
    {
        throw new NotSupportedException();
    }

    Task<OrderLineModel> ISelroNexService.ShowProductEditDialogAsync(object owner, OrderLineModel line, List<Product> products, List<Material> materials, List<string> options, List<OrderAttachment> attachments, bool isNewLine, bool isReadOnly)
    {
        throw new NotSupportedException();
    }

    private async Task LoadStoresAsync()
    {
        try
        {
            // Any exception from the store fetch is caught and discarded, so this task always
            // completes normally.
            await this.fetchStoresAsync(true).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    public async Task<CustomerAddress> AddAddressAsync(string customerId, string label, string detail, bool isPrimary)
    {
        // A null label or detail is sent as an empty string, so the request body always carries
        // all three keys.
        JObject body = new JObject { ["label"] = label ?? string.Empty, ["detail"] = detail ?? string.Empty, ["isPrimary"] = isPrimary };
        JToken token = await this.PostJsonAsync("/customers/" + customerId + "/addresses/add", body);
        if (token == null)
            return null;
        // A missing or null isPrimary in the response reads as false.
        return new CustomerAddress
        {
            Label = (string)token["label"],
            Detail = (string)token["detail"],
            IsPrimary = (bool?)token["isPrimary"] ?? false
        };
    }

    public async Task DeleteAddressAsync(string customerId, string label)
    {
        // Nothing is sent when label is null or empty, and the request path is built from label.
        if (!string.IsNullOrEmpty(label))
            await this.PostJsonAsync("/customers/" + label + "/addresses", new { });
    }

    public async Task<Product> ExtendProductAsync(Product product)
    {
        if (product == null)
            return null;
        JObject body = BuildProductPayload(product);
        JToken token = await this.PostJsonAsync("/products/AddProduct", body);
        if (token == null)
            return null;
        // ProductId is set on the caller's own instance, which is then returned. On a null
        // response the product is left unchanged and null is returned.
        product.ProductId = (string)token["productId"];
        return product;
    }

    public async Task<JToken> GetCSRCountDataAsync(string query)
    {
        return await this.SendRequestAsync("/get-CSR-count_data", query, null, true, null, true);
    }

    public async Task<List<PaymentModel>> GetPaymentsAsync(DateTime? startDate, DateTime? endDate, string method, string searchKeyword, bool includeVoided = false)
    {
        JToken token = await this.PostJsonAsync("/get-payment-list", new JObject
        {
            ["startTime"] = SelroNexDateHelper.ToUtcFrom(startDate),
            ["endTime"] = SelroNexDateHelper.ToUtcTo(endDate),
            ["method"] = method == "全部" ? string.Empty : (method ?? string.Empty),
            ["searchKeyword"] = searchKeyword ?? string.Empty,
            ["pageNum"] = 1,
            ["pageSize"] = 500
        });
        if (token == null)
        {
            return new List<PaymentModel>();
        }

        List<PaymentModel> result = new List<PaymentModel>();
        JToken list = token["rows"] ?? new JArray();
        foreach (JToken item in list)
        {
            PaymentModel payment = ParsePaymentSummary(item);
            // Voided payments are dropped unless includeVoided is set. For example, 3 rows with 1
            // voided yield 2 payments.
            if (includeVoided || !payment.IsVoided)
            {
                result.Add(payment);
            }
        }
        return result;
    }

    public async Task<List<ProductCategory>> GetProductCategoriesAsync()
    {
        JToken token = await this.GetJsonAsync("/products/getCategoryList", false, null, false);
        if (token == null)
        {
            return new List<ProductCategory>();
        }

        List<ProductCategory> result = new List<ProductCategory>();
        // If the response is not a JSON array, the cast gives null and the method returns an empty
        // list.
        JArray list = token as JArray;
        foreach (JToken item in list ?? new JArray())
        {
            // A missing sortOrder or productCount becomes 0, and a missing isActive becomes true.
            result.Add(new ProductCategory
            {
                CategoryId = (string)item["categoryId"],
                Name = (string)item["name"],
                SortOrder = (int)(item["sortOrder"] ?? 0),
                IsActive = (bool?)item["isActive"] ?? true,
                ProductCount = (int)(item["productCount"] ?? 0)
            });
        }
        return result;
    }

    public async Task<List<OrderModel>> GetOrdersForCustomerAsync(string customerId)
    {
        if (string.IsNullOrEmpty(customerId))
        {
            return new List<OrderModel>();
        }

        // The request has no customer filter. Matching on CustomerId happens below, so only the
        // customer's orders within these first 200 in-progress rows are returned.
        JToken token = await this.PostJsonAsync("/orders/workdesk/list", new JObject
        {
            ["searchValue"] = string.Empty,
            ["startTime"] = string.Empty,
            ["endTime"] = string.Empty,
            ["progressStage"] = "全部处理中",
            ["unreadOnly"] = false,
            ["pageNum"] = 1,
            ["pageSize"] = 200
        });
        if (token == null)
        {
            return new List<OrderModel>();
        }
        List<OrderModel> result = new List<OrderModel>();
        foreach (JToken row in token["rows"] ?? new JArray())
        {
            OrderModel order = ParseOrder(row);
            if (order.CustomerId == customerId)
            {
                result.Add(order);
            }
        }
        return result;
    }

    public async Task<OrderModel> GetOrderDetailAsync(string orderId, string lookupKey, string lookupValue)
    {
        JToken token = await this.PostJsonAsync("/orders/" + orderId + "/detail", new JObject
        {
            ["lookupKey"] = lookupKey ?? string.Empty,
            ["lookupValue"] = lookupValue ?? string.Empty
        });
        // A missing response and a JSON null both give null, and only a real token reaches
        // ParseOrderDetail.
        return token == null || token.Type == JTokenType.Null ? null : ParseOrderDetail(token);
    }
}
