using System.Windows;

namespace DrareriaShared.UI.Services
{
    public static class ResourceFallback
    {
        /// <summary>The text under <paramref name="key"/>, else under <paramref name="fallbackKey"/>, else the fallback key itself.</summary>
        public static string GetString(string key, string fallbackKey)
        {
            var app = Application.Current;
            return app?.TryFindResource(key) as string ?? app?.TryFindResource(fallbackKey) as string ?? fallbackKey;
        }
    }
}
