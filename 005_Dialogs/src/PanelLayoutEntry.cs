/*
 * JSON model for one panel's initial layout, mapped to snake_case keys through Newtonsoft.Json
 * attributes. Every member except initial_position is nullable and left out of the output when
 * null. A serialized entry therefore carries only the values that were set, plus the position.
 */
using System.Collections.Generic;

public sealed class PanelLayoutEntry
{
    private int? _left;
    private int? _top;
    private int? _width;
    private bool? _visible;
    private string _internalName;
    private List<string> _legacyNames;

    /// <summary>
    /// Defaults to "out", and Newtonsoft leaves that value in place when the key is absent on read.
    /// This property has no null-skipping setting, so it is written even when null.
    /// </summary>
    private string _position = "out";
    [Newtonsoft.Json.JsonProperty("initial_position")]
    public string InitialPosition
    {
        get => _position;
        set => _position = value;
    }

    [Newtonsoft.Json.JsonProperty("initial_left", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public int? InitialLeft
    {
        get => _left;
        set => _left = value;
    }

    [Newtonsoft.Json.JsonProperty("initial_top", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public int? InitialTop
    {
        get => _top;
        set => _top = value;
    }

    [Newtonsoft.Json.JsonProperty("initial_width", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public int? InitialWidth
    {
        get => _width;
        set => _width = value;
    }

    [Newtonsoft.Json.JsonProperty("visible", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public bool? Visible
    {
        get => _visible;
        set => _visible = value;
    }

    [Newtonsoft.Json.JsonProperty("internal_name", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string InternalName
    {
        get => _internalName;
        set => _internalName = value;
    }

    [Newtonsoft.Json.JsonProperty("legacy_names", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public List<string> LegacyNames
    {
        get => _legacyNames;
        set => _legacyNames = value;
    }
}
