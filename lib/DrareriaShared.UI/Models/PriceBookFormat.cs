using DrareriaShared.UI.Services;

namespace DrareriaShared.UI.Models
{
    /// <summary>Units, scales and tier ranges of a price book as they are shown.</summary>
    public static class PriceBookFormat
    {
        /// <summary>How many display units make one base unit (metre or square metre).</summary>
        public static decimal MeasureScale(string measure, string displayUnit)
        {
            if (displayUnit == "厘米") return 100m;
            if (displayUnit == "平方厘米") return 10000m;
            return 1m;
        }

        public static string MeasureUnit(string measure, string quantityUnit, string displayUnit)
        {
            if (measure == PriceMeasure.Quantity) return string.IsNullOrEmpty(quantityUnit) ? "件" : quantityUnit;
            if (!string.IsNullOrEmpty(displayUnit)) return displayUnit;
            return measure == PriceMeasure.Area ? "平方米" : "米";
        }

        /// <summary>
        /// The range of tier <paramref name="index"/>: above its boundary and up to the next one.
        /// With <paramref name="plusOneForDecimal"/>, a whole-number lower bound of a quantity book is
        /// shown as the first count it includes.
        /// </summary>
        public static string RangeInequality(PriceBook book, int index, string quantityUnit, bool plusOneForDecimal)
        {
            if (book == null) return string.Empty;
            string unit = MeasureUnit(book.Measure, quantityUnit, book.MeasureDisplayUnit);
            decimal scale = MeasureScale(book.Measure, book.MeasureDisplayUnit);
            var bounds = book.Boundaries;
            decimal? lower = bounds != null && index >= 0 && index < bounds.Count ? bounds[index] * scale : null;
            decimal? upper = bounds != null && index >= 0 && index + 1 < bounds.Count ? bounds[index + 1] * scale : null;
            if (lower == 0m) lower = null;
            if (lower == null && upper == null) return "全部";
            if (lower == null) return "≤ " + DecimalFormatter.FormatDecimal(upper.Value) + " " + unit;
            if (plusOneForDecimal && book.Measure == PriceMeasure.Quantity && decimal.Truncate(lower.Value) == lower.Value)
            {
                string first = DecimalFormatter.FormatDecimal(lower.Value + 1m);
                return upper == null ? "≥ " + first + " " + unit : first + " ~ " + DecimalFormatter.FormatDecimal(upper.Value) + " " + unit;
            }
            if (upper == null) return "> " + DecimalFormatter.FormatDecimal(lower.Value) + " " + unit;
            return DecimalFormatter.FormatDecimal(lower.Value) + " < x ≤ " + DecimalFormatter.FormatDecimal(upper.Value) + " " + unit;
        }
    }
}
