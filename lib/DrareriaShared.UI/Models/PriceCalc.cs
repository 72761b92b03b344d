namespace DrareriaShared.UI.Models
{
    /// <summary>The calc codes of a price rule: per piece, by length or by area.</summary>
    public static class PriceCalc
    {
        public const string Once = "once";
        public const string Length = "length";
        public const string Perimeter = "perimeter";
        public const string Area = "area";

        public static bool IsLength(string calc) => calc == Length || calc == Perimeter;

        public static string Label(string calc)
        {
            switch (calc)
            {
                case Once: return "按件";
                case Length: return "按长度";
                case Perimeter: return "按周长";
                case Area: return "按面积";
                default: return calc ?? string.Empty;
            }
        }

        /// <summary>The base unit a calc bills in.</summary>
        public static string Unit(string calc)
        {
            if (IsLength(calc)) return "米";
            if (calc == Area) return "平方米";
            return "件";
        }

        /// <summary>The measure a price book uses for its tiers when its rules bill by this calc.</summary>
        public static string MeasureFor(string calc)
        {
            if (IsLength(calc)) return PriceMeasure.Length;
            if (calc == Area) return PriceMeasure.Area;
            return PriceMeasure.Quantity;
        }
    }
}
