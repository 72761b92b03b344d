using System.Globalization;

namespace DrareriaShared.UI.Models
{
    /// <summary>The size text of a quote line, such as "600×400mm".</summary>
    public static class QuoteSize
    {
        /// <summary>Up to two decimals, trailing zeros dropped; a missing side shows as "?", both missing give "".</summary>
        public static string Format(double? width, double? height, string unit)
        {
            if (!width.HasValue && !height.HasValue)
            {
                return string.Empty;
            }
            return Side(width) + "×" + Side(height) + (unit ?? string.Empty);
        }

        private static string Side(double? value)
        {
            return value.HasValue ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) : "?";
        }
    }
}
