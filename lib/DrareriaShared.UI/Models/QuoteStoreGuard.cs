using System;

namespace DrareriaShared.UI.Models
{
    public static class QuoteStoreGuard
    {
        /// <summary>An id tagged in another store than the current one means nothing here and is dropped.</summary>
        public static bool ShouldDropForeignId(string id, string tagStoreId, string currentStoreId)
        {
            return !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(tagStoreId) && !string.IsNullOrEmpty(currentStoreId)
                && !string.Equals(tagStoreId, currentStoreId, StringComparison.Ordinal);
        }
    }
}
