/*
 * Holds the four timestamps of a task's life, created, submitted, started and completed, each
 * under its snake_case JSON key. All are strings, not DateTime, so comparing or ordering them
 * needs parsing first, and the class does not check that they come in that order.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 任务时间。
    /// </summary>
    public class TaskTimeDto
    {
        /// <summary>
        /// Each field stays null when its key is absent or null; CompletedAt uses the same
        /// "completed_at" key as TaskStatusTimeDto.
        /// </summary>
        private string createdAt;
        private string submittedAt;
        private string startedAt;
        private string completedAt;

        public TaskTimeDto()
        {
        }

        /// <summary>
        /// 创建时间。
        /// </summary>
        [JsonProperty("created_at")]
        public string CreatedAt
        {
            get
            {
                return createdAt;
            }
            set
            {
                createdAt = value;
            }
        }

        /// <summary>
        /// 提交时间。
        /// </summary>
        [JsonProperty("submitted_at")]
        public string SubmittedAt
        {
            get
            {
                return submittedAt;
            }
            set
            {
                submittedAt = value;
            }
        }

        /// <summary>
        /// 开始时间。
        /// </summary>
        [JsonProperty("started_at")]
        public string StartedAt
        {
            get
            {
                return startedAt;
            }
            set
            {
                startedAt = value;
            }
        }

        /// <summary>
        /// 完成时间。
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
