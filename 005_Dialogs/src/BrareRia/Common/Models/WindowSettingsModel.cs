/// <summary>
/// 窗口设置区。
/// </summary>
namespace BrareRia.Common.Models
{
    /// <summary>
    /// The main window's saved size; 0 until one is saved.
    /// </summary>
    internal sealed class WindowSettingsModel
    {
        public double MainWindowWidth { get; set; }

        public double MainWindowHeight { get; set; }
    }
}
