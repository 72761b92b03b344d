/// <summary>
/// OpenHighVersion 跨会话状态持久化模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// Whether the notice about opening a file made by a newer CorelDRAW was shown.
    /// </summary>
    internal sealed class OpenHighVersionStateModel
    {
        public bool NoticeShown { get; set; }
    }
}
