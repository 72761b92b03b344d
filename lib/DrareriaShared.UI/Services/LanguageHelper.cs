namespace DrareriaShared.UI.Services
{
    public static class LanguageHelper
    {
        /// <summary>The text of a resource key; an unknown key is returned as it is.</summary>
        public static string GetStr(string key) => LocalizationService.Get(key);
    }
}
