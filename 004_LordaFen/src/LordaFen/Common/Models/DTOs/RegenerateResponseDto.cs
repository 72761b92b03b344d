/*
 * Carries the reply to a regenerate request: the id of the task it started from, the id of the
 * task it created, and a record object for that new task. Newtonsoft.Json fills each property from
 * the snake_case key in its attribute, and any key left out of the reply stays null.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 再次生成响应数据。
    /// </summary>
    public class RegenerateResponseDto
    {
        private string sourceTaskId;
        private string newTaskId;
        /// <summary>
        /// RegenerateRecordDto is nested whole, so when "record" is absent Record is null and its
        /// fields cannot be read without a check.
        /// </summary>
        private RegenerateRecordDto record;

        public RegenerateResponseDto()
        {
        }

        /// <summary>
        /// 原始任务 ID。
        /// </summary>
        [JsonProperty("source_task_id")]
        public string SourceTaskId
        {
            get
            {
                return sourceTaskId;
            }
            set
            {
                sourceTaskId = value;
            }
        }

        /// <summary>
        /// 新任务 ID。
        /// </summary>
        [JsonProperty("new_task_id")]
        public string NewTaskId
        {
            get
            {
                return newTaskId;
            }
            set
            {
                newTaskId = value;
            }
        }

        /// <summary>
        /// 新任务对应的账本记录。
        /// </summary>
        [JsonProperty("record")]
        public RegenerateRecordDto Record
        {
            get
            {
                return record;
            }
            set
            {
                record = value;
            }
        }
    }

}
