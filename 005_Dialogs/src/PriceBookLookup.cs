using System.Collections.Generic;
using System.Linq;
using DrareriaShared.UI.Models;

/// <summary>
/// Finds the price book of an order line's product and material. A saved id that is no longer
/// among the options is reported as stale before anything else; a typed name with no id is a
/// custom product or material, which no book prices.
/// </summary>
internal static class PriceBookLookup
{
    public static PriceBookLookupResult Resolve(IEnumerable<PriceBook> books, string productId, string materialId, string materialName, bool productMissing, bool materialMissing)
    {
        if (productMissing)
        {
            return PriceBookLookupResult.Without(PriceBookLookupStatus.ProductStale, "该产品已不在产品列表中，请重新选择产品");
        }

        if (materialMissing)
        {
            return PriceBookLookupResult.Without(PriceBookLookupStatus.MaterialStale, "该材料已不在材料列表中，请重新选择材料");
        }

        if (string.IsNullOrEmpty(productId))
        {
            return PriceBookLookupResult.Without(PriceBookLookupStatus.CustomProduct, "自定义产品名称没有价格表，请手动报价");
        }

        if (string.IsNullOrEmpty(materialId) && !string.IsNullOrWhiteSpace(materialName))
        {
            return PriceBookLookupResult.Without(PriceBookLookupStatus.CustomMaterial, "自定义材料名称没有价格表，请手动报价");
        }

        PriceBook book = (books ?? Enumerable.Empty<PriceBook>()).FirstOrDefault(b => b != null && b.ProductId == productId && (b.MaterialId ?? string.Empty) == (materialId ?? string.Empty));
        if (book == null)
        {
            return PriceBookLookupResult.Without(PriceBookLookupStatus.NoBook, "该产品与材料还没有价格表");
        }

        string error;
        if (!book.IsStructurallyValid(out error))
        {
            return PriceBookLookupResult.Without(PriceBookLookupStatus.Invalid, "价格表需核查：" + error);
        }

        return new PriceBookLookupResult { Status = PriceBookLookupStatus.Found, Book = book };
    }
}

internal enum PriceBookLookupStatus
{
    Found,
    NoBook,
    Invalid,
    ProductStale,
    MaterialStale,
    CustomProduct,
    CustomMaterial
}

internal sealed class PriceBookLookupResult
{
    public PriceBookLookupStatus Status { get; set; }

    public PriceBook Book { get; set; }

    /// <summary>Why no book applies; null when one does.</summary>
    public string Reason { get; set; }

    public bool HasBook
    {
        get { return Book != null; }
    }

    public static PriceBookLookupResult Without(PriceBookLookupStatus status, string reason)
    {
        return new PriceBookLookupResult { Status = status, Reason = reason };
    }
}
