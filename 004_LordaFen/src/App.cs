/// <summary>The toolbox's current interface texts.</summary>
internal static class App
{
    public static readonly LanguageTexts CurrentLang = new LanguageTexts();

    internal sealed class LanguageTexts
    {
        /// <summary>Shown when an online source refuses further requests for a while (HTTP 429).</summary>
        public string Prompt_RateLimitContent => "请求过于频繁，请稍后再试";
    }
}
