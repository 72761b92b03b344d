/*
 * JSON model of a paged list: the items array plus its pagination block.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>分页列表响应。</summary>
internal sealed class PagedResponse
{
    [JsonProperty("items")]
    public List<AnnouncementItem> Items { get; set; }

    [JsonProperty("pagination")]
    public PageInfo Pagination { get; set; }
}
