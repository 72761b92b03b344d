namespace DrareriaShared.UI.Models
{
    /// <summary>A quote entry resolved against the catalogue: the id to keep, the name to show and the link state.</summary>
    public sealed class QuoteLinkResult
    {
        public QuoteLinkResult(string id, string displayName, QuoteLinkState state)
        {
            Id = id;
            DisplayName = displayName;
            State = state;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public QuoteLinkState State { get; }
        public bool IsLinked => State == QuoteLinkState.Linked || State == QuoteLinkState.Inactive;
        public bool IsInactive => State == QuoteLinkState.Inactive;
    }
}
