/*
 * Menu entry mapped to snake_case JSON keys, with child entries nested through Items to form a
 * tree of any depth.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

public sealed class MenuItem2
{
    [JsonProperty("id")]
    public string Id { get; set; }
    /// <summary>
    /// Defaults to an empty string, so a newly created item writes "type": "" rather than null.
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; } = "";
    [JsonProperty("caption")]
    public string Caption { get; set; }
    [JsonProperty("command_id")]
    public string CommandId { get; set; }
    /// <summary>
    /// Properties marked to ignore nulls are left out of the JSON when unset, whereas id, caption
    /// and command_id are written as null.
    /// </summary>
    [JsonProperty("tooltip", NullValueHandling = NullValueHandling.Ignore)]
    public string Tooltip { get; set; }
    [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
    public string Icon { get; set; }
    [JsonProperty("initial_state", NullValueHandling = NullValueHandling.Ignore)]
    public bool? InitialState { get; set; }
    [JsonProperty("builtin_id", NullValueHandling = NullValueHandling.Ignore)]
    public string BuiltinId { get; set; }
    [JsonProperty("items", NullValueHandling = NullValueHandling.Ignore)]
    public List<MenuItem2> Items { get; set; }
}
