/*
 * Points to one sample image for a template by an optional file id and a URL.
 */
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 模板示例图。
    /// </summary>
    public class TemplateImageDto
    {
        /// <summary>
        /// Maps to the camelCase key "fileId", unlike the "file_id" of TaskArtifactDto, so the two
        /// types do not read each other's JSON for this value; long? keeps a missing id as null.
        /// </summary>
        private long? fileId;
        private string url;

        public TemplateImageDto()
        {
        }

        /// <summary>
        /// 图片文件 ID。
        /// </summary>
        [JsonProperty("fileId")]
        public long? FileId
        {
            get
            {
                return fileId;
            }
            set
            {
                fileId = value;
            }
        }

        /// <summary>
        /// 图片 URL。
        /// </summary>
        [JsonProperty("url")]
        public string Url
        {
            get
            {
                return url;
            }
            set
            {
                url = value;
            }
        }
    }

}
