/*
 * One labelled input value inside a section, keyed by a string and tagged with a type string, plus
 * an optional list of artifact attachments.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 输入字段。
    /// </summary>
    public class TaskInputFieldDto
    {
        private string key;
        private string label;
        private string type;
        /// <summary>
        /// Typed as object so any JSON value fits; with default Newtonsoft.Json settings a scalar
        /// arrives boxed, whole numbers as long, and an object or array as a JObject or JArray, so
        /// readers must check the runtime type.
        /// </summary>
        private object value;
        /// <summary>
        /// Null when the JSON has no "items".
        /// </summary>
        private List<TaskArtifactDto> items;

        public TaskInputFieldDto()
        {
        }

        /// <summary>
        /// 字段键。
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
        /// 字段标题。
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
        /// 字段类型。
        /// </summary>
        [JsonProperty("type")]
        public string Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// 字段值。
        /// </summary>
        [JsonProperty("value")]
        public object Value
        {
            get
            {
                return this.value;
            }
            set
            {
                // this. is required here: in a setter the bare name value is the incoming
                // argument, so without it the line would assign the argument to itself and the
                // field would never change.
                this.value = value;
            }
        }

        /// <summary>
        /// 附件列表。
        /// </summary>
        [JsonProperty("items")]
        public List<TaskArtifactDto> Items
        {
            get
            {
                return items;
            }
            set
            {
                items = value;
            }
        }
    }

}
