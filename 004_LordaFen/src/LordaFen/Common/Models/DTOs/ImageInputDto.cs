/*
 * One image supplied for a template slot, identified by slot index and key and pointing to either
 * an uploaded temp file id or an image URL.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    public class ImageInputDto
    {
        [JsonProperty("slot_index")]
        public int SlotIndex { get; set; }

        [JsonProperty("slot_key")]
        public string SlotKey { get; set; }

        /// <summary>
        /// With NullValueHandling.Ignore, a null TempFileId or ImageUrl is left out of the written
        /// JSON instead of being written as null.
        /// </summary>
        [JsonProperty("temp_file_id", NullValueHandling = NullValueHandling.Ignore)]
        public string TempFileId { get; set; }

        [JsonProperty("image_url", NullValueHandling = NullValueHandling.Ignore)]
        public string ImageUrl { get; set; }
    }
}
