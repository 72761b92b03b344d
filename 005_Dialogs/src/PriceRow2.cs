using System;
using System.Collections.Generic;
using DrareriaShared.UI.Models;
using Prism.Mvvm;

/// <summary>
/// One tier row of the price-book editor (the detail view uses the read-only PriceRow). A change of
/// its display unit is handed to UnitSwitchRequested as a prompt; with no handler, or when nothing
/// entered would change, the unit switches at once.
/// </summary>
internal sealed class PriceRow2 : BindableBase
{
    private string quantityUnit;
    private string rangeText;
    private LabelItem calcOption;
    private string displayUnit;
    private string unitPriceText;
    private string minBillableText;
    private bool isLastRow;

    public PriceRow2(string quantityUnit)
    {
        this.quantityUnit = quantityUnit;
    }

    public int Index { get; set; }

    public Action<UnitPrompt> UnitSwitchRequested { get; set; }

    public bool IsLastRow
    {
        get { return this.isLastRow; }
        set { SetProperty(ref this.isLastRow, value); }
    }

    public string RangeText
    {
        get { return this.rangeText; }
        set { SetProperty(ref this.rangeText, value); }
    }

    public LabelItem CalcOption
    {
        get { return this.calcOption; }
        set
        {
            if (SetProperty(ref this.calcOption, value))
            {
                // A new calc can change the measure, so the current unit is kept only if the new
                // measure offers it; otherwise the measure's default is used. This writes the
                // field directly, so it never prompts and never rescales the entered figures.
                this.displayUnit = OptionCatalog.NormalizeOption(PriceCalc.MeasureFor(this.Calc), this.displayUnit);
                RaiseUnitChanged();
                RaisePropertyChanged(nameof(UnitOptions));
                RaisePropertyChanged(nameof(HasMinBillable));
            }
        }
    }

    /// <summary>The units this row's calc can be shown in.</summary>
    public List<SelectOption> UnitOptions
    {
        get { return OptionCatalog.GetOptions(PriceCalc.MeasureFor(this.Calc)); }
    }

    public bool HasMinBillable
    {
        // Only a once-off price has no minimum billable quantity.
        get { return this.Calc != PriceCalc.Once; }
    }

    public string DisplayUnit
    {
        get { return this.displayUnit; }
        set
        {
            // Null, empty or unchanged values are ignored, so a binding can never clear the unit.
            if (this.displayUnit == value || string.IsNullOrEmpty(value))
            {
                return;
            }

            // The old unit is captured for the delegates, which may run after this setter has
            // returned.
            string oldUnit = this.displayUnit;
            // The price scales by old over new, and the minimum billable by new over old. Example:
            // 米 to 厘米 turns 50 元/米 into 0.5 元/厘米, and a minimum of 2 米 into 200 厘米.
            UnitPrompt prompt = this.UnitSwitchRequested == null ? null : UnitPrompt.Create(
                this.UnitLabel, "元/" + value, this.BasisUnit, value, this.UnitPriceText, this.MinBillableText,
                UnitScale(oldUnit) / UnitScale(value), UnitScale(value) / UnitScale(oldUnit),
                delegate
                {
                    // The first delegate converts both figures and then switches. The second
                    // switches and keeps the figures as typed. The third only re-raises the unit,
                    // so the bound selector reads the unchanged old unit again.
                    this.UnitPriceText = Scale(this.UnitPriceText, UnitScale(oldUnit) / UnitScale(value));
                    this.MinBillableText = Scale(this.MinBillableText, UnitScale(value) / UnitScale(oldUnit));
                    SwitchUnit(value);
                },
                delegate { SwitchUnit(value); },
                RaiseUnitChanged);
            // A null prompt switches at once, and both figures keep their numbers.
            if (prompt == null)
            {
                SwitchUnit(value);
                return;
            }

            // The unit stays as it was until the handler runs one of the delegates.
            this.UnitSwitchRequested(prompt);
        }
    }

    public string UnitPriceText
    {
        get { return this.unitPriceText; }
        set { SetProperty(ref this.unitPriceText, value); }
    }

    public string MinBillableText
    {
        get { return this.minBillableText; }
        set { SetProperty(ref this.minBillableText, value); }
    }

    /// <summary>Yuan per the unit this row bills in, e.g. 元/平方米.</summary>
    public string UnitLabel
    {
        get { return "元/" + this.BasisUnit; }
    }

    private string Calc
    {
        get { return this.calcOption?.GetTag(); }
    }

    private string BasisUnit
    {
        get
        {
            if (this.Calc == PriceCalc.Once)
            {
                // A once-off price is per piece: the quantity unit is used, or 件 when none is set.
                return string.IsNullOrEmpty(this.quantityUnit) ? "件" : this.quantityUnit;
            }

            // Other calcs bill per display unit, falling back to the calc's own unit while none is
            // chosen.
            return string.IsNullOrEmpty(this.displayUnit) ? PriceCalc.Unit(this.Calc) : this.displayUnit;
        }
    }

    public void SetQuantityUnit(string unit)
    {
        this.quantityUnit = unit;
        RaiseUnitChanged();
    }

    private void SwitchUnit(string unit)
    {
        this.displayUnit = unit;
        RaiseUnitChanged();
    }

    private void RaiseUnitChanged()
    {
        RaisePropertyChanged(nameof(DisplayUnit));
        RaisePropertyChanged(nameof(UnitLabel));
    }

    private static decimal UnitScale(string unit)
    {
        // These are units per metre or per square metre: 厘米 is 100 and 平方厘米 is 10000. Every other
        // unit, 米 and 平方米 included, is 1.
        return unit == "厘米" ? 100m : unit == "平方厘米" ? 10000m : 1m;
    }

    private static string Scale(string text, decimal factor)
    {
        decimal value;
        if (!decimal.TryParse((text ?? string.Empty).Trim(), out value))
        {
            // Text that is not a number is left exactly as typed.
            return text;
        }

        // Parsing and formatting follow the current culture, and trailing zeros are dropped: 0.50
        // × 100 gives "50".
        return (value * factor).ToString("0.############");
    }
}
