using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// One regeneration record: function uid and name, a numeric status, and a submission time.
    /// </summary>
    public class RegenerateRecordDto
    {
        [JsonProperty("function_uid")]
        public string FunctionUid { get; set; }

        [JsonProperty("function_name")]
        public string FunctionName { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        /// <summary>
        /// Kept as the raw JSON string and not parsed into a DateTime.
        /// </summary>
        [JsonProperty("submitted_at")]
        public string SubmittedAt { get; set; }
    }
}
