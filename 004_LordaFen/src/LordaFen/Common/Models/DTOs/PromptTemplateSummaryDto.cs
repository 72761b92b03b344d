/*
 * Short form of a prompt template used for list items. Its ten properties have the same camelCase
 * JSON names and types as the first ten properties of PromptTemplateDetailDto.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    public class PromptTemplateSummaryDto
    {
        [JsonProperty("templateId")]
        public string TemplateId { get; set; }

        [JsonProperty("templateKey")]
        public string TemplateKey { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("subtitle")]
        public string Subtitle { get; set; }

        [JsonProperty("shortDescription")]
        public string ShortDescription { get; set; }

        [JsonProperty("cover")]
        public TemplateImageDto Cover { get; set; }

        [JsonProperty("effectImage")]
        public TemplateImageDto EffectImage { get; set; }

        /// <summary>
        /// Nullable, so a template without billingPoints reads as null rather than 0.
        /// </summary>
        [JsonProperty("billingPoints")]
        public int? BillingPoints { get; set; }

        [JsonProperty("providerModel")]
        public string ProviderModel { get; set; }

        [JsonProperty("scene")]
        public string Scene { get; set; }
    }
}
