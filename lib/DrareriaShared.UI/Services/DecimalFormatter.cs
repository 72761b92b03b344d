using System.Globalization;

namespace DrareriaShared.UI.Services
{
    public static class DecimalFormatter
    {
        /// <summary>The value without trailing zeros: 12.50 gives "12.5", 3.00 gives "3".</summary>
        public static string FormatDecimal(decimal value) => value.ToString("0.############", CultureInfo.InvariantCulture);
    }
}
