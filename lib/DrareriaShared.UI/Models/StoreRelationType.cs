namespace DrareriaShared.UI.Models
{
    /// <summary>How the signed-in user relates to a store in the store list.</summary>
    public enum StoreRelationType
    {
        Current,
        Owned,
        Joined
    }

    public static class StoreRelationTypeExtensions
    {
        /// <summary>The value <see cref="StoreInfo.RelationType"/> carries for this relation.</summary>
        public static string ToApiValue(this StoreRelationType type)
        {
            switch (type)
            {
                case StoreRelationType.Current: return "current";
                case StoreRelationType.Owned: return "owned";
                default: return "joined";
            }
        }
    }
}
