using System;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// One tier of a price book. Prices are kept in fen per base unit (piece, metre or square metre);
    /// the display members convert to the unit the rule is shown in.
    /// </summary>
    public class PriceRule
    {
        public string RuleId { get; set; }
        public string Calc { get; set; }
        public long UnitPriceFen { get; set; }
        public decimal? MinBillable { get; set; }
        public decimal? Step { get; set; }
        public string Rounding { get; set; }
        public string DisplayUnit { get; set; }

        public bool UsesCentimeter => DisplayUnit == "厘米";

        public bool UsesSquareCentimeter => DisplayUnit == "平方厘米";

        /// <summary>How many display units make one base unit.</summary>
        public decimal DisplayUnitScale => PriceBookFormat.MeasureScale(null, DisplayUnit);

        public decimal DisplayUnitPriceYuan => UnitPriceFen / 100m / DisplayUnitScale;

        public decimal? DisplayMinBillable => MinBillable * DisplayUnitScale;

        public void SetUnitPriceFromDisplay(decimal yuan)
        {
            UnitPriceFen = (long)Math.Round(yuan * DisplayUnitScale * 100m, MidpointRounding.AwayFromZero);
        }

        public void SetMinBillableFromDisplay(decimal? value)
        {
            MinBillable = value / DisplayUnitScale;
        }

        /// <summary>The unit the rule bills in; a per-piece rule bills in the line's quantity unit.</summary>
        public string BasisUnitFor(string quantityUnit)
        {
            if (PriceCalc.IsLength(Calc)) return UsesCentimeter ? "厘米" : "米";
            if (Calc == PriceCalc.Area) return UsesSquareCentimeter ? "平方厘米" : "平方米";
            return string.IsNullOrEmpty(quantityUnit) ? "件" : quantityUnit;
        }

        public string UnitLabelFor(string quantityUnit) => "元/" + BasisUnitFor(quantityUnit);

        public PriceRule Clone() => (PriceRule)MemberwiseClone();
    }
}
