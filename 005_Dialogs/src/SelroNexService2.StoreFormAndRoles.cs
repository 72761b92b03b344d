/*
 * Builds request bodies for store creation, item submission, order review, role editing and
 * creation, and customer search, and sends them to endpoints named through ResourceStrings.Get.
 * Store creation assembles a multipart form by hand and sends it with ApplyAuthHeaders, Truncate
 * and ParseResult. The other methods build JObject payloads and pass them to PostJsonAsync or
 * PutJsonAsync. Role results are mapped to RoleSummary with fallbacks for absent fields, and
 * customer results become a list that is never null.
 */
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using BrareRia.Common;
using Newtonsoft.Json.Linq;
using SilverUtil.Configuration;
using SilverUtil.Logging;
using LogLevel = SilverUtil.Logging.LogLevel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

internal sealed partial class SelroNexService2 : ISelroNexService
{
    /// <summary>以 multipart 表单提交门店信息（含头像文件），返回响应中的 data。</summary>
    private async Task<JToken> PostStoreFormAsync(string endpoint, StoreCreateRequest request)
    {
        // A null from Combine throws before anything is logged or any file is opened, and the
        // endpoint is appended to the message.
        string url = DrareriaEnvironment.Combine(endpoint);
        if (url == null)
        {
            throw new Exception(ResourceStrings.Get(-1226172934) + endpoint);
        }

        LocalLogger.Write(
            ResourceStrings.Get(-1226174568),
            ResourceStrings.Get(-1226172953) + endpoint + ResourceStrings.Get(-1226173166) + request.Name + ResourceStrings.Get(-1226173127) + request.AvatarFilePath,
            LogLevel.Debug, string.Empty);

        using (MultipartFormDataContent formContent = new MultipartFormDataContent())
        {
            // The name is always sent and is trimmed unconditionally, so request.Name must not be
            // null.
            formContent.Add(new StringContent(request.Name.Trim()), ResourceStrings.Get(-1226177881));
            // The nickname is skipped when blank and trimmed when sent, while the address and
            // phone below are skipped only when empty and are sent untrimmed.
            if (!string.IsNullOrWhiteSpace(request.Nickname))
            {
                formContent.Add(new StringContent(request.Nickname.Trim()), ResourceStrings.Get(-1226177770));
            }
            if (!string.IsNullOrEmpty(request.Address))
            {
                formContent.Add(new StringContent(request.Address), ResourceStrings.Get(-1226176713));
            }
            if (!string.IsNullOrEmpty(request.ContactPhone))
            {
                formContent.Add(new StringContent(request.ContactPhone), ResourceStrings.Get(-1226176727));
            }

            // The file stream belongs to avatarContent, and disposing formContent at the end of
            // the using block disposes its nested contents as well.
            StreamContent avatarContent = new StreamContent(File.OpenRead(request.AvatarFilePath));
            avatarContent.Headers.ContentType = new MediaTypeHeaderValue(GetContentType(request.AvatarFilePath));
            // Only the last segment of the path is sent as the file name, so "C:\img\a.png" is
            // uploaded as "a.png".
            formContent.Add(avatarContent, ResourceStrings.Get(-1226173142), Path.GetFileName(request.AvatarFilePath));

            HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, url) { Content = formContent };
            // Authentication headers are set on this message rather than on the shared client.
            ApplyAuthHeaders(httpRequest);
            HttpResponseMessage response = await http.SendAsync(httpRequest);
            // The body is read whatever the status code, and the log keeps at most 5000 characters
            // of it. ParseResult then decides the outcome from the content and the endpoint.
            string content = await response.Content.ReadAsStringAsync();
            LocalLogger.Write(
                ResourceStrings.Get(-1226174568),
                string.Format(ResourceStrings.Get(-1226173091), endpoint, (int)response.StatusCode, Truncate(content, 5000)),
                LogLevel.Debug, string.Empty);

            return ParseResult(content, endpoint);
        }
    }

    /// <summary>提交一组（键, 数值）条目。</summary>
    public async Task SendItemsAsync(List<(string, int)> items)
    {
        // Each (key, value) tuple becomes one object with two fields, and all of them are wrapped
        // under one field of the payload. An empty list still sends an empty array.
        JArray itemsArray = new JArray();
        foreach ((string key, int value) in items)
        {
            itemsArray.Add(new JObject
            {
                [ResourceStrings.Get(-1226151680)] = key,
                [ResourceStrings.Get(-1226176891)] = value
            });
        }
        await PostJsonAsync(ResourceStrings.Get(-1226151628), new JObject { [ResourceStrings.Get(-1226172088)] = itemsArray });
    }

    /// <summary>按订单 ID 提交标记与备注，返回订单详情；无 data 时返回 null。</summary>
    public async Task<OrderModel> ReviewStageAsync(string orderId, bool flag, string reference)
    {
        // A null reference is sent as an empty string, so both fields are always present.
        JObject payload = new JObject
        {
            [ResourceStrings.Get(-1226151782)] = flag,
            [ResourceStrings.Get(-1226151797)] = reference ?? string.Empty
        };
        // The order id is placed as-is between two fixed path pieces.
        JToken data = await PostJsonAsync(ResourceStrings.Get(-1226177697) + orderId + ResourceStrings.Get(-1226151747), payload);
        return data == null ? null : ParseOrderDetail(data);
    }

    /// <summary>编辑角色：提交权限码列表，名称非 null 时一并提交；无返回时为 null。</summary>
    public async Task<RoleSummary> EditRoleAsync(string roleCode, string roleName, List<string> permissionCodes)
    {
        // A null permission list is sent as an empty array rather than being left out.
        JObject payload = new JObject
        {
            [ResourceStrings.Get(-1226176904)] = JArray.FromObject(permissionCodes ?? new List<string>())
        };
        // Only null leaves the name out, so an empty string is still sent.
        if (roleName != null)
        {
            payload[ResourceStrings.Get(-1226177881)] = roleName;
        }

        JToken roleToken = await PutJsonAsync(ResourceStrings.Get(-1226172318) + roleCode + ResourceStrings.Get(-1226151268), payload);
        // An absent result and an explicit JSON null both end in null.
        if (roleToken == null || roleToken.Type == JTokenType.Null)
        {
            return null;
        }
        // Absent fields fall back as follows: IsPreset to false, IsActive to true, and both counts
        // to 0. For example, a token holding only a code and a name maps to a role that is not
        // preset, is active, and has zero members and permissions.
        return new RoleSummary
        {
            Code = (string)roleToken[ResourceStrings.Get(-1226164381)],
            Name = (string)roleToken[ResourceStrings.Get(-1226177881)],
            IsPreset = ((bool?)roleToken[ResourceStrings.Get(-1226177828)]).GetValueOrDefault(),
            IsActive = ((bool?)roleToken[ResourceStrings.Get(-1226177843)]).GetValueOrDefault(true),
            MemberCount = (int)(roleToken[ResourceStrings.Get(-1226177794)] ?? 0),
            PermissionCount = (int)(roleToken[ResourceStrings.Get(-1226177812)] ?? 0)
        };
    }

    /// <summary>新建角色：描述非空时一并提交；无返回时为 null。</summary>
    public async Task<RoleSummary> AddRoleAsync(string roleName, List<string> permissionCodes, string description)
    {
        JObject payload = new JObject
        {
            [ResourceStrings.Get(-1226177881)] = roleName,
            [ResourceStrings.Get(-1226176904)] = JArray.FromObject(permissionCodes ?? new List<string>())
        };
        // A null or empty description is left out of the payload.
        if (!string.IsNullOrEmpty(description))
        {
            payload[ResourceStrings.Get(-1226176922)] = description;
        }

        // Creation also goes through PutJsonAsync, and its result is mapped with the same
        // fallbacks as EditRoleAsync.
        JToken roleToken = await PutJsonAsync(ResourceStrings.Get(-1226176616), payload);
        if (roleToken == null || roleToken.Type == JTokenType.Null)
        {
            return null;
        }
        return new RoleSummary
        {
            Code = (string)roleToken[ResourceStrings.Get(-1226164381)],
            Name = (string)roleToken[ResourceStrings.Get(-1226177881)],
            IsPreset = ((bool?)roleToken[ResourceStrings.Get(-1226177828)]).GetValueOrDefault(),
            IsActive = ((bool?)roleToken[ResourceStrings.Get(-1226177843)]).GetValueOrDefault(true),
            MemberCount = (int)(roleToken[ResourceStrings.Get(-1226177794)] ?? 0),
            PermissionCount = (int)(roleToken[ResourceStrings.Get(-1226177812)] ?? 0)
        };
    }

    /// <summary>按关键字搜索顾客（第 1 页，最多 200 条）。</summary>
    public async Task<List<CustomerInfo>> ListCustomersAsync(string keyword)
    {
        // A null keyword is sent as an empty string. The other fields are fixed: two empty
        // strings, one ResourceStrings text, false, page 1 and page size 200.
        JObject payload = new JObject
        {
            [ResourceStrings.Get(-1226171678)] = keyword ?? string.Empty,
            [ResourceStrings.Get(-1226176589)] = string.Empty,
            [ResourceStrings.Get(-1226176604)] = string.Empty,
            [ResourceStrings.Get(-1226171884)] = ResourceStrings.Get(-1226171494),
            [ResourceStrings.Get(-1226171849)] = false,
            [ResourceStrings.Get(-1226171863)] = 1,
            [ResourceStrings.Get(-1226171810)] = 200
        };
        JToken data = await PostJsonAsync(ResourceStrings.Get(-1226171514), payload);
        // When there is no data, an empty list is returned rather than null.
        if (data == null)
        {
            return new List<CustomerInfo>();
        }

        List<CustomerInfo> result = new List<CustomerInfo>();
        // An absent items field is treated as an empty array, which yields an empty list.
        JToken itemsToken = data[ResourceStrings.Get(-1226172088)] ?? new JArray();
        foreach (JToken item in itemsToken)
        {
            result.Add(ParseCustomerInfo(item));
        }
        return result;
    }
}
