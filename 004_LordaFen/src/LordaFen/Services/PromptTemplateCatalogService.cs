using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LordaFen.Services;
using LordaFen.Bridge;

namespace LordaFen.Services
{
    /// <summary>
    /// 集市提示词模板详情响应
    /// </summary>
    public sealed class PromptTemplateDetailDto
    {
        /// <summary>
        /// 模板 ID
        /// </summary>
        public string TemplateId { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 封面 URL
        /// </summary>
        public string CoverUrl { get; set; }

        /// <summary>
        /// 封面下载 URL（私有库）
        /// </summary>
        [JsonProperty("coverDownloadUrl")]
        public string CoverDownloadUrl { get; set; }

        /// <summary>
        /// 服务商键
        /// </summary>
        public string ProviderKey { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        [JsonConverter(typeof(PromptTemplateStatusConverter))]
        public PromptTemplateStatus Status { get; set; }

        /// <summary>
        /// 是否已被社区收藏
        /// </summary>
        public bool IsCommunityFavorited { get; set; }

        /// <summary>
        /// 是否可导入
        /// </summary>
        public bool CanImport { get; set; }

        /// <summary>
        /// 无法导入的原因
        /// </summary>
        public string CannotImportReason { get; set; }

        /// <summary>
        /// 关键词列表
        /// </summary>
        public List<string> Keywords { get; set; }

        /// <summary>
        /// 须知列表
        /// </summary>
        public List<string> Notices { get; set; }

        /// <summary>
        /// 负向提示词
        /// </summary>
        public string NegativePrompt { get; set; }

        /// <summary>
        /// 需要的参考图数量
        /// </summary>
        public int? RequiredReferenceImageCount { get; set; }

        /// <summary>
        /// 教程 URL
        /// </summary>
        public string TutorialUrl { get; set; }

        /// <summary>
        /// 提示词文本
        /// </summary>
        public string PromptText { get; set; }

        /// <summary>
        /// 上传者显示名
        /// </summary>
        public string UploaderDisplayName { get; set; }

        /// <summary>
        /// 上传者头像 URL
        /// </summary>
        public string UploaderAvatarUrl { get; set; }
    }

    /// <summary>
    /// 集市提示词模板摘要 DTO
    /// </summary>
    public sealed class PromptTemplateSummaryDto
    {
        /// <summary>
        /// 模板 ID
        /// </summary>
        public string TemplateId { get; set; }

        /// <summary>
        /// 模板标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 封面地址
        /// </summary>
        public string CoverUrl { get; set; }

        /// <summary>
        /// 封面私有下载地址
        /// </summary>
        [JsonProperty("coverDownloadUrl")]
        public string CoverDownloadUrl { get; set; }

        /// <summary>
        /// AI 服务商标识
        /// </summary>
        public string ProviderKey { get; set; }

        /// <summary>
        /// 简短描述
        /// </summary>
        public string ShortDescription { get; set; }

        /// <summary>
        /// 状态码
        /// </summary>
        [JsonConverter(typeof(PromptTemplateStatusConverter))]
        public PromptTemplateStatus Status { get; set; }

        /// <summary>
        /// 是否已被当前用户收藏
        /// </summary>
        public bool IsCommunityFavorited { get; set; }

        /// <summary>
        /// 是否可以导入
        /// </summary>
        public bool CanImport { get; set; }

        /// <summary>
        /// 无法导入的原因
        /// </summary>
        public string CannotImportReason { get; set; }

        /// <summary>
        /// 上传作者昵称
        /// </summary>
        public string UploaderDisplayName { get; set; }

        /// <summary>
        /// 上传作者头像
        /// </summary>
        public string UploaderAvatarUrl { get; set; }

        /// <summary>
        /// 必须上传的参考图数量
        /// </summary>
        [JsonProperty("requiredReferenceImageCount")]
        public int? RequiredReferenceImageCount { get; set; }
    }
}
