namespace DrareriaShared.UI.Utilities
{
    /// <summary>Resource keys of state brushes in the theme.</summary>
    public static class ThemeResourceKeyV2
    {
        public const string VoucherPostedState = "VoucherPostedStateBrush";
    }
}
