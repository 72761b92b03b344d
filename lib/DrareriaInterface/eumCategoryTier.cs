namespace DrareriaInterface
{
    /// <summary>
    /// How closely an image's recognised product matches the catalogue, from an exact pricing
    /// unit down to a plain sign unit (no recognition).
    /// </summary>
    public enum eumCategoryTier
    {
        SignUnit,
        FirstUnit,
        FineTier1,
        PurchaseUnit,
        PricingUnit
    }
}
