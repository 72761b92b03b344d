/*
 * Describes one resolution dropdown as it arrives in JSON: whether it is shown, its label, the
 * preselected value and the list of choices. Unlike the snake_case keys used by most of these
 * DTOs, the default value maps to the camelCase key "defaultValue", so a payload sending
 * "default_value" would leave it null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 分辨率选择项。
    /// </summary>
    public class ResolutionOptionDto
    {
        /// <summary>
        /// Reads as false when the "enabled" key is missing, since the field is never initialised.
        /// </summary>
        private bool enabled;
        private string label;
        private string defaultValue;
        /// <summary>
        /// Stays null, not empty, unless the JSON has "options"; nothing here checks that
        /// DefaultValue appears in this list.
        /// </summary>
        private List<string> options;

        public ResolutionOptionDto()
        {
        }

        /// <summary>
        /// 是否启用该下拉。
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
            }
        }

        /// <summary>
        /// 下拉标签。
        /// </summary>
        [JsonProperty("label")]
        public string Label
        {
            get
            {
                return label;
            }
            set
            {
                label = value;
            }
        }

        /// <summary>
        /// 默认分辨率。
        /// </summary>
        [JsonProperty("defaultValue")]
        public string DefaultValue
        {
            get
            {
                return defaultValue;
            }
            set
            {
                defaultValue = value;
            }
        }

        /// <summary>
        /// 可选分辨率列表。
        /// </summary>
        [JsonProperty("options")]
        public List<string> Options
        {
            get
            {
                return options;
            }
            set
            {
                options = value;
            }
        }
    }

}
