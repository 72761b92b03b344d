/*
 * Maps the JSON property unreadCount onto an integer through Newtonsoft.Json.
 */
using Newtonsoft.Json;

/// <summary>
/// 消息未读数响应
/// </summary>
internal sealed class UnreadCountModel
{
    [JsonProperty("unreadCount")]
    public int UnreadCount { get; set; }
}
