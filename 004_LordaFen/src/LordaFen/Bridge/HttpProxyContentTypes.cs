namespace LordaFen.Bridge;

/// <summary>
/// Text used in HttpProxyRequest.
/// </summary>
public static class HttpProxyContentTypes
{
    public const string Json = "application/json";
}
