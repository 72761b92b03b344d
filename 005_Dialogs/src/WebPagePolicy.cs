/// <summary>
/// The two hidden texts the embedded browser treats specially: the address a page may ask for when
/// it has nothing to show, and BrowserWindowManager's refusal of an empty address. Each holds its own
/// name, the text being hidden; XLang.D decodes
/// nothing and returns them as they are, so BrowserServiceAdapter's two branches match nothing, as
/// with every other hidden text.
/// </summary>
internal static class WebPagePolicy
{
    /// <summary>The fallback address.</summary>
    public const string FallbackUrlTextBase64 = nameof(FallbackUrlTextBase64);

    /// <summary>The text OpenWindow fails with for an empty address.</summary>
    public const string RejectedUrlTextBase64 = nameof(RejectedUrlTextBase64);
}
