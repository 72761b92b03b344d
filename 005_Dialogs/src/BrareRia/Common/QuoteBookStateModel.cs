/// <summary>
/// QuoteBook 跨会话状态持久化模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// The QuoteBook section of the saved state; nothing in this program stores into it yet.
    /// </summary>
    internal sealed class QuoteBookStateModel
    {
    }
}
