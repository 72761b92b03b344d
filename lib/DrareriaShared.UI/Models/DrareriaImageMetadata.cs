namespace DrareriaShared.UI.Models
{
    /// <summary>The size units an image's physical size is shown in: millimetres, centimetres or metres.</summary>
    public static class DrareriaImageMetadata
    {
        /// <summary>mm, cm or m for their spellings; anything else, blank included, is mm.</summary>
        public static string NormalizeDisplayUnit(string unit)
        {
            switch ((unit ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "cm":
                case "厘米":
                    return "cm";
                case "m":
                case "米":
                    return "m";
                default:
                    return "mm";
            }
        }

        /// <summary>A size in millimetres expressed in <paramref name="unit"/>.</summary>
        public static double FromMm(double millimetres, string unit)
        {
            switch (NormalizeDisplayUnit(unit))
            {
                case "cm":
                    return millimetres / 10d;
                case "m":
                    return millimetres / 1000d;
                default:
                    return millimetres;
            }
        }
    }
}
