/*
 * Describes one file produced by or attached to a task: its ids, role and type, size and
 * dimensions, and up to four URLs. The same type is the element of TaskResultDetailDto.Artifacts
 * and of TaskInputFieldDto.Items, so changing a key here changes both. Newtonsoft.Json maps each
 * property by the snake_case key in its attribute; the optional numbers are nullable so that a
 * missing or null value stays distinct from zero.
 */
using System;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 任务产物。
    /// </summary>
    public class TaskArtifactDto
    {
        /// <summary>
        /// Not nullable, unlike FileId, so an artifact without "artifact_id" reads as 0 rather than
        /// null.
        /// </summary>
        private long artifactId;
        /// <summary>
        /// Role and type are free strings; no set of allowed values is enforced in this class.
        /// </summary>
        private string role;
        private string type;
        /// <summary>
        /// Held exactly as sent; nothing here checks it against Type or the file name.
        /// </summary>
        private string mimeType;
        /// <summary>
        /// Null when the "file_id" key is absent or null in the JSON.
        /// </summary>
        private long? fileId;
        private string name;
        /// <summary>
        /// Width and height are separate nullable ints, so either can be present without the other;
        /// no aspect ratio or size is derived from them here.
        /// </summary>
        private int? width;
        private int? height;
        /// <summary>
        /// A long? so sizes past the int limit of 2,147,483,647 bytes, about 2 GiB, still fit.
        /// </summary>
        private long? sizeBytes;
        /// <summary>
        /// The four URL fields are independent strings; none is derived from another here, so code
        /// that wants a fallback, for example ThumbnailUrl when PreviewUrl is null, must choose it
        /// itself.
        /// </summary>
        private string url;
        private string thumbnailUrl;
        private string previewUrl;
        private string downloadUrl;

        /// <summary>
        /// Empty constructor used by Newtonsoft.Json; every reference and nullable field starts
        /// null and ArtifactId starts at 0.
        /// </summary>
        public TaskArtifactDto()
        {
        }

        /// <summary>
        /// 产物 ID。
        /// </summary>
        [JsonProperty("artifact_id")]
        public long ArtifactId
        {
            get
            {
                return artifactId;
            }
            set
            {
                artifactId = value;
            }
        }

        /// <summary>
        /// 产物角色。
        /// </summary>
        [JsonProperty("role")]
        public string Role
        {
            get
            {
                return role;
            }
            set
            {
                role = value;
            }
        }

        /// <summary>
        /// 产物类型。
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
        /// MIME 类型。
        /// </summary>
        [JsonProperty("mime_type")]
        public string MimeType
        {
            get
            {
                return mimeType;
            }
            set
            {
                mimeType = value;
            }
        }

        /// <summary>
        /// 文件 ID。
        /// </summary>
        [JsonProperty("file_id")]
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
        /// 产物名称。
        /// </summary>
        [JsonProperty("name")]
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        /// <summary>
        /// 宽度。
        /// </summary>
        [JsonProperty("width")]
        public int? Width
        {
            get
            {
                return width;
            }
            set
            {
                width = value;
            }
        }

        /// <summary>
        /// 高度。
        /// </summary>
        [JsonProperty("height")]
        public int? Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
            }
        }

        /// <summary>
        /// 文件大小。
        /// </summary>
        [JsonProperty("size_bytes")]
        public long? SizeBytes
        {
            get
            {
                return sizeBytes;
            }
            set
            {
                sizeBytes = value;
            }
        }

        /// <summary>
        /// 主地址。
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

        /// <summary>
        /// 缩略图地址。
        /// </summary>
        [JsonProperty("thumbnail_url")]
        public string ThumbnailUrl
        {
            get
            {
                return thumbnailUrl;
            }
            set
            {
                thumbnailUrl = value;
            }
        }

        /// <summary>
        /// 预览地址。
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
        /// 下载地址。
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
    }

}
