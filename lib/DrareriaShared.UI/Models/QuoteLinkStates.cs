namespace DrareriaShared.UI.Models
{
    public static class QuoteLinkStates
    {
        /// <summary>True when the entry is tied to an active catalogue item.</summary>
        public static bool IsLinked(QuoteLinkState state) => state == QuoteLinkState.Linked;
    }
}
