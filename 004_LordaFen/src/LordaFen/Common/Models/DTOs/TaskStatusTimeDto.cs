/*
 * Holds only the latest completion time for a status reply, typed as a string rather than
 * DateTime, so no time zone or date handling happens in this class.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 任务状态时间。
    /// </summary>
    public class TaskStatusTimeDto
    {
        private string completedAt;

        public TaskStatusTimeDto()
        {
        }

        /// <summary>
        /// 最近完成时间。
        /// </summary>
        [JsonProperty("completed_at")]
        public string CompletedAt
        {
            get
            {
                return completedAt;
            }
            set
            {
                completedAt = value;
            }
        }
    }

}
