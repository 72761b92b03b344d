/// <summary>
/// 偏好设置持久化模型。
/// </summary>
namespace BrareRia.Common.Models
{
    /// <summary>
    /// 与持久化的设置内容保持同名。
    /// </summary>
    internal sealed class BrareRiaSettingsModel
    {
        /// <summary>
        /// Each settings section is created along with the root, so a newly constructed settings
        /// object already has Preview, Hotkeys and Window instances to read.
        /// </summary>
        public PreviewSettingsModel Preview { get; set; } = new PreviewSettingsModel();

        public HotkeySettingsModel Hotkeys { get; set; } = new HotkeySettingsModel();

        public WindowSettingsModel Window { get; set; } = new WindowSettingsModel();

    }
}
