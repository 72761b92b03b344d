using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// The question shown when the unit of a price or of a book's tiers changes: convert the entered
/// figures, keep them as they are, or cancel. The factories give null when nothing entered would
/// change, and the caller then switches the unit at once.
/// </summary>
internal sealed class UnitPrompt
{
    private string header;
    private string convertTitle;
    private string convertDetail;
    private string keepTitle;
    private string keepDetail;
    private Action cancelAction;

    public Action ConvertAction { get; private set; }

    public Action KeepAction { get; private set; }

    public string Hint { get; private set; }

    /// <summary>
    /// For a unit price (and minimum billable) entered per <paramref name="basisUnit"/>:
    /// <paramref name="priceRatio"/> turns the price into the new unit, <paramref name="quantityRatio"/>
    /// the minimum billable.
    /// </summary>
    public static UnitPrompt Create(string oldLabel, string newLabel, string basisUnit, string newUnit, string unitPriceText, string minBillableText, decimal priceRatio, decimal quantityRatio, Action convert, Action keep, Action cancel)
    {
        decimal? price = Parse(unitPriceText);
        decimal? minimum = Parse(minBillableText);
        if (price.GetValueOrDefault() == 0m && minimum.GetValueOrDefault() == 0m)
        {
            return null;
        }

        string unit = string.IsNullOrEmpty(newUnit) ? newLabel : newUnit;
        string converted = Describe(price * priceRatio, minimum, minimum * quantityRatio, unit);
        return new UnitPrompt
        {
            header = "计价单位由「" + oldLabel + "」改为「" + newLabel + "」",
            convertTitle = "换算已填数值",
            convertDetail = converted,
            keepTitle = "保留已填数值",
            keepDetail = Describe(price, minimum, minimum, unit),
            Hint = "原单价按 元/" + basisUnit + " 填写",
            ConvertAction = convert,
            KeepAction = keep,
            cancelAction = cancel
        };
    }

    /// <summary>
    /// For a book's tier boundaries shown as <paramref name="shownBoundaries"/> in
    /// <paramref name="oldUnit"/>; <paramref name="ratio"/> is what they read as in the new unit
    /// when their stored values are kept.
    /// </summary>
    public static UnitPrompt Create(string oldUnit, string newUnit, List<decimal> shownBoundaries, decimal ratio, Action convert, Action keep, Action cancel)
    {
        List<decimal> splits = (shownBoundaries ?? new List<decimal>()).Where(b => b != 0m).ToList();
        if (splits.Count == 0)
        {
            return null;
        }

        return new UnitPrompt
        {
            header = "分档单位由「" + oldUnit + "」改为「" + newUnit + "」",
            convertTitle = "沿用分档数值",
            convertDetail = string.Join("、", splits.Select(Format)) + " " + newUnit,
            keepTitle = "保持实际分档",
            keepDetail = string.Join("、", splits.Select(b => Format(b * ratio))) + " " + newUnit,
            Hint = "当前分档：" + string.Join("、", splits.Select(Format)) + " " + oldUnit,
            ConvertAction = convert,
            KeepAction = keep,
            cancelAction = cancel
        };
    }

    public string GetHeader()
    {
        return header;
    }

    public string GetConvertTitle()
    {
        return convertTitle;
    }

    public string GetConvertDetail()
    {
        return convertDetail;
    }

    public string GetKeepTitle()
    {
        return keepTitle;
    }

    public string GetKeepDetail()
    {
        return keepDetail;
    }

    public Action GetCancelAction()
    {
        return cancelAction;
    }

    private static decimal? Parse(string text)
    {
        decimal value;
        return decimal.TryParse((text ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : (decimal?)null;
    }

    private static string Describe(decimal? newPrice, decimal? minimum, decimal? newMinimum, string unit)
    {
        string text = newPrice.HasValue ? "单价 " + Format(newPrice.Value) + " 元/" + unit : string.Empty;
        if (minimum.GetValueOrDefault() != 0m && newMinimum.HasValue)
        {
            text += (text.Length > 0 ? "，" : string.Empty) + "最低核算 " + Format(newMinimum.Value) + " " + unit;
        }

        return text;
    }

    private static string Format(decimal value)
    {
        return value.ToString("0.############", CultureInfo.InvariantCulture);
    }
}
