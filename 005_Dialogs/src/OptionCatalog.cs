using System.Collections.Generic;
using System.Linq;
using DrareriaShared.UI.Models;

/// <summary>
/// The display units a price book's measure can be shown in: metres or centimetres for lengths and
/// plank widths, square metres or square centimetres for areas; a quantity has none.
/// </summary>
internal static class OptionCatalog
{
    private static readonly List<SelectOption> LengthUnits = new List<SelectOption>
    {
        new SelectOption { Value = "米", Label = "按米", DisplayUnit = "米" },
        new SelectOption { Value = "厘米", Label = "按厘米", DisplayUnit = "厘米" }
    };

    private static readonly List<SelectOption> AreaUnits = new List<SelectOption>
    {
        new SelectOption { Value = "平方米", Label = "按平方米", DisplayUnit = "平方米" },
        new SelectOption { Value = "平方厘米", Label = "按平方厘米", DisplayUnit = "平方厘米" }
    };

    private static readonly List<SelectOption> NoUnits = new List<SelectOption>();

    public static List<SelectOption> GetOptions(string measure)
    {
        switch (measure)
        {
            case PriceMeasure.Area:
                return AreaUnits;
            case PriceMeasure.Length:
            case PriceMeasure.PlankWidth:
                return LengthUnits;
            default:
                return NoUnits;
        }
    }

    /// <summary>The first unit of the measure; empty for a quantity.</summary>
    public static string GetDefaultValue(string measure)
    {
        return GetOptions(measure).FirstOrDefault()?.Value ?? string.Empty;
    }

    /// <summary>A unit the measure offers stays; anything else becomes the measure's default.</summary>
    public static string NormalizeOption(string measure, string unit)
    {
        return GetOptions(measure).Any(o => o.Value == unit) ? unit : GetDefaultValue(measure);
    }
}
