namespace DrareriaShared.UI.Models
{
    /// <summary>The urgency codes of an order.</summary>
    public static class OrderUrgency
    {
        public const string Normal = "normal";
        public const string Urgent = "urgent";
    }
}
