/*
 * Holds one image request as a JSON-serializable object: provider and model (key and display
 * name), positive and negative prompts, size, resolution, input asset references and free-form
 * extra values. The attributes give each property a camelCase JSON name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LordaFen.Common.Models
{
    public sealed class AiImageRequestSnapshot
    {
        public AiImageRequestSnapshot()
        {
        }

        /// <summary>
        /// Every string property starts as an empty string rather than null, so a fresh snapshot
        /// has no null text unless a caller or the JSON assigns one.
        /// </summary>
        [JsonProperty("providerKey")]
        public string ProviderKey { get; set; } = String.Empty;

        [JsonProperty("providerName")]
        public string ProviderName { get; set; } = String.Empty;

        [JsonProperty("modelKey")]
        public string ModelKey { get; set; } = String.Empty;

        [JsonProperty("modelName")]
        public string ModelName { get; set; } = String.Empty;

        [JsonProperty("prompt")]
        public string Prompt { get; set; } = String.Empty;

        [JsonProperty("negativePrompt")]
        public string NegativePrompt { get; set; } = String.Empty;

        [JsonProperty("sizeValue")]
        public string SizeValue { get; set; } = String.Empty;

        [JsonProperty("sizeLabel")]
        public string SizeLabel { get; set; } = String.Empty;

        [JsonProperty("resolution")]
        public string Resolution { get; set; } = String.Empty;

        [JsonProperty("inputAssets")]
        public List<AiImageInputAssetRef> InputAssets { get; set; } = new List<AiImageInputAssetRef>();

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "Seed" and "seed" are the same entry. Assigning
        /// a new dictionary through the setter replaces this comparer with whatever that dictionary
        /// uses.
        /// </summary>
        [JsonProperty("extras")]
        public Dictionary<string, string> Extras { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
