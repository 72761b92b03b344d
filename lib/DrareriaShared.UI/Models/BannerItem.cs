namespace DrareriaShared.UI.Models
{
    /// <summary>A promotion banner: its picture and the page it opens.</summary>
    public class BannerItem
    {
        public string Title { get; set; }
        public string ImageUrl { get; set; }
        public string LinkUrl { get; set; }
    }
}
