/*
 * Builds the catalogue and store calls. Each public method turns its arguments into a relative API
 * path or a JSON body and passes it to the shared FetchResultAsync, PostAsync, PutAsync or
 * DeleteAsync helpers. It then maps the returned JSON back into model objects. List calls read an
 * array from the result and fall back to an empty list when it is absent. The payload builders and
 * parsers for products and price books use the same ResourceStrings keys and defaults, so an
 * object read here can be written back unchanged. Store creation uploads the licence image before
 * posting the store body, while ParseResult and the two header helpers handle the response
 * envelope and request headers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;

using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using LordaFen.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// 广告店接口实现。
/// </summary>
internal sealed partial class SelroNexService2 : ISelroNexService
{
    /// <summary>
    /// The id is appended to the path as given; the Chinese text is a scene label handed to
    /// DeleteAsync together with the path.
    /// </summary>
    public async Task DeleteProductCategoryAsync(string categoryId)
    {
        await this.DeleteAsync("/api/products/categories/" + categoryId, "删除产品分类");
    }
    /// <summary>
    /// Asks only for the first page of at most 200 products, so rows beyond that are not fetched.
    /// Each filter is appended only when it has a value, so a null or blank filter is left off
    /// rather than sent empty. Example: keyword "a b" with isActive false gives
    /// "/api/products?pageIndex=1&amp;pageSize=200&amp;keyword=a%20b&amp;isActive=false".
    /// </summary>
    public async Task<List<Product>> GetProductsAsync(string keyword = null, string categoryId = null, bool? isActive = null, string kind = null)
    {
        System.Diagnostics.Debug.WriteLine("#SelroNex GetProductsAsync keyword=" + keyword);
        string text = "/api/products?pageIndex=1&pageSize=200";
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            text = text + "&keyword=" + Uri.EscapeDataString(keyword);
        }
        if (!string.IsNullOrWhiteSpace(kind))
        {
            text = text + "&kind=" + Uri.EscapeDataString(kind);
        }
        if (isActive.HasValue)
        {
            // Writes lowercase literals instead of bool.ToString, which would give "True" or
            // "False".
            text = text + "&isActive=" + ((isActive.Value == true) ? "true" : "false");
        }
        if (!string.IsNullOrWhiteSpace(categoryId))
        {
            text = text + "&categoryId=" + Uri.EscapeDataString(categoryId);
        }
        // The list array sits under the ResourceStrings.fqv(-1226164401) key of the unwrapped
        // result. A null result or a non-array value falls back to an empty JArray, so the method
        // returns an empty list instead of throwing.
        JToken jToken = await this.FetchResultAsync(text, "获取产品列表");
        List<Product> list = new List<Product>();
        foreach (JToken jToken2 in ((jToken != null) ? jToken[ResourceStrings.fqv(-1226164401)] : null) as JArray ?? new JArray())
        {
            // ParseProduct returns null for a JSON null element, so such an element becomes a null
            // entry in the returned list.
            list.Add(ParseProduct(jToken2));
        }
        return list;
    }
    public async Task<Product> CreateProductAsync(Product p)
    {
        System.Diagnostics.Debug.WriteLine("#SelroNex CreateProductAsync name=" + p.Name + " kind=" + p.Kind + " catId=" + p.CategoryId);
        // The created product is parsed from the POST result, so its id and timestamps come from
        // the response rather than from p. The trailing -1 is passed to PostAsync, as it is by
        // every POST in this file.
        return ParseProduct(await this.PostAsync("/api/products", BuildProductPayload(p), "新建产品", -1));
    }
    public async Task UpdateProductAsync(Product p)
    {
        System.Diagnostics.Debug.WriteLine(string.Concat(new string[]
        {
            "#SelroNex UpdateProductAsync id=",
            p.ProductId,
            " name=",
            p.Name,
            " catId=",
            p.CategoryId
        }));
        // The id goes in the path and the body is the same payload used for creation. The response
        // is not read, so the caller's object is not refreshed.
        await this.PutAsync("/api/products/" + p.ProductId, BuildProductPayload(p), "更新产品");
    }
    public async Task DeleteProductAsync(string productId)
    {
        await this.DeleteAsync("/api/products/" + productId, "删除产品");
    }
    /// <summary>
    /// Builds the create and update body. A null Name, Kind, Unit, Remark or ImageFileKey leaves
    /// its key out, while the category, dimensions, price and sort order are always written.
    /// IsActive, CategoryName, ImageUrl and the timestamps are read by ParseProduct but are never
    /// sent from here.
    /// </summary>
    private static JObject BuildProductPayload(Product p)
    {
        JObject jobject = new JObject();
        if (p.Name != null)
        {
            jobject[ResourceStrings.fqv(-1226177881)] = p.Name;
        }
        if (p.Kind != null)
        {
            jobject[ResourceStrings.fqv(-1226177527)] = p.Kind;
        }
        jobject[ResourceStrings.fqv(-1226176951)] = (p.CategoryId ?? string.Empty);   //设置为string.Empty的原因很难追溯了
        if (p.Unit != null)
        {
            jobject[ResourceStrings.fqv(-1226176871)] = p.Unit;
        }
        // A null DefaultWidth or DefaultHeight is written as a JSON null value rather than being
        // omitted.
        jobject[ResourceStrings.fqv(-1226153635)] = p.DefaultWidth;
        jobject[ResourceStrings.fqv(-1226153654)] = p.DefaultHeight;
        jobject[ResourceStrings.fqv(-1226153610)] = p.SalePriceFen;
        jobject[ResourceStrings.fqv(-1226176891)] = p.SortOrder;
        if (p.Remark != null)
        {
            jobject[ResourceStrings.fqv(-1226176843)] = p.Remark;
        }
        if (p.ImageFileKey != null)
        {
            jobject[ResourceStrings.fqv(-1226150446)] = p.ImageFileKey;
        }
        return jobject;
    }
    /// <summary>
    /// Maps one product token and returns null for a missing or JSON null token. Missing strings
    /// become null, except Kind and Unit, which take fixed defaults. A missing price or sort order
    /// becomes 0, a missing active flag means true, and missing dimensions stay null. Dates go
    /// through ReadDateTime under the shared created and updated keys.
    /// </summary>
    private static Product ParseProduct(JToken j)
    {
        if (j == null || j.Type == JTokenType.Null)
        {
            return null;
        }
        return new Product
        {
            ProductId = (string)j[ResourceStrings.fqv(-1226176966)],
            Name = (string)j[ResourceStrings.fqv(-1226177881)],
            Kind = ((string)j[ResourceStrings.fqv(-1226177527)] ?? ResourceStrings.fqv(-1226153629)),
            CategoryId = (string)j[ResourceStrings.fqv(-1226176951)],
            CategoryName = (string)j[ResourceStrings.fqv(-1226153324)],
            Unit = ((string)j[ResourceStrings.fqv(-1226176871)] ?? ResourceStrings.fqv(-1226153343)),
            DefaultWidth = (double?)j[ResourceStrings.fqv(-1226153635)],
            DefaultHeight = (double?)j[ResourceStrings.fqv(-1226153654)],
            SalePriceFen = (long)(j[ResourceStrings.fqv(-1226153610)] ?? 0),
            SortOrder = (int)(j[ResourceStrings.fqv(-1226176891)] ?? 0),
            IsActive = (((bool?)j[ResourceStrings.fqv(-1226177843)]) ?? true),
            Remark = (string)j[ResourceStrings.fqv(-1226176843)],
            ImageFileKey = (string)j[ResourceStrings.fqv(-1226150446)],
            ImageUrl = (string)j[ResourceStrings.fqv(-1226153288)],
            CreatedAt = ReadDateTime(j, ResourceStrings.fqv(-1226171897)),
            UpdatedAt = ReadDateTime(j, ResourceStrings.fqv(-1226170758))
        };
    }
    /// <summary>
    /// Follows the same pattern as GetProductsAsync: first page of at most 200 materials, with
    /// filters appended only when set. Element mapping is delegated to Material.FromJson.
    /// </summary>
    public async Task<List<Material>> GetMaterialsAsync(string keyword = null, bool? isActive = null)
    {
        System.Diagnostics.Debug.WriteLine("#SelroNex GetMaterialsAsync keyword=" + keyword);
        string text = "/api/materials?pageIndex=1&pageSize=200";
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            text = text + "&keyword=" + Uri.EscapeDataString(keyword);
        }
        if (isActive.HasValue)
        {
            // Uses the same lowercase true/false literals as the product query.
            text = text + "&isActive=" + ((isActive.Value == true) ? "true" : "false");
        }
        // An absent or non-array list falls back to an empty list, as for products.
        JToken jToken = await this.FetchResultAsync(text, "获取物料列表");
        List<Material> list = new List<Material>();
        foreach (JToken jToken2 in ((jToken != null) ? jToken[ResourceStrings.fqv(-1226164401)] : null) as JArray ?? new JArray())
        {
            list.Add(Material.FromJson(jToken2));
        }
        return list;
    }
    public async Task<Material> CreateMaterialAsync(Material m)
    {
        System.Diagnostics.Debug.WriteLine("#SelroNex CreateMaterialAsync name=" + m.Name);
        // Material supplies its own body through ToCreateJson, and UpdateMaterialAsync sends that
        // same body. The created material is read back from the POST result.
        return Material.FromJson(await this.PostAsync("/api/materials", m.ToCreateJson(), "新建物料", -1));
    }
    public async Task UpdateMaterialAsync(Material m)
    {
        System.Diagnostics.Debug.WriteLine("#SelroNex UpdateMaterialAsync id=" + m.MaterialId);
        await this.PutAsync("/api/materials/" + m.MaterialId, m.ToCreateJson(), "更新物料");
    }
    public async Task DeleteMaterialAsync(string materialId)
    {
        await this.DeleteAsync("/api/materials/" + materialId, "删除物料");
    }
    /// <summary>
    /// Asks only for the first page of at most 200 price books. The keyword is escaped before it is
    /// appended, and productId and materialId are appended only when non-blank.
    /// </summary>
    public async Task<List<PriceBook>> GetPriceBooksAsync(string keyword = null, string productId = null, string materialId = null)
    {
        System.Diagnostics.Debug.WriteLine("#SelroNex GetPriceBooksAsync keyword=" + keyword);
        string text = "/api/products/pricebooks?pageIndex=1&pageSize=200";
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            text = text + "&keyword=" + Uri.EscapeDataString(keyword);
        }
        if (!string.IsNullOrWhiteSpace(productId))
        {
            text = text + "&productId=" + productId;
        }
        if (!string.IsNullOrWhiteSpace(materialId))
        {
            text = text + "&materialId=" + materialId;
        }
        JToken jToken = await this.FetchResultAsync(text, "获取价格方案");
        List<PriceBook> list = new List<PriceBook>();
        // Each element goes through ParsePriceBook, so a JSON null element becomes a null entry in
        // the list.
        foreach (JToken jToken2 in ((jToken != null) ? jToken[ResourceStrings.fqv(-1226164401)] : null) as JArray ?? new JArray())
        {
            list.Add(ParsePriceBook(jToken2));
        }
        return list;
    }
    public async Task<PriceBook> CreatePriceBookAsync(PriceBook pb)
    {
        System.Diagnostics.Debug.WriteLine(string.Concat(new string[]
        {
            "#SelroNex CreatePriceBookAsync product=",
            pb.ProductId ?? "",
            " material=",
            pb.MaterialId ?? "",
            " rules=",
            ((pb.Rules != null) ? pb.Rules.Count : 0).ToString()
        }));
        // The returned price book is parsed from the POST result, so its id and rule ids come from
        // the server's copy rather than from pb.
        JToken jToken = await this.PostAsync("/api/products/pricebooks", BuildPriceBookPayload(pb), "新建价格方案", -1);
        PriceBook priceBook = ParsePriceBook(jToken);
        return priceBook;
    }
    public async Task<PriceBook> UpdatePriceBookAsync(PriceBook pb)
    {
        System.Diagnostics.Debug.WriteLine(string.Concat(new string[]
        {
            "#SelroNex UpdatePriceBookAsync id=",
            pb.PriceBookId,
            " product=",
            pb.ProductId ?? "",
            " material=",
            pb.MaterialId ?? "",
            " rules=",
            ((pb.Rules != null) ? pb.Rules.Count : 0).ToString()
        }));
        // Unlike creation, the PUT response is not parsed. The caller's own object is returned
        // after UpdatedAt is set to local DateTime.Now, so values held only by the server are not
        // read back.
        await this.PutAsync("/api/products/pricebooks/" + pb.PriceBookId, BuildPriceBookPayload(pb), "更新价格方案");
        PriceBook result = pb;
        result.UpdatedAt = DateTime.Now;
        return result;
    }
    public async Task DeletePriceBookAsync(string priceBookId)
    {
        await this.DeleteAsync("/api/products/pricebooks/" + priceBookId, "删除价格方案");
    }
    /// <summary>
    /// Serialises a price book. Boundaries keep null entries as JSON null so positions stay
    /// aligned, while null rules are skipped entirely. Example: Boundaries [1, null, 5] is sent as
    /// [1, null, 5], and Rules [r1, null] is sent as a one-element array. A null Boundaries or
    /// Rules list is sent as an empty array.
    /// </summary>
    private static JObject BuildPriceBookPayload(PriceBook p)
    {
        JArray jarray = new JArray();
        foreach (decimal? boundary in p.Boundaries ?? new List<decimal?>())
        {
            jarray.Add(boundary.HasValue ? (JToken)boundary.Value : JValue.CreateNull());
        }
        JArray jarray3 = new JArray();
        foreach (PriceRule r in p.Rules ?? new List<PriceRule>())
        {
            if (r != null)
            {
                JObject jObject = new JObject();
                // Calc falls back when null, and Rounding and DisplayUnit fall back when null or
                // empty. ParsePriceRule applies the same defaults under the same keys, so a rule
                // read without these fields is sent back with identical values.
                jObject[ResourceStrings.fqv(-1226153303)] = r.Calc ?? ResourceStrings.fqv(-1226153250);
                jObject[ResourceStrings.fqv(-1226150478)] = r.UnitPriceFen;
                // MinBillable and Step are sent as JSON null rather than omitted when they have no
                // value.
                jObject[ResourceStrings.fqv(-1226153261)] = r.MinBillable.HasValue ? (JToken)r.MinBillable.Value : JValue.CreateNull();
                jObject[ResourceStrings.fqv(-1226153279)] = (string.IsNullOrEmpty(r.Rounding) ? ResourceStrings.fqv(-1226153230) : r.Rounding);
                jObject[ResourceStrings.fqv(-1226153241)] = r.Step.HasValue ? (JToken)r.Step.Value : JValue.CreateNull();
                jObject[ResourceStrings.fqv(-1226153444)] = (string.IsNullOrEmpty(r.DisplayUnit) ? ResourceStrings.fqv(-1226153462) : r.DisplayUnit);
                jarray3.Add(jObject);
            }
        }
        JObject jObject5 = new JObject();
        // A null ProductId is sent as an empty string, while an empty MaterialId and an empty
        // Remark are sent as JSON null. Measure defaults to the same value as a rule's Calc.
        jObject5[ResourceStrings.fqv(-1226176966)] = p.ProductId ?? string.Empty;
        jObject5[ResourceStrings.fqv(-1226176816)] = !string.IsNullOrEmpty(p.MaterialId) ? (JToken)p.MaterialId : JValue.CreateNull();
        jObject5[ResourceStrings.fqv(-1226153470)] = (p.Measure ?? ResourceStrings.fqv(-1226153250));
        jObject5[ResourceStrings.fqv(-1226153420)] = (p.MeasureDisplayUnit ?? string.Empty);
        jObject5[ResourceStrings.fqv(-1226153381)] = p.MinChargeFen;
        jObject5[ResourceStrings.fqv(-1226153400)] = p.SchemaVersion;
        jObject5[ResourceStrings.fqv(-1226153356)] = jarray;
        jObject5[ResourceStrings.fqv(-1226153373)] = jarray3;
        jObject5[ResourceStrings.fqv(-1226176843)] = !string.IsNullOrEmpty(p.Remark) ? (JToken)p.Remark : JValue.CreateNull();
        return jObject5;
    }
    /// <summary>
    /// Parses a price book and returns null for a missing or JSON null token. A missing
    /// MinChargeFen becomes 0, a missing SchemaVersion becomes 1, and Measure takes the same
    /// default as in BuildPriceBookPayload.
    /// </summary>
    private static PriceBook ParsePriceBook(JToken j)
    {
        if (j == null || j.Type == JTokenType.Null)
        {
            return null;
        }
        PriceBook priceBook = new PriceBook
        {
            PriceBookId = (string)j[ResourceStrings.fqv(-1226153065)],
            ProductId = (string)j[ResourceStrings.fqv(-1226176966)],
            MaterialId = (string)j[ResourceStrings.fqv(-1226176816)],
            Measure = ((string)j[ResourceStrings.fqv(-1226153470)] ?? ResourceStrings.fqv(-1226153250)),
            MeasureDisplayUnit = ((string)j[ResourceStrings.fqv(-1226153420)] ?? string.Empty),
            MinChargeFen = (long)(j[ResourceStrings.fqv(-1226153381)] ?? 0),
            SchemaVersion = (int)(j[ResourceStrings.fqv(-1226153400)] ?? 1),
            Remark = (string)j[ResourceStrings.fqv(-1226176843)],
            UpdatedAt = ReadDateTime(j, ResourceStrings.fqv(-1226170758))
        };
        // Boundaries and rules are appended to the lists already present on the new PriceBook. A
        // missing or non-array field leaves the list as created.
        JArray jarray = j[ResourceStrings.fqv(-1226153356)] as JArray;
        if (jarray != null)
        {
            foreach (JToken jtoken in jarray)
            {
                List<decimal?> boundaries = priceBook.Boundaries;
                // A JSON null boundary is kept as a null entry instead of being dropped, which
                // preserves index positions. Other values are converted to decimal.
                decimal? num = (jtoken.Type != JTokenType.Null) ? new decimal?((decimal)jtoken) : default(decimal?);
                boundaries.Add(num);
            }
        }
        JArray jarray2 = j[ResourceStrings.fqv(-1226153373)] as JArray;
        if (jarray2 != null)
        {
            foreach (JToken j2 in jarray2)
            {
                // ParsePriceRule returns null for a JSON null element, and that null lands in
                // Rules; BuildPriceBookPayload skips such entries when sending.
                priceBook.Rules.Add(ParsePriceRule(j2));
            }
        }
        return priceBook;
    }
    /// <summary>
    /// MinBillable and Step are null when missing or JSON null and are otherwise read as decimals.
    /// A missing UnitPriceFen becomes 0.
    /// </summary>
    private static PriceRule ParsePriceRule(JToken j)
    {
        if (j == null || j.Type == JTokenType.Null)
        {
            return null;
        }
        JToken jToken = j[ResourceStrings.fqv(-1226153261)];
        JToken jToken2 = j[ResourceStrings.fqv(-1226153241)];
        PriceRule result = new PriceRule
        {
            RuleId = (string)j[ResourceStrings.fqv(-1226153083)],
            Calc = ((string)j[ResourceStrings.fqv(-1226153303)] ?? ResourceStrings.fqv(-1226153250)),
            UnitPriceFen = (long)(j[ResourceStrings.fqv(-1226150478)] ?? 0),
            MinBillable = ((jToken != null && jToken.Type != JTokenType.Null) ? new decimal?((decimal)jToken) : default(decimal?)),
            Rounding = ((string)j[ResourceStrings.fqv(-1226153279)] ?? ResourceStrings.fqv(-1226153230)),
            Step = ((jToken2 != null && jToken2.Type != JTokenType.Null) ? new decimal?((decimal)jToken2) : default(decimal?)),
            DisplayUnit = ((string)j[ResourceStrings.fqv(-1226153444)] ?? ResourceStrings.fqv(-1226153462))
        };
        return result;
    }
    /// <summary>
    /// Always passes false, so this method requests only the caller's own store list.
    /// </summary>
    public Task<List<StoreInfo>> GetMyStoresAsync()
    {
        return this.fetchStoresAsync(false);
    }
    /// <summary>
    /// allStores switches both the endpoint and the scene label. Either way the stores come from
    /// the same result key as the catalogue lists, and a missing array gives an empty list.
    /// </summary>
    private async Task<List<StoreInfo>> fetchStoresAsync(bool allStores = false)
    {
        JToken jToken = await this.FetchResultAsync(allStores ? "/api/stores/all" : "/api/stores", allStores ? "获取门店列表(全量)" : "拉取门店列表");
        List<StoreInfo> list = new List<StoreInfo>();
        foreach (JToken jToken2 in ((jToken != null) ? jToken[ResourceStrings.fqv(-1226164401)] : null) as JArray ?? new JArray())
        {
            list.Add(StoreInfo.FromJson(jToken2));
        }
        return list;
    }
    /// <summary>
    /// The upload category for the licence depends on the modes. An AdminApplication SubmitMode
    /// uses one category; otherwise ApplicationMode chooses between two others. The created store
    /// is read from one field of the POST result, and a null result passes null to
    /// StoreInfo.FromJson.
    /// </summary>
    public async Task<StoreInfo> CreateStoreAsync(StoreCreateRequest req)
    {
        JToken form = req.SubmitMode == StoreCreateMode.AdminApplication
            ? await SubmitStoreAsync(ResourceStrings.fqv(-1226153065), req)
            : await SubmitStoreAsync((req.ApplicationMode == StoreCreateMode.AdminApplication) ? ResourceStrings.fqv(-1226153054) : ResourceStrings.fqv(-1226153001), req);
        return StoreInfo.FromJson(form?[ResourceStrings.fqv(-1226153189)]);
    }
    /// <summary>
    /// Uploads the licence before building the body, and the returned file key is placed in the
    /// body. A data URL takes precedence over a file path when both are set. With neither,
    /// InvalidOperationException is thrown before any request is made.
    /// </summary>
    private async Task<JToken> SubmitStoreAsync(string uploadCategory, StoreCreateRequest req)
    {
        string fileKey;
        if (!string.IsNullOrEmpty(req.LicenseDataUrl))
        {
            fileKey = await this.UploadDataUrlAsync(req.LicenseDataUrl, uploadCategory);
        }
        else
        {
            if (string.IsNullOrEmpty(req.LicensePath))
            {
                throw new InvalidOperationException("营业执照尚未上传, 请先选择图片");
            }
            fileKey = await this.UploadFileAsync(req.LicensePath, uploadCategory);
        }
        JArray jarray = new JArray();
        // A null Adverts array yields an empty JSON array. Otherwise each advert becomes one
        // object, in the same order as given.
        StoreCreateRequestAdvert[] array = req.Adverts ?? new StoreCreateRequestAdvert[0];
        int i;
        for (i = 0; i < array.Length; i++)
        {
            StoreCreateRequestAdvert storeCreateRequestAdvert = array[i];
            jarray.Add(new JObject
            {
                { ResourceStrings.fqv(-1226153083), storeCreateRequestAdvert.Type },
                { ResourceStrings.fqv(-1226176838), storeCreateRequestAdvert.FileKey },
                { ResourceStrings.fqv(-1226177881), storeCreateRequestAdvert.Title },
                { ResourceStrings.fqv(-1226151423), storeCreateRequestAdvert.DurationSeconds },
                { ResourceStrings.fqv(-1226153400), storeCreateRequestAdvert.SortOrder }
            });
        }
        // Multi-valued rental contacts, tenant contacts and photos are each joined into one string
        // with the same separator, and a null array becomes an empty string.
        JObject body = new JObject
        {
            { ResourceStrings.fqv(-1226176948), req.Name },
            { ResourceStrings.fqv(-1226176888), req.BrandName },
            { ResourceStrings.fqv(-1226177254), req.TemplateId },
            { ResourceStrings.fqv(-1226177170), req.StreetId },
            { ResourceStrings.fqv(-1226176854), req.Address },
            { ResourceStrings.fqv(-1226176851), req.Region },
            { ResourceStrings.fqv(-1226152881), req.BusinessHours },
            { ResourceStrings.fqv(-1226177237), req.RentalContact },
            { ResourceStrings.fqv(-1226150446), req.TenantContact },
            { ResourceStrings.fqv(-1226151725), string.Join(ResourceStrings.fqv(-1226748895), req.RentalContacts ?? new string[0]) },
            { ResourceStrings.fqv(-1226151223), string.Join(ResourceStrings.fqv(-1226748895), req.TenantContacts ?? new string[0]) },
            { ResourceStrings.fqv(-1226151230), req.Logo },
            { ResourceStrings.fqv(-1226151233), string.Join(ResourceStrings.fqv(-1226748895), req.Photos ?? new string[0]) },
            { ResourceStrings.fqv(-1226176844), fileKey },
            { ResourceStrings.fqv(-1226151225), jarray },
            { ResourceStrings.fqv(-1226176891), Math.Max(req.Color1, 0u) },
            { ResourceStrings.fqv(-1226176890), Math.Max(req.Color2, 0u) },
            { ResourceStrings.fqv(-1226176889), Math.Max(req.Color3, 0u) },
            { ResourceStrings.fqv(-1226176876), req.IndustryType },
            { ResourceStrings.fqv(-1226176845), req.ScaleType }
        };
        // The business id key is added only when the value is non-blank, so a blank value leaves
        // it out of the body.
        if (!string.IsNullOrWhiteSpace(req.BusinessId))
        {
            body[ResourceStrings.fqv(-1226176963)] = req.BusinessId;
        }
        // The endpoint follows SubmitMode, the same check that chose the upload category in the
        // first branch of CreateStoreAsync.
        if (req.SubmitMode == StoreCreateMode.AdminApplication)
        {
            return await this.PostAsync("/api/stores/admin-application", body, "创建门店", -1);
        }
        return await this.PostAsync("/api/stores/self-application", body, "提交门店自助入驻申请", -1);
    }
    /// <summary>
    /// Maps a file extension to a content type. The extension is lowercased before comparison, so
    /// case in the file name does not change the match. A null path or an unmatched extension falls
    /// back to the same value that the second check returns.
    /// </summary>
    private static string GetContentType(string filePath)
    {
        string text = Path.GetExtension(filePath)?.ToLowerInvariant();
        if (text != null)
        {
            if (text == ResourceStrings.fqv(-1226153032) || text == ResourceStrings.fqv(-1226153043))
            {
                return ResourceStrings.fqv(-1226153013);
            }
            if (text == ResourceStrings.fqv(-1226167676))
            {
                return ResourceStrings.fqv(-1226152966);
            }
            if (text == ResourceStrings.fqv(-1226153055))
            {
                return ResourceStrings.fqv(-1226152982);
            }
            if (text == ResourceStrings.fqv(-1226153002))
            {
                return ResourceStrings.fqv(-1226153190);
            }
        }
        return ResourceStrings.fqv(-1226152966);
    }
    /// <summary>
    /// Starts with one fixed header and adds cachedToken only when it is non-empty, so without a
    /// cached value the dictionary holds just the fixed header.
    /// </summary>
    private Dictionary<string, string> BuildDefaultHeaders()
    {
        Dictionary<string, string> dictionary = new Dictionary<string, string>();
        dictionary[ResourceStrings.fqv(-1226153206)] = ResourceStrings.fqv(-1226153161);
        Dictionary<string, string> dictionary2 = dictionary;
        if (!string.IsNullOrEmpty(this.cachedToken))
        {
            dictionary2[ResourceStrings.fqv(-1226153184)] = this.cachedToken;
        }
        return dictionary2;
    }
    /// <summary>
    /// Sets the Authorization header from the session's access token only when a session provider
    /// exists and its token is non-empty. cachedToken is then added under the same header name that
    /// BuildDefaultHeaders uses.
    /// </summary>
    private void ApplyAuthHeaders(HttpRequestMessage req)
    {
        IDrareriaSessionProvider session = this.sessionProvider;
        string text = (session != null) ? session.AccessToken : null;
        if (!string.IsNullOrEmpty(text))
        {
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(ResourceStrings.fqv(-1226153142), text);
        }
        string activeStoreId = this.cachedToken;
        if (!string.IsNullOrEmpty(activeStoreId))
        {
            req.Headers.Add(ResourceStrings.fqv(-1226153184), activeStoreId);
        }
    }
    /// <summary>
    /// Unwraps the response envelope. Empty text and unparsable JSON both throw with the scene
    /// appended, so the message names the failing call. The status code then decides the outcome:
    /// 20001 throws UnauthorizedAccessException, 40207 throws a plain Exception, any other code
    /// except 10000 throws CodedException with that code, and 10000 returns the data field, which
    /// may be null.
    /// </summary>
    private static JToken ParseResult(string resp, string scene)
    {
        if (string.IsNullOrEmpty(resp))
        {
            throw new Exception(ResourceStrings.fqv(-1226153091) + scene);
        }
        JObject jobject;
        try
        {
            jobject = JObject.Parse(resp);
        }
        catch (Exception ex)
        {
            throw new Exception(ResourceStrings.fqv(-1226151163) + scene + ResourceStrings.fqv(-1226151122) + ex.Message);
        }
        int num = (int)jobject[ResourceStrings.fqv(-1226164381)];
        if (num == 20001)
        {
            throw new UnauthorizedAccessException(ResourceStrings.fqv(-1226178444));
        }
        if (num == 40207)
        {
            // Uses the server's message when present and a fixed text otherwise.
            throw new Exception(((string)jobject[ResourceStrings.fqv(-1226151135)]) ?? ResourceStrings.fqv(-1226151081) ?? string.Empty);
        }
        if (num != 10000)
        {
            // A CodedException keeps the numeric code so callers can branch on it, with a fixed
            // message when the server sends none.
            throw new CodedException(num, ((string)jobject[ResourceStrings.fqv(-1226151135)]) ?? ResourceStrings.fqv(-1226178072));
        }
        return jobject[ResourceStrings.fqv(-1226151058)];
    }
    /// <summary>
    /// Builds a Customer with its phones, addresses, tag ids and tags. Each missing array becomes
    /// an empty list rather than null. Only a null token returns null; every other token is read
    /// field by field.
    /// </summary>
    private static Customer ParseCustomer(JToken j)
    {
        if (j == null)
        {
            return null;
        }
        List<CustomerPhone> list = new List<CustomerPhone>();
        JToken jToken = j[ResourceStrings.fqv(-1226152930)];
        if (jToken == null)
        {
            jToken = new JArray();
        }
        foreach (JToken jToken2 in jToken)
        {
            CustomerPhone customerPhone = new CustomerPhone();
            // FillCustomerPhone fills the phone first. The label is then overwritten only when the
            // token carries one; otherwise the filled value is kept.
            FillCustomerPhone(customerPhone, jToken2);
            customerPhone.Label = ((string)jToken2[ResourceStrings.fqv(-1226177949)]) ?? customerPhone.Label;
            CustomerPhone customerPhone2 = customerPhone;
            bool? flag = (bool?)jToken2[ResourceStrings.fqv(-1226177654)];
            // A missing primary flag means false, for phones and for addresses alike.
            customerPhone2.IsPrimary = flag.GetValueOrDefault();
            list.Add(customerPhone);
        }
        List<CustomerAddress> list2 = new List<CustomerAddress>();
        JToken jToken3 = j[ResourceStrings.fqv(-1226152943)];
        if (jToken3 == null)
        {
            jToken3 = new JArray();
        }
        foreach (JToken jToken4 in jToken3)
        {
            CustomerAddress customerAddress = new CustomerAddress
            {
                Label = (string)jToken4[ResourceStrings.fqv(-1226177949)],
                Detail = (string)jToken4[ResourceStrings.fqv(-1226177641)]
            };
            bool? flag = (bool?)jToken4[ResourceStrings.fqv(-1226177654)];
            customerAddress.IsPrimary = flag.GetValueOrDefault();
            list2.Add(customerAddress);
        }
        List<string> list3 = new List<string>();
        JToken jToken5 = j[ResourceStrings.fqv(-1226177208)];
        if (jToken5 == null)
        {
            jToken5 = new JArray();
        }
        // Each tag id is cast to string, so a JSON null entry becomes a null id in the list.
        foreach (JToken jtoken in jToken5)
        {
            list3.Add((string)jtoken);
        }
        List<CustomerTag> list4 = new List<CustomerTag>();
        JToken jToken6 = j[ResourceStrings.fqv(-1226152959)];
        if (jToken6 == null)
        {
            jToken6 = new JArray();
        }
        foreach (JToken jToken7 in jToken6)
        {
            List<CustomerTag> list5 = list4;
            CustomerTag customerTag = new CustomerTag
            {
                TagId = (string)jToken7[ResourceStrings.fqv(-1226151680)],
                Name = (string)jToken7[ResourceStrings.fqv(-1226177881)],
                Color = (string)jToken7[ResourceStrings.fqv(-1226178234)]
            };
            bool? flag = (bool?)jToken7[ResourceStrings.fqv(-1226151337)];
            customerTag.IsSpecial = flag.GetValueOrDefault();
            // A tag without an active flag is treated as active, while a missing special flag
            // means false.
            customerTag.IsActive = ((((bool?)jToken7[ResourceStrings.fqv(-1226177843)]) ?? true));
            list5.Add(customerTag);
        }
        // Order counts default to 0 and IsFavorite to false when missing. TotalOrders and
        // FormalOrderCount read the same key. The balance is read as a long and passed through
        // CentsToAmount. LastOrderDate stays nullable through ReadNullableDateTime, and CreatedBy
        // and CreatorMember both come from the same creator token.
        return new Customer
        {
            CustomerId = (string)j[ResourceStrings.fqv(-1226176636)],
            Name = (string)j[ResourceStrings.fqv(-1226177881)],
            Note = (string)j[ResourceStrings.fqv(-1226177157)],
            IsFavorite = (((bool?)j[ResourceStrings.fqv(-1226151867)]) ?? false),
            TotalOrders = (int)(j[ResourceStrings.fqv(-1226152784)] ?? 0),
            FormalOrderCount = (int)(j[ResourceStrings.fqv(-1226152784)] ?? 0),
            QuotationOrderCount = (int)(j[ResourceStrings.fqv(-1226152738)] ?? 0),
            TotalBalance = CentsToAmount((long)(j[ResourceStrings.fqv(-1226152764)] ?? 0L)),
            LastOrderDate = ReadNullableDateTime(j, ResourceStrings.fqv(-1226171494)),
            Phones = list,
            Addresses = list2,
            TagIds = list3,
            Tags = list4,
            CreatedAt = ReadDateTime(j, ResourceStrings.fqv(-1226171897)),
            CreatedBy = ReadOperatorName(j, ResourceStrings.fqv(-1226150223), ResourceStrings.fqv(-1226152722)),
            CreatorMember = ParseStaffMember(j[ResourceStrings.fqv(-1226150223)])
        };
    }
}
