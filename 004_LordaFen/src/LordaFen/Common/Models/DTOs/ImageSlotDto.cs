/*
 * Describes one image slot a template asks for: its position and key, title and description,
 * whether it is required, how many images it takes, and an example image.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    ///一个图片位模型;
    /// </summary>
    public class ImageSlotDto
    {
        /// <summary>
        /// These names are camelCase, while ImageInputDto writes slot index and key as slot_index
        /// and slot_key.
        /// </summary>
        [JsonProperty("slotIndex")]
        public int SlotIndex { get; set; }

        [JsonProperty("slotKey")]
        public string SlotKey { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("required")]
        public bool Required { get; set; }

        /// <summary>
        /// Stays 0 when the JSON has no maxCount.
        /// </summary>
        [JsonProperty("maxCount")]
        public int MaxCount { get; set; }

        [JsonProperty("example")]
        public TemplateImageDto Example { get; set; }
    }
}
