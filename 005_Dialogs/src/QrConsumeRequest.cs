using Newtonsoft.Json.Linq;

/// <summary>
/// The body that exchanges a confirmed QR login code for tokens, with the device it is for.
/// </summary>
internal sealed class QrConsumeRequest
{
    /// <summary>
    /// Of these fields, only persistLogin and deviceId can be read back.
    /// </summary>
    private string loginCode;
    private bool persistLogin;
    private bool trusted;
    private string deviceId;
    private string deviceName;
    private string os;

    public string AppVersion { get; set; }

    public void SetLoginCode(string value)
    {
        loginCode = value;
    }

    public bool GetPersistLogin()
    {
        return persistLogin;
    }

    public void SetPersistLogin(bool value)
    {
        persistLogin = value;
    }

    public void SetTrusted(bool value)
    {
        trusted = value;
    }

    public string GetDeviceId()
    {
        return deviceId;
    }

    public void SetDeviceId(string value)
    {
        deviceId = value;
    }

    public void SetDeviceName(string value)
    {
        deviceName = value;
    }

    public void SetOs(string value)
    {
        os = value;
    }

    internal JObject ToJson()
    {
        // The keys are the names the body is sent under. Unset strings are written as JSON null
        // and unset flags as false.
        return new JObject
        {
            ["LoginCode"] = loginCode,
            ["PersistLogin"] = persistLogin,
            ["Trusted"] = trusted,
            ["DeviceId"] = deviceId,
            ["DeviceName"] = deviceName,
            ["Os"] = os,
            ["AppVersion"] = AppVersion
        };
    }
}
