namespace DrareriaShared.UI.Models
{
    /// <summary>Where a quote dictionary (products or materials) was last filled from.</summary>
    public enum QuoteDictOrigin
    {
        /// <summary>Not loaded yet.</summary>
        None,

        /// <summary>Filled from the current store's catalogue.</summary>
        Store,

        /// <summary>The catalogue could not be read; the dictionary is empty.</summary>
        LoadFailed
    }
}
