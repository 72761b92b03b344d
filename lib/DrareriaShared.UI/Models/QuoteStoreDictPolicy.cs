using System;
using System.Collections.Generic;

namespace DrareriaShared.UI.Models
{
    /// <summary>Rebuilds a quote dictionary (names offered, by name, by id) from the store's catalogue.</summary>
    public static class QuoteStoreDictPolicy
    {
        /// <summary>
        /// Clears the three collections; a failed load leaves them empty and gives LoadFailed.
        /// Otherwise every entry with a name goes into both dictionaries (the last of a repeated
        /// name or id wins) and the available ones are offered by name, once each, in catalogue order.
        /// </summary>
        public static QuoteDictOrigin Apply<T>(ICollection<string> names, Dictionary<string, T> byName, IEnumerable<T> items,
            Func<T, string> nameOf, bool loadFailed, Dictionary<string, T> byId, Func<T, string> idOf, Func<T, bool> isAvailable)
            where T : class
        {
            names?.Clear();
            byName?.Clear();
            byId?.Clear();
            if (loadFailed || items == null)
            {
                return QuoteDictOrigin.LoadFailed;
            }
            foreach (T item in items)
            {
                string name = item == null ? null : (nameOf(item) ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                if (byName != null) byName[name] = item;
                string id = idOf(item);
                if (byId != null && !string.IsNullOrEmpty(id)) byId[id] = item;
                if (names != null && isAvailable(item) && !names.Contains(name)) names.Add(name);
            }
            return QuoteDictOrigin.Store;
        }
    }
}
