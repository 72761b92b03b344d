using System;
using Newtonsoft.Json.Linq;

namespace LordaFen.Services.CdrAgent
{
    /// <summary>
    /// 一个可供 AI 调用的编辑器工具定义。Parameters 是展示给模型的 JSON Schema，
    /// 真正的底层调用写在 Execute 委托里。
    /// </summary>
    public sealed class CdrToolDefinition
    {
        /// <summary>工具唯一调用名（如 add_background）。</summary>
        public string Name { get; set; }

        /// <summary>面向人的中文按钮名。</summary>
        public string DisplayName { get; set; }

        /// <summary>功能描述，发给模型用于理解用途。</summary>
        public string Description { get; set; }

        /// <summary>OpenAI function-calling parameters（JSON Schema object）。</summary>
        public JObject Parameters { get; set; }

        /// <summary>执行体：返回一段给用户/模型看的结果文本。</summary>
        public Func<JObject, string> Execute { get; set; }
    }
}
