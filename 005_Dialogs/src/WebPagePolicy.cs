/// <summary>
/// The two addresses and answers the embedded browser treats specially, kept as base64 (XLang.D):
/// the blank page a page may ask for when it has nothing to show, and BrowserWindowManager's
/// refusal of an empty address.
/// </summary>
internal static class WebPagePolicy
{
    /// <summary>about:blank</summary>
    public const string FallbackUrlTextBase64 = "YWJvdXQ6Ymxhbms=";

    /// <summary>The text OpenWindow fails with for an empty address.</summary>
    public const string RejectedUrlTextBase64 = "VVJMIOS4jeiDveS4uuepug==";
}
