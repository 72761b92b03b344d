/*
 * Holds why a task failed: a code, a readable message and whether a retry makes sense, each read
 * from the same-named JSON key.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 失败详情。
    /// </summary>
    public class TaskFailureDto
    {
        /// <summary>
        /// Code and message are plain strings; no list of known codes is checked here.
        /// </summary>
        private string code;
        private string message;
        /// <summary>
        /// Non-nullable, so a failure without "retryable" reads as false. This flag is separate
        /// from TaskActionsDto.CanRetry, and nothing in this class keeps the two in step.
        /// </summary>
        private bool retryable;

        public TaskFailureDto()
        {
        }

        /// <summary>
        /// 失败码。
        /// </summary>
        [JsonProperty("code")]
        public string Code
        {
            get
            {
                return code;
            }
            set
            {
                code = value;
            }
        }

        /// <summary>
        /// 失败原因。
        /// </summary>
        [JsonProperty("message")]
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }

        /// <summary>
        /// 是否可重试。
        /// </summary>
        [JsonProperty("retryable")]
        public bool Retryable
        {
            get
            {
                return retryable;
            }
            set
            {
                retryable = value;
            }
        }
    }

}
