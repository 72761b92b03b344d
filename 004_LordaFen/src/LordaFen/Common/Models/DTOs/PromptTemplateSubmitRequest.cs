using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// The snake_case request body for running a template, carrying the chosen variable values,
    /// output options, the user's free text and the supplied images.
    /// </summary>
    public class PromptTemplateSubmitRequest
    {
        [JsonProperty("template_id")]
        public string TemplateId { get; set; }

        [JsonProperty("source_channel")]
        public string SourceChannel { get; set; }

        /// <summary>
        /// Not created by default. Because no NullValueHandling is set here, any property left null
        /// is written to the JSON as null rather than omitted.
        /// </summary>
        [JsonProperty("variable_inputs")]
        public Dictionary<string,string> VariableInputs { get; set; }

        [JsonProperty("output_options")]
        public SubmitOutputOptionsDto OutputOptions { get; set; }
      
        [JsonProperty("user_text")]
        public string UserText { get; set; }

        [JsonProperty("image_inputs")]
        public List<ImageInputDto> ImageInputs { get; set; }
    }
}
