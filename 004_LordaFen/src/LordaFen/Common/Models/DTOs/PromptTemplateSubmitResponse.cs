using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// The reply to a template submission: the created task's id, type and status, the template id,
    /// and a provider summary.
    /// </summary>
    public class PromptTemplateSubmitResponse
    {
        [JsonProperty("task_id")]
        public string TaskId { get; set; }

        [JsonProperty("task_type")]
        public string TaskType { get; set; }

        /// <summary>
        /// Status is kept as the raw string the JSON carries.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("template_id")]
        public string TemplateId { get; set; }

        [JsonProperty("provider_summary")]
        public ProviderSummaryDto ProviderSummary { get; set; }
    }
}
