/*
 * Supplies the unit choices, the default unit code and the conversion multiplier for a pricing
 * dimension. Length dimensions, as PriceCalc.IsLength decides, and one other named dimension each
 * get a two-entry option list. GetDefaultCode returns the first option's value from that list, and
 * GetMultiplier maps each list's second value to a scale factor.
 */
using System.Collections.Generic;
using System;

internal static class PriceCalculator
{
    public static readonly List<SelectOption> LengthOptions = new List<SelectOption>
    {
        new SelectOption
        {
            Value = ResourceStrings.fqv(-1226153462),
            Label = ResourceStrings.fqv(-1226134289)
        },
        new SelectOption
        {
            Value = ResourceStrings.fqv(-1226146734),
            Label = ResourceStrings.fqv(-1226134302)
        }
    };

    public static readonly List<SelectOption> StandardOptions = new List<SelectOption>
    {
        new SelectOption
        {
            Value = ResourceStrings.fqv(-1226160707),
            Label = ResourceStrings.fqv(-1226134321)
        },
        new SelectOption
        {
            Value = ResourceStrings.fqv(-1226134351),
            Label = ResourceStrings.fqv(-1226134336)
        }
    };

    private static readonly List<SelectOption> EmptyOptions = new List<SelectOption>();

    /// <summary>
    /// Returns the shared static list instances, so any change a caller makes to a returned list is
    /// seen by every later caller; unknown dimensions get the empty list.
    /// </summary>
    public static List<SelectOption> GetOptions(string dimension)
    {
        if (DrareriaShared.UI.Models.PriceCalc.IsLength(dimension))
        {
            return PriceCalculator.LengthOptions;
        }
        if (dimension == ResourceStrings.fqv(-1226153250))
        {
            return PriceCalculator.StandardOptions;
        }
        return PriceCalculator.EmptyOptions;
    }

    public static string GetDefaultCode(string dimension)
    {
        if (DrareriaShared.UI.Models.PriceCalc.IsLength(dimension))
        {
            return ResourceStrings.fqv(-1226153462);
        }
        if (dimension == ResourceStrings.fqv(-1226153250))
        {
            return ResourceStrings.fqv(-1226160707);
        }
        // Dimensions with no option list fall back to the same code as length dimensions.
        return ResourceStrings.fqv(-1226153462);
    }

    public static decimal GetMultiplier(string unit)
    {
        // Matching ignores case; a null or unrecognised unit falls through to a multiplier of 1.
        if (string.Equals(unit, ResourceStrings.fqv(-1226146734), StringComparison.OrdinalIgnoreCase))
        {
            return new decimal(100);
        }
        if (string.Equals(unit, ResourceStrings.fqv(-1226134351), StringComparison.OrdinalIgnoreCase))
        {
            return new decimal(10000);
        }
        return decimal.One;
    }
}
