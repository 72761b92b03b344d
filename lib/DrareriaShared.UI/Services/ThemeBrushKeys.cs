namespace DrareriaShared.UI.Services
{
    /// <summary>Resource keys of the theme brushes that code refers to.</summary>
    public static class ThemeBrushKeys
    {
        public const string Accent = "App.BrushAccent";
        public const string TextPrimary = "TextPrimary";
    }
}
