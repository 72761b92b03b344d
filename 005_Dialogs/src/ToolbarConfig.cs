/*
 * Defines the JSON shape of a toolbar: a name, an optional panel layout and a list of MenuItem2
 * controls. CreateDefault builds a preset with two controls that share one Type value and take
 * their icons from the caller.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

/// <summary>
/// A toolbar definition: its name, its panel layout and its buttons.
/// </summary>
public sealed class ToolbarConfig
{
    [JsonProperty("toolbar_name")]
    public string ToolbarName { get; set; } = ResourceStrings.fqv(-1226097886);

    /// <summary>
    /// With NullValueHandling.Ignore, a null Layout is left out of the written JSON rather than
    /// written as null.
    /// </summary>
    [JsonProperty("layout", NullValueHandling = NullValueHandling.Ignore)]
    public PanelLayoutEntry Layout { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new instance never has null Controls, and deserializing JSON
    /// without this key keeps that list.
    /// </summary>
    [JsonProperty("controls")]
    public List<MenuItem2> Controls { get; set; } = new List<MenuItem2>();

    /// <summary>
    /// firstIcon goes to the first control and secondIcon to the second; null icons are stored as
    /// given.
    /// </summary>
    public static ToolbarConfig CreateDefault(string firstIcon, string secondIcon)
    {
        return new ToolbarConfig
        {
            ToolbarName = ResourceStrings.fqv(-1226097886),
            Layout = new PanelLayoutEntry
            {
                InternalName = ResourceStrings.fqv(-1226097841),
                LegacyNames = new List<string> { ResourceStrings.fqv(-1226097797) },
                InitialPosition = ResourceStrings.fqv(-1226097510),
                Visible = true
            },
            Controls = new List<MenuItem2>
            {
                new MenuItem2
                {
                    Id = ResourceStrings.fqv(-1226097520),
                    Type = ResourceStrings.fqv(-1226097738),
                    Caption = ResourceStrings.fqv(-1226097474),
                    CommandId = ResourceStrings.fqv(-1226125300),
                    Tooltip = ResourceStrings.fqv(-1226097495),
                    Icon = firstIcon
                },
                new MenuItem2
                {
                    Id = ResourceStrings.fqv(-1226097462),
                    Type = ResourceStrings.fqv(-1226097738),
                    Caption = ResourceStrings.fqv(-1226128173),
                    CommandId = ResourceStrings.fqv(-1226125279),
                    Tooltip = ResourceStrings.fqv(-1226097414),
                    Icon = secondIcon
                }
            }
        };
    }
}
