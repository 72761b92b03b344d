/*
 * Keeps an in-memory table of price books, one per product and material pair, keyed by the two ids
 * joined with a separator. SeedPriceBooks fills it once with sample entries whose ids appear in
 * the supplied lists. SavePriceBook and RemovePriceBook change the table. The read methods hand
 * back Clone() results rather than the stored references. GetOrCreatePriceBook falls back to a
 * freshly built default that is not stored, so it only enters the table once it is passed to
 * SavePriceBook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareriaShared.UI.Models;

/// <summary>
/// 商品×物料 绑定报价 的前端内存态。
///
/// 数据结构：以 productId + 分隔符 + materialId 作为 key 的字典，
/// 每条存 DrareriaShared.UI.Models.PriceBook。
/// </summary>
public static class PriceBookStore
{
    /// <summary>字典 key 的分隔符。</summary>
    private static readonly string KeySeparator = ResourceStrings.Get(-1226160816);

    /// <summary>自动生成的 PriceBookId 前缀。</summary>
    private static readonly string PriceBookIdPrefix = ResourceStrings.Get(-1226160824);

    /// <summary>内部字典 key = productId + 分隔符 + materialId（内存态，关掉软件丢失）。</summary>
    private static readonly Dictionary<string, PriceBook> bindings = new Dictionary<string, PriceBook>(StringComparer.Ordinal);

    /// <summary>默认 mock 数据是否已经写入（防止重复写入）。</summary>
    private static bool mockSeeded;

    #region Mock 数据初始化

    /// <summary>
    /// 写入默认 mock 报价；只在第一次调用时生效。
    /// 商品 / 物料在传入列表里查不到时跳过对应条目。
    /// </summary>
    public static void SeedPriceBooks(IEnumerable<Product> products, IEnumerable<Material> materials)
    {
        // The flag is raised before anything is written, so a later call never retries, even if
        // this call skipped every entry because the ids were missing.
        if (mockSeeded) return;
        mockSeeded = true;

        // Null inputs become empty lists, in which case every id lookup fails and neither prices
        // nor remarks are seeded.
        List<Product> productList = (products ?? Enumerable.Empty<Product>()).ToList();
        List<Material> materialList = (materials ?? Enumerable.Empty<Material>()).ToList();

        // Arguments are id, product, material, minimum charge, measure, its display unit,
        // boundaries, rules and an age in days. In every seed here the boundary list has one more
        // entry than the rule list.
        SeedOne(ResourceStrings.Get(-1226160755), ResourceStrings.Get(-1226149570), ResourceStrings.Get(-1226149337), 5000L,
                ResourceStrings.Get(-1226153250), ResourceStrings.Get(-1226160707),
                new decimal?[] { 0m, null },
                new PriceRule[]
                {
                    new PriceRule { Calc = ResourceStrings.Get(-1226153250), DisplayUnit = ResourceStrings.Get(-1226160707), UnitPriceFen = 32000L, MinBillable = 1m }
                }, 12);

        SeedOne(ResourceStrings.Get(-1226160716), ResourceStrings.Get(-1226149230), ResourceStrings.Get(-1226149142), 2000L,
                ResourceStrings.Get(-1226153250), ResourceStrings.Get(-1226160707),
                new decimal?[] { 0m, 1m, null },
                new PriceRule[]
                {
                    new PriceRule { Calc = ResourceStrings.Get(-1226160732), DisplayUnit = ResourceStrings.Get(-1226153462), UnitPriceFen = 80000L, MinBillable = 0.2m },
                    new PriceRule { Calc = ResourceStrings.Get(-1226153250), DisplayUnit = ResourceStrings.Get(-1226160707), UnitPriceFen = 35000L }
                }, 7);

        SeedOne(ResourceStrings.Get(-1226160686), ResourceStrings.Get(-1226149592), ResourceStrings.Get(-1226149362), 0L,
                ResourceStrings.Get(-1226160732), ResourceStrings.Get(-1226153462),
                new decimal?[] { 0m, null },
                new PriceRule[]
                {
                    new PriceRule { Calc = ResourceStrings.Get(-1226160732), DisplayUnit = ResourceStrings.Get(-1226153462), UnitPriceFen = 1200L, MinBillable = 1m }
                }, 30);

        SeedOne(ResourceStrings.Get(-1226160702), ResourceStrings.Get(-1226149581), ResourceStrings.Get(-1226149347), 5000L,
                ResourceStrings.Get(-1226153250), ResourceStrings.Get(-1226160707),
                new decimal?[] { 0m, null },
                new PriceRule[]
                {
                    new PriceRule { Calc = ResourceStrings.Get(-1226153250), DisplayUnit = ResourceStrings.Get(-1226160707), UnitPriceFen = 18000L, MinBillable = 1m }
                }, 3);

        // This is the only seed with an empty display unit, and its rules set neither DisplayUnit
        // nor MinBillable.
        SeedOne(ResourceStrings.Get(-1226160654), ResourceStrings.Get(-1226149559), ResourceStrings.Get(-1226149373), 0L,
                ResourceStrings.Get(-1226150527), string.Empty,
                new decimal?[] { 0m, 100m, 500m, null },
                new PriceRule[]
                {
                    new PriceRule { Calc = ResourceStrings.Get(-1226160670), UnitPriceFen = 3000L },
                    new PriceRule { Calc = ResourceStrings.Get(-1226160670), UnitPriceFen = 2500L },
                    new PriceRule { Calc = ResourceStrings.Get(-1226160670), UnitPriceFen = 2000L }
                }, 1);

        // Remarks run after all SeedOne calls because they only attach to bindings already in the
        // dictionary. These two pairs match the second and fifth seeds above.
        SeedRemarkOn(ResourceStrings.Get(-1226149230), ResourceStrings.Get(-1226149142), ResourceStrings.Get(-1226160874));
        SeedRemarkOn(ResourceStrings.Get(-1226149559), ResourceStrings.Get(-1226149373), ResourceStrings.Get(-1226160849));

        /// 根据商品查产品 id；查不到返回 null。
        string ResolveProductId(string productId)
        {
            // Returns the id unchanged when a product with exactly that id is in the list,
            // otherwise null. It checks presence rather than translating ids.
            return productList.FirstOrDefault(product => product.ProductId == productId)?.ProductId;
        }

        /// 根据物料查物料 id；查不到返回 null。
        string ResolveMaterialId(string materialId)
        {
            return materialList.FirstOrDefault(material => material.MaterialId == materialId)?.MaterialId;
        }

        // ---- 备注 mock：给已写入的绑定补上备注 ----
        void SeedRemarkOn(string productId, string materialId, string remark)
        {
            // Uses the same key that SeedOne built, so a pair skipped there is left untouched
            // here.
            if (bindings.TryGetValue(BuildKey(ResolveProductId(productId), ResolveMaterialId(materialId)), out PriceBook priceBook) && priceBook != null)
            {
                priceBook.Remark = remark;
            }
        }

        // ---- 单条 debug mock 写入：把已知 (productId, materialId) 的默认报价塞进字典 ----
        void SeedOne(string priceBookId, string productId, string materialId,
            long minChargeFen,
            string measure, string measureDisplayUnit,
            decimal?[] boundaries, PriceRule[] rules, int updatedDaysAgo)
        {
            string assignedProductId = ResolveProductId(productId);
            string assignedMaterialId = ResolveMaterialId(materialId);
            // The whole entry is skipped when either id is absent from the supplied lists.
            if (string.IsNullOrEmpty(assignedProductId) || string.IsNullOrEmpty(assignedMaterialId))
            {
                return;
            }

            // 给规则填 RuleId（pb_N 命名），方便表格第一列展示
            for (int i = 0; i < rules.Length; i++)
            {
                // Numbering restarts for each price book and writes into the rule objects passed
                // in: three rules become pb_1, pb_2 and pb_3.
                rules[i].RuleId = "pb_" + (i + 1);
            }

            // The indexer overwrites any earlier entry for the same pair. UpdatedAt is 10:00 on a
            // past day: with updatedDaysAgo 12 it lands at 10:00 twelve days before today.
            bindings[BuildKey(assignedProductId, assignedMaterialId)] = new PriceBook
            {
                PriceBookId = priceBookId,
                ProductId = assignedProductId,
                MaterialId = assignedMaterialId,
                Measure = measure,
                MeasureDisplayUnit = measureDisplayUnit,
                MinChargeFen = minChargeFen,
                Boundaries = new List<decimal?>(boundaries),
                Rules = new List<PriceRule>(rules),
                UpdatedAt = DateTime.Today.AddDays(-updatedDaysAgo).AddHours(10)
            };
        }
    }

    #endregion

    #region 公开 API

    /// <summary>按 (商品, 物料) 取一条 PriceBook 副本（读路径）；不存在时返回 false。</summary>
    public static bool TryGetPriceBook(string product, string material, out PriceBook priceBook)
    {
        priceBook = null;
        // A null or empty product returns false without any lookup.
        if (string.IsNullOrEmpty(product)) return false;
        // Builds the same key as BuildKey. A stored null value counts as missing.
        if (bindings.TryGetValue(product + KeySeparator + material, out PriceBook existing) && existing != null)
        {
            // Callers receive Clone() of the stored entry, never the stored reference itself.
            priceBook = existing.Clone();
            return true;
        }
        return false;
    }

    /// <summary>按 (商品, 物料) 强制返回 PriceBook 副本（取不到时返回一份默认空模板）；UI 读路径都走这里。</summary>
    public static PriceBook GetOrCreatePriceBook(string product, string material)
    {
        string key = product + KeySeparator + material;
        if (bindings.TryGetValue(key, out PriceBook existing) && existing != null)
        {
            return existing.Clone();
        }
        // The default is not stored, so each miss produces a new PriceBookId until the caller
        // saves it.
        return CreateDefault(product, material);
    }

    /// <summary>返回当前所有已绑定的 PriceBook（只读副本，供数据表遍历）。</summary>
    public static List<PriceBook> GetAllPriceBooks()
    {
        // Null values are filtered out. Order follows dictionary enumeration, since no sort is
        // applied.
        return bindings.Values
            .Where(priceBook => priceBook != null)
            .Select(priceBook => priceBook.Clone())
            .ToList();
    }

    /// <summary>写入或覆盖一条 PriceBook（按 (ProductId, MaterialId) 命中字典）。</summary>
    public static void SavePriceBook(PriceBook priceBook)
    {
        if (priceBook == null) return;
        // An id is generated only when missing, so re-saving an existing book keeps its id.
        if (string.IsNullOrEmpty(priceBook.PriceBookId))
        {
            // Format "N" yields 32 hex digits without hyphens. The first six are upper-cased and
            // appended to the prefix, for example 3F9A2C.
            priceBook.PriceBookId = PriceBookIdPrefix + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        }
        // The caller's own object receives the id and timestamp before storing, so it shows the
        // saved values afterwards.
        priceBook.UpdatedAt = DateTime.Now;
        // The key comes from the book's own ProductId and MaterialId and replaces any entry under
        // that key. The table keeps Clone() of the argument, not the caller's reference.
        bindings[BuildKey(priceBook.ProductId, priceBook.MaterialId)] = priceBook.Clone();
    }

    /// <summary>按商品删除绑定；返回是否成功。</summary>
    public static bool RemovePriceBook(string productId)
    {
        if (string.IsNullOrEmpty(productId)) return false;
        // Every entry bound to the product is removed, whichever material it is bound to.
        List<string> targetKeys = bindings.Where(pair => pair.Value != null && pair.Value.ProductId == productId).Select(pair => pair.Key).ToList();
        foreach (string targetKey in targetKeys) bindings.Remove(targetKey);
        // Returns false whenever no stored entry had this ProductId.
        return targetKeys.Count > 0;
    }

    /// <summary>组装字典 key。</summary>
    public static string BuildKey(string product, string material)
    {
        // The dictionary compares keys ordinally, so they are case-sensitive. Product P1 and
        // material M2 give P1, then the separator, then M2.
        return product + KeySeparator + material;
    }

    #endregion

    #region 内部辅助

    /// <summary>创建一条默认 PriceBook（用户当前未编辑过时的初始值）。</summary>
    private static PriceBook CreateDefault(string product, string material)
    {
        // The default has one rule over boundaries 0 and null with zero price and zero minimum
        // charge. Its id is generated the same way as in SavePriceBook. MeasureDisplayUnit and
        // Remark are left unset.
        return new PriceBook
        {
            PriceBookId = PriceBookIdPrefix + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant(),
            ProductId = product,
            MaterialId = material,
            Measure = ResourceStrings.Get(-1226153250),
            MinChargeFen = 0L,
            Boundaries = new List<decimal?> { 0m, null },
            Rules = new List<PriceRule>
            {
                new PriceRule
                {
                    // Follows the pb_N naming that SeedOne gives a first rule.
                    RuleId = "pb_1",
                    Calc = ResourceStrings.Get(-1226153250),
                    UnitPriceFen = 0L,
                    MinBillable = null,
                    Rounding = ResourceStrings.Get(-1226153230),
                    Step = 0.01m
                }
            },
            UpdatedAt = DateTime.Now
        };
    }

    #endregion
}
