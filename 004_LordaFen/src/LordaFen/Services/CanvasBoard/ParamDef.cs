/*
 * Describes one operation parameter, with a factory per control kind that sets only the fields
 * that kind uses. DefaultValue is kept as text so OperationDraft can write it through
 * ParamAccessor. Required is the flag OperationGate checks before allowing a run.
 */
using System.Collections.Generic;
using System.Globalization;

namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 单个操作参数的静态定义：标签、键名、控件类型、约束、默认值。
/// </summary>
public sealed class ParamDef
{
    public string Key { get; set; }
    public string Label { get; set; }
    public ParamKind Kind { get; set; }
    public string? DefaultValue { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public System.Collections.Generic.IList<string> Options { get; set; }
    public bool Required { get; set; }
    public string? Placeholder { get; set; }

    /// <summary>
    /// Text parameters get no default, so a required text parameter stays empty in a new draft
    /// until the user fills it.
    /// </summary>
    public static ParamDef Text(string key, string label, bool required, string? placeholder = null)
        => new ParamDef { Key = key, Label = label, Kind = ParamKind.Text, Required = required, Placeholder = placeholder };

    /// <summary>
    /// A slider stores its default in the invariant culture, so 0.5 becomes "0.5", and it is never
    /// marked required.
    /// </summary>
    public static ParamDef Slider(string key, string label, double min, double max, double def)
        => new ParamDef
        {
            Key = key,
            Label = label,
            Kind = ParamKind.Slider,
            Min = min,
            Max = max,
            DefaultValue = def.ToString(CultureInfo.InvariantCulture),
        };

    public static ParamDef Choice(string key, string label, IList<string> options, bool required = false)
    {
        var p = new ParamDef
        {
            Key = key,
            Label = label,
            Kind = ParamKind.Choice,
            Options = options,
            Required = required,
        };
        // With null or empty options DefaultValue stays null, so OperationDraft writes nothing for
        // this parameter.
        if (options is not null && options.Count > 0)
            p.DefaultValue = options[0];
        return p;
    }

    /// <summary>
    /// Bool defaults are lowercase "true" or "false". Both are non-empty, so OperationDraft writes
    /// them into every new draft.
    /// </summary>
    public static ParamDef Bool(string key, string label, bool defaultValue = false)
        => new ParamDef
        {
            Key = key,
            Label = label,
            Kind = ParamKind.Bool,
            DefaultValue = defaultValue ? "true" : "false",
            Required = false,
        };
}
