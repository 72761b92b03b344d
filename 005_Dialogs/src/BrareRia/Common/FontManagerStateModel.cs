/*
 * Holds favorite font names across sessions, starting as an empty list rather than null.
 */
using System.Collections.Generic;
using BrareRia.Common.Models;

/// <summary>
/// 字库管理视图的持久化状态模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// 字库管理跨会话状态。
    /// </summary>
    internal sealed class FontManagerStateModel
    {
        public List<string> FavoriteFonts { get; set; } = new List<string>();
    }
}
