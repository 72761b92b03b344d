/*
 * The full description of one prompt template as read from JSON. It has the same camelCase summary
 * fields as PromptTemplateSummaryDto, plus the user text input, prompt variables, output options
 * and image slots, each held in its own nested DTO.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    public class PromptTemplateDetailDto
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
        /// Nullable, so a missing or null billingPoints stays null and can be told apart from an
        /// explicit 0.
        /// </summary>
        [JsonProperty("billingPoints")]
        public int? BillingPoints { get; set; }

        [JsonProperty("providerModel")]
        public string ProviderModel { get; set; }

        [JsonProperty("scene")]
        public string Scene { get; set; }

        [JsonProperty("userTextInput")]
        public UserTextInputDto UserTextInput { get; set; }

        /// <summary>
        /// Neither list is created by default, so PromptVariables and ImageSlots stay null when the
        /// JSON omits them, and callers must check before enumerating.
        /// </summary>
        [JsonProperty("promptVariables")]
        public List<PromptVariableDto> PromptVariables { get; set; }

        /// <summary>
        /// Null when the template sends no outputOptions object.
        /// </summary>
        [JsonProperty("outputOptions")]
        public OutputOptionsDto OutputOptions { get; set; }

        [JsonProperty("imageSlots")]
        public List<ImageSlotDto> ImageSlots { get; set; }
    }
}
