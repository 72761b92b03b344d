/// <summary>
/// 快捷设置配置区。
/// </summary>
namespace BrareRia.Common.Models
{
    /// <summary>
    /// 当前软件拥有的键位绑定。
    /// </summary>
    internal sealed class HotkeyBindingModel
    {
        /// <summary>
        /// Bindings are on by default, and both factory methods also set this explicitly.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public int ModifiersMask { get; set; }

        public int VirtualKey { get; set; }

        /// <summary>
        /// Each call returns a new instance, so a caller can edit the result without touching other
        /// bindings; the two defaults share one modifier mask and differ only in key code.
        /// </summary>
        public static HotkeyBindingModel CreateDefaultCdrPreview()
            => new HotkeyBindingModel
            {
                Enabled = true,
                ModifiersMask = 0x0002,
                VirtualKey = 0x20
            };

        public static HotkeyBindingModel CreateDefaultToolboxToggle()
            => new HotkeyBindingModel
            {
                Enabled = true,
                ModifiersMask = 0x0002,
                VirtualKey = 0xC0
            };
    }
}
