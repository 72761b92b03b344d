/*
 * Keeps the signed-in user's current store and its active products and materials, rebuilt from the
 * SelroNex service. A rebuild runs when that service reports a store change or the session
 * provider reports a session change. Each refresh pulls services from AttachBridge.Services and
 * re-subscribes to those events, which call ReloadAsync. Every run takes a new version number and
 * drops its results after any await if a newer run has started. Results are swapped in as new
 * lists and dictionaries, and handlers added through AddLoadedHandler hear when each load starts
 * and ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LordaFen;
using LordaFen.Services;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

internal sealed class StoreCatalogViewModel
{
    /// <summary>
    /// Incremented at the start of each refresh; a run whose captured number no longer matches has
    /// been superseded and returns without writing state.
    /// </summary>
    private int _latestLoadVersion;
    private bool _isAuthenticated;
    private bool _hasStore;
    private bool _isCheckingStore;
    private StoreInfo _currentStore;
    /// <summary>
    /// Exposed through GetLoadError; set when the store list cannot be fetched, or when stores
    /// exist but none is the current one.
    /// </summary>
    private bool _productsLoadFailed;
    /// <summary>
    /// Exposed through IsProductsEmpty; set only when a product fetch failed and no product names
    /// are held from an earlier load.
    /// </summary>
    private bool _requiresProductRecovery;
    private bool _requiresMaterialRecovery;
    /// <summary>
    /// Multicast delegate replaced only by the compare-and-swap loops in AddLoadedHandler and
    /// RemoveLoadedHandler.
    /// </summary>
    private Action _stateChanged;
    private ISelroNexService _selroNexService;
    private IDrareriaSessionProvider _sessionProvider;
    /// <summary>
    /// All four lookups use ordinal, case-sensitive keys, are replaced whole rather than mutated,
    /// and are passed to QuoteBindingResolver.
    /// </summary>
    private Dictionary<string, Product> _productsById = new Dictionary<string, Product>(StringComparer.Ordinal);
    private Dictionary<string, Product> _productsByName = new Dictionary<string, Product>(StringComparer.Ordinal);
    private Dictionary<string, Material> _materialsById = new Dictionary<string, Material>(StringComparer.Ordinal);
    private Dictionary<string, Material> _materialsByName = new Dictionary<string, Material>(StringComparer.Ordinal);
    private List<string> _productNames = new List<string>();
    private List<string> _materialNames = new List<string>();
    private IReadOnlyList<Product> _products = new List<Product>();
    private IReadOnlyList<Material> _materials = new List<Material>();

    /// <summary>
    /// If the bridge has no services yet, nothing is subscribed until ReloadAsync attaches them.
    /// </summary>
    public StoreCatalogViewModel()
    {
        var services = AttachBridge.Services;
        if (services != null)
        {
            AttachServices(services.SelroNex, services.Session);
        }
    }

    public bool IsSessionActive()
    {
        return _isAuthenticated;
    }

    private void SetSessionActive(bool value)
    {
        _isAuthenticated = value;
    }

    public bool HasStore 
    { 
        get => _hasStore; 
        private set => _hasStore = value; 
    }
    
    public bool IsLoading 
    { 
        get => _isCheckingStore; 
        private set => _isCheckingStore = value; 
    }
    
    public StoreInfo CurrentStore 
    { 
        get => _currentStore; 
        private set => _currentStore = value; 
    }

    public string GetCurrentStoreId()
    {
        return CurrentStore?.StoreId;
    }

    public List<string> GetProductNames()
    {
        return _productNames;
    }

    private void SetProductNames(List<string> value)
    {
        _productNames = value;
    }

    public List<string> GetMaterialNames()
    {
        return _materialNames;
    }

    private void SetMaterialNames(List<string> value)
    {
        _materialNames = value;
    }

    public IReadOnlyList<Product> GetActiveProducts()
    {
        return _products;
    }

    private void SetActiveProducts(IReadOnlyList<Product> value)
    {
        _products = value;
    }

    public IReadOnlyList<Material> GetActiveMaterials()
    {
        return _materials;
    }

    private void SetActiveMaterials(IReadOnlyList<Material> value)
    {
        _materials = value;
    }

    public bool GetLoadError()
    {
        return _productsLoadFailed;
    }

    private void SetLoadError(bool value)
    {
        _productsLoadFailed = value;
    }

    public bool IsProductsEmpty()
    {
        return _requiresProductRecovery;
    }

    private void SetProductsEmpty(bool value)
    {
        _requiresProductRecovery = value;
    }

    public bool IsMaterialsEmpty()
    {
        return _requiresMaterialRecovery;
    }

    private void SetMaterialsEmpty(bool value)
    {
        _requiresMaterialRecovery = value;
    }

    public void AddLoadedHandler(Action listener)
    {
        // 使用 Interlocked 确保线程安全
        Action currentListener = _stateChanged;
        // Combines against the delegate last seen and publishes only if the field still holds it.
        // If another thread swapped it in between, CompareExchange returns that newer delegate and
        // the combine is redone on it, so no registration is lost.
        Action expectedListener;
        do {
            expectedListener = currentListener;
            Action newListener = (Action)Delegate.Combine(expectedListener, listener);
            currentListener = Interlocked.CompareExchange(ref _stateChanged, newListener, expectedListener);
        } while (!ReferenceEquals(currentListener, expectedListener));
    }

    public void RemoveLoadedHandler(Action listener)
    {
        Action currentListener = _stateChanged;
        Action expectedListener;
        do {
            expectedListener = currentListener;
            // Delegate.Remove drops the last matching entry and yields null once the list is
            // empty, which NotifyStateChanged treats as having no listeners.
            Action newListener = (Action)Delegate.Remove(expectedListener, listener);
            currentListener = Interlocked.CompareExchange(ref _stateChanged, newListener, expectedListener);
        } while (!ReferenceEquals(currentListener, expectedListener));
    }

    /// <summary>
    /// A null argument leaves the existing subscription in place, and the same instance is skipped,
    /// so a handler is never attached twice to one service. A different instance is unsubscribed
    /// from the old one first.
    /// </summary>
    private void AttachServices(ISelroNexService selroNexService, IDrareriaSessionProvider sessionProvider)
    {
        if (selroNexService != null && !ReferenceEquals(_selroNexService, selroNexService))
        {
            if (_selroNexService != null)
            {
                _selroNexService.CurrentStoreChanged -= OnCurrentStoreChanged;
            }

            _selroNexService = selroNexService;
            _selroNexService.CurrentStoreChanged += OnCurrentStoreChanged;
        }

        if (sessionProvider != null && !ReferenceEquals(_sessionProvider, sessionProvider))
        {
            if (_sessionProvider != null)
            {
                _sessionProvider.SessionChanged -= OnSessionChanged;
            }

            _sessionProvider = sessionProvider;
            _sessionProvider.SessionChanged += OnSessionChanged;
        }
    }

    private void OnCurrentStoreChanged(string storeId)
    {
        // The task is discarded because ReloadAsync catches its own exceptions.
        _ = ReloadAsync();
    }

    private void OnSessionChanged(object sender, EventArgs e)
    {
        _ = ReloadAsync();
    }

    /// <summary>
    /// If a refresh throws, the loading flag is cleared and listeners are told, so the view is not
    /// stuck loading; other state keeps whatever the failed run had set.
    /// </summary>
    public async Task ReloadAsync()
    {
        try
        {
            await RefreshCoreAsync();
        }
        catch
        {
            IsLoading = false;
            NotifyStateChanged();
        }
    }

    private async Task RefreshCoreAsync()
    {
        // Example: run A takes version 1 and run B takes version 2. When A resumes after an await,
        // it sees 2 and returns, so only B's results are kept.
        int version = ++_latestLoadVersion;
        var services = AttachBridge.Services;
        var svc = services?.SelroNex;
        var session = services?.Session;
        AttachServices(svc, session);
        // The session is re-read on every refresh, so a sign-out clears the catalog in the branch
        // below.
        SetSessionActive(session != null && session.HasActiveSession);
        IsLoading = true;
        NotifyStateChanged();

        if (!IsSessionActive() || svc == null)
        {
            // A listener called just above can start a newer refresh synchronously, and that newer
            // run then owns the state.
            if (version != _latestLoadVersion)
            {
                return;
            }

            HasStore = false;
            CurrentStore = null;
            SetProductNames(new List<string>());
            SetMaterialNames(new List<string>());
            SetActiveProducts(new List<Product>());
            SetActiveMaterials(new List<Material>());
            _productsById = new Dictionary<string, Product>(StringComparer.Ordinal);
            _productsByName = new Dictionary<string, Product>(StringComparer.Ordinal);
            _materialsById = new Dictionary<string, Material>(StringComparer.Ordinal);
            _materialsByName = new Dictionary<string, Material>(StringComparer.Ordinal);
            SetLoadError(false);
            SetProductsEmpty(false);
            SetMaterialsEmpty(false);
            IsLoading = false;
            NotifyStateChanged();
            return;
        }

        // A failed store fetch is swallowed and leaves the list null, which is treated below as a
        // load error.
        List<StoreInfo> stores = null;
        try
        {
            stores = await svc.GetMyStoresAsync();
        }
        catch { }

        if (version != _latestLoadVersion) return;

        // The previous catalog is kept. The empty flags are raised only when no names are held,
        // for example when the very first load fails.
        if (stores == null)
        {
            SetLoadError(true);
            SetProductsEmpty(GetProductNames().Count == 0);
            SetMaterialsEmpty(GetMaterialNames().Count == 0);
            IsLoading = false;
            NotifyStateChanged();
            return;
        }

        SetLoadError(false);
        // The current store is the first entry whose relation type equals the API value of
        // StoreRelationType.Current.
        CurrentStore = stores.Find(store => store.RelationType == StoreRelationType.Current.ToApiValue());
        HasStore = CurrentStore != null;
        // Stores with none marked current count as an error, while an empty store list simply
        // means no store.
        if (!HasStore && stores.Count > 0)
        {
            SetLoadError(true);
        }

        if (!HasStore)
        {
            SetProductNames(new List<string>());
            SetMaterialNames(new List<string>());
            SetActiveProducts(new List<Product>());
            SetActiveMaterials(new List<Material>());
            _productsById = new Dictionary<string, Product>(StringComparer.Ordinal);
            _productsByName = new Dictionary<string, Product>(StringComparer.Ordinal);
            _materialsById = new Dictionary<string, Material>(StringComparer.Ordinal);
            _materialsByName = new Dictionary<string, Material>(StringComparer.Ordinal);
            SetProductsEmpty(false);
            SetMaterialsEmpty(false);
            IsLoading = false;
            NotifyStateChanged();
            return;
        }

        // Products and then materials are fetched in turn, each with its own swallowed failure and
        // version check. A null result keeps the previous list for that kind only.
        List<Product> products = null;
        List<Material> materials = null;
        try
        {
            products = await svc.GetProductsAsync();
        }
        catch { }

        if (version != _latestLoadVersion) return;

        try
        {
            materials = await svc.GetMaterialsAsync();
        }
        catch { }

        if (version != _latestLoadVersion) return;

        BuildProducts(products);
        BuildMaterials(materials);
        IsLoading = false;
        NotifyStateChanged();
    }

    /// <summary>
    /// Null rows mean the fetch failed: the existing products stay and the empty flag is raised
    /// only if no names are held. Otherwise only active, named products are kept, in source order.
    /// For a repeated name, the names list and name map keep the first product, and for a repeated
    /// id the id map keeps the last. Example: rows [A "Tea" id1, B "Tea" id2, inactive C] give
    /// names ["Tea"], products [A, B], name map Tea→A, and id map id1→A, id2→B.
    /// </summary>
    private void BuildProducts(List<Product> rows)
    {
        if (rows == null)
        {
            SetProductsEmpty(GetProductNames().Count == 0);
            return;
        }

        SetProductsEmpty(false);
        var list = new List<string>();
        var products = new List<Product>();
        var idMap = new Dictionary<string, Product>(StringComparer.Ordinal);
        var nameMap = new Dictionary<string, Product>(StringComparer.Ordinal);
        foreach (var product in rows)
        {
            if (product == null || !product.IsActive || string.IsNullOrWhiteSpace(product.Name))
            {
                continue;
            }

            products.Add(product);
            if (!nameMap.ContainsKey(product.Name))
            {
                nameMap[product.Name] = product;
                list.Add(product.Name);
            }
            if (!string.IsNullOrEmpty(product.ProductId))
            {
                idMap[product.ProductId] = product;
            }
        }

        SetProductNames(list);
        SetActiveProducts(products);
        _productsById = idMap;
        _productsByName = nameMap;
    }

    /// <summary>
    /// Applies the same null handling, filtering and duplicate rules as BuildProducts, keyed on
    /// MaterialId.
    /// </summary>
    private void BuildMaterials(List<Material> rows)
    {
        if (rows == null)
        {
            SetMaterialsEmpty(GetMaterialNames().Count == 0);
            return;
        }

        SetMaterialsEmpty(false);
        var list = new List<string>();
        var materials = new List<Material>();
        var idMap = new Dictionary<string, Material>(StringComparer.Ordinal);
        var nameMap = new Dictionary<string, Material>(StringComparer.Ordinal);
        foreach (var material in rows)
        {
            if (material == null || !material.IsActive || string.IsNullOrWhiteSpace(material.Name))
            {
                continue;
            }

            materials.Add(material);
            if (!nameMap.ContainsKey(material.Name))
            {
                nameMap[material.Name] = material;
                list.Add(material.Name);
            }
            if (!string.IsNullOrEmpty(material.MaterialId))
            {
                idMap[material.MaterialId] = material;
            }
        }

        SetMaterialNames(list);
        SetActiveMaterials(materials);
        _materialsById = idMap;
        _materialsByName = nameMap;
    }

    /// <summary>
    /// Wraps the quoted id, name and store in a snapshot and hands matching to QuoteBindingResolver
    /// with the product lookups and accessors. The boolean passed is false only when the empty flag
    /// is set and no product names are held. The current store id is passed alongside the quote's
    /// own store id.
    /// </summary>
    public QuoteLinkResult ResolveProductLink(string name, string id, string storeId)
    {
        var quote = new QuoteSnapshot
        {
            Id = id,
            Name = name,
            StoreId = storeId
        };
        return QuoteBindingResolver.Resolve(
            quote,
            _productsById,
            _productsByName,
            p => p.ProductId,
            p => p.Name,
            p => p.IsActive,
            !IsProductsEmpty() || GetProductNames().Count > 0,
            GetCurrentStoreId());
    }

    /// <summary>
    /// Mirrors ResolveProductLink with the material lookups, accessors and material empty flag.
    /// </summary>
    public QuoteLinkResult ResolveMaterialLink(string name, string id, string storeId)
    {
        var quote = new QuoteSnapshot
        {
            Id = id,
            Name = name,
            StoreId = storeId
        };
        return QuoteBindingResolver.Resolve(
            quote,
            _materialsById,
            _materialsByName,
            m => m.MaterialId,
            m => m.Name,
            m => m.IsActive,
            !IsMaterialsEmpty() || GetMaterialNames().Count > 0,
            GetCurrentStoreId());
    }

    /// <summary>
    /// The delegate is read once, so a concurrent removal cannot null it between the check and the
    /// call. A throwing listener is swallowed, and since a multicast call stops at the first
    /// exception, listeners after it are skipped.
    /// </summary>
    private void NotifyStateChanged()
    {
        Action handler = _stateChanged;
        if (handler == null)
        {
            return;
        }

        try
        {
            handler();
        }
        catch
        {
        }
    }
}
