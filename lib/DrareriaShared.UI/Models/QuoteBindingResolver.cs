using System;
using System.Collections.Generic;

namespace DrareriaShared.UI.Models
{
    /// <summary>Ties a stored quote entry (id, name, store) to the current store's catalogue.</summary>
    public static class QuoteBindingResolver
    {
        /// <summary>
        /// The stored id is looked up first, unless it was taken in another store; then the trimmed
        /// name. A found entry is Linked, or Inactive when it is no longer available. Nothing found
        /// gives no id: Unavailable when the entry had an id, Manual when it was typed by hand.
        /// Without a loaded catalogue the entry stays as it is.
        /// </summary>
        public static QuoteLinkResult Resolve<T>(QuoteSnapshot snapshot, Dictionary<string, T> byId, Dictionary<string, T> byName,
            Func<T, string> idOf, Func<T, string> nameOf, Func<T, bool> isAvailable, bool catalogLoaded, string storeId)
            where T : class
        {
            string id = snapshot?.Id;
            string name = snapshot?.Name;
            if (!catalogLoaded)
            {
                return new QuoteLinkResult(id, name, string.IsNullOrEmpty(id) ? QuoteLinkState.Manual : QuoteLinkState.Linked);
            }

            T item = null;
            if (!string.IsNullOrEmpty(id) && !QuoteStoreGuard.ShouldDropForeignId(id, snapshot.StoreId, storeId) && byId != null)
            {
                byId.TryGetValue(id, out item);
            }
            string trimmed = (name ?? string.Empty).Trim();
            if (item == null && trimmed.Length > 0 && byName != null)
            {
                byName.TryGetValue(trimmed, out item);
            }
            if (item != null)
            {
                return new QuoteLinkResult(idOf(item), nameOf(item), isAvailable(item) ? QuoteLinkState.Linked : QuoteLinkState.Inactive);
            }
            return new QuoteLinkResult(null, name, string.IsNullOrEmpty(id) ? QuoteLinkState.Manual : QuoteLinkState.Unavailable);
        }
    }
}
