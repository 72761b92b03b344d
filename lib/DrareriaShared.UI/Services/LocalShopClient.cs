using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using Newtonsoft.Json.Linq;

namespace DrareriaShared.UI.Services
{
    /// <summary>
    /// The client of the shop back end's customer records: customers, their phones, addresses
    /// and tags, and the orders of a customer. Every call goes to <see cref="BaseUrl"/> for the
    /// current store (<see cref="Http.RequireStoreId"/>) with the token <see cref="TokenProvider"/>
    /// gives, and a failed reply throws with the server's message.
    /// </summary>
    public class LocalShopClient
    {
        /// <summary>
        /// This single shared instance means that setting BaseUrl or TokenProvider on Default
        /// changes it for every caller.
        /// </summary>
        public static LocalShopClient Default { get; } = new LocalShopClient();

        /// <summary>The back end's address; the host sets it from its settings.</summary>
        public string BaseUrl { get; set; } = "http://127.0.0.1:5080/api";

        /// <summary>Gives the signed-in user's token for each call.</summary>
        public Func<string> TokenProvider { get; set; }

        /// <summary>
        /// A missing provider gives a null token, and requests are then sent without an
        /// Authorization header.
        /// </summary>
        private string Token => TokenProvider?.Invoke();

        /// <summary>
        /// storeId is always the first query pair, and RequireStoreId throws before any request
        /// when no store is chosen. For example, store "s1" with ("customers", "page", "2") gives
        /// BaseUrl + "/crm/customers?storeId=s1&amp;page=2".
        /// </summary>
        private string Url(string path, params string[] query)
        {
            var pairs = new List<string> { "storeId", Http.RequireStoreId() };
            pairs.AddRange(query);
            return BaseUrl.TrimEnd('/') + "/crm/" + path + Http.BuildQueryString(pairs.ToArray());
        }

        private async Task<JToken> DataAsync(Task<HttpResponseMessage> request)
        {
            // The response is disposed once it has been read, and the returned JToken no longer
            // depends on it.
            using (var response = await request.ConfigureAwait(false))
            {
                // Takes the envelope's data when present, else the whole body, so callers get the
                // same shape either way.
                var result = await Http.HandleNetResponseAsync(response, (status, body) => body is JObject o && o.ContainsKey("data") ? o["data"] : body, Token).ConfigureAwait(false);
                // A failed reply throws a plain Exception with the server's message.
                if (!result.Success) throw new Exception(result.ErrorMessage ?? "请求失败");
                return result.Data;
            }
        }

        private static LocalShopPage ToPage(JToken data)
        {
            // Records are read from "records", then "list", then a bare array. Without "total",
            // the record count is used, so a bare array of 3 gives Total 3.
            var records = (data?["records"] as JArray) ?? (data?["list"] as JArray) ?? (data as JArray);
            return new LocalShopPage
            {
                Records = records?.OfType<JObject>().ToList() ?? new List<JObject>(),
                Total = (int?)data?["total"] ?? records?.Count ?? 0
            };
        }

        /// <summary>The signed-in member's number, which marks the customers they created.</summary>
        public async Task<string> GetUserNoAsync()
        {
            var data = await DataAsync(Http.GetAsNetAsync(Url("members/me"), Token)).ConfigureAwait(false);
            // Gives null when the reply has no userNo.
            return (string)data?["userNo"];
        }

        public async Task<List<StaffMemberBrief>> GetMembersAsync()
        {
            var data = await DataAsync(Http.GetAsNetAsync(Url("members"), Token)).ConfigureAwait(false);
            // A member without memberId gets 0. An unexpected shape gives an empty list.
            return ((data?["records"] as JArray) ?? (data as JArray))?.OfType<JObject>().Select(m => new StaffMemberBrief
            {
                MemberId = (int?)m["memberId"] ?? 0,
                StaffNo = (string)m["staffNo"],
                Nickname = (string)m["nickname"],
                AvatarUrl = (string)m["avatarUrl"]
            }).ToList() ?? new List<StaffMemberBrief>();
        }

        public async Task<LocalShopPage> GetCustomerPageAsync(string keyword, string tagId, bool favoritesOnly, int page, int pageSize)
        {
            // A null keyword or tagId is left out of the query by BuildQueryString. The flag is
            // sent as lowercase "true" or "false".
            var data = await DataAsync(Http.GetAsNetAsync(Url("customers", "keyword", keyword, "tagId", tagId,
                "favoritesOnly", favoritesOnly ? "true" : "false", "page", page.ToString(), "pageSize", pageSize.ToString()), Token)).ConfigureAwait(false);
            return ToPage(data);
        }

        /// <summary>
        /// Data that is not an object gives null.
        /// </summary>
        public async Task<JObject> GetCustomerAsync(string customerId)
            => await DataAsync(Http.GetAsNetAsync(Url("customers/" + Uri.EscapeDataString(customerId ?? string.Empty)), Token)).ConfigureAwait(false) as JObject;

        public async Task<JObject> GetCustomerByPhoneAsync(string phone)
            => await DataAsync(Http.GetAsNetAsync(Url("customers/by-phone", "phone", phone), Token)).ConfigureAwait(false) as JObject;

        public async Task<LocalShopPage> GetOrderPageAsync(OrderPageRequest request)
        {
            // A null request asks for page 1 with 20 rows and no customer ids.
            var body = new JObject
            {
                ["customerIds"] = new JArray(request?.CustomerIds ?? new string[0]),
                ["currentPage"] = request?.CurrentPage ?? 1,
                ["pageSize"] = request?.PageSize ?? 20
            };
            return ToPage(await DataAsync(Http.PostAsNetAsync(Url("orders/page"), body, Token)).ConfigureAwait(false));
        }

        public async Task<JObject> CreateCustomerAsync(Customer customer, int saleMemberId)
        {
            var body = CustomerBody(customer);
            // saleMemberId is sent only on create. The update body does not carry it.
            body["saleMemberId"] = saleMemberId;
            return await DataAsync(Http.PostAsNetAsync(Url("customers"), body, Token)).ConfigureAwait(false) as JObject;
        }

        public async Task<JObject> UpdateCustomerAsync(Customer customer)
            => await DataAsync(Http.PutAsNetAsync(Url("customers/" + Uri.EscapeDataString(customer?.CustomerId ?? string.Empty)), CustomerBody(customer), Token)).ConfigureAwait(false) as JObject;

        public Task SetCustomerFavoriteAsync(string customerId, bool isFavorite)
            => DataAsync(Http.PutAsNetAsync(Url("customers/" + Uri.EscapeDataString(customerId ?? string.Empty) + "/favorite"), new JObject { ["isFavorite"] = isFavorite }, Token));

        public Task SetCustomerTagsAsync(string customerId, List<string> tagIds)
            => DataAsync(Http.PutAsNetAsync(Url("customers/" + Uri.EscapeDataString(customerId ?? string.Empty) + "/tags"), new JObject { ["tagIds"] = new JArray(tagIds ?? new List<string>()) }, Token));

        public async Task<List<JObject>> GetCustomerTagsAsync()
        {
            var data = await DataAsync(Http.GetAsNetAsync(Url("tags"), Token)).ConfigureAwait(false);
            // Unlike the other list calls, an unexpected shape gives null here, not an empty list.
            return ((data?["records"] as JArray) ?? (data as JArray))?.OfType<JObject>().ToList();
        }

        public Task UpsertCustomerTagAsync(CustomerTag tag)
        {
            var body = new JObject
            {
                ["name"] = tag?.Name,
                ["color"] = tag?.Color,
                ["remark"] = tag?.Remark,
                ["sortOrder"] = tag?.SortOrder ?? 0,
                ["isActive"] = tag?.IsActive ?? true,
                ["isSpecial"] = tag?.IsSpecial ?? false
            };
            // An empty TagId creates the tag with POST, and any other value updates that tag with
            // PUT. The body is the same both ways and never carries the id.
            return string.IsNullOrEmpty(tag?.TagId)
                ? DataAsync(Http.PostAsNetAsync(Url("tags"), body, Token))
                : DataAsync(Http.PutAsNetAsync(Url("tags/" + Uri.EscapeDataString(tag.TagId)), body, Token));
        }

        /// <summary>Deletes a tag and gives the number of customers it was taken off.</summary>
        public async Task<int> DeleteCustomerTagAsync(string tagId)
        {
            var data = await DataAsync(Http.DeleteAsNetAsync(Url("tags/" + Uri.EscapeDataString(tagId ?? string.Empty)), Token)).ConfigureAwait(false);
            // The reply is either a bare integer or an object with affectedCount. Any other shape
            // gives 0.
            return data != null && data.Type == JTokenType.Integer ? (int)data : (int?)data?["affectedCount"] ?? 0;
        }

        public Task SetCustomerTagActiveAsync(string tagId, bool isActive)
            => DataAsync(Http.PutAsNetAsync(Url("tags/" + Uri.EscapeDataString(tagId ?? string.Empty) + "/active"), new JObject { ["isActive"] = isActive }, Token));

        public Task SortCustomerTagsAsync(List<(string id, int sortOrder)> orders)
        {
            // A null list sends an empty items array. Each pair is sent as tagId and sortOrder.
            var items = new JArray((orders ?? new List<(string id, int sortOrder)>()).Select(o => new JObject { ["tagId"] = o.id, ["sortOrder"] = o.sortOrder }));
            return DataAsync(Http.PutAsNetAsync(Url("tags/sort"), new JObject { ["items"] = items }, Token));
        }

        public async Task<JObject> CreateCustomerPhoneAsync(string customerId, string phone, string label, bool isDefault)
            => await DataAsync(Http.PostAsNetAsync(Url("customers/" + Uri.EscapeDataString(customerId ?? string.Empty) + "/phones"),
                new JObject { ["phone"] = phone, ["label"] = label, ["isDefault"] = isDefault }, Token)).ConfigureAwait(false) as JObject;

        public async Task<JObject> UpdateCustomerPhoneAsync(string customerId, string phoneId, string phone, string label, bool isDefault)
            => await DataAsync(Http.PutAsNetAsync(Url("customers/" + Uri.EscapeDataString(customerId ?? string.Empty) + "/phones/" + Uri.EscapeDataString(phoneId ?? string.Empty)),
                new JObject { ["phone"] = phone, ["label"] = label, ["isDefault"] = isDefault }, Token)).ConfigureAwait(false) as JObject;

        public Task DeleteCustomerPhoneAsync(string customerId, string phoneId)
            => DataAsync(Http.DeleteAsNetAsync(Url("customers/" + Uri.EscapeDataString(customerId ?? string.Empty) + "/phones/" + Uri.EscapeDataString(phoneId ?? string.Empty)), Token));

        /// <summary>The full number of a customer's phone; the back end checks the right to see it.</summary>
        public async Task<string> RevealPhoneAsync(string customerId, int phoneId)
        {
            // phoneId is an int, so it goes into the path unescaped.
            var data = await DataAsync(Http.GetAsNetAsync(Url("customers/" + Uri.EscapeDataString(customerId ?? string.Empty) + "/phones/" + phoneId + "/reveal"), Token)).ConfigureAwait(false);
            // The reply is either a bare string or an object holding phone. Any other shape gives
            // null.
            return data?.Type == JTokenType.String ? (string)data : (string)data?["phone"];
        }

        public async Task<string> RevealOrderCustomerPhoneAsync(string orderNo)
        {
            var data = await DataAsync(Http.GetAsNetAsync(Url("orders/" + Uri.EscapeDataString(orderNo ?? string.Empty) + "/customer-phone"), Token)).ConfigureAwait(false);
            return data?.Type == JTokenType.String ? (string)data : (string)data?["phone"];
        }

        public async Task<CustomerAddress> CreateCustomerAddressAsync(string customerId, string label, string detail, bool isPrimary)
        {
            var data = await DataAsync(Http.PostAsNetAsync(Url("customers/" + Uri.EscapeDataString(customerId ?? string.Empty) + "/addresses"),
                new JObject { ["label"] = label, ["detail"] = detail, ["isPrimary"] = isPrimary }, Token)).ConfigureAwait(false);
            // Data that is not an object gives null. Each field falls back to the value that was
            // sent.
            if (data == null || data.Type != JTokenType.Object) return null;
            return new CustomerAddress
            {
                Label = (string)data["label"] ?? label,
                Detail = (string)data["detail"] ?? detail,
                IsPrimary = (bool?)data["isPrimary"] ?? isPrimary
            };
        }

        /// <summary>
        /// Null fields are sent as JSON nulls rather than left out. The phone falls back to
        /// PrimaryPhone.
        /// </summary>
        private static JObject CustomerBody(Customer customer)
        {
            return new JObject
            {
                ["name"] = customer?.Name,
                ["nickname"] = customer?.Nickname,
                ["gender"] = customer?.Gender,
                ["group"] = customer?.Group,
                ["sourceDetail"] = customer?.SourceDetail,
                ["remark"] = customer?.Remark,
                ["phone"] = customer?.Phone ?? customer?.PrimaryPhone
            };
        }
    }
}
