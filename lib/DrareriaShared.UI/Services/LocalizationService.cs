using System.Windows;

namespace DrareriaShared.UI.Services
{
    /// <summary>Looks up a text by key in the application's resources; an unknown key is returned as it is.</summary>
    public static class LocalizationService
    {
        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            return Application.Current?.TryFindResource(key) as string ?? key;
        }
    }
}
