/*
 * Holds the output settings sent when a job is submitted, at present only a resolution string
 * under the JSON key "resolution".
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 智绘编辑提交出图设置。
    /// </summary>
    public class SubmitOutputOptionsDto
    {

        /// <summary>
        /// Left null unless assigned; no format check happens in this class.
        /// </summary>
        private string resolution;

        public SubmitOutputOptionsDto()
        {
        }

        /// <summary>
        /// 出图分辨率。
        /// </summary>
        [JsonProperty("resolution")]
        public string Resolution
        {
            get
            {
                return resolution;
            }
            set
            {
                resolution = value;
            }
        }
    }

}
