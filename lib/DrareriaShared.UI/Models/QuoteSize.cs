using System.Globalization;

namespace DrareriaShared.UI.Models
{
    public static class QuoteSize
    {
        /// <summary>"width×height unit", or empty while either side is unknown.</summary>
        public static string Format(double? width, double? height, string unit)
        {
            if (width == null || height == null) return string.Empty;
            // Invariant culture keeps a dot as the decimal mark; at most two decimals, for example
            // 120.5×80.
            string text = width.Value.ToString("0.##", CultureInfo.InvariantCulture) + "×" + height.Value.ToString("0.##", CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(unit) ? text : text + " " + unit;
        }
    }
}
