using Newtonsoft.Json.Linq;

/// <summary>
/// The tokens the server hands out for a confirmed QR login, with the reply as it came.
/// </summary>
internal sealed class QrConsumeResponse
{
    private readonly string accessToken;
    private readonly string refreshToken;
    private readonly int? expiresInSeconds;
    private readonly string deviceId;
    private readonly bool? persistLogin;
    private readonly string rawResponse;

    public QrConsumeResponse(JObject data, string rawResponse)
    {
        // Value<T> gives null for a missing key, so an absent token stays null, and ExpiresIn and
        // PersistLogin stay unknown rather than 0 or false. data itself must not be null.
        accessToken = data.Value<string>("AccessToken");
        refreshToken = data.Value<string>("RefreshToken");
        expiresInSeconds = data.Value<int?>("ExpiresIn");
        deviceId = data.Value<string>("DeviceId");
        persistLogin = data.Value<bool?>("PersistLogin");
        // The reply text is kept as it was received, alongside the parsed fields.
        this.rawResponse = rawResponse;
    }

    public string GetAccessToken()
    {
        return accessToken;
    }

    public string GetRefreshToken()
    {
        return refreshToken;
    }

    public int? GetExpiresInSeconds()
    {
        return expiresInSeconds;
    }

    public string GetDeviceId()
    {
        return deviceId;
    }

    public bool? GetPersistLogin()
    {
        return persistLogin;
    }

    public string GetRawResponse()
    {
        return rawResponse;
    }
}
