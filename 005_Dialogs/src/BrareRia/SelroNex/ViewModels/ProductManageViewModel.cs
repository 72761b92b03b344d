/*
 * Backs the product management screen. It splits products into template and ready tabs, filters
 * them by category and by a debounced search string, and saves products or toggles whether they
 * are active through ISelroNexService. LoadCategoriesAsync rebuilds the category list with a
 * leading all-categories entry, restores the previous selection and then calls LoadListAsync.
 * Selection, tab and search changes all lead into LoadListAsync as well. Each list load takes a
 * new generation number from _listLoadToken, so only the newest response updates Products and the
 * loading flags. Failures are not thrown to callers; they go to the callback set through
 * SetStatusCallback, which does nothing until one is set.
 */
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 商品管理画面用 ViewModel。
    /// 商品を Template / Ready に分けて表示し、作成・編集・公開状態変更を
    /// ISelroNexService 経由で行う。
    /// </summary>
    internal sealed class ProductManageViewModel : BindableBase
    {
        private readonly ISelroNexService _service;
        private readonly DispatcherTimer _searchDebounceTimer;

        // 表示中のリスト世代を判別する単調増分トークン
        private int _listLoadToken;
        // カテゴリ初期化中の無意味な再読み込みを抑止するフラグ
        private bool _isInitializing;
        /// <summary>
        /// _isLoaded becomes true only after a list response is applied, and a tab switch resets
        /// it. This stops IsEmpty from reporting a tab whose list has not yet arrived. After a
        /// failed load it stays false.
        /// </summary>
        private bool _isLoaded;
        private ProductCategory? _selectedCategory;
        /// <summary>
        /// Error sink taking a message and a title. The default lambda discards both, so errors are
        /// silent until SetStatusCallback replaces it.
        /// </summary>
        private Action<string, string> OnError = (message, title) => { };

        public ProductManageViewModel(ISelroNexService service)
        {
            _service = service;

            ManageCategoriesCommand = new DelegateCommand(OnManageCategories);
            // The command parameter becomes SelectedKind directly, so it is expected to be
            // Product.KindTemplate or Product.KindReady. Any other string is stored as is and
            // passed to the service as the kind filter.
            SetKindCommand = new DelegateCommand<string>(v => SelectedKind = v);

            // DispatcherTimer raises Tick on the dispatcher of the thread that creates it, so
            // building this view model on the UI thread keeps the debounced reload on that thread.
            _searchDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _searchDebounceTimer.Tick += OnSearchDebounceTick;
        }

        /// <summary>
        /// Returns the current error callback, which is the do-nothing default until
        /// SetStatusCallback is called.
        /// </summary>
        internal Action<string, string> GetStatusCallback()
        {
            return OnError;
        }

        internal void SetStatusCallback(Action<string, string> callback)
        {
            OnError = callback;
        }

        // ===== プロパティ =====

        private ObservableCollection<ProductCategory> _categories = new ObservableCollection<ProductCategory>();

        /// <summary>先頭の「すべて」を含むカテゴリ一覧。</summary>
        public ObservableCollection<ProductCategory> Categories
        {
            get => _categories;
            set => _ = SetProperty(ref _categories, value);
        }

        /// <summary>選択中カテゴリ。</summary>
        public ProductCategory? SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // Reloads only on a real change, and not while LoadCategoriesAsync is swapping the
                // list, because that method issues its own single LoadListAsync afterwards.
                if (!SetProperty(ref _selectedCategory, value))
                    return;

                if (_isInitializing)
                    return;

                _ = LoadListAsync();
            }
        }

        private string _selectedKind = Product.KindTemplate;

        /// <summary>選択中タブ（TEMPLATE / READY）。</summary>
        public string SelectedKind
        {
            get => _selectedKind;
            set
            {
                if (!SetProperty(ref _selectedKind, value))
                    return;

                // A pending search tick is cancelled because the load below already reads the
                // current SearchText.
                _searchDebounceTimer.Stop();

                RaisePropertyChanged(nameof(IsTemplateSelected));
                RaisePropertyChanged(nameof(IsReadySelected));
                RaisePropertyChanged(nameof(EmptyText));

                // 切り替え時にカテゴリも必ずリセットする
                // 再読み込みは下で一度だけ行う（二重取得防止）
                var allCategory = Categories.FirstOrDefault(x => x.CategoryId == null);
                // The field is written directly rather than through SelectedCategory, so that
                // setter does not start a second load. Only the change notification is raised.
                if (allCategory != null && !ReferenceEquals(_selectedCategory, allCategory))
                {
                    _selectedCategory = allCategory;
                    RaisePropertyChanged(nameof(SelectedCategory));
                }

                // Clearing _isLoaded and Products makes IsLoading true and IsEmpty false until the
                // new tab's list arrives. This keeps the old tab's rows and a false empty message
                // off the screen.
                _isLoaded = false;
                Products = new ObservableCollection<Product>();
                _ = LoadListAsync();
            }
        }

        public bool IsTemplateSelected => SelectedKind == Product.KindTemplate;
        public bool IsReadySelected => SelectedKind == Product.KindReady;

        public DelegateCommand<string> SetKindCommand { get; }

        private ObservableCollection<Product> _products = new ObservableCollection<Product>();

        /// <summary>現在のタブ・カテゴリに対応する商品一覧。</summary>
        public ObservableCollection<Product> Products
        {
            get => _products;
            set
            {
                if (!SetProperty(ref _products, value))
                    return;

                // IsEmpty and IsLoading both read _products.Count, so a new collection must
                // re-raise them.
                RaisePropertyChanged(nameof(IsEmpty));
                RaisePropertyChanged(nameof(IsLoading));

            }
        }

        /// <summary>
        /// Starts true so the first render shows loading rather than empty. IsLoading is only true
        /// while no rows are shown. Reloading with 5 rows on screen keeps those rows and shows no
        /// loading state, while a tab switch empties Products first and so does show it.
        /// </summary>
        private bool _isLoading = true;

        /// <summary>
        /// 商品一覧の読み込み中。リスト到着まで true のままとし、
        /// 「該当データがありません」の誤表示を防ぐ。
        /// </summary>
        public bool IsLoading => _isLoading && _products.Count == 0;

        /// <summary>
        /// 表示対象が空。
        /// 読み込み中は「データなし」を出さない
        /// （フィルタ結果が 0 件の時に一瞬の「該当データなし」が出る誤表示を防ぐ）。
        /// </summary>
        public bool IsEmpty => _isLoaded && !_isLoading && _products.Count == 0;

        /// <summary>空表示の文言。タブに応じて出し分ける。</summary>
        public string EmptyText
        {
            get
            {
                // A non-blank search takes priority over the tab text, since zero results then
                // mean no match rather than no data.
                if (!string.IsNullOrWhiteSpace(SearchText))
                    return "該当する項目がありません。";

                return SelectedKind == Product.KindReady
                    ? "申込み可能な項目がありません。"
                    : "登録されたテンプレートがありません。\n「項目 追加」ボタンから新規登録してください。";
            }
        }

        private string? _searchText;

        /// <summary>検索文字列（入力ごとに 300ms デバウンスして反映）。</summary>
        public string? SearchText
        {
            get => _searchText;
            set
            {
                if (!SetProperty(ref _searchText, value))
                    return;

                RaisePropertyChanged(nameof(EmptyText));

                // 入力ごとに即時取得するとリクエストが打ち放題になり、
                // 応答順の食い違いで表示がチラつくため、デバウンスする
                _searchDebounceTimer.Stop();
                // Stopping and then starting restarts the 300 ms interval. Typing three characters
                // quickly yields one load 300 ms after the last key instead of three loads.
                _searchDebounceTimer.Start();
            }
        }

        private Product? _selectedProduct;

        /// <summary>一覧で選択中の商品。</summary>
        public Product? SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                if (!SetProperty(ref _selectedProduct, value))
                    return;
            }
        }

        // =====================================================
        // コマンド
        // =====================================================

        /// <summary>カテゴリ管理ダイアログを開くコマンド。</summary>
        public DelegateCommand ManageCategoriesCommand { get; }

        /// <summary>カテゴリ管理ダイアログを開き、閉じた後にカテゴリを再読み込みする。</summary>
        private void OnManageCategories()
        {
            // ShowDialog blocks until the dialog closes and its result is ignored. Categories are
            // reloaded afterwards whatever the dialog returned.
            Window dialog = new global::Dialogs.CategoryManagerDialog(_service)
            {
                Owner = Application.Current.MainWindow
            };
            _ = dialog.ShowDialog();

            _ = LoadCategoriesAsync();
        }

        // =====================================================
        // データ読み込み
        // =====================================================

        /// <summary>
        /// カテゴリ一覧を取得し「すべて」を先頭に足して Categories に反映する。
        /// その後商品一覧を再読み込みする。
        /// </summary>
        public async Task LoadCategoriesAsync()
        {
            try
            {
                // A null result from the service is treated as an empty list, leaving only the
                // all-categories entry.
                List<ProductCategory> categories = await _service.GetProductCategoriesAsync() ?? new List<ProductCategory>();

                // 先頭に「すべて」を足す（件数は全カテゴリ合計）
                var allCategory = new ProductCategory
                {
                    CategoryId = null,
                    Name = "すべて",
                    SortOrder = 0,
                    ProductCount = categories.Sum(x => x.ProductCount)
                };

                // The synthetic entry with a null CategoryId always comes first and carries the
                // sum of all counts. For example, categories with 3 and 5 products give it 8.
                var list = new List<ProductCategory> { allCategory };
                list.AddRange(categories);

                // The previous selection is matched by CategoryId because the list holds new
                // objects. If that category is gone, or nothing or the all entry was selected, the
                // all entry is chosen.
                string? currentCategoryId = SelectedCategory?.CategoryId;

                ProductCategory selected = allCategory;
                if(!string.IsNullOrEmpty(currentCategoryId))
                    selected = list.FirstOrDefault(x => x.CategoryId == currentCategoryId) ?? allCategory;

                try
                {
                    // The flag keeps the SelectedCategory setter from loading mid-update. finally
                    // clears it even if an assignment throws; otherwise later selections would
                    // never reload.
                    _isInitializing = true;

                    Categories = new ObservableCollection<ProductCategory>(list);
                    SelectedCategory = selected;
                }
                finally
                {
                    _isInitializing = false;
                }

                // Runs one load for the rebuilt categories. LoadListAsync reports its own errors,
                // so the catch below mainly covers fetching categories.
                await LoadListAsync();
            }
            catch (Exception ex)
            {
                OnError("カテゴリの読み込みに失敗しました: " + ex.Message, "");
            }
        }

        /// <summary>
        /// 商品一覧を取得し Products に反映する。
        /// 検索文字列は SearchText（空白ならなし）、
        /// カテゴリは SelectedCategory から決定する（「すべて」=カテゴリ指定なし）。
        /// </summary>
        /// <remarks>
        /// 古い世代の応答は破棄する。
        /// </remarks>
        private async Task LoadListAsync()
        {
            // Each call gets a new generation. A slower earlier call that finishes later sees a
            // different token, so it neither replaces Products nor clears the loading state set by
            // the newer call.
            int generation = ++_listLoadToken;
            _isLoading = true;

            RaisePropertyChanged(nameof(IsLoading));
            RaisePropertyChanged(nameof(IsEmpty));

            try
            {
                // The all entry has a null CategoryId and so requests no category filter. The
                // keyword is trimmed, so "  abc " becomes "abc", and whitespace-only text becomes
                // null.
                string? categoryId = SelectedCategory?.CategoryId;

                // 空白のみの検索文字列は検索しない扱いに倒す
                string? keyword = string.IsNullOrWhiteSpace(SearchText)
                    ? null
                    : SearchText.Trim();

                List<Product> products = await _service.GetProductsAsync(keyword, categoryId, null, SelectedKind);

                // 世代が進んでいたら応答を捨てる
                if (generation != _listLoadToken)
                {
                    return;
                }

                // A null product list from the service is shown as an empty list.
                Products = new ObservableCollection<Product>(products ?? new List<Product>());

                _isLoaded = true; // リストが来た時だけ true に（読み込み中の false と区別）
                RaisePropertyChanged(nameof(IsEmpty));

            }
            catch (Exception ex)
            {
                // A failure from a superseded request is dropped silently, so no error is reported
                // for a list that is no longer on screen.
                if (generation != _listLoadToken)
                {
                    return;
                }

                OnError("商品一覧の読み込みに失敗しました: " + ex.Message, "");
            }
            finally
            {
                // Only the newest generation ends the loading state. finally still runs for stale
                // calls after their early returns, so the check is repeated here.
                if (generation == _listLoadToken)
                {
                    _isLoading = false;

                    RaisePropertyChanged(nameof(IsLoading));
                    RaisePropertyChanged(nameof(IsEmpty));
                }
            }
        }

        // =====================================================
        // 行操作
        // =====================================================

        /// <summary>
        /// 公開状態を切り替える。失敗したら表示を元に戻してメッセージ送信。
        /// </summary>
        public async Task SetProductActiveAsync(Product product, bool isActive)
        {
            // Products with no ProductId are ignored, since SaveProductAsync treats those as not
            // yet created.
            if (product == null || string.IsNullOrEmpty(product.ProductId))
                return;

            try
            {
                if (product.IsActive == isActive)
                    return;

                // The flag is set optimistically before the call. On failure it is set back to
                // !isActive, which is the earlier value because equal values already returned
                // above.
                product.IsActive = isActive;
                await _service.UpdateProductAsync(product);
            }
            catch (Exception ex)
            {
                product.IsActive = !isActive;
                OnError("公開状態の変更に失敗しました: " + ex.Message, "");
            }
        }

        /// <summary>
        /// 商品の作成・更新を行う。
        /// ProductId が空なら新規作成（SortOrder は現在件数+1、ProductId は API 採番任せ）、
        /// それ以外は更新。完了後にカテゴリと一覧を再読み込みする。
        /// </summary>
        public async Task SaveProductAsync(Product product)
        {
            // A product with a blank Name is ignored and no error is reported.
            if (product == null || string.IsNullOrWhiteSpace(product.Name))
                return;

            try
            {
                if (string.IsNullOrEmpty(product.ProductId))
                {
                    // 新規作成: 末尾に追加（ProductId は API 採番）
                    product.SortOrder = Products.Count + 1;
                    // SortOrder is the count of rows currently shown plus one, so 4 visible rows
                    // give 5. That count reflects the active tab, category and search filter.
                    await _service.CreateProductAsync(product);
                }
                else
                {
                    await _service.UpdateProductAsync(product);
                }

                // Reloading categories refreshes the counts and then the list. LoadCategoriesAsync
                // catches its own errors, so a failed reload does not reach the catch below. If
                // the saved product belongs to the other tab, the switch that follows starts one
                // more load for that tab.
                await LoadCategoriesAsync();

                // 保存した商品のタブへ切り替える
                if (product.Kind != SelectedKind)
                    SelectedKind = product.Kind;
            }
            catch (Exception ex)
            {
                OnError("項目の保存に失敗しました: " + ex.Message, "");
            }
        }

        /// <summary>検索入力のデバウンス満了時に一覧を再読み込みする。</summary>
        private void OnSearchDebounceTick(object? sender, EventArgs e)
        {
            // A DispatcherTimer repeats until stopped, so it is stopped first and each burst of
            // typing causes a single reload.
            _searchDebounceTimer.Stop();
            _ = LoadListAsync();
        }
    }
}
