namespace DrareriaShared.UI.Models
{
    /// <summary>The business module an operation log entry belongs to.</summary>
    public static class BusinessModule
    {
        public const string Order = "order";
    }
}
