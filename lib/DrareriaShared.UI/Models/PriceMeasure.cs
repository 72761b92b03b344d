namespace DrareriaShared.UI.Models
{
    /// <summary>The measures a price book can split its tiers by.</summary>
    public static class PriceMeasure
    {
        public const string Quantity = "quantity";
        public const string Length = "length";
        public const string Area = "area";
        public const string PlankWidth = "plank_width";

        public static string Label(string measure)
        {
            switch (measure)
            {
                case Quantity: return "数量";
                case Length: return "长度";
                case Area: return "面积";
                case PlankWidth: return "板宽";
                // An unknown measure shows its raw code; null shows as empty.
                default: return measure ?? string.Empty;
            }
        }
    }
}
