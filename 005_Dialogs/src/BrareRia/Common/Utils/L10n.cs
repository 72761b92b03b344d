using DrareriaShared.UI.Services;

namespace BrareRia.Common.Utils
{
    /// <summary>
    /// The text of a localisation key from the application's resources; an unknown key is shown as
    /// it is.
    /// </summary>
    internal static class L10n
    {
        public static string T(string key)
        {
            return LocalizationService.Get(key);
        }
    }
}
