/*
 * One named group of input fields inside TaskInputDto, holding a key, a heading and its fields in
 * the order of the JSON array.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 任务输入分区。
    /// </summary>
    public class TaskInputSectionDto
    {
        private string key;
        /// <summary>
        /// The property is named Label but maps to the JSON key "title", so the payload must use
        /// "title" for it to be filled; a "label" key would be ignored and leave it null.
        /// </summary>
        private string label;
        /// <summary>
        /// Null when "fields" is absent.
        /// </summary>
        private List<TaskInputFieldDto> fields;

        public TaskInputSectionDto()
        {
        }

        /// <summary>
        /// 分区键。
        /// </summary>
        [JsonProperty("key")]
        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        /// <summary>
        /// 分区标题。
        /// </summary>
        [JsonProperty("title")]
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
        /// 字段列表。
        /// </summary>
        [JsonProperty("fields")]
        public List<TaskInputFieldDto> Fields
        {
            get
            {
                return fields;
            }
            set
            {
                fields = value;
            }
        }
    }

}
