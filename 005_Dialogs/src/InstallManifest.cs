using Newtonsoft.Json;
using System.Collections.Generic;

/// <summary>
/// Record about an installed build: which version was installed, when, from
/// where, and with which files. Serialized fields are part of the file contract:
/// rename a field with its JSON key, never alone.
/// </summary>
internal sealed class InstallManifest
{
    [JsonProperty("version")]
    public string Version { get; set; }

    [JsonProperty("installed_at")]
    public string InstalledAt { get; set; }

    [JsonProperty("source_url")]
    public string SourceUrl { get; set; }

    [JsonProperty("files")]
    public List<string> Files { get; set; }

    [JsonProperty("last_check_at")]
    public string LastCheckAt { get; set; }

    /// <summary>
    /// Zero is omitted when writing. A file without this key reads back as 0 failures.
    /// </summary>
    [JsonProperty("silent_update_failures", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int SilentUpdateFailures { get; set; }
}
