/*
 * Describes how far a running task has got, as display text, an optional percentage and a step
 * name, each read from the same-named JSON key.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 任务进度。
    /// </summary>
    public class TaskProgressDto
    {
        private string text;
        /// <summary>
        /// Nullable so that an unknown percentage stays null instead of showing 0; nothing here
        /// clamps it to 0–100, so it holds whatever integer was sent.
        /// </summary>
        private int? percent;
        private string step;

        public TaskProgressDto()
        {
        }

        /// <summary>
        /// 进度文案。
        /// </summary>
        [JsonProperty("text")]
        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
            }
        }

        /// <summary>
        /// 百分比。
        /// </summary>
        [JsonProperty("percent")]
        public int? Percent
        {
            get
            {
                return percent;
            }
            set
            {
                percent = value;
            }
        }

        /// <summary>
        /// 当前步骤。
        /// </summary>
        [JsonProperty("step")]
        public string Step
        {
            get
            {
                return step;
            }
            set
            {
                step = value;
            }
        }
    }

}
