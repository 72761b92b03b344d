/*
 * Re-links each search criterion's product and material references against the current lists,
 * rewriting stored ids and names in place. Both lists are first indexed by id and by name. Each
 * criterion's keyword part and author part is then passed to QuoteBindingResolver, whose result
 * decides whether the stored id is kept and which display name is shown.
 */
using System;
using System.Collections.Generic;
using DrareriaShared.UI.Models;

internal static class QuoteLinkBinder
{
    /// <summary>
    /// 検索条件に含まれる商品・資材の参照を現在の一覧と突き合わせて更新する。
    /// </summary>
    internal static void ApplyQuoteLinks(IList<SearchCriteria> criteriaList, IList<Product> products, IList<Material> materials, string storeId)
    {
        // With no criteria there is nothing to update, and the lists are not indexed.
        if (criteriaList == null || criteriaList.Count == 0)
        {
            return;
        }

        var productsById = new Dictionary<string, Product>(StringComparer.Ordinal);
        var productsByName = new Dictionary<string, Product>(StringComparer.Ordinal);
        if (products != null)
        {
            foreach (Product product in products)
            {
                // Items with blank names are never indexed, even when they have an id. A later
                // item with the same name or id overwrites an earlier one, so the last one wins.
                if (product != null && !string.IsNullOrWhiteSpace(product.Name))
                {
                    productsByName[product.Name] = product;
                    if (!string.IsNullOrEmpty(product.ProductId))
                    {
                        productsById[product.ProductId] = product;
                    }
                }
            }
        }

        var materialsById = new Dictionary<string, Material>(StringComparer.Ordinal);
        var materialsByName = new Dictionary<string, Material>(StringComparer.Ordinal);
        if (materials != null)
        {
            foreach (Material material in materials)
            {
                if (material != null && !string.IsNullOrWhiteSpace(material.Name))
                {
                    materialsByName[material.Name] = material;
                    if (!string.IsNullOrEmpty(material.MaterialId))
                    {
                        materialsById[material.MaterialId] = material;
                    }
                }
            }
        }

        foreach (SearchCriteria criteria in criteriaList)
        {
            if (criteria == null)
            {
                continue;
            }

            if (criteria.HasKeywords())
            {
                // Keyword side: Tag holds the product id, Keyword the name and Category the store,
                // packaged as the snapshot to resolve.
                var snapshot = new QuoteSnapshot { Id = criteria.Tag, Name = criteria.Keyword, StoreId = criteria.Category };
                // products != null passes whether a list was supplied at all, since a null list
                // and an empty list build the same empty dictionaries.
                QuoteLinkResult result = QuoteBindingResolver.Resolve<Product>(
                    snapshot,
                    productsById,
                    productsByName,
                    p => p.Name,
                    p => p.ProductId,
                    p => p.IsInactive,
                    products != null,
                    storeId);
                // Tag keeps an id only when the product is linked and active. A linked but
                // inactive product sets Tag to null, while its display name may still replace
                // Keyword.
                criteria.Tag = result.IsLinked && !result.IsInactive ? result.Id : null;
                // A blank display name leaves the existing keyword text as it was.
                if (!string.IsNullOrWhiteSpace(result.DisplayName))
                {
                    criteria.Keyword = result.DisplayName;
                }
            }

            if (criteria.HasAuthors())
            {
                // Author side mirrors the keyword side with materials: Editor holds the id, Author
                // the name and Region the store.
                var snapshot = new QuoteSnapshot { Id = criteria.Editor, Name = criteria.Author, StoreId = criteria.Region };
                QuoteLinkResult result = QuoteBindingResolver.Resolve<Material>(
                    snapshot,
                    materialsById,
                    materialsByName,
                    m => m.Name,
                    m => m.MaterialId,
                    m => m.IsInactive,
                    materials != null,
                    storeId);
                // Same rule as Tag: Editor is cleared unless the resolved material is linked and
                // active.
                criteria.Editor = result.IsLinked && !result.IsInactive ? result.Id : null;
                if (!string.IsNullOrWhiteSpace(result.DisplayName))
                {
                    criteria.Author = result.DisplayName;
                }
            }
        }
    }
}
