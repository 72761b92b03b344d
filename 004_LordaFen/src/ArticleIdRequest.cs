/*
 * Holds one integer that Json.NET reads and writes under the JSON key articleId.
 */
using Newtonsoft.Json;

internal sealed class ArticleIdRequest
{
    [JsonProperty("articleId")]
    public int ArticleId { get; set; }
}
