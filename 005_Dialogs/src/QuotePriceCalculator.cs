using System;
using DrareriaShared.UI.Models;

/// <summary>
/// Prices one order line from a price book: the line's measure (count, area, longer side or
/// narrower side, in metres) picks the tier, the tier's rule gives the billed quantity of one piece
/// (raised to its minimum billable and rounded to its step), and the piece price times the count is
/// the amount, raised to the book's minimum charge.
/// </summary>
internal static class QuotePriceCalculator
{
    /// <summary>
    /// Width and height are in <paramref name="unit"/> (毫米/mm, 厘米/cm; any other unit is taken
    /// as metres). A book that needs no size takes null sizes.
    /// </summary>
    public static QuotePriceResult Calculate(PriceBook book, double? width, double? height, string unit, int quantity)
    {
        if (book == null || book.Rules == null || book.Rules.Count == 0)
        {
            return QuotePriceResult.NoPrice("没有可用的价格表");
        }

        string error;
        if (!book.IsStructurallyValid(out error))
        {
            return QuotePriceResult.NoPrice("价格表需核查：" + error);
        }

        if (quantity <= 0)
        {
            return QuotePriceResult.NoPrice("数量须为正整数");
        }

        decimal scale = ToMetreScale(unit);
        decimal? w = width.HasValue && width.Value > 0 ? (decimal)width.Value * scale : (decimal?)null;
        decimal? h = height.HasValue && height.Value > 0 ? (decimal)height.Value * scale : (decimal?)null;

        decimal? measure = MeasureOf(book.Measure, w, h, quantity);
        if (!measure.HasValue)
        {
            return QuotePriceResult.NoPrice("请先填写宽和高");
        }

        int index = FindTier(book, measure.Value);
        if (index < 0)
        {
            return QuotePriceResult.NoPrice("没有与该尺寸或数量对应的价格档");
        }

        PriceRule rule = book.Rules[index];
        decimal? raw = BillingOf(rule.Calc, w, h);
        if (!raw.HasValue)
        {
            return QuotePriceResult.NoPrice("请先填写宽和高");
        }

        decimal billing = raw.Value;
        bool minBillableHit = false;
        if (rule.Calc != PriceCalc.Once && rule.MinBillable.HasValue && billing < rule.MinBillable.Value)
        {
            billing = rule.MinBillable.Value;
            minBillableHit = true;
        }

        billing = RoundToStep(billing, rule.Step, rule.Rounding);
        decimal unitPrice = Math.Round(billing * rule.UnitPriceFen / 100m, 2, MidpointRounding.AwayFromZero);
        decimal amount = unitPrice * quantity;
        bool minChargeHit = false;
        decimal minCharge = book.MinChargeFen / 100m;
        if (minCharge > 0m && amount < minCharge)
        {
            amount = minCharge;
            minChargeHit = true;
        }

        return new QuotePriceResult
        {
            HasPrice = true,
            MatchedIndex = index,
            MeasureValue = measure.Value,
            RawBillingQuantity = raw.Value,
            BillingQuantity = billing,
            MinBillableHit = minBillableHit,
            MinChargeHit = minChargeHit,
            UnitPriceYuan = unitPrice,
            AmountYuan = amount,
            Explanation = string.Empty
        };
    }

    private static decimal ToMetreScale(string unit)
    {
        switch ((unit ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "mm":
            case "毫米":
                return 0.001m;
            case "cm":
            case "厘米":
                return 0.01m;
            default:
                return 1m;
        }
    }

    /// <summary>The value the tiers are split by; null when it needs a size that is missing.</summary>
    private static decimal? MeasureOf(string measure, decimal? w, decimal? h, int quantity)
    {
        switch (measure)
        {
            case PriceMeasure.Area:
                return w.HasValue && h.HasValue ? w.Value * h.Value : (decimal?)null;
            case PriceMeasure.Length:
                return w.HasValue && h.HasValue ? Math.Max(w.Value, h.Value) : w ?? h;
            case PriceMeasure.PlankWidth:
                return w.HasValue && h.HasValue ? Math.Min(w.Value, h.Value) : w ?? h;
            default:
                return quantity;
        }
    }

    /// <summary>The billed quantity of one piece in the rule's base unit.</summary>
    private static decimal? BillingOf(string calc, decimal? w, decimal? h)
    {
        switch (calc)
        {
            case PriceCalc.Once:
                return 1m;
            case PriceCalc.Area:
                return w.HasValue && h.HasValue ? w.Value * h.Value : (decimal?)null;
            case PriceCalc.Perimeter:
                return w.HasValue && h.HasValue ? 2m * (w.Value + h.Value) : (decimal?)null;
            default:
                return w.HasValue && h.HasValue ? Math.Max(w.Value, h.Value) : w ?? h;
        }
    }

    /// <summary>
    /// Tier i covers (Boundaries[i], Boundaries[i + 1]]; the first tier also takes its lower bound
    /// and a null upper bound is open.
    /// </summary>
    private static int FindTier(PriceBook book, decimal value)
    {
        for (int i = 0; i < book.Rules.Count; i++)
        {
            decimal lower = book.Boundaries[i] ?? 0m;
            decimal? upper = book.Boundaries[i + 1];
            bool aboveLower = i == 0 ? value >= lower : value > lower;
            if (aboveLower && (!upper.HasValue || value <= upper.Value))
            {
                return i;
            }
        }

        return -1;
    }

    private static decimal RoundToStep(decimal value, decimal? step, string rounding)
    {
        if (!step.HasValue || step.Value <= 0m)
        {
            return value;
        }

        decimal steps = value / step.Value;
        switch (rounding)
        {
            case "up":
                steps = Math.Ceiling(steps);
                break;
            case "down":
                steps = Math.Floor(steps);
                break;
            default:
                steps = Math.Round(steps, MidpointRounding.AwayFromZero);
                break;
        }

        return steps * step.Value;
    }
}

/// <summary>The result of <see cref="QuotePriceCalculator.Calculate"/>; amounts in yuan.</summary>
internal sealed class QuotePriceResult
{
    public bool HasPrice { get; set; }

    /// <summary>The index of the matched tier in the book's Rules.</summary>
    public int MatchedIndex { get; set; }

    /// <summary>The value the tier was chosen by, in the measure's base unit.</summary>
    public decimal MeasureValue { get; set; }

    /// <summary>The billed quantity of one piece before the minimum billable.</summary>
    public decimal RawBillingQuantity { get; set; }

    public decimal BillingQuantity { get; set; }

    public bool MinBillableHit { get; set; }

    public bool MinChargeHit { get; set; }

    /// <summary>The price of one piece.</summary>
    public decimal UnitPriceYuan { get; set; }

    public decimal AmountYuan { get; set; }

    /// <summary>Why there is no price; empty when there is one.</summary>
    public string Explanation { get; set; }

    public static QuotePriceResult NoPrice(string explanation)
    {
        return new QuotePriceResult { MatchedIndex = -1, Explanation = explanation };
    }
}
