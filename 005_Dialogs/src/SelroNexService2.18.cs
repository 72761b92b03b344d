using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using LordaFen.Bridge;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Configuration;

/// <summary>
/// SelroNex API 服务实现：请求通道（宿主 HTTP 代理与直连 HttpClient）以及接口里只以其它形式存在的成员。
/// </summary>
internal sealed partial class SelroNexService2 : ISelroNexService
{
    #region 请求通道

    /// <summary>零售后台接口根地址，取自当前环境。</summary>
    private static string RetailerApiBase => DrareriaEnvironment.ApiBaseUrl.TrimEnd('/');

    /// <summary>后台按店铺区分数据；当前店铺 id 存在 cachedToken 里。</summary>
    private SelroNexService2 Http => this;

    private string CustomerApiToken => sessionProvider != null ? sessionProvider.AccessToken : null;

    private string OpsGetToken() => CustomerApiToken;

    private string OpsPostToken() => CustomerApiToken;

    private string StoreIdOrEmpty() => cachedToken ?? string.Empty;

    private string RequireStoreId()
    {
        string storeId = cachedToken;
        if (string.IsNullOrEmpty(storeId))
        {
            throw new InvalidOperationException("尚未选择门店");
        }
        return storeId;
    }

    private string OpsGet(string query = null)
    {
        string url = "?storeId=" + Uri.EscapeDataString(StoreIdOrEmpty());
        return string.IsNullOrEmpty(query) ? url : url + "&" + query;
    }

    private string BuildQueryString(params string[] pairs)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i + 1 < pairs.Length; i += 2)
        {
            sb.Append(sb.Length == 0 ? "?" : "&").Append(Uri.EscapeDataString(pairs[i])).Append('=').Append(Uri.EscapeDataString(pairs[i + 1] ?? string.Empty));
        }
        return sb.ToString();
    }

    /// <summary>经宿主 HTTP 代理发请求，按 {code,msg,data} 信封取出 data。</summary>
    private async Task<JToken> SendRequestAsync(string method, string path, string body, bool waitForSession, int[] allowedCodes, bool toastOnError)
    {
        if (waitForSession)
        {
            await LoadCustomerCacheAsync(path).ConfigureAwait(false);
        }
        HttpProxyRequest request = new HttpProxyRequest { Method = method, Url = DrareriaEnvironment.Combine(path), Body = body };
        foreach (KeyValuePair<string, string> header in BuildDefaultHeaders())
        {
            request.Headers[header.Key] = header.Value;
        }
        if (!string.IsNullOrEmpty(CustomerApiToken))
        {
            request.Headers["Authorization"] = ResourceStrings.fqv(-1226153142) + " " + CustomerApiToken;
        }
        try
        {
            return ParseResponse(await httpClient.SendHttpRequestAsync(request).ConfigureAwait(false), path, allowedCodes);
        }
        catch (Exception ex) when (toastOnError && !(ex is UnauthorizedAccessException))
        {
            ShowToast(Truncate(ex.Message, 200), GetHostWindowHandle());
            throw;
        }
    }

    private Task<JToken> GetDataAsync(string path)
    {
        return SendRequestAsync("GET", path, null, false, null, false);
    }

    private Task<JToken> PutJsonAsync(string path, object body)
    {
        return SendRequestAsync("PUT", path, JsonConvert.SerializeObject(body, Formatting.None, jsonSettings), true, null, true);
    }

    /// <summary>直连 HttpClient：带会话令牌与当前店铺头。</summary>
    private async Task<HttpResponseMessage> SendNetAsync(HttpMethod method, string url, object body)
    {
        HttpRequestMessage request = new HttpRequestMessage(method, url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : DrareriaEnvironment.Combine(url));
        ApplyAuthHeaders(request);
        if (body != null)
        {
            request.Content = body as HttpContent ?? JsonContent(body is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(body));
        }
        return await http.SendAsync(request).ConfigureAwait(false);
    }

    private static HttpContent JsonContent(string json) => new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json");

    private Task<HttpResponseMessage> GetAsNetAsync(string url, string token) => SendNetAsync(HttpMethod.Get, url, null);

    private Task<HttpResponseMessage> DeleteAsNetAsync(string url, string token) => SendNetAsync(HttpMethod.Delete, url, null);

    private Task<HttpResponseMessage> PostAsNetAsync(string url, object body, string token) => SendNetAsync(HttpMethod.Post, url, body);

    private Task<HttpResponseMessage> PutAsNetAsync(string url, object body, string token) => SendNetAsync(HttpMethod.Put, url, body);

    private Task<HttpResponseMessage> PatchAsNetAsync(string url, object body, string token) => SendNetAsync(new HttpMethod("PATCH"), url, body);

    /// <summary>一次直连请求的结果；可直接当作解析出的数据使用。</summary>
    private sealed class NetResult<T>
    {
        public bool Success { get; set; }
        public T Data { get; set; }
        public string ErrorMessage { get; set; }

        public static implicit operator T(NetResult<T> result) => result == null ? default(T) : result.Data;
    }

    /// <summary>读出回复正文交给 parse（含失败的状态码，例如 409），2xx 才算成功。</summary>
    private async Task<NetResult<T>> HandleNetResponseAsync<T>(HttpResponseMessage resp, Func<int, JToken, T> parse, string token)
    {
        string text = resp.Content != null ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
        JToken json = null;
        try
        {
            json = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
        }
        catch (JsonException)
        {
        }
        NetResult<T> result = new NetResult<T> { Success = resp.IsSuccessStatusCode };
        result.Data = parse((int)resp.StatusCode, json);
        if (!result.Success)
        {
            result.ErrorMessage = json is JObject root ? (string)root["message"] ?? (string)root["msg"] : null;
        }
        return result;
    }

    private async Task HandleVoidNetResponseAsync(HttpResponseMessage resp, string token = null)
    {
        NetResult<JToken> result = await HandleNetResponseAsync(resp, (status, json) => json, token).ConfigureAwait(false);
        if (!result.Success)
        {
            throw new Exception(result.ErrorMessage ?? ((int)resp.StatusCode).ToString());
        }
    }

    private async Task<JToken> SendJsonAsync(HttpMethod method, string path, object body, string scene)
    {
        using (HttpResponseMessage resp = await SendNetAsync(method, path, body).ConfigureAwait(false))
        {
            return ParseResult(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), scene);
        }
    }

    private Task<JToken> FetchResultAsync(string path, string scene) => SendJsonAsync(HttpMethod.Get, path, null, scene);

    private Task<JToken> PostAsync(string path, object body, string scene, int retry) => SendJsonAsync(HttpMethod.Post, path, body, scene);

    private Task<JToken> PutAsync(string path, object body, string scene) => SendJsonAsync(HttpMethod.Put, path, body, scene);

    private Task<JToken> DeleteAsync(string path, string scene) => SendJsonAsync(HttpMethod.Delete, path, null, scene);

    #endregion

    #region 会话

    /// <summary>没有店铺时拉一次“我的店铺”，由它写入 cachedToken/cachedShopCode。</summary>
    private Task RefreshSessionAsync() => GetCurrentUserAsync();

    private async Task nde(bool force)
    {
        string before = cachedToken;
        if (force || string.IsNullOrEmpty(before))
        {
            await RefreshSessionAsync().ConfigureAwait(false);
        }
        if (!string.Equals(before, cachedToken, StringComparison.Ordinal))
        {
            Interlocked.Increment(ref retryCount);
        }
    }

    private async Task<bool> IsCodeAllowedAsync(int version)
    {
        try
        {
            await nde(false).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
        return sessionReady;
    }

    #endregion

    #region 解析

    private static RoleSummary ParseRoleSummary(JObject token)
    {
        if (token == null) return null;
        return new RoleSummary
        {
            Code = (string)token[ResourceStrings.Get(-1226164381)],
            Name = (string)token[ResourceStrings.Get(-1226177881)],
            IsPreset = ((bool?)token[ResourceStrings.Get(-1226177828)]).GetValueOrDefault(),
            IsActive = ((bool?)token[ResourceStrings.Get(-1226177843)]).GetValueOrDefault(true),
            MemberCount = (int)(token[ResourceStrings.Get(-1226177794)] ?? 0),
            PermissionCount = (int)(token[ResourceStrings.Get(-1226177812)] ?? 0)
        };
    }

    private static RoleDetail ParseRoleDetail(JToken token)
    {
        RoleSummary summary = ParseRoleSummary(token as JObject);
        return new RoleDetail
        {
            Code = summary?.Code,
            Name = summary?.Name,
            IsPreset = summary != null && summary.IsPreset,
            IsActive = summary == null || summary.IsActive,
            Permissions = (token[ResourceStrings.Get(-1226176904)] as JArray ?? new JArray()).Select(p => (string)p).ToList(),
            MemberIds = (token["memberIds"] as JArray ?? new JArray()).Select(m => (int)m).ToList()
        };
    }

    private static List<MemberPermissionChange> ParseRoleImpactChanges(JArray items)
    {
        List<MemberPermissionChange> changes = new List<MemberPermissionChange>();
        foreach (JToken item in items ?? new JArray())
        {
            changes.Add(new MemberPermissionChange
            {
                MemberId = (int)(item[ResourceStrings.Get(-1226178042)] ?? 0),
                Nickname = (string)item[ResourceStrings.Get(-1226177770)],
                Permission = (string)item["permission"],
                IsRemoval = ((bool?)item["isRemoval"]).GetValueOrDefault()
            });
        }
        return changes;
    }

    private static List<string> ParseTierDescriptions(JToken tier)
    {
        return (tier["descriptions"] as JArray ?? new JArray()).Select(d => (string)d).ToList();
    }

    private static List<string> ParseDescriptions(JToken token)
    {
        JToken descriptions = token["descriptions"];
        if (descriptions is JArray list)
        {
            return list.Select(d => (string)d).ToList();
        }
        string single = (string)descriptions ?? (string)token["description"];
        return single == null ? new List<string>() : new List<string> { single };
    }

    private static StaffPermissionDetail ParseStaffPermissionDetail(JToken token)
    {
        List<string> ReadList(string key) => (token[key] as JArray ?? new JArray()).Select(p => (string)p).ToList();
        return new StaffPermissionDetail
        {
            MemberId = (int)(token[ResourceStrings.Get(-1226178042)] ?? 0),
            RoleCode = (string)token["roleCode"],
            Role = (string)token["role"],
            EditablePermissions = ((bool?)token["editablePermissions"]).GetValueOrDefault(),
            RoleBaseline = ReadList("roleBaseline"),
            Effective = ReadList("effective"),
            Overrides = (token["overrides"] as JArray ?? new JArray()).Select(o => new PermissionOverride
            {
                Permission = (string)o["permission"],
                IsGranted = ((bool?)o["allowed"]).GetValueOrDefault()
            }).ToList()
        };
    }

    private static List<OrderModel> ParseUnpaidOrders(JToken json)
    {
        return (json?["data"] as JArray ?? new JArray()).Select(ParseOrder).ToList();
    }

    /// <summary>金额以分计，换算成元。</summary>
    private static (int todayOrders, decimal todayReceivable, decimal monthCash) ParseTodayStats(JToken json)
    {
        JToken data = json?["data"];
        return ((int?)data?["orderCount"] ?? 0, ReadOptionalDecimal(data, "turnoverCents") ?? 0m, ReadOptionalDecimal(data, "grossProfitCents") ?? 0m);
    }

    private static bool IsCustomerPhoneMatch(Customer customer, string phone)
    {
        if (customer == null || string.IsNullOrEmpty(phone)) return false;
        return customer.Phone == phone || customer.PrimaryPhone == phone || customer.CorpPhone == phone
            || (customer.Phones != null && customer.Phones.Any(p => p.Number == phone));
    }

    private static JObject BuildCustomerPayload(Customer customer)
    {
        JArray phones = new JArray();
        foreach (CustomerPhone phone in customer.Phones ?? new List<CustomerPhone>())
        {
            phones.Add(new JObject
            {
                [ResourceStrings.fqv(-1226150543)] = phone.Number ?? phone.Masked,
                [ResourceStrings.fqv(-1226177949)] = phone.Label,
                [ResourceStrings.fqv(-1226177654)] = phone.IsPrimary
            });
        }
        JArray addresses = new JArray();
        foreach (CustomerAddress address in customer.Addresses ?? new List<CustomerAddress>())
        {
            addresses.Add(new JObject
            {
                [ResourceStrings.fqv(-1226177949)] = address.Label,
                [ResourceStrings.fqv(-1226177641)] = address.Detail,
                [ResourceStrings.fqv(-1226177654)] = address.IsPrimary
            });
        }
        return new JObject
        {
            [ResourceStrings.fqv(-1226177881)] = customer.Name ?? string.Empty,
            [ResourceStrings.fqv(-1226177157)] = customer.Note ?? string.Empty,
            [ResourceStrings.fqv(-1226152930)] = phones,
            [ResourceStrings.fqv(-1226152943)] = addresses,
            [ResourceStrings.fqv(-1226177208)] = JArray.FromObject(customer.TagIds ?? new List<string>())
        };
    }

    #endregion

    #region 接口成员（其余实现的参数顺序与接口不同）

    public Task<OrderPageResult> GetOrdersAsync(string status, string search, DateTime? dateFrom, DateTime? dateTo, string scope,
        bool paginationEnabled, int pageIndex, int pageSize, string customer = null, string productCategory = null,
        bool filterSubscribed = false, bool filterThisWeek = false, bool filterThisMonth = false, bool filterThisYear = false,
        bool filterUnpaid = false, bool filterDispatched = false, bool filterInvoiced = false, string paymentMethod = null)
    {
        // The sixth argument is the ascending flag, while the page body carries a descending flag.
        return GetOrdersPageAsync(search, null, dateFrom, dateTo, pageIndex, pageSize, customer, productCategory ?? status,
            filterSubscribed, filterThisWeek, filterThisMonth, filterThisYear, filterUnpaid, filterDispatched, filterInvoiced,
            scope, !paginationEnabled, paymentMethod);
    }

    public Task<OperationLogPageResult> GetOperationLogsAsync(DateTime? from, DateTime? to, string keyword, int? operatorId,
        LogLevel? level, string ipKeyword, int pageIndex, int pageSize)
    {
        return GetOperationLogPageAsync(from, to, keyword, operatorId, level, ipKeyword, null, pageIndex, pageSize);
    }

    public async Task<StorePoints> GetStorePointsAsync()
    {
        (int total, decimal gross, decimal net) = await GetPointsSummaryAsync().ConfigureAwait(false);
        return new StorePoints { TotalPoints = total };
    }

    public Task<Subscription> GetSubscriptionStatusAsync() => GetSubscriptionAsync();

    public Task<List<OrderModel>> GetCustomerOrdersAsync(string customerId) => GetCustomerOrdersByIdAsync(customerId);

    public async Task RechargePointsAsync(string packageId, long pointsAmount, string paymentMethod, string remark)
    {
        await PostJsonAsync("/SelroNex/Points/Recharge", new JObject
        {
            ["packageId"] = packageId ?? string.Empty,
            ["points"] = pointsAmount,
            ["paymentMethod"] = paymentMethod ?? string.Empty,
            [ResourceStrings.fqv(-1226176843)] = remark ?? string.Empty
        });
    }

    private async Task<OrderModel> PostOrderActionAsync(string orderNo, string action, object body)
    {
        JToken result = await PostJsonAsync(ResourceStrings.fqv(-1226177697) + orderNo + "/" + action, body ?? new JObject());
        return result == null || result.Type == JTokenType.Null ? null : ParseOrderDetail(result);
    }

    public Task<OrderModel> CancelOrderAsync(string id, string reason)
        => PostOrderActionAsync(id, "cancel", new JObject { [ResourceStrings.fqv(-1226177040)] = reason ?? string.Empty });

    public Task<OrderModel> RestoreOrderAsync(string id) => PostOrderActionAsync(id, "restore", null);

    public Task<OrderModel> SubmitStageAsync(string id, string note)
        => PostOrderActionAsync(id, "submit", new JObject { [ResourceStrings.fqv(-1226176843)] = note ?? string.Empty });

    public Task<OrderModel> SkipToCompleteAsync(string id) => PostOrderActionAsync(id, "skip-to-complete", null);

    public Task<OrderModel> OverrideOrderStatusAsync(string id, string toStatus, string reason)
        => PostOrderActionAsync(id, "override-status", new JObject
        {
            [ResourceStrings.Get(-1226170376)] = toStatus,
            [ResourceStrings.fqv(-1226177040)] = reason ?? string.Empty
        });

    public Task<OrderModel> DeleteOrderLineAsync(string orderId, string lineId)
        => PostOrderActionAsync(orderId, "lines/" + lineId + "/delete", null);

    public async Task<OrderAttachment> AttachOrderFileAsync(string id, string quotationId, string fileName, string fileUrl, string mimeType = null)
    {
        JToken result = await PostJsonAsync(ResourceStrings.fqv(-1226177697) + id + "/attachments", new JObject
        {
            ["quotationId"] = quotationId,
            [ResourceStrings.Get(-1226177490)] = fileName,
            [ResourceStrings.Get(-1226177513)] = fileUrl,
            ["mimeType"] = mimeType
        });
        return result == null || result.Type == JTokenType.Null ? null : ParseOrderAttachment(result);
    }

    public async Task<QuotationGenerateResult> GenerateQuotationAsync(string orderId, string format = "pdf", bool includeBom = true, bool forceRegenerate = true)
    {
        JToken result = await PostJsonAsync(ResourceStrings.fqv(-1226177697) + orderId + "/quotation", new JObject
        {
            ["format"] = format,
            ["includeBom"] = includeBom,
            ["forceRegenerate"] = forceRegenerate
        });
        return result == null || result.Type == JTokenType.Null ? null : result.ToObject<QuotationGenerateResult>();
    }

    #endregion

    #region 客户（/SelroNex/Customers）

    public async Task<Customer> CreateCustomerAsync(Customer customer)
    {
        JToken result = await PostJsonAsync("/SelroNex/Customers/Create", BuildCustomerPayload(customer));
        return result == null || result.Type == JTokenType.Null ? null : ParseCustomer(result);
    }

    public async Task<Customer> UpdateCustomerAsync(Customer customer)
    {
        JToken result = await PostJsonAsync("/SelroNex/Customers/" + customer.CustomerId + "/Update", BuildCustomerPayload(customer));
        return result == null || result.Type == JTokenType.Null ? null : ParseCustomer(result);
    }

    public async Task SetCustomerFavoriteAsync(string id, bool isFavorite)
    {
        await PostJsonAsync("/SelroNex/Customers/" + id + "/Favorite", new JObject { [ResourceStrings.fqv(-1226151867)] = isFavorite });
    }

    public async Task SetCustomerTagsAsync(string id, List<string> tagIds)
    {
        await PostJsonAsync("/SelroNex/Customers/" + id + "/Tags", new JObject { [ResourceStrings.fqv(-1226177208)] = JArray.FromObject(tagIds ?? new List<string>()) });
    }

    public async Task DeleteCustomerPhoneAsync(string customerId, string phoneId)
    {
        await PostJsonAsync("/SelroNex/Customers/" + customerId + "/Phones/" + phoneId + "/Delete", new JObject());
    }

    /// <summary>返回仍挂着该标签的客户数（已解除）。</summary>
    public async Task<int> DeleteCustomerTagAsync(string id)
    {
        JToken result = await PostJsonAsync("/SelroNex/CustomerTags/" + id + "/Delete", new JObject());
        return result == null || result.Type != JTokenType.Integer ? 0 : (int)result;
    }

    public async Task SetCustomerTagActiveAsync(string id, bool isActive)
    {
        await PostJsonAsync("/SelroNex/CustomerTags/" + id + "/Active", new JObject { [ResourceStrings.fqv(-1226177843)] = isActive });
    }

    #endregion
}
