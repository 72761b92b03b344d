using System.Collections.Generic;
using System.Linq;

namespace DrareriaShared.UI.Models
{
    /// <summary>Which product names may tag a design: ready-made products are sold as they are and carry no design.</summary>
    public static class QuoteMarkProductPolicy
    {
        public static string NormalizeName(string name)
        {
            return (name ?? string.Empty).Trim();
        }

        public static bool IsReadyName(string name, IDictionary<string, Product> products)
        {
            Product product;
            // Exact key lookup; the dictionary's own comparer decides case.
            return !string.IsNullOrEmpty(name) && products != null && products.TryGetValue(name, out product)
                && product != null && product.Kind == Product.KindReady;
        }

        public static void ExcludeReady(IList<string> names, IDictionary<string, Product> products)
        {
            if (names == null) return;
            // Matches are copied first, so the list is not changed while it is enumerated;
            // duplicates are each removed.
            foreach (string name in names.Where(n => IsReadyName(n, products)).ToList())
            {
                names.Remove(name);
            }
        }
    }
}
