using Newtonsoft.Json;

/// <summary>
/// 分页数据
/// </summary>
internal sealed class PageInfo
{
    /// <summary>
    /// The JsonProperty strings must match the response keys; C# property names can be renamed
    /// without breaking deserialization.
    /// </summary>
    public PageInfo()
    {
    }

    /// <summary>
    /// 当前页码
    /// </summary>
    [JsonProperty("page")]
    public int Page { get; set; }

    /// <summary>
    /// 每页条数
    /// </summary>
    [JsonProperty("pageSize")]
    public int PageSize { get; set; }

    /// <summary>
    /// 记录总数
    /// </summary>
    [JsonProperty("total")]
    public int Total { get; set; }

    /// <summary>
    /// 是否还有下一页
    /// </summary>
    [JsonProperty("hasNext")]
    public bool HasNext { get; set; }
}
