using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// One variable a template fills in, with its key, label, description, type name, required
    /// flag, default value and choice options.
    /// </summary>
    public class PromptVariableDto
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("required")]
        public bool Required { get; set; }

        /// <summary>
        /// The default is kept as a string whatever Type says.
        /// </summary>
        [JsonProperty("defaultValue")]
        public string DefaultValue { get; set; }

        /// <summary>
        /// Null when the JSON sends no options.
        /// </summary>
        [JsonProperty("options")]
        public List<VariableOptionDto> Options { get; set; }
    }
}
