/*
 * Carries the current state of one task: its id, a semantic status, display text and hint, a
 * progress block and a time block. It shares its status keys with UserTaskDetailDto but leaves out
 * inputs, result, failure and actions, and its time block is TaskStatusTimeDto, which holds only a
 * completion time.
 */
using System;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 任务状态。
    /// </summary>
    public class TaskStatusDto
    {
        private string taskId;
        /// <summary>
        /// A free string; no set of states is enforced here, so comparisons against it depend on
        /// the exact text in the payload.
        /// </summary>
        private string semanticStatus;
        private string statusText;
        private string statusHint;
        /// <summary>
        /// Both nested objects are null when their keys are absent, so reading Progress.Percent or
        /// Time.CompletedAt needs a null check first.
        /// </summary>
        private TaskProgressDto progress;
        private TaskStatusTimeDto time;

        public TaskStatusDto()
        {
        }

        /// <summary>
        /// 任务 ID。
        /// </summary>
        [JsonProperty("task_id")]
        public string TaskId
        {
            get
            {
                return taskId;
            }
            set
            {
                taskId = value;
            }
        }

        /// <summary>
        /// 语义状态。
        /// </summary>
        [JsonProperty("semantic_status")]
        public string SemanticStatus
        {
            get
            {
                return semanticStatus;
            }
            set
            {
                semanticStatus = value;
            }
        }

        /// <summary>
        /// 状态文案。
        /// </summary>
        [JsonProperty("status_text")]
        public string StatusText
        {
            get
            {
                return statusText;
            }
            set
            {
                statusText = value;
            }
        }

        /// <summary>
        /// 状态说明。
        /// </summary>
        [JsonProperty("status_hint")]
        public string StatusHint
        {
            get
            {
                return statusHint;
            }
            set
            {
                statusHint = value;
            }
        }

        /// <summary>
        /// 进度结构。
        /// </summary>
        [JsonProperty("progress")]
        public TaskProgressDto Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
            }
        }

        /// <summary>
        /// 状态时间。
        /// </summary>
        [JsonProperty("time")]
        public TaskStatusTimeDto Time
        {
            get
            {
                return time;
            }
            set
            {
                time = value;
            }
        }
    }

}
