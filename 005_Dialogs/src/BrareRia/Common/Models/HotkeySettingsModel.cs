/// <summary>
/// 快捷键设置区。
/// </summary>
namespace BrareRia.Common.Models
{
    /// <summary>
    /// The program's two global hotkeys: open the CDR preview, show or hide the toolbox.
    /// </summary>
    internal sealed class HotkeySettingsModel
    {
        public HotkeyBindingModel CdrPreview { get; set; } = HotkeyBindingModel.CreateDefaultCdrPreview();

        public HotkeyBindingModel ToolboxToggle { get; set; } = HotkeyBindingModel.CreateDefaultToolboxToggle();
    }
}
