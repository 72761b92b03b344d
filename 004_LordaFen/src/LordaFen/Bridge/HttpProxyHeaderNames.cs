namespace LordaFen.Bridge;

/// <summary>
/// Text used in HttpProxyRequest.
/// </summary>
public static class HttpProxyHeaderNames
{
    public const string ContentType = "Content-Type";
}
