/*
 * Holds one update package's download URL, byte size and SHA-256 text, mapped from JSON.
 */
using Newtonsoft.Json;

internal sealed class UpdatePackageInfo
{
    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("size")]
    public long Size { get; set; }

    [JsonProperty("sha256")]
    public string Sha256 { get; set; }
}
