/// <summary>
/// 设置变更通知。
/// </summary>
namespace BrareRia.Common
{
    /// <summary>
    /// A section of the settings that an update changed.
    /// </summary>
    internal enum MetadataField
    {
        Hotkeys
    }
}
