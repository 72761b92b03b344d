using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// Provider, model and template title as reported in a submit response.
    /// </summary>
    public class ProviderSummaryDto
    {
        [JsonProperty("provider")]
        public string Provider { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("template_title")]
        public string TemplateTitle { get; set; }
    }
}
