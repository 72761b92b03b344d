using System;
using BrareRia.Common.Models;

/// <summary>
/// 画板编辑持久化模型。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// 画板编辑跨会话状态。
    /// </summary>
    internal sealed class CanvasBoardStateModel
    {
        /// <summary>
        /// 大图编辑强提醒的"暂时跳过"截止时间(UTC)。
        /// </summary>
        public DateTime? LargeImageEditNoticeMutedUntilUtc { get; set; }

        /// <summary>
        /// Null on a new instance, since no default backdrop is assigned here.
        /// </summary>
        public string Backdrop { get; set; }
    }
}
