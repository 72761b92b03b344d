/*
 * Four flags that say which actions a task currently allows: viewing the result, retrying,
 * cancelling and regenerating. Each is a plain bool read from a snake_case JSON key, so the values
 * come from the payload and this class only carries them.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 任务动作开关。
    /// </summary>
    public class TaskActionsDto
    {
        /// <summary>
        /// All four fields are non-nullable and uninitialised, so any flag missing from the JSON
        /// reads as false, which treats that action as not allowed rather than unknown.
        /// </summary>
        private bool canViewResult;
        private bool canRetry;
        private bool canCancel;
        private bool canRegenerate;

        /// <summary>
        /// Newtonsoft.Json calls this empty constructor first, so every flag starts false before
        /// the JSON is applied.
        /// </summary>
        public TaskActionsDto()
        {
        }

        /// <summary>
        /// 是否允许查看结果。
        /// </summary>
        [JsonProperty("can_view_result")]
        public bool CanViewResult
        {
            get
            {
                return canViewResult;
            }
            set
            {
                canViewResult = value;
            }
        }

        /// <summary>
        /// 是否允许重试。
        /// </summary>
        [JsonProperty("can_retry")]
        public bool CanRetry
        {
            get
            {
                return canRetry;
            }
            set
            {
                canRetry = value;
            }
        }

        /// <summary>
        /// 是否允许取消。
        /// </summary>
        [JsonProperty("can_cancel")]
        public bool CanCancel
        {
            get
            {
                return canCancel;
            }
            set
            {
                canCancel = value;
            }
        }

        /// <summary>
        /// 是否允许再次生成。
        /// </summary>
        [JsonProperty("can_regenerate")]
        public bool CanRegenerate
        {
            get
            {
                return canRegenerate;
            }
            set
            {
                canRegenerate = value;
            }
        }
    }

}
