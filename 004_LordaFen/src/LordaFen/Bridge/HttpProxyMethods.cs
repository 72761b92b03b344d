namespace LordaFen.Bridge;

/// <summary>
/// Text used in HttpProxyRequest.
/// </summary>
public static class HttpProxyMethods
{
    public const string Post = "POST";
}
