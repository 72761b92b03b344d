/*
 * Catalog operations for a shop service: product categories, products, materials, price books,
 * product templates, a points log and an attachment search. Categories, products and materials
 * live in in-memory lists that these methods change in place, while price books are read and
 * written through PriceBookStore. Every method runs synchronously and hands back an already
 * completed task. Product writes recompute the ProductCount of the affected categories, and
 * category deletion checks the product list first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

/// <summary>
/// 门店 & 商品 & 库存 & 积分 & 文件搜索服务
/// </summary>
internal sealed partial class SelroNexService : ISelroNexService
{
    #region 积分与模板

    /// <summary>
    /// The type, date and paging arguments are not passed on; the page comes from
    /// BuildPointsUsagePage(false).
    /// </summary>
    public Task<PointsUsagePage> GetPointsLogAsync(int? type, DateTime? startDate, DateTime? endDate, int page, int pageSize)
        => BuildPointsUsagePage(false);
    /// <summary>
    /// Returns the settings' own Templates list, not a copy, so changes the caller makes to it
    /// reach shopSettings directly; a null shopSettings or null Templates yields a new empty list.
    /// </summary>
    public Task<List<ProductTemplate>> GetProductTemplatesAsync()
        => Task.FromResult(shopSettings?.Templates ?? []);
    public Task SaveProductTemplatesAsync(List<ProductTemplate> items)
    {
        // With no shopSettings the save does nothing; a null argument is stored as an empty list
        // so later reads never get null.
        if (shopSettings is not null) shopSettings.Templates = items ?? [];
        return Task.FromResult<object>(null!);
    }

    #endregion

    #region 商品目录

    /// <summary>
    /// Only active categories, ordered by SortOrder; the list is new but its category objects are
    /// the stored instances.
    /// </summary>
    public Task<List<ProductCategory>> GetProductCategoriesAsync()
        => Task.FromResult(productCategories.Where(c => c.IsActive).OrderBy(c => c.SortOrder).ToList());

    public Task<ProductCategory> CreateProductCategoryAsync(ProductCategory category)
    {
        if (category is null) return Task.FromResult<ProductCategory>(null!);
        // Any id the caller set is overwritten and the category is forced active; the caller's
        // instance itself goes into the store, so later edits to the returned object change stored
        // data.
        category.CategoryId = NextCategoryId();
        category.IsActive = true;
        productCategories.Add(category);
        return Task.FromResult(category);
    }

    public Task UpdateProductCategoryAsync(ProductCategory category)
    {
        if (category is null || string.IsNullOrEmpty(category.CategoryId))
            return Task.FromResult<object>(null!);
        // Matches on CategoryId and copies only Name, SortOrder and IsActive; an unknown id is
        // ignored and ProductCount is left as it was.
        var local = productCategories.FirstOrDefault(c => c.CategoryId == category.CategoryId);
        if (local is not null)
        {
            local.Name = category.Name;
            local.SortOrder = category.SortOrder;
            local.IsActive = category.IsActive;
        }
        return Task.FromResult<object>(null!);
    }

    public Task DeleteProductCategoryAsync(string categoryId)
    {
        if (string.IsNullOrEmpty(categoryId)) return Task.FromResult<object>(null!);
        var local = productCategories.FirstOrDefault(c => c.CategoryId == categoryId);
        if (local is null) return Task.FromResult<object>(null!);
        // 有关联商品时不允许删除（安全策略：先改商品再删）
        if (products.Any(p => p.CategoryId == categoryId))
            return Task.FromResult<object>(null!);
        // Categories are removed outright, unlike products and materials, which are only flagged
        // inactive; a refused or unknown delete returns the same completed task as a successful
        // one.
        productCategories.Remove(local);
        return Task.FromResult<object>(null!);
    }

    #endregion

    #region 商品档案

    /// <summary>
    /// Filters stack. The keyword is trimmed and lowercased and matched against Name or ProductId,
    /// with null fields treated as empty, so " AB " finds a product named "Abc".
    /// </summary>
    public Task<List<Product>> GetProductsAsync(string keyword = null, string categoryId = null, bool? isActive = null, string kind = null)
    {
        IEnumerable<Product> query = products.AsEnumerable();
        if (!string.IsNullOrEmpty(keyword))
        {
            var kw = keyword.Trim().ToLower();
            query = query.Where(p => (p.Name ?? "").ToLower().Contains(kw)
                                      || (p.ProductId ?? "").ToLower().Contains(kw));
        }
        if (!string.IsNullOrEmpty(categoryId))
            query = query.Where(p => p.CategoryId == categoryId);
        if (isActive.HasValue)
            query = query.Where(p => p.IsActive == isActive.Value);
        // The price books' 品名 (kind "name") are the template products, priced by size and material.
        if (!string.IsNullOrEmpty(kind))
            query = query.Where(p => (p.Kind ?? Product.KindTemplate) == (kind == "name" ? Product.KindTemplate : kind));
        // Inactive products stay in the result unless isActive is given. With kind "name",
        // products whose Kind is null or KindTemplate both match.
        return Task.FromResult(query.OrderBy(p => p.SortOrder).ToList());
    }

    public Task<Product> CreateProductAsync(Product product)
    {
        if (product is null) return Task.FromResult<Product>(null!);
        // The id is always replaced, while a CreatedAt the caller supplied is kept and only the
        // default value becomes now.
        product.ProductId = NextProductId();
        product.CreatedAt = product.CreatedAt == default ? DateTime.Now : product.CreatedAt;
        product.IsActive = true;
        // 同步 category_name 便于列表显示（客户端侧）
        if (!string.IsNullOrEmpty(product.CategoryId))
            product.CategoryName = productCategories.FirstOrDefault(c => c.CategoryId == product.CategoryId)?.Name;
        products.Add(product);
        // 更新类目 count
        if (!string.IsNullOrEmpty(product.CategoryId))
        {
            var cat = productCategories.FirstOrDefault(c => c.CategoryId == product.CategoryId);
            // This count includes inactive products in the category.
            if (cat is not null) cat.ProductCount = products.Count(p => p.CategoryId == product.CategoryId);
        }
        return Task.FromResult(product);
    }

    public Task UpdateProductAsync(Product product)
    {
        if (product is null || string.IsNullOrEmpty(product.ProductId))
            return Task.FromResult<object>(null!);
        // Only the listed fields are copied; ProductId, Kind and CreatedAt of the stored product
        // are kept.
        var local = products.FirstOrDefault(p => p.ProductId == product.ProductId);
        if (local is not null)
        {
            local.Name = product.Name;
            local.CategoryId = product.CategoryId;
            local.Unit = product.Unit;
            local.DefaultWidth = product.DefaultWidth;
            local.DefaultHeight = product.DefaultHeight;
            local.SalePriceFen = product.SalePriceFen;
            local.SortOrder = product.SortOrder;
            local.IsActive = product.IsActive;
            local.Remark = product.Remark;
            local.UpdatedAt = DateTime.Now;
            // When the new CategoryId is empty, the earlier CategoryName is left on the product.
            if (!string.IsNullOrEmpty(local.CategoryId))
                local.CategoryName = productCategories.FirstOrDefault(c => c.CategoryId == local.CategoryId)?.Name;
            // Every category is recounted because the product may have moved between categories;
            // these counts include inactive products.
            foreach (var cat in productCategories)
                cat.ProductCount = products.Count(p => p.CategoryId == cat.CategoryId);
        }
        return Task.FromResult<object>(null!);
    }

    public Task DeleteProductAsync(string productId)
    {
        if (string.IsNullOrEmpty(productId)) return Task.FromResult<object>(null!);
        var local = products.FirstOrDefault(p => p.ProductId == productId);
        if (local is null) return Task.FromResult<object>(null!);
        // The product stays in the list, so it still blocks deletion of its category and still
        // appears in GetProductsAsync unless isActive is true.
        local.IsActive = false; // 软删除
        local.UpdatedAt = DateTime.Now;
        // 更新类目 count（重新统计活跃商品）
        if (!string.IsNullOrEmpty(local.CategoryId))
        {
            var cat = productCategories.FirstOrDefault(c => c.CategoryId == local.CategoryId);
            // Unlike create and update, this recount includes only active products.
            if (cat is not null) cat.ProductCount = products.Count(p => p.IsActive && p.CategoryId == local.CategoryId);
        }
        return Task.FromResult<object>(null!);
    }

    #endregion

    #region 材料档案

    /// <summary>
    /// Same trimmed, lowercased match as products, on Name or MaterialId.
    /// </summary>
    public Task<List<Material>> GetMaterialsAsync(string keyword = null, bool? isActive = null)
    {
        IEnumerable<Material> query = materials.AsEnumerable();
        if (!string.IsNullOrEmpty(keyword))
        {
            var kw = keyword.Trim().ToLower();
            query = query.Where(m => (m.Name ?? "").ToLower().Contains(kw)
                                      || (m.MaterialId ?? "").ToLower().Contains(kw));
        }
        if (isActive.HasValue)
            query = query.Where(m => m.IsActive == isActive.Value);
        return Task.FromResult(query.OrderBy(m => m.SortOrder).ToList());
    }

    public Task<Material> CreateMaterialAsync(Material material)
    {
        if (material is null) return Task.FromResult<Material>(null!);
        // The id is always replaced; CreatedAt is kept when the caller set it, otherwise it
        // becomes now.
        material.MaterialId = NextMaterialId();
        material.CreatedAt = material.CreatedAt == default ? DateTime.Now : material.CreatedAt;
        material.IsActive = true;
        materials.Add(material);
        return Task.FromResult(material);
    }

    public Task UpdateMaterialAsync(Material material)
    {
        if (material is null || string.IsNullOrEmpty(material.MaterialId))
            return Task.FromResult<object>(null!);
        // Only Name, Unit, SortOrder, IsActive and Remark are copied; an unknown id is ignored.
        var local = materials.FirstOrDefault(m => m.MaterialId == material.MaterialId);
        if (local is not null)
        {
            local.Name = material.Name;
            local.Unit = material.Unit;
            local.SortOrder = material.SortOrder;
            local.IsActive = material.IsActive;
            local.Remark = material.Remark;
            local.UpdatedAt = DateTime.Now;
        }
        return Task.FromResult<object>(null!);
    }

    public Task DeleteMaterialAsync(string materialId)
    {
        if (string.IsNullOrEmpty(materialId)) return Task.FromResult<object>(null!);
        var local = materials.FirstOrDefault(m => m.MaterialId == materialId);
        if (local is null) return Task.FromResult<object>(null!);
        // Soft delete: the material remains listed with IsActive false.
        local.IsActive = false;
        local.UpdatedAt = DateTime.Now;
        return Task.FromResult<object>(null!);
    }

    #endregion

    #region 价格映射

    public Task<List<PriceBook>> GetPriceBooksAsync(string keyword = null, string productId = null, string materialId = null)
    {
        // Product filtering ignores case.
        IEnumerable<PriceBook> query = PriceBookStore.GetAllPriceBooks();
        if (!string.IsNullOrEmpty(productId))
            query = query.Where(p => string.Equals(p.ProductId, productId, StringComparison.OrdinalIgnoreCase));
        // A null materialId means no material filter, and an empty string selects only books with
        // no material, so "" returns books whose MaterialId is null or "".
        if (materialId is not null)
            query = materialId == ""
                ? query.Where(p => string.IsNullOrEmpty(p.MaterialId))
                : query.Where(p => string.Equals(p.MaterialId, materialId, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(keyword))
        {
            var kw = keyword.Trim();
            // The name lookup uses exact, case-sensitive ProductId equality. A keyword of only
            // spaces trims to "" and, through ContainsIgnoreCase, matches every book with a
            // non-empty ProductId or MaterialId.
            query = query.Where(p => ContainsIgnoreCase(p.ProductId, kw)
                                     || ContainsIgnoreCase(p.MaterialId, kw)
                                     || ContainsIgnoreCase(products.FirstOrDefault(x => x.ProductId == p.ProductId)?.Name, kw));
        }
        // Sorted by ProductId then MaterialId, with nulls sorting as empty strings.
        return Task.FromResult(
            query
                .OrderBy(p => p.ProductId ?? "")
                .ThenBy(p => p.MaterialId ?? "")
                .ToList());
    }

    public Task<PriceBook> CreatePriceBookAsync(PriceBook book)
    {
        if (book is null) return Task.FromResult<PriceBook>(null!);
        // 重复校验：(product_id, material_id|null) 至多一条
        var dup = PriceBookStore.GetAllPriceBooks()
            .Any(p => string.Equals(p.ProductId, book.ProductId, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(p.MaterialId ?? "", book.MaterialId ?? "", StringComparison.OrdinalIgnoreCase));
        if (dup)
            throw new InvalidOperationException("该组合已存在价格目录");
        PriceBookStore.SavePriceBook(book);
        // Returns the entry the store holds for the pair after saving, which is not necessarily
        // the argument instance.
        return Task.FromResult(PriceBookStore.GetAllPriceBooks()
            .FirstOrDefault(p => string.Equals(p.ProductId, book.ProductId, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(p.MaterialId ?? "", book.MaterialId ?? "", StringComparison.OrdinalIgnoreCase)));
    }

    public Task<PriceBook> UpdatePriceBookAsync(PriceBook book)
    {
        // A missing id and an unknown id raise the same error.
        if (book is null || string.IsNullOrEmpty(book.PriceBookId))
            throw new InvalidOperationException("价格目录不存在");
        var existing = PriceBookStore.GetAllPriceBooks().FirstOrDefault(p => p.PriceBookId == book.PriceBookId);
        if (existing is null)
            throw new InvalidOperationException("价格目录不存在");
        // product_id 和 material_id 不允许修改
        if (!string.Equals(existing.ProductId, book.ProductId, StringComparison.Ordinal)
            || !string.Equals(existing.MaterialId, book.MaterialId, StringComparison.Ordinal))
            throw new InvalidOperationException("商品和材质不可修改");
        PriceBookStore.SavePriceBook(book);
        return Task.FromResult(PriceBookStore.GetAllPriceBooks().FirstOrDefault(p => p.PriceBookId == book.PriceBookId));
    }

    public Task DeletePriceBookAsync(string priceBookId)
    {
        if (string.IsNullOrEmpty(priceBookId)) return Task.FromResult<object>(null!);
        // An empty id returns quietly, but a non-empty id the store cannot remove throws.
        if (!PriceBookStore.RemovePriceBook(priceBookId))
            throw new InvalidOperationException("价格目录不存在");
        return Task.FromResult<object>(null!);
    }

    #endregion

    #region 辅助

    /// <summary>
    /// A null or empty source never matches, while an empty keyword matches any non-empty source
    /// because IndexOf returns 0 for it.
    /// </summary>
    private static bool ContainsIgnoreCase(string source, string keyword)
        => !string.IsNullOrEmpty(source)
           && source.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>文件搜索</summary>
    public Task<FileSearchResult> SearchFilesAsync(string keyword)
    {
        var items = new List<FileSearchItem>();
        // A blank keyword takes the first 20 orders unfiltered; otherwise orders match on number,
        // name or customer name.
        var source = string.IsNullOrWhiteSpace(keyword)
            ? orders.Take(20).ToList()
            : orders.Where(o =>
                ContainsIgnoreCase(o.OrderNo, keyword)
                || ContainsIgnoreCase(o.OrderName, keyword)
                || ContainsIgnoreCase(o.CustomerName, keyword)).ToList();

        // At most 10 orders and 2 attachments each are used, so the result has at most 20 items,
        // and Total counts the returned items, not all matches.
        foreach (var order in source.Take(10))
        {
            if (order.Attachments is null) continue;
            foreach (var file in order.Attachments.Take(2))
            {
                // FileKey carries the attachment's FilePath, and a missing Kind defaults to
                // "image".
                items.Add(new FileSearchItem
                {
                    FileKey = file.FilePath,
                    FileName = file.FileName,
                    FileSize = file.FileSize,
                    Kind = file.Kind ?? "image",
                    OrderNo = order.OrderNo,
                    OrderName = order.OrderName,
                    CustomerName = order.CustomerName,
                    AddedAt = file.AddedAt
                });
            }
        }

        return Task.FromResult(new FileSearchResult { Items = items, Total = items.Count });
    }
    #endregion
}
