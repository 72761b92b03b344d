/// <summary>
/// Toolbox 跨会话状态持久化模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// The toolbox's pinned state and whether it uploads the CDR source files with a design.
    /// </summary>
    internal sealed class ToolboxStateModel
    {
        public bool IsPinned { get; set; }

        public bool UploadCdrSourceFiles { get; set; }
    }
}
