/*
 * Describes the single image shown as a task's cover: which artifact it comes from, its type, two
 * URLs and its size. It carries a subset of TaskArtifactDto under the same JSON keys, but every
 * number here is nullable, so a cover can be sent with only URLs.
 */
using System;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 统一任务封面。
    /// </summary>
    public class TaskCoverDto
    {
        /// <summary>
        /// Unlike TaskArtifactDto.ArtifactId this is long?, so a missing or null "artifact_id"
        /// reads as null rather than 0.
        /// </summary>
        private long? artifactId;
        private string type;
        /// <summary>
        /// Url and ThumbnailUrl are independent; either may be null, and nothing here falls back
        /// from one to the other.
        /// </summary>
        private string url;
        private string thumbnailUrl;
        /// <summary>
        /// Nullable ints, so an unknown size stays null instead of 0.
        /// </summary>
        private int? width;
        private int? height;

        public TaskCoverDto()
        {
        }

        /// <summary>
        /// 封面产物 ID。
        /// </summary>
        [JsonProperty("artifact_id")]
        public long? ArtifactId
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
        /// 封面类型。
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
        /// 封面主地址。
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
        /// 封面缩略图地址。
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
        /// 封面宽度。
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
        /// 封面高度。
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
    }

}
