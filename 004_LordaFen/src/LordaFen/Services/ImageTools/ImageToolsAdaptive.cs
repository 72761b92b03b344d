namespace LordaFen.Services.ImageTools;

/// <summary>Texts the image tools adapt to the server's answer.</summary>
public static class ImageToolsAdaptive
{
    /// <summary>Failure text of a non-2xx reply; {0} is the status code.</summary>
    public const string Http500RetryText = "服务暂时不可用（HTTP {0}），请稍后重试。";
}
