/*
 * One page of template summaries, together with the page number, the page size and the total
 * count.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 提示词模板列表响应模型
    /// </summary>
    public class PromptTemplateListResponse
    {
        [JsonProperty("items")]
        public List<PromptTemplateSummaryDto> Items { get; set; }

        [JsonProperty("page")]
        public int Page { get; set; }

        /// <summary>
        /// Uses snake_case page_size, unlike the camelCase names inside each summary item.
        /// </summary>
        [JsonProperty("page_size")]
        public int PageSize { get; set; }

        [JsonProperty("total")]
        public int Total { get; set; }
    }
}
