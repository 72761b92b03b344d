/*
 * A slim form of a task result holding only the main output URL, under the same "primary_url" key
 * that TaskResultDetailDto uses.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 任务成果摘要。
    /// </summary>
    public class TaskResultSummaryDto
    {
        private string primaryUrl;

        public TaskResultSummaryDto()
        {
        }

        /// <summary>
        /// 成果主地址。
        /// </summary>
        [JsonProperty("primary_url")]
        public string PrimaryUrl
        {
            get
            {
                return primaryUrl;
            }
            set
            {
                primaryUrl = value;
            }
        }
    }

}
