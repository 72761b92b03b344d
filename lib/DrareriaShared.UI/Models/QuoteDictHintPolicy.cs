namespace DrareriaShared.UI.Models
{
    public static class QuoteDictHintPolicy
    {
        /// <summary>The hint shown when a quote dictionary could not be loaded; "" when both loaded.</summary>
        public static string LoadFailedHint(QuoteDictOrigin products, QuoteDictOrigin materials)
        {
            bool p = products == QuoteDictOrigin.LoadFailed;
            bool m = materials == QuoteDictOrigin.LoadFailed;
            if (p && m) return "商品和材料列表加载失败，请刷新重试";
            if (p) return "商品列表加载失败，请刷新重试";
            if (m) return "材料列表加载失败，请刷新重试";
            return string.Empty;
        }
    }
}
