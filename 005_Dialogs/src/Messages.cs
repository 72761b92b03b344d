using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SilverUtil.Configuration;

/// <summary>
/// The server calls behind the QR sign-in: create a code, poll its state, exchange the confirmed
/// code for tokens, cancel it, and read the signed-in user's profile. Replies come as
/// {"Rc":10000,"Response":{...}}, as the token endpoint sends them.
/// </summary>
internal sealed class Messages
{
    public static readonly string WebApiBaseUrl = DrareriaEnvironment.ApiBaseUrl;
    /// <summary>Path of the create call.</summary>
    public static readonly string CreatePath = "api/commerce/v1/cora/auth/qr/create";
    /// <summary>Path of the status call.</summary>
    public static readonly string StatusPath = "api/commerce/v1/cora/auth/qr/status";
    private const string ConsumePath = "api/commerce/v1/cora/auth/qr/consume";
    private const string CancelPath = "api/commerce/v1/cora/auth/qr/cancel";
    private const string ProfilePath = "api/commerce/v1/cora/auth/session";
    private static readonly HttpClient Http = new HttpClient();
    private readonly string baseUrl;

    public Messages()
        : this(WebApiBaseUrl)
    {
    }

    public Messages(string baseUrl)
    {
        this.baseUrl = (baseUrl ?? string.Empty).TrimEnd('/') + "/";
    }

    public async Task<FileDetailsHolder> CreateQrLoginAsync(CancellationToken cancellationToken)
    {
        JObject data = await PostAsync(CreatePath, new JObject(), cancellationToken).ConfigureAwait(false);
        if (data == null)
        {
            return null;
        }

        FileDetailsHolder created = new FileDetailsHolder();
        created.SetDisplayName(data.Value<string>("QrId"));
        created.SetSourcePath(data.Value<string>("QrContent"));
        created.SetVersionCode(data.Value<int?>("ExpiresIn"));
        return created;
    }

    public async Task<StatusInfo> GetQrLoginStatusAsync(string qrId, CancellationToken cancellationToken)
    {
        JObject data = await PostAsync(StatusPath, new JObject { ["QrId"] = qrId }, cancellationToken).ConfigureAwait(false);
        if (data == null)
        {
            return null;
        }

        StatusInfo status = new StatusInfo { Status = data.Value<string>("Status") };
        status.SetDetail(data.Value<string>("LoginCode"));
        return status;
    }

    public async Task<QrConsumeResponse> ConsumeQrLoginAsync(QrConsumeRequest request, CancellationToken cancellationToken)
    {
        string raw = await SendAsync(ConsumePath, request.ToJson(), cancellationToken).ConfigureAwait(false);
        JObject data = ReadResponse(raw);
        return data == null ? null : new QrConsumeResponse(data, raw);
    }

    public async Task<bool> CancelQrLoginAsync(string qrId, CancellationToken cancellationToken)
    {
        return await PostAsync(CancelPath, new JObject { ["QrId"] = qrId }, cancellationToken).ConfigureAwait(false) != null;
    }

    /// <summary>
    /// The profile of the user the access token belongs to; null when the server has none.
    /// </summary>
    public async Task<UserProfile> GetUserProfileAsync(string accessToken, CancellationToken cancellationToken)
    {
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, baseUrl + ProfilePath))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using (HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                return UserProfileParser.ParseProfile(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }
    }

    private async Task<JObject> PostAsync(string path, JObject body, CancellationToken cancellationToken)
    {
        return ReadResponse(await SendAsync(path, body, cancellationToken).ConfigureAwait(false));
    }

    private async Task<string> SendAsync(string path, JObject body, CancellationToken cancellationToken)
    {
        using (StringContent content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json"))
        using (HttpResponseMessage response = await Http.PostAsync(baseUrl + path, content, cancellationToken).ConfigureAwait(false))
        {
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
        }
    }

    /// <summary>
    /// The Response object of a reply whose Rc is 10000; null for anything else.
    /// </summary>
    private static JObject ReadResponse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        JObject parsed = JObject.Parse(text);
        if ((parsed.Value<int?>("Rc") ?? 0) != 10000)
        {
            return null;
        }

        return parsed["Response"] as JObject ?? new JObject();
    }
}
