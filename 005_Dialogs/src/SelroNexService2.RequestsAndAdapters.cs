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

    /// <summary>
    /// Null when no session provider is attached; requests then go out without a token.
    /// </summary>
    private string CustomerApiToken => sessionProvider != null ? sessionProvider.AccessToken : null;

    private string OpsGetToken() => CustomerApiToken;

    private string OpsPostToken() => CustomerApiToken;

    /// <summary>当前店铺 id（切换店铺时写入 Http.CurrentStoreId），未选店铺时为空串。</summary>
    private static string StoreIdOrEmpty() => Http.CurrentStoreId ?? string.Empty;

    /// <summary>
    /// storeId is always present, even when empty. With no store and query "includeInactive=true"
    /// this gives "?storeId=&amp;includeInactive=true"; a store "a b" is escaped as "a%20b".
    /// </summary>
    private string OpsGet(string query = null)
    {
        string url = "?storeId=" + Uri.EscapeDataString(StoreIdOrEmpty());
        return string.IsNullOrEmpty(query) ? url : url + "&" + query;
    }

    /// <summary>有店铺时带上 storeId，否则为空串。</summary>
    private static string OpsGetOrEmpty()
    {
        // Unlike OpsGet, this drops the parameter entirely when no store is selected.
        return string.IsNullOrEmpty(Http.CurrentStoreId) ? string.Empty : "?storeId=" + Uri.EscapeDataString(Http.CurrentStoreId);
    }

    /// <summary>列表接口只取第一页（最多 200 条）。</summary>
    private const string PageQuery = "page=1&pageSize=200";

    /// <summary>POST 一个 JSON 体；失败时抛出服务端消息，没有时抛出 failText。</summary>
    private static async Task PostBySliceAsync(string url, object body, string token, string failText)
    {
        HttpResponseMessage resp;
        // Transport errors are rethrown as a plain Exception holding only the message. This is the
        // same type used for server-side failures, so callers cannot tell the two apart by type.
        try { resp = await Http.PostAsNetAsync(url, body, token).ConfigureAwait(false); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        // EnsureSuccessAsync takes ownership of resp and disposes it.
        await EnsureSuccessAsync(resp, token, failText).ConfigureAwait(false);
    }

    /// <summary>PUT 一个 JSON 体；失败时抛出服务端消息，没有时抛出 failText。</summary>
    private static async Task PutBySliceAsync(string url, object body, string token, string failText)
    {
        HttpResponseMessage resp;
        try { resp = await Http.PutAsNetAsync(url, body, token).ConfigureAwait(false); }
        catch (Exception ex) { throw new Exception(ex.Message); }
        await EnsureSuccessAsync(resp, token, failText).ConfigureAwait(false);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage resp, string token, string failText)
    {
        // The response is disposed on both paths, including when the failure below throws.
        using (resp)
        {
            NetResult<object> result = await Http.HandleNetResponseAsync<object>(resp, null, token).ConfigureAwait(false);
            if (!result.Success) throw new Exception(result.ErrorMessage ?? failText);
        }
    }

    /// <summary>经宿主 HTTP 代理发请求，按 {code,msg,data} 信封取出 data。</summary>
    private async Task<JToken> SendRequestAsync(string method, string path, string body, bool waitForSession, int[] allowedCodes, bool toastOnError)
    {
        // Only PutJsonAsync asks to wait; GetDataAsync sends straight away.
        if (waitForSession)
        {
            await LoadCustomerCacheAsync(path).ConfigureAwait(false);
        }
        HttpProxyRequest request = new HttpProxyRequest { Method = method, Url = DrareriaEnvironment.Combine(path), Body = body };
        // Defaults go in first, so the Authorization header set below replaces any default one
        // with the same name.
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
            // The filter skips the toast when toastOnError is false or the error is
            // UnauthorizedAccessException. The toast text is cut to 200 characters.
            ShowToast(Truncate(ex.Message, 200), GetHostWindowHandle());
            // Rethrows the original exception, so showing the toast never swallows a failure.
            throw;
        }
    }

    private Task<JToken> GetDataAsync(string path)
    {
        return SendRequestAsync("GET", path, null, false, null, false);
    }

    private Task<JToken> PutJsonAsync(string path, object body)
    {
        // Writes are serialized with jsonSettings on a single line, wait for the session, and show
        // a toast on failure.
        return SendRequestAsync("PUT", path, JsonConvert.SerializeObject(body, Formatting.None, jsonSettings), true, null, true);
    }

    /// <summary>直连 HttpClient：带会话令牌与当前店铺头。</summary>
    private async Task<HttpResponseMessage> SendNetAsync(HttpMethod method, string url, object body)
    {
        // Any url starting with "http" in any case, which covers "https", is used as is. Anything
        // else is joined to the environment base.
        HttpRequestMessage request = new HttpRequestMessage(method, url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : DrareriaEnvironment.Combine(url));
        ApplyAuthHeaders(request);
        if (body != null)
        {
            // GET and DELETE pass a null body, so those requests carry no content.
            request.Content = Http.JsonContent(body);
        }
        // The caller owns the returned response and must dispose it.
        return await http.SendAsync(request).ConfigureAwait(false);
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

    /// <summary>从后台拉取全部支付方式写入缓存；后台没有数据或请求失败时缓存保持为空。</summary>
    private async Task GetPaymentMethodsFreshAsync(bool includeInactive)
    {
        // With includeInactive the query reads "?storeId=<id>&includeInactive=true"; otherwise it
        // carries only the storeId parameter.
        string url = $"{RetailerApiBase}/payment/stores/payment-methods" + OpsGet(includeInactive ? "includeInactive=true" : null);
        HttpResponseMessage resp;
        // A transport failure returns without touching the cache.
        try { resp = await Http.GetAsNetAsync(url, OpsGetToken()).ConfigureAwait(false); }
        catch { return; }
        using (resp)
        {
            // Each field accepts snake_case or camelCase keys. A missing sort order becomes 0 and
            // a missing active flag becomes true. No data array gives an empty list.
            NetResult<List<PaymentMethod>> result = await Http.HandleNetResponseAsync(resp, (status, jt) =>
                (jt?["data"] as JArray ?? new JArray()).Select(item => new PaymentMethod
                {
                    MethodId = (string)item["method_id"] ?? (string)item["methodId"],
                    Name = (string)item["name"],
                    Color = (string)item["color"],
                    SortOrder = (int?)item["sort_order"] ?? (int?)item["sortOrder"] ?? 0,
                    IsActive = (bool?)item["is_active"] ?? (bool?)item["isActive"] ?? true
                }).ToList(), OpsGetToken()).ConfigureAwait(false);
            // Only a successful, non-empty list replaces the cache. Otherwise the previous value
            // stays; it may be null, in which case UpdateSettingsAsync falls back to defaults.
            if (result.Success && result.Data != null && result.Data.Count > 0)
            {
                cachedPaymentMethods = result.Data;
            }
        }
    }

    /// <summary>上传本地文件（门店资料），返回文件 key。</summary>
    private async Task<string> UploadFileAsync(string localPath, string category)
    {
        SelroNexFileUploadResult result = await new OssFileUploadService(httpClient).UploadFileAsync(localPath, category).ConfigureAwait(false);
        return result?.FileKey;
    }

    /// <summary>data:image/...;base64,... 先落到临时文件再上传。</summary>
    private async Task<string> UploadDataUrlAsync(string dataUrl, string category)
    {
        // For "data:image/png;base64,AAAA" the comma is at index 21, the header is
        // "data:image/png;base64" and the extension is .png. Without a comma the index is -1, the
        // header is empty and the whole string is decoded.
        int comma = dataUrl.IndexOf(',');
        string header = comma > 0 ? dataUrl.Substring(0, comma) : string.Empty;
        // The header is matched by substring, so any type other than png or gif is saved as .jpg.
        string extension = header.Contains("png") ? ".png" : header.Contains("gif") ? ".gif" : ".jpg";
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        // Invalid base64 throws FormatException here, before any file is created.
        System.IO.File.WriteAllBytes(path, Convert.FromBase64String(dataUrl.Substring(comma + 1)));
        try
        {
            return await UploadFileAsync(path, category).ConfigureAwait(false);
        }
        finally
        {
            // Removes the temp file even when the upload throws.
            System.IO.File.Delete(path);
        }
    }

    #endregion

    #region 会话

    /// <summary>没有店铺时拉一次“我的店铺”，由它写入 cachedToken/cachedShopCode。</summary>
    private Task RefreshSessionAsync() => GetMyStaffAsync();

    private async Task EnsureSessionAsync(bool force)
    {
        string before = cachedToken;
        if (force || string.IsNullOrEmpty(before))
        {
            await RefreshSessionAsync().ConfigureAwait(false);
        }
        // Any change is counted, including the first token after none. A refresh that leaves the
        // token unchanged adds nothing.
        if (!string.Equals(before, cachedToken, StringComparison.Ordinal))
        {
            Interlocked.Increment(ref retryCount);
        }
    }

    /// <summary>
    /// Never throws: a failed refresh gives false; otherwise the current sessionReady flag is
    /// returned.
    /// </summary>
    private async Task<bool> IsCodeAllowedAsync(int version)
    {
        try
        {
            await EnsureSessionAsync(false).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
        return sessionReady;
    }

    #endregion

    #region 解析

    /// <summary>
    /// Missing keys default to IsPreset false, IsActive true and zero counts. A null object gives
    /// null.
    /// </summary>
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
        // A token that is not an object gives a null summary, so Code and Name are null, IsPreset
        // is false and IsActive is true.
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
        // A null array gives an empty list, and a missing member id becomes 0.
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
        // {"descriptions":["a","b"]} gives [a, b] and {"description":"a"} gives [a]. Neither key
        // gives an empty list, and an array takes precedence over the single form.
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
        // Missing data or fields count as 0. The third value is read from grossProfitCents.
        return ((int?)data?["orderCount"] ?? 0, ReadOptionalDecimal(data, "turnoverCents") ?? 0m, ReadOptionalDecimal(data, "grossProfitCents") ?? 0m);
    }

    private static List<string> ParsePermissionList(JToken token)
    {
        // Items may be plain strings or objects; for objects the permission key is tried before
        // the code key.
        return (token as JArray ?? new JArray()).Select(p => p.Type == JTokenType.Object ? (string)p["permission"] ?? (string)p[JsonKeys.Code] : (string)p).ToList();
    }

    private static PaymentModel ParseReceipt(JToken json)
    {
        JToken data = json?["data"];
        return data == null || data.Type == JTokenType.Null ? null : ParsePaymentDetail(data);
    }

    private static List<OrderPaymentLine> ParseOrderPayments(JArray items)
    {
        return items.Select(ParseOrderPaymentLine).Where(p => p != null).ToList();
    }

    /// <summary>对账订单：data 可为数组，或带 items/records/list 的分页对象；再按下单日期落在区间内筛一次。</summary>
    private static List<OrderModel> ParseSalesOrders(JToken json, string status, DateTime? from, DateTime? to)
    {
        JToken data = json?["data"];
        // The first match wins: a bare array, then items, records, then list. None of them gives
        // an empty list.
        JArray rows = data as JArray ?? data?["items"] as JArray ?? data?["records"] as JArray ?? data?["list"] as JArray ?? new JArray();
        // Only date parts are compared and both ends are inclusive, so an order from late on the
        // to day is kept. Null orders are dropped.
        return rows.Select(ParseOrder)
            .Where(o => o != null
                && (!from.HasValue || o.CreatedAt.Date >= from.Value.Date)
                && (!to.HasValue || o.CreatedAt.Date <= to.Value.Date))
            .ToList();
    }

    /// <summary>参数可能是订单号或订单 id，取回订单以得到订单号。</summary>
    private Task<OrderModel> ResolveOrderNoAsync(string orderNoOrId) => GetOrderDetailAsync(orderNoOrId);

    #endregion

    #region 接口成员（其余实现的参数顺序与接口不同）

    /// <summary>
    /// The second argument is always null. status fills the product category slot only when
    /// productCategory is null.
    /// </summary>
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

    // The two sort calls name their tuple parts differently from the contract.
    Task ISelroNexService.SortCustomerTagsAsync(List<(string id, int sortOrder)> orders) => SortCustomerTagsAsync(orders);

    Task ISelroNexService.SortPaymentMethodsAsync(List<(string id, int sortOrder)> orders) => SortPaymentMethodsAsync(orders);

    public async Task RechargePointsAsync(string packageId, long pointsAmount, string paymentMethod, string remark)
    {
        // Null strings are sent as empty strings, so every key is always present.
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
        // orderNo and action are appended unescaped. A null body is sent as an empty object, and a
        // missing or JSON null result gives null.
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

    public async Task<OrderAttachment> AttachOrderFileAsync(string id, string fileKey, string kind, string fileName, string mimeType = null)
    {
        JToken result = await PostJsonAsync(ResourceStrings.fqv(-1226177697) + id + "/attachments", new JObject
        {
            [ResourceStrings.Get(-1226177527)] = kind,
            [ResourceStrings.Get(-1226177490)] = fileName,
            [ResourceStrings.Get(-1226177513)] = fileKey,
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
}
