using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// Generic “dictionary table” view model — add / edit / delete / drag-sort —
    /// reused by the customer-tag and payment-method manager panels. <see cref="Kind"/>
    /// decides which category the panel lists.
    /// </summary>
    internal sealed class DictTableViewModel : BindableBase
    {
        private readonly ISelroNexService _service;

        /// <summary>Error sink: receives a message and a caption. Defaults to a no-op
        /// and can be replaced by the host through <see cref="SetErrorHandler"/>.</summary>
        private System.Action<string, string> _showback = (t, c) => { };

        /// <summary>Tag↔Method switch: both tables carry the identical
        /// SortOrder/IsActive contract, so only this kind, the service calls, and the
        /// copy differ.</summary>
        private readonly TableKind _kind;

        /// <summary>Backing collection, kept as a field so the public accessor is a plain
        /// read-only property.</summary>
        private readonly ObservableCollection<object> _items = new ObservableCollection<object>();

        /// <summary>
        /// Method is 0, so default(TableKind) is Method. Every per-kind property treats any value
        /// other than Tag as Method.
        /// </summary>
        internal enum TableKind
        {
            Tag = 1,
            Method = 0
        }

        public TableKind Kind
        {
            get { return _kind; }
        }

        /// <summary>
        /// True while the load is still in flight. The host binds this to swap the
        /// list area from the empty state to a loading indicator; it clears in the
        /// <c>finally</c> of <see cref="LoadItemsAsync"/>.
        /// </summary>
        private bool _isLoading = true;

        /// <summary>
        /// True once <see cref="LoadItemsAsync"/> has finished for real (even if it landed
        /// on zero items). Diverges from "empty" so a temporarily-empty list never
        /// flashes the empty state — the host binds the empty hint to this.
        /// </summary>
        private bool _isLoaded;

        // ── Per-kind palette ──
        // Two fixed palettes, exposed as read-only data. Identity is the raw hex.
        public static readonly List<PaletteColor> customerPalette = new List<PaletteColor>
        {
            new PaletteColor { Hex = "#D05A30", Name = "暖橘" },
            new PaletteColor { Hex = "#5E81AC", Name = "时代蓝" },
            new PaletteColor { Hex = "#1FA55C", Name = "薄荷绿" },
            new PaletteColor { Hex = "#9B59B6", Name = "葡萄紫" },
            new PaletteColor { Hex = "#D4A017", Name = "金红" },
            new PaletteColor { Hex = "#C4707D", Name = "芋砂玫红" },
            new PaletteColor { Hex = "#2A8B9F", Name = "深海青" },
            new PaletteColor { Hex = "#7A8579", Name = "墨石灰" },
        };

        public static readonly List<PaletteColor> paymentPalette = new List<PaletteColor>
        {
            new PaletteColor { Hex = "#07C160", Name = "微信绿" },
            new PaletteColor { Hex = "#1677FF", Name = "支付宝蓝" },
            new PaletteColor { Hex = "#E6162D", Name = "银联红" },
            new PaletteColor { Hex = "#FBAD39", Name = "芋砂玫红" },
            new PaletteColor { Hex = "#D05A30", Name = "暖橘" },
            new PaletteColor { Hex = "#9B59B6", Name = "葡萄紫" },
            new PaletteColor { Hex = "#2A8B9F", Name = "深海青" },
            new PaletteColor { Hex = "#7A8579", Name = "墨石灰" },
        };

        public DictTableViewModel(ISelroNexService service, TableKind kind)
        {
            _service = service;
            _kind = kind;
            // Items is a readonly field, so this one subscription covers the collection for the
            // life of the view model.
            Items.CollectionChanged += OnItemsChanged;
        }

        internal System.Action<string, string> GetErrorHandler()
        {
            return _showback;
        }

        internal void SetErrorHandler(System.Action<string, string> handler)
        {
            // The handler must be non-null, because every catch calls _showback.Invoke without a
            // check.
            _showback = handler;
        }

        // ── Kind-driven copy & per-kind palette ──────────

        /// <summary>Popover title — "顾客标签" for the Tag kind, "支付方式" for the
        /// Method kind.</summary>
        public string Title
        {
            get { return _kind == TableKind.Tag ? "顾客标签" : "支付方式"; }
        }

        /// <summary>Whether this kind's template carries a third trailing column.
        /// Only the Tag kind sets this; the Method kind renders a two-column body.</summary>
        public bool ShowSpecialColumn
        {
            get { return _kind == TableKind.Tag; }
        }

        /// <summary>The kind's singular noun (标签 / 支付方式), used to build the
        /// per-kind add-button text.</summary>
        public string ItemNoun
        {
            get { return _kind == TableKind.Tag ? "标签" : "支付方式"; }
        }

        /// <summary>Footer add button text for this kind.</summary>
        public string AddButtonText
        {
            get { return "+  添加" + ItemNoun; }
        }

        /// <summary>Empty-state sub-copy, naming the kind's table.</summary>
        public string EmptyText
        {
            get { return _kind == TableKind.Tag ? "点击标题栏 + 创建第一个标签" : "点击标题栏 + 定义顾客的第一种支付方式"; }
        }

        /// <summary>The in-memory rows. Read-only.</summary>
        public ObservableCollection<object> Items
        {
            get { return _items; }
        }

        /// <summary>True while loading with nothing to show yet. The host shows the
        /// loading indicator instead of the empty state regardless of <c>Items</c>.</summary>
        public bool IsLoading
        {
            // False whenever rows are present, so a reload after save or sort keeps showing the
            // old rows instead of the indicator.
            get { return _isLoading && Items.Count == 0; }
        }

        /// <summary>
        /// True only once a real load finished onto zero items.
        /// Keyed off <see cref="_isLoaded"/> rather than a bare <c>Count == 0</c> so
        /// the empty state never flashes during the initial/zero transition.
        /// </summary>
        public bool IsEmpty
        {
            get { return _isLoaded && !_isLoading && Items.Count == 0; }
        }

        /// <summary>Drag handles are suppressed on zero/one item (nothing to reorder).</summary>
        public bool CanSort
        {
            get { return Items.Count > 1; }
        }

        /// <summary>
        /// Footer count. Empty string when the table has no rows.
        /// </summary>
        public string CountText
        {
            // With 3 rows this gives "共 3 项". It updates through OnItemsChanged.
            get { return Items.Count == 0 ? string.Empty : "共 " + Items.Count + " 项"; }
        }

        /// <summary>
        /// Per-kind palette exposed to the host, selected off <see cref="TableKind"/>.
        /// </summary>
        public List<PaletteColor> Palette
        {
            // Returns the shared static list itself, so a change to it reaches every instance of
            // the same kind.
            get { return _kind == TableKind.Tag ? customerPalette : paymentPalette; }
        }

        /// <summary>
        /// Search over the already-loaded rows only — no extra query. Returns the
        /// names of the matching rows, skipping blank names.
        /// </summary>
        public IEnumerable<string> SearchItemNames(object filter)
        {
            // GetItemName returns null for objects of other types. Such rows can reach
            // MatchesFilter but are dropped by the blank-name filter.
            return Items.Where(i => SelroNexHost.MatchesFilter(GetItemName(i), filter))
                .Select(GetItemName)
                .Where(n => !string.IsNullOrWhiteSpace(n));
        }

        /// <summary>
        /// Fetch the kind's list, normalize <c>SortOrder</c> to strict 1..N, and
        /// replace the backing collection.
        /// </summary>
        public async Task LoadItemsAsync()
        {
            // Raised before the first await so the binding sees the loading state while the fetch
            // is pending.
            _isLoading = true;
            RaiseListStateChanged();
            try
            {
                var sorted = new List<object>();
                if (_kind == TableKind.Tag)
                {
                    var tags = await _service.GetCustomerTagsAsync() ?? new List<CustomerTag>();
                    foreach (var t in tags.OrderBy(t => t.SortOrder)) sorted.Add(t);
                }
                else
                {
                    var methods = await _service.GetPaymentMethodsAsync(true)
                        ?? new List<PaymentMethod>();
                    foreach (var m in methods.OrderBy(m => m.SortOrder)) sorted.Add(m);
                }

                // Clear raises CollectionChanged while _isLoading is still true, so a reload never
                // shows the empty state between Clear and the first Add.
                Items.Clear();
                for (int i = 0; i < sorted.Count; i++)
                {
                    var entry = sorted[i];
                    // Renumbers in memory only and writes nothing back. Persisted orders 3, 7, 7,
                    // 12 become 1, 2, 3, 4, and the two 7s keep their fetch order because OrderBy
                    // is stable.
                    SetSortOrder(entry, i + 1); // strict 1..N: no stale persisted gaps
                    Items.Add(entry);
                }
                // Set only on success, so a failed first load leaves IsEmpty false rather than
                // claiming an empty table.
                _isLoaded = true;
            }
            catch (Exception ex)
            {
                // The error is reported and swallowed. Awaiting callers continue and return as if
                // the reload had completed.
                _showback.Invoke("加载失败：" + ex.Message, "错误");
            }
            finally
            {
                // Runs even after an exception, so the loading indicator can never stay on.
                _isLoading = false;
                RaiseListStateChanged();
            }
        }

        /// <summary>
        /// Delete a customer tag and reload the list. Other items are refused.
        /// </summary>
        public async Task<bool> DeleteItemAsync(object item)
        {
            var tag = item as CustomerTag;
            // Payment methods and tags without an id are refused with false and no service call.
            if (tag == null || string.IsNullOrEmpty(tag.TagId)) return false;

            try
            {
                await _service.DeleteCustomerTagAsync(tag.TagId);
                // The reload renumbers the remaining tags to 1..N. Deleting the second of 1, 2, 3
                // leaves 1, 2.
                await LoadItemsAsync();
                return true;
            }
            catch (Exception ex)
            {
                _showback.Invoke("删除失败：" + ex.Message, "错误");
                return false;
            }
        }

        /// <summary>
        /// Insert a new row or persist an edit for this VM's kind. A new row (no id
        /// yet) is placed at the end of the current order.
        /// </summary>
        public async Task<bool> SaveItemAsync(object item)
        {
            // A null item or an item of the wrong kind returns false before any write or reload.
            if (item == null) return false;

            try
            {
                if (_kind == TableKind.Tag)
                {
                    var tag = item as CustomerTag;
                    if (tag == null) return false;
                    if (string.IsNullOrEmpty(tag.TagId))
                        tag.SortOrder = Items.Count + 1;
                    await _service.UpsertCustomerTagAsync(tag);
                }
                else
                {
                    var method = item as PaymentMethod;
                    if (method == null) return false;
                    if (string.IsNullOrEmpty(method.MethodId))
                        method.SortOrder = Items.Count + 1;
                    await _service.UpsertPaymentMethodAsync(method);
                }
                await LoadItemsAsync();
                return true;
            }
            catch (Exception ex)
            {
                _showback.Invoke("保存失败：" + ex.Message, "错误");
                return false;
            }
        }

        /// <summary>
        /// Persist an edited <c>IsActive</c> with an in-place row flip — no list
        /// reload. On a failed write the flag is flipped back and the error reported.
        /// </summary>
        public async Task SetItemActiveAsync(object item, bool isActive)
        {
            // Skips the write when the flag already matches. For an object that is neither a tag
            // nor a method, GetIsActive reports true, so a request for true returns here.
            if (item == null || GetIsActive(item) == isActive) return;
            // The row flips before the await so the toggle reacts at once. Because of the early
            // return above, !isActive in the catch is always the prior value, so the rollback
            // restores exactly what was shown.
            SetIsActive(item, isActive);
            try
            {
                var tag = item as CustomerTag;
                if (tag != null)
                {
                    await _service.SetCustomerTagActiveAsync(tag.TagId, isActive);
                }
                else
                {
                    var method = item as PaymentMethod;
                    // Neither a tag nor a method: SetIsActive changed nothing, so returning leaves
                    // no state to undo.
                    if (method == null) return;
                    await _service.SetPaymentMethodActiveAsync(method.MethodId, isActive);
                }
            }
            catch (Exception ex)
            {
                SetIsActive(item, !isActive);
                _showback.Invoke("更新失败：" + ex.Message, "错误");
            }
        }

        /// <summary>
        /// Persist a drag-sort: write the full ordered set as unique 1..N, then
        /// reload to re-normalize.
        /// </summary>
        public async Task<bool> SortItemsAsync(IList<object> orderedItems)
        {
            // A null or empty list is refused with no service call and no reload.
            if (orderedItems == null || orderedItems.Count == 0) return false;

            try
            {
                if (_kind == TableKind.Tag)
                {
                    // OfType drops nulls and rows of the other kind, and the index counts only the
                    // rows kept. Mixed input [tagA, methodX, tagB] sends (A, 1), (B, 2).
                    var order = orderedItems.OfType<CustomerTag>()
                        .Select((t, i) => (id: t.TagId, sortOrder: i + 1)).ToList();
                    await _service.SortCustomerTagsAsync(order);
                }
                else
                {
                    var order = orderedItems.OfType<PaymentMethod>()
                        .Select((m, i) => (id: m.MethodId, sortOrder: i + 1)).ToList();
                    await _service.SortPaymentMethodsAsync(order);
                }
                // The reload replaces every row with fetched data renumbered 1..N.
                await LoadItemsAsync();
                return true;
            }
            catch (Exception ex)
            {
                _showback.Invoke("排序保存失败：" + ex.Message + "；已恢复", "排序错误");
                return false;
            }
        }

        // ── Internals ──────────

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // These three read Items.Count. IsLoading also reads it but is raised through
            // RaiseListStateChanged at the start and end of each load.
            RaisePropertyChanged(nameof(CountText));
            RaisePropertyChanged(nameof(IsEmpty));
            RaisePropertyChanged(nameof(CanSort));
        }

        private void RaiseListStateChanged()
        {
            RaisePropertyChanged(nameof(IsLoading));
            RaisePropertyChanged(nameof(IsEmpty));
        }

        private static string GetItemName(object item)
        {
            if (item is CustomerTag tag) return tag.Name;
            if (item is PaymentMethod m) return m.Name;
            return null;
        }

        private static int GetSortOrder(object item)
        {
            if (item is CustomerTag tag) return tag.SortOrder;
            if (item is PaymentMethod m) return m.SortOrder;
            return 0;
        }

        private static void SetSortOrder(object item, int value)
        {
            if (item is CustomerTag tag) tag.SortOrder = value;
            else if (item is PaymentMethod m) m.SortOrder = value;
        }

        private static bool GetIsActive(object item)
        {
            if (item is CustomerTag tag) return tag.IsActive;
            if (item is PaymentMethod m) return m.IsActive;
            return true;
        }

        private static void SetIsActive(object item, bool value)
        {
            if (item is CustomerTag tag) tag.IsActive = value;
            else if (item is PaymentMethod m) m.IsActive = value;
        }

        /// <summary>
        /// One fixed palette entry: the literal <c>#XXXXXX</c> hex and a human
        /// display name. Plain data. Identity is the hex.
        /// </summary>
        public sealed class PaletteColor
        {
            public string Hex { get; set; }
            public string Name { get; set; }
        }
    }
}
