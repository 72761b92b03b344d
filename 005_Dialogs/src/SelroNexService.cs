/*
 * Builds an in-memory sign-shop service whose catalogue, orders, customers, staff and settings are
 * all filled by one fixed sequence of seed calls in the constructor. A Random seeded with 42 means
 * every construction draws the same values. Label arrays, nickname-keyed staff briefs and a
 * permission catalogue are built once by the static constructor and shared by every instance,
 * while the lists and counters belong to each instance. Id helpers hand out prefixed, zero-padded
 * sequence numbers, and the phone helpers build customer phone records with a masked form. Later
 * seed steps read what earlier ones produced, so the order of the constructor's calls matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

/// <summary>
/// 广告店铺假数据服务：订单 / 门店设置 / 员工账号 / 操作日志，
/// 全部确定性生成（固定 seed，每次结果一致）。
/// </summary>
internal sealed partial class SelroNexService : ISelroNexService
{
    private readonly List<OrderModel> orders;
    private readonly List<StaffMember> staffMembers;
    private ShopSettings shopSettings;
    /// <summary>
    /// Created once in the constructor with a fixed seed, so the sequence it yields is the same for
    /// every new instance.
    /// </summary>
    private readonly Random random;
    /// <summary>
    /// Holds the sequence number for the next order and is only set at the end of the constructor,
    /// after every seed step has run.
    /// </summary>
    private int nextOrderSeq;
    private static readonly string[] roleLabels;
    private static readonly string[] unitLabels;
    private static readonly string[] tagLabels;
    private static readonly string[] planNames;
    private static readonly string[] seedPhoneKeys;
    private static readonly string[] givenNames;
    private static readonly string[] nicknames;
    private static readonly string[] staffKeys;
    private static readonly Dictionary<string, StaffMemberBrief> staffBriefs;
    private Action<string> onMessage;
    private static readonly PermissionCatalog permissionCatalog;
    private readonly List<PaymentModel> payments = new List<PaymentModel>();
    /// <summary>
    /// Starts at 1 and is kept per instance, so the payment numbering of each service object starts
    /// over at 1.
    /// </summary>
    private int nextPaymentSeq = 1;
    private readonly List<Customer> customers = new List<Customer>();
    private int customerIdCounter = 1;
    private readonly List<CustomerTag> customerTags = new List<CustomerTag>();
    private readonly List<PaymentMethod> paymentMethods = new List<PaymentMethod>();
    private string currentUserId = "obnorix";
    /// <summary>
    /// The signed-in member's order group. currentUserId starts as the same literal, but the store
    /// switch writes the chosen store's id into it.
    /// </summary>
    private readonly string currentOrderGroup = "obnorix";
    /// <summary>
    /// Maps an order's OrderNo to the group key the constructor assigned it. Because it is keyed by
    /// OrderNo, two orders sharing a number would keep only the later assignment.
    /// </summary>
    private readonly Dictionary<string, string> orderGroups =
        new Dictionary<string, string>();
    /// <summary>
    /// Maps each of the four group keys used in the constructor to a fixed integer.
    /// </summary>
    private readonly Dictionary<string, int> StaffIndexByNo =
        new Dictionary<string, int>();
    private readonly Dictionary<string, Subscription> subscriptions =
        new Dictionary<string, Subscription>();
    private readonly List<OperationLogEntry> operationLog = new List<OperationLogEntry>();
    private int phoneIdCounter = 1;

    // ---------- 资料库 ----------
    private readonly List<ProductCategory> productCategories = new List<ProductCategory>();
    private readonly List<Product> products = new List<Product>();
    private readonly List<Material> materials = new List<Material>();
    private int nextCategorySeq = 1;
    private int nextProductSeq = 1;
    private int nextMaterialSeq = 1;

    /// <summary>
    /// The steps run in dependency order: the catalogue exists before price books are seeded from
    /// it, orders exist before they are grouped, and staff exist before StaffIndexByNo is filled.
    /// </summary>
    public SelroNexService()
    {
        random = new Random(42);
        orders = new List<OrderModel>();
        staffMembers = new List<StaffMember>();
        SeedCategoriesAndProducts();
        // Receives the product and material lists only after SeedCategoriesAndProducts has filled
        // them.
        PriceBookStore.SeedPriceBooks(products, materials);
        SeedOrders();
        CollectUniqueLogs();
        AttachOperationLogs();
        MergeDuplicatePayments();
        RecalculateAllOrders();
        SeedCustomers();
        AssignMissingCustomerIds();
        SeedTags();
        // Splits orders into groups by list position in bands of 15. Indices 0 to 14 get
        // "obnorix", 15 to 29 the second key, 30 to 44 the third, and every index from 45 upward
        // the fourth. For example, the order at index 20 lands in the second group.
        for (int i = 0; i < orders.Count; i++)
        {
            string group = i < 15 ? "obnorix"
                : i < 30 ? ResourceStrings.fqv(-1226146384)
                : i < 45 ? ResourceStrings.fqv(-1226146373)
                : ResourceStrings.fqv(-1226146426);
            orderGroups[orders[i].OrderNo] = group;
        }
        SeedCollaboration();
        SeedStaff();
        // Uses the same four group keys as the loop above. Each assignment uses the indexer, so
        // rerunning it overwrites the value instead of throwing.
        StaffIndexByNo["obnorix"] = 1;
        StaffIndexByNo[ResourceStrings.fqv(-1226146384)] = 5;
        StaffIndexByNo[ResourceStrings.fqv(-1226146373)] = 6;
        StaffIndexByNo[ResourceStrings.fqv(-1226146426)] = 3;
        SeedSettings();
        InitializeSubscriptions();
        SeedInventory();
        SeedPaymentMethods();
        // Continues numbering after the seeded orders. If seeding left 60 orders, the next order
        // gets sequence 61.
        nextOrderSeq = orders.Count + 1;
        AssignStagesToOrders();
    }

    /// <summary>
    /// Runs once, before the first instance is created or any static member is used. Every instance
    /// then shares the arrays and dictionary it builds.
    /// </summary>
    static SelroNexService()
    {
        // The first three entries are the same string. An index chosen uniformly from this array
        // therefore returns that label three times in four.
        roleLabels = new[] { ResourceStrings.fqv(-1226170389), ResourceStrings.fqv(-1226170389), ResourceStrings.fqv(-1226170389), ResourceStrings.fqv(-1226170602) };
        // Five of the six entries are the same string, so a uniform pick returns it five times in
        // six.
        unitLabels = new[] { ResourceStrings.fqv(-1226146395), ResourceStrings.fqv(-1226146395), ResourceStrings.fqv(-1226146395), ResourceStrings.fqv(-1226146395), ResourceStrings.fqv(-1226146395), ResourceStrings.fqv(-1226146404) };
        tagLabels = new[] { ResourceStrings.fqv(-1226146342), ResourceStrings.fqv(-1226150865), ResourceStrings.fqv(-1226146353) };
        planNames = new[] { ResourceStrings.fqv(-1226172874), ResourceStrings.fqv(-1226153940), ResourceStrings.fqv(-1226153914), ResourceStrings.fqv(-1226153886) };
        seedPhoneKeys = new[]
        {
            ResourceStrings.fqv(-1226146364), ResourceStrings.fqv(-1226146318), ResourceStrings.fqv(-1226146336), ResourceStrings.fqv(-1226146546),
            ResourceStrings.fqv(-1226146500), ResourceStrings.fqv(-1226146518), ResourceStrings.fqv(-1226146472), ResourceStrings.fqv(-1226146490),
            ResourceStrings.fqv(-1226146444), ResourceStrings.fqv(-1226146462), ResourceStrings.fqv(-1226146160), ResourceStrings.fqv(-1226146114)
        };
        givenNames = new[]
        {
            ResourceStrings.fqv(-1226146132), ResourceStrings.fqv(-1226146081), ResourceStrings.fqv(-1226146092), ResourceStrings.fqv(-1226146105),
            ResourceStrings.fqv(-1226146052), ResourceStrings.fqv(-1226146065), ResourceStrings.fqv(-1226146078), ResourceStrings.fqv(-1226146281),
            ResourceStrings.fqv(-1226146294), ResourceStrings.fqv(-1226146243), ResourceStrings.fqv(-1226146254), ResourceStrings.fqv(-1226146267)
        };
        nicknames = new[]
        {
            ResourceStrings.fqv(-1226146214), ResourceStrings.fqv(-1226146235), ResourceStrings.fqv(-1226146194), ResourceStrings.fqv(-1226145893),
            ResourceStrings.fqv(-1226145912), ResourceStrings.fqv(-1226145869), ResourceStrings.fqv(-1226145826), ResourceStrings.fqv(-1226145847),
            ResourceStrings.fqv(-1226145802), ResourceStrings.fqv(-1226145823), ResourceStrings.fqv(-1226146036), ResourceStrings.fqv(-1226145993)
        };
        staffKeys = new[] { ResourceStrings.fqv(-1226146012), ResourceStrings.fqv(-1226145961), ResourceStrings.fqv(-1226145972) };
        // Dictionary.Add throws on a duplicate key, so the three nickname keys must stay distinct.
        // They are the same strings that fill staffKeys.
        var briefs = new Dictionary<string, StaffMemberBrief>();
        briefs.Add(ResourceStrings.fqv(-1226146012), new StaffMemberBrief { MemberId = 1, StaffNo = ResourceStrings.fqv(-1226145983), Nickname = ResourceStrings.fqv(-1226146012), AvatarUrl = ResourceStrings.fqv(-1226145929) });
        briefs.Add(ResourceStrings.fqv(-1226145961), new StaffMemberBrief { MemberId = 2, StaffNo = ResourceStrings.fqv(-1226149675), Nickname = ResourceStrings.fqv(-1226145961), AvatarUrl = ResourceStrings.fqv(-1226149685) });
        briefs.Add(ResourceStrings.fqv(-1226145972), new StaffMemberBrief { MemberId = 3, StaffNo = ResourceStrings.fqv(-1226149847), Nickname = ResourceStrings.fqv(-1226145972), AvatarUrl = ResourceStrings.fqv(-1226149793) });
        staffBriefs = briefs;
        permissionCatalog = BuildPermissionCatalog();
    }

    /// <summary>
    /// Returns null for a null or empty name as well as for an unknown one. The empty check comes
    /// first because TryGetValue throws on a null key.
    /// </summary>
    private static StaffMemberBrief FindStaffBrief(string name)
    {
        StaffMemberBrief brief;
        return !string.IsNullOrEmpty(name) && staffBriefs.TryGetValue(name, out brief) ? brief : null;
    }

    /// <summary>脱敏：保留前 3 后 4，中间 ****。</summary>
    private static string MaskPhone(string number)
    {
        // Inputs shorter than 7 characters, including null and empty, are returned unchanged.
        if (string.IsNullOrEmpty(number) || number.Length < 7) return number;
        // For an 11-character input such as "12345678901", this keeps "123" and "8901" and gives
        // "123****8901".
        return number.Substring(0, 3) + "****" + number.Substring(number.Length - 4);
    }

    private static CustomerPhone CreatePhone(string number, string label, bool primary)
    {
        // Number and PhoneFull both hold the raw input, and only Masked is derived from it.
        return new CustomerPhone { Number = number, PhoneFull = number, Masked = MaskPhone(number), Label = label, IsPrimary = primary };
    }

    private string NextCategoryId()
    {
        // Post-increment returns the current value before advancing it. Format "00" pads to at
        // least two digits, so 1 gives "cat01", and 100 gives "cat100", wider than before.
        return "cat" + (nextCategorySeq++).ToString("00");
    }

    private string NextProductId()
    {
        return "prd" + (nextProductSeq++).ToString("00");
    }

    private string NextMaterialId()
    {
        return "mat" + (nextMaterialSeq++).ToString("00");
    }

    /// <summary>5 个启用分类 + 10 个产品 + 3 个服务 + 9 条耗材，资料库预设。</summary>
    private void SeedCategoriesAndProducts()
    {
        productCategories.Add(new ProductCategory { CategoryId = NextCategoryId(), Name = "灯箱", SortOrder = 1, IsActive = true });
        productCategories.Add(new ProductCategory { CategoryId = NextCategoryId(), Name = "写真", SortOrder = 2, IsActive = true });
        productCategories.Add(new ProductCategory { CategoryId = NextCategoryId(), Name = "H 架", SortOrder = 3, IsActive = true });
        productCategories.Add(new ProductCategory { CategoryId = NextCategoryId(), Name = "亚克力", SortOrder = 4, IsActive = true });
        productCategories.Add(new ProductCategory { CategoryId = NextCategoryId(), Name = "喷绘", SortOrder = 5, IsActive = true });

        // The five categories are picked up by list position, so inserting or reordering the
        // category Add calls above changes which category each product links to.
        var cLb = productCategories[0];
        var cWz = productCategories[1];
        var cHj = productCategories[2];
        var cAk = productCategories[3];
        var cPh = productCategories[4];
        // All ten catalogue products start with SalePriceFen 0. DateTime.Today carries only the
        // local date, with the time at midnight.
        products.Add(new Product { ProductId = NextProductId(), Name = "路牌灯箱", CategoryId = cLb.CategoryId, CategoryName = cLb.Name, Unit = "个", DefaultWidth = 3000, DefaultHeight = 1500, SalePriceFen = 0, SortOrder = 1, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "LED发光字", CategoryId = cWz.CategoryId, CategoryName = cWz.Name, Unit = "个", SalePriceFen = 0, SortOrder = 2, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "天花板灯箱", CategoryId = cHj.CategoryId, CategoryName = cHj.Name, Unit = "平方米", SalePriceFen = 0, SortOrder = 3, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "反写字", CategoryId = cAk.CategoryId, CategoryName = cAk.Name, Unit = "个", SalePriceFen = 0, SortOrder = 4, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "灯笼", CategoryId = cHj.CategoryId, CategoryName = cHj.Name, Unit = "套", DefaultWidth = 90, DefaultHeight = 54, SalePriceFen = 0, SortOrder = 5, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "不锈钢底座灯箱", CategoryId = cHj.CategoryId, CategoryName = cHj.Name, Unit = "平方米", SalePriceFen = 0, SortOrder = 6, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "车贴灯箱", CategoryId = cLb.CategoryId, CategoryName = cLb.Name, Unit = "平方米", SalePriceFen = 0, SortOrder = 7, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "冷光打印", CategoryId = cWz.CategoryId, CategoryName = cWz.Name, Unit = "个", SalePriceFen = 0, SortOrder = 8, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "写真喷画", CategoryId = cLb.CategoryId, CategoryName = cLb.Name, Unit = "平方米", SalePriceFen = 0, SortOrder = 9, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "喷绘", CategoryId = cPh.CategoryId, CategoryName = cPh.Name, Unit = "个", SalePriceFen = 0, SortOrder = 10, IsActive = true, CreatedAt = System.DateTime.Today });

        // 服务（Kind = service）
        products.Add(new Product { ProductId = NextProductId(), Name = "安装费", Kind = "service", Unit = "个", SalePriceFen = 20000, SortOrder = 100, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "配电", Kind = "service", Unit = "个", SalePriceFen = 5000, SortOrder = 101, IsActive = true, CreatedAt = System.DateTime.Today });
        products.Add(new Product { ProductId = NextProductId(), Name = "走线", Kind = "service", Unit = "米", SalePriceFen = 30000, SortOrder = 102, IsActive = true, CreatedAt = System.DateTime.Today });

        materials.Add(new Material { MaterialId = NextMaterialId(), Name = "3D膨胀片-80", SortOrder = 1, IsActive = true, CreatedAt = System.DateTime.Today });
        materials.Add(new Material { MaterialId = NextMaterialId(), Name = "3D膨胀片-120", SortOrder = 2, IsActive = true, CreatedAt = System.DateTime.Today });
        materials.Add(new Material { MaterialId = NextMaterialId(), Name = "G3灯箱", SortOrder = 3, IsActive = true, CreatedAt = System.DateTime.Today });
        materials.Add(new Material { MaterialId = NextMaterialId(), Name = "亚克力-透明", SortOrder = 4, IsActive = true, CreatedAt = System.DateTime.Today });
        materials.Add(new Material { MaterialId = NextMaterialId(), Name = "亚克力-乳白", SortOrder = 5, IsActive = true, CreatedAt = System.DateTime.Today });
        materials.Add(new Material { MaterialId = NextMaterialId(), Name = "KT板-1mm", SortOrder = 6, IsActive = true, CreatedAt = System.DateTime.Today });
        materials.Add(new Material { MaterialId = NextMaterialId(), Name = "KT板-5mm", SortOrder = 7, IsActive = true, CreatedAt = System.DateTime.Today });
        materials.Add(new Material { MaterialId = NextMaterialId(), Name = "瓦楞板", SortOrder = 8, IsActive = true, CreatedAt = System.DateTime.Today });
        materials.Add(new Material { MaterialId = NextMaterialId(), Name = "喷绘", SortOrder = 9, IsActive = true, CreatedAt = System.DateTime.Today });
        // Counts run only after every product has been added. With the links above, the first
        // category gets 3, the second 2, the third 3, and the fourth and fifth 1 each.
        foreach (var cat in productCategories)
        {
            cat.ProductCount = products.Count(p => p.CategoryId == cat.CategoryId);
        }
    }
}
