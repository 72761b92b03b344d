namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 广告管左侧导航的一项：标题、图标与对应页面键（CreatePage 按 PageKey 建页）。
    /// </summary>
    public sealed class NavItem
    {
        public string Title { get; set; }

        /// <summary>
        /// Must match a key CreatePage knows, or no page can be built for the item.
        /// </summary>
        public string PageKey { get; set; }

        public string Icon { get; set; }

        public string IconGlyph { get; set; }
    }
}
