/*
 * Describes what a finished task produced: a result type, three top-level URLs for the main output
 * and a list of every artifact. The URLs are carried apart from the list, so the main output can
 * be shown without picking an entry from Artifacts, and nothing here checks that they match any
 * entry's URLs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 任务成果。
    /// </summary>
    public class TaskResultDetailDto
    {
        private string type;
        /// <summary>
        /// Primary, preview and download URLs are independent strings; any may be null, with no
        /// fallback between them in this class.
        /// </summary>
        private string primaryUrl;
        private string previewUrl;
        private string downloadUrl;
        /// <summary>
        /// Elements are TaskArtifactDto, the same type used for input attachments; the list is null
        /// when "artifacts" is absent.
        /// </summary>
        private List<TaskArtifactDto> artifacts;

        public TaskResultDetailDto()
        {
        }

        /// <summary>
        /// 成果类型。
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
        /// 主成果地址。
        /// </summary>
        [JsonProperty("primary_url")]
        public string PrimaryUrl
        {
            get
            {
                return primaryUrl;
            }
            set
            {
                primaryUrl = value;
            }
        }

        /// <summary>
        /// 主预览地址。
        /// </summary>
        [JsonProperty("preview_url")]
        public string PreviewUrl
        {
            get
            {
                return previewUrl;
            }
            set
            {
                previewUrl = value;
            }
        }

        /// <summary>
        /// 主下载地址。
        /// </summary>
        [JsonProperty("download_url")]
        public string DownloadUrl
        {
            get
            {
                return downloadUrl;
            }
            set
            {
                downloadUrl = value;
            }
        }

        /// <summary>
        /// 成果列表。
        /// </summary>
        [JsonProperty("artifacts")]
        public List<TaskArtifactDto> Artifacts
        {
            get
            {
                return artifacts;
            }
            set
            {
                artifacts = value;
            }
        }
    }

}
