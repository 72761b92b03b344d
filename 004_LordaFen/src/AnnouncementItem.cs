// 引入：Newtonsoft.Json 序列化特性

using Newtonsoft.Json;

/// <summary>
/// <see cref="AnnouncementItem"/> AI 通知 DTO，字段与 JSON 对齐
/// </summary>
internal sealed class AnnouncementItem
{
    /// <summary>
    /// 基础通知 ID。
    /// </summary>
    [JsonProperty("id")]
    public int Id { get; set; }

    /// <summary>
    /// 通知类型。
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; }

    /// <summary>
    /// 通知标题。
    /// </summary>
    [JsonProperty("title")]
    public string Title { get; set; }

    /// <summary>
    /// 通知摘要。
    /// </summary>
    [JsonProperty("summary")]
    public string Summary { get; set; }

    /// <summary>
    /// 是否置顶。
    /// </summary>
    [JsonProperty("isPinned")]
    public bool IsPinned { get; set; }

    /// <summary>
    /// 优先级。
    /// </summary>
    [JsonProperty("priority")]
    public int Priority { get; set; }

    /// <summary>
    /// 是否已读。
    /// </summary>
    [JsonProperty("isRead")]
    public bool IsRead { get; set; }

    /// <summary>
    /// 发布时间。
    /// </summary>
    [JsonProperty("publishAt")]
    public string PublishAt { get; set; }

    /// <summary>
    /// 弹窗策略。
    /// </summary>
    [JsonProperty("popupPolicy")]
    public string PopupPolicy { get; set; }
}
