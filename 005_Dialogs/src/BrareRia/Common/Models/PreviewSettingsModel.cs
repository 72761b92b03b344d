namespace BrareRia.Common.Models
{
    /// <summary>
    /// The preview windows' saved settings.
    /// </summary>
    internal sealed class PreviewSettingsModel
    {
        /// <summary>
        /// Four columns unless saved otherwise; the window sizes start at 0.
        /// </summary>
        public int ColumnCount { get; set; } = 4;

        public System.Windows.Thickness ShowCropMargin { get; set; }

        public double MultiPreviewWindowWidth { get; set; }

        public double MultiPreviewWindowHeight { get; set; }
    }
}
