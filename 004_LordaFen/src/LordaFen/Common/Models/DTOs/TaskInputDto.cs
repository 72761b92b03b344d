/*
 * Top of a tree that describes a task's inputs for display: a summary line, a schema version
 * string and a list of sections, each holding fields that may carry artifact attachments. The
 * version is kept as a string and is not compared against anything here.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 通用输入展示结构。
    /// </summary>
    public class TaskInputDto
    {
        private string summary;
        private string schemaVersion;
        /// <summary>
        /// Null, not an empty list, when "sections" is absent, so callers must check before
        /// iterating.
        /// </summary>
        private List<TaskInputSectionDto> sections;

        public TaskInputDto()
        {
        }

        /// <summary>
        /// 返回结构摘要。
        /// </summary>
        [JsonProperty("summary")]
        public string Summary
        {
            get
            {
                return summary;
            }
            set
            {
                summary = value;
            }
        }

        /// <summary>
        /// 后端结构约定版本。
        /// </summary>
        [JsonProperty("schema_version")]
        public string SchemaVersion
        {
            get
            {
                return schemaVersion;
            }
            set
            {
                schemaVersion = value;
            }
        }

        /// <summary>
        /// 建议分区。
        /// </summary>
        [JsonProperty("sections")]
        public List<TaskInputSectionDto> Sections
        {
            get
            {
                return sections;
            }
            set
            {
                sections = value;
            }
        }
    }

}
