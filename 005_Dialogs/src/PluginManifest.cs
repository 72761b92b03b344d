/*
 * Describes a plugin manifest read with Newtonsoft.Json. The JsonProperty attributes map
 * snake_case keys onto these properties.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>插件清单</summary>
internal sealed class PluginManifest
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("display_name")]
    public string DisplayName { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("version")]
    public string Version { get; set; }

    [JsonProperty("min_app_version")]
    public string MinAppVersion { get; set; }

    /// <summary>
    /// Mapped from the "arch" key as a list of strings. Missing keys leave the list null.
    /// </summary>
    [JsonProperty("arch")]
    public List<string> Architectures { get; set; }

    [JsonProperty("display_navi_type")]
    public string DisplayNaviType { get; set; }

    [JsonProperty("category")]
    public string Category { get; set; }

    [JsonProperty("required")]
    public bool IsRequired { get; set; }

    /// <summary>
    /// Maps each key to its package info. This class does not interpret the keys.
    /// </summary>
    [JsonProperty("download")]
    public Dictionary<string, UpdatePackageInfo> Downloads { get; set; }

    /// <summary>
    /// Stored as a long, so sizes beyond the int range are kept.
    /// </summary>
    [JsonProperty("installed_size")]
    public long InstalledSize { get; set; }

    [JsonProperty("icon_url")]
    public string IconUrl { get; set; }

    [JsonProperty("release_notes")]
    public string ReleaseNotes { get; set; }

    /// <summary>
    /// Kept as a raw string and not parsed into a date here.
    /// </summary>
    [JsonProperty("release_date")]
    public string ReleaseDate { get; set; }
}
