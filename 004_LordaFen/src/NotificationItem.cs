/*
 * Notification data bound to camelCase JSON names through Newtonsoft. ExtraData is marked
 * JsonIgnore, so it is neither written nor read.
 */
using Newtonsoft.Json;

/// <summary>通知条目</summary>
internal sealed class NotificationItem
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("summary")]
    public string Summary { get; set; }

    [JsonProperty("popupPolicy")]
    public string PopupPolicy { get; set; }

    [JsonProperty("isPinned")]
    public bool IsPinned { get; set; }

    [JsonIgnore]
    public string ExtraData { get; set; }
}
