/*
 * Shows the product categories fetched from a service and lets the user add, rename and delete
 * them in an overlay panel, and reorder them by dragging. Categories load once, on Loaded. Add,
 * rename and delete go to the service at once, but a drag move only sets _orderDirty; the new
 * order is pushed to the service when the dialog is submitted or closed. A shared _busy flag keeps
 * service calls from overlapping, and a submit asked for while busy is stored in _submitPending
 * and replayed by EndBusy once the running call ends. Closing is intercepted so that an open panel
 * is dismissed first and unsaved order changes are saved before the window goes away.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrareriaShared.UI;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using MaterialDesignThemes.Wpf;

namespace Dialogs
{
    internal sealed partial class CategoryManagerDialog : SelroNexDialogBase
    {
        /// <summary>
        /// Bindable row for one category; only Name goes through SetProperty, the other properties
        /// are plain auto-properties.
        /// </summary>
        internal sealed class CategoryItem : ObservableObject
        {
            private string _name;

            public string CategoryId { get; set; }

            public string Name
            {
                get { return _name; }
                set { SetProperty(ref _name, value, "Name"); }
            }

            public int SortOrder { get; set; }

            public bool IsActive { get; set; }

            public int ProductCount { get; set; }

            /// <summary>
            /// Empty when ProductCount is zero or less, so the label is blank for unused
            /// categories; with ProductCount 3 the number 3 is placed inside the text.
            /// </summary>
            public string ProductCountText
            {
                get
                {
                    return ProductCount > 0
                        ? "йқһиЎЁзӨәе•Ҷе“Ғ " + ProductCount + " д»¶"
                        : string.Empty;
                }
            }

            /// <summary>
            /// Copies the service category's fields into a new row; category must not be null.
            /// </summary>
            public static CategoryItem FromCategory(ProductCategory category)
            {
                return new CategoryItem
                {
                    CategoryId = category.CategoryId,
                    Name = category.Name,
                    SortOrder = category.SortOrder,
                    IsActive = category.IsActive,
                    ProductCount = category.ProductCount
                };
            }
        }

        private readonly ISelroNexService _selroNexService;
        private readonly ObservableCollection<CategoryItem> _items;
        /// <summary>
        /// Row being edited in the editor panel; null puts the panel in create mode.
        /// </summary>
        private CategoryItem _editTarget;
        /// <summary>
        /// Row waiting for delete confirmation; cleared when a delete is blocked or succeeds, so
        /// the confirm button then does nothing.
        /// </summary>
        private CategoryItem _deleteTarget;
        /// <summary>
        /// Set before the first await so a repeated Loaded event does not fetch again; it stays set
        /// even when the load fails.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// True after a drag move until SaveSortOrdersAsync stores the new positions.
        /// </summary>
        private bool _orderDirty;
        /// <summary>
        /// Blocks editor, delete and submit actions while a service call is in flight.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Lets OnClosing pass through once HandleSubmitAsync has finished.
        /// </summary>
        private bool _closeConfirmed;
        /// <summary>
        /// Records a submit asked for while busy, for EndBusy to replay.
        /// </summary>
        private bool _submitPending;
        /// <summary>
        /// Keeps the load-error text in the empty panel from being overwritten by UpdateEmptyState.
        /// </summary>
        private bool _loadFailed;

        /// <summary>
        /// The list is bound to the empty collection here; rows arrive later through Loaded.
        /// </summary>
        internal CategoryManagerDialog(ISelroNexService selroNexService)
        {
            InitializeComponent();

            _selroNexService = selroNexService;
            _items = new ObservableCollection<CategoryItem>();

            categoryList.ItemsSource = _items;
            Loaded += CategoryDialog_Loaded;
        }

        /// <summary>
        /// Replaces the rows with the service's list; a null result is treated as no categories. On
        /// an exception it fills the empty panel with error text and returns before
        /// UpdateEmptyState.
        /// </summary>
        private async Task ReloadAsync()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            try
            {
                var categories = await _selroNexService.GetProductCategoriesAsync();
                _items.Clear();

                if (categories != null)
                {
                    foreach (var category in categories)
                    {
                        _items.Add(CategoryItem.FromCategory(category));
                    }
                }

                // Sort orders from the service become the baseline that drag moves are compared
                // against.
                _orderDirty = false;
            }
            catch
            {
                _loadFailed = true;
                loadingPanel.Visibility = Visibility.Collapsed;
                loadErrorTitle.Text = "еҲҶйЎһжё…е–®ијүе…ҘеӨұж•—";
                loadErrorDetail.Text = "и«ӢзўәиӘҚзҪ‘и·ҜжҲ–й җиЁӯзҙўеј• restart еҫҢеҶҚйҮҚж–°й–Ӣе•ҹпјҢйҒҝе…ҚеңЁжңӘзўәиӘҚиіҮж–ҷжҷӮиӘӨеҲӘеҲҶйЎһгҖӮ";
                emptyPanel.Visibility = Visibility.Visible;
                return;
            }

            UpdateEmptyState();
        }

        private async void CategoryDialog_Loaded(object sender, RoutedEventArgs e)
        {
            await ReloadAsync();
        }

        /// <summary>
        /// Hides the loading panel and shows the empty panel only when there are no rows; with 4
        /// rows the count text includes 4. The empty-list wording is set only when the load did not
        /// fail.
        /// </summary>
        private void UpdateEmptyState()
        {
            loadingPanel.Visibility = Visibility.Collapsed;
            if (!_loadFailed)
            {
                loadErrorTitle.Text = "зӣ®еүҚжІ’жңүдёҠжһ¶зҡ„е•Ҷе“ҒеҲҶйЎһ";
                loadErrorDetail.Text = "ијёе…ҘеҗҚзЁұеҫҢеҸҜеҠ е…ҘеӨ–еҸ°пјҢе•Ҷе“ҒеӣҫеҚЎй«ҳзҙҡжЁЎејҸжңғйЎҜзӨәйҖҷдәӣеҲҶйЎһ";
            }

            bool isEmpty = _items.Count == 0;
            emptyPanel.Visibility = isEmpty
                ? Visibility.Visible
                : Visibility.Collapsed;
            countText.Text = isEmpty
                ? string.Empty
                : "е…ұ " + _items.Count + " зӯҶеүҚеҸ°еҲҶйЎһ";
        }

        private void NewCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            OpenEditor(null);
        }

        private void EditRenameButton_Click(object sender, RoutedEventArgs e)
        {
            OpenEditor((sender as FrameworkElement)?.Tag as CategoryItem);
        }

        /// <summary>
        /// A null item means create mode. Fills the title, button text and name box, clears any
        /// earlier error, then shows the editor. Ignored while busy.
        /// </summary>
        private void OpenEditor(CategoryItem item)
        {
            if (_busy)
            {
                return;
            }

            _editTarget = item;
            editorTitle.Text = item == null
                ? ResourceStrings.fqv(-1226120024)
                : "з·ЁијҜеҲҶйЎһ";
            saveButton.Content = item == null
                ? ResourceStrings.fqv(-1226119986)
                : ResourceStrings.fqv(-1226119975);
            nameBox.Text = item?.Name ?? string.Empty;
            SetPanelMessage(null);
            ShowPanel(editorPanel);
        }

        private async void PanelSaveButton_Click(object sender, RoutedEventArgs e)
        {
            await SaveCategoryAsync();
        }

        /// <summary>
        /// Checks the trimmed name first: not empty, at most 32 characters, and not equal
        /// (case-sensitive) to another row's name. Rows are compared by reference, so saving a row
        /// under its own name passes. It then creates or updates the category on the service and
        /// changes the local list only after the call returns.
        /// </summary>
        private async Task SaveCategoryAsync()
        {
            if (_busy)
            {
                return;
            }

            // Kept in a local so the rest of the method works on the row that was being edited
            // when Save was pressed.
            CategoryItem target = _editTarget;
            string name = (nameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                SetPanelMessage("еҲҶйЎһеҗҚзЁұдёҚиғҪзӮәз©әзҷҪгҖӮ");
                return;
            }

            if (name.Length > 32)
            {
                SetPanelMessage("еҲҶйЎһеҗҚзЁұдёҚиғҪи¶…йҒҺ " + 32 + " еҖӢеӯ—е…ғгҖӮ");
                return;
            }

            if (_items.Any(delegate(CategoryItem item) { return item != target && item.Name == name; }))
            {
                SetPanelMessage("еҗҢеҗҚеҲҶйЎһе·ІеӯҳеңЁгҖӮ");
                return;
            }

            _busy = true;
            try
            {
                if (target == null)
                {
                    // The next sort order is one past the largest existing value, not the list
                    // length; orders 1, 2, 5 give 6.
                    int nextSortOrder = _items.Count == 0
                        ? 1
                        : _items.Max(delegate(CategoryItem item) { return item.SortOrder; }) + 1;

                    var created = await _selroNexService.CreateProductCategoryAsync(new ProductCategory
                    {
                        Name = name,
                        SortOrder = nextSortOrder
                    });

                    // A result without an ID adds no row; the return still runs the finally block
                    // and clears busy.
                    if (created == null || string.IsNullOrEmpty(created.CategoryId))
                    {
                        SetPanelMessage("ж–°еўһеҲҶйЎһеӣһеӮізјәе°‘еҲҶйЎһ IDгҖӮ");
                        return;
                    }

                    // The new row is added locally, with ProductCount 0, instead of reloading the
                    // list.
                    _items.Add(new CategoryItem
                    {
                        CategoryId = created.CategoryId,
                        Name = name,
                        SortOrder = nextSortOrder,
                        IsActive = true
                    });
                }
                else
                {
                    await _selroNexService.UpdateProductCategoryAsync(new ProductCategory
                    {
                        CategoryId = target.CategoryId,
                        Name = name,
                        SortOrder = target.SortOrder,
                        IsActive = target.IsActive
                    });

                    // Only the name is changed locally; SortOrder and IsActive were sent
                    // unchanged.
                    target.Name = name;
                }
            }
            catch (Exception ex)
            {
                SetPanelMessage("ж–°еўһеҲҶйЎһеӨұж•—пјҡ\n" + ex.Message);
                return;
            }
            finally
            {
                EndBusy();
            }

            // Closes the editor only if it still targets the row that was just saved.
            if (ReferenceEquals(_editTarget, target))
            {
                ClosePanel();
            }

            UpdateEmptyState();
        }

        /// <summary>
        /// Clears busy and replays a submit that HandleSubmitAsync deferred while the operation
        /// ran.
        /// </summary>
        private void EndBusy()
        {
            _busy = false;
            if (!_submitPending)
            {
                return;
            }

            _submitPending = false;
            HandleSubmitAsync();
        }

        private void DeleteCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            CategoryItem item = (sender as FrameworkElement)?.Tag as CategoryItem;
            if (item == null)
            {
                return;
            }

            // A category still used by products cannot be deleted; the blocked panel is shown and
            // no target is kept.
            if (item.ProductCount > 0)
            {
                _deleteTarget = null;
                blockedMessage.Text = "гҖҢ" + item.Name + "гҖҚе·Іиў« "
                    + item.ProductCount + " д»¶е•Ҷе“ҒдҪҝз”ЁпјҢдёҚиғҪеҲӘйҷӨпјӣи«Ӣе…ҲиӘҝж•ҙе•Ҷе“ҒеҲҶйЎһгҖӮ";
                ShowPanel(blockedPanel);
                return;
            }

            _deleteTarget = item;
            deleteMessage.Text = "зўәе®ҡиҰҒеҲӘйҷӨеҲҶйЎһгҖҢ" + item.Name + "гҖҚпјҹ\n\n"
                + "жӯӨж“ҚдҪңз„Ўжі•еҫ©еҺҹгҖӮ";
            ShowPanel(deletePanel);
        }

        /// <summary>
        /// Deletes on the service first and removes the row only on success. On failure the message
        /// appears in the confirm panel, which stays open.
        /// </summary>
        private async void DeleteConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            CategoryItem item = _deleteTarget;
            if (item == null || _busy)
            {
                return;
            }

            _busy = true;

            try
            {
                await _selroNexService.DeleteProductCategoryAsync(item.CategoryId);
                _items.Remove(item);
                _deleteTarget = null;
                ClosePanel();
                UpdateEmptyState();
            }
            catch (Exception ex)
            {
                deleteMessage.Text = "еҲӘйҷӨеӨұж•—пјҡ" + ex.Message;
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Drag handling is delegated to ListDragSort; these handlers only forward the grip and
        /// list events.
        /// </summary>
        private void MoveGripButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ListDragSort.GripDown(sender, e);
        }

        private void MoveGripButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ListDragSort.GripUp(sender, e);
        }

        private void MoveGripButton_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ListDragSort.GripMove(sender, e);
        }

        private void CategoryList_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            ListDragSort.DragOver((System.Windows.Controls.ItemsControl)sender, e);
        }

        private void CategoryList_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            ListDragSort.DragLeave((System.Windows.Controls.ItemsControl)sender, e);
        }

        /// <summary>
        /// Moves the row only when TryDrop returns the two indices. The service is not called until
        /// submit.
        /// </summary>
        private void CategoryList_Drop(object sender, System.Windows.DragEventArgs e)
        {
            int oldIndex, newIndex;
            if (!ListDragSort.TryDrop(
                (System.Windows.Controls.ItemsControl)sender, e,
                out oldIndex, out newIndex))
            {
                return;
            }

            _items.Move(oldIndex, newIndex);
            _orderDirty = true;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            await HandleSubmitAsync();
        }

        /// <summary>
        /// If busy, the submit is deferred through _submitPending. Otherwise it closes any open
        /// panel and saves a changed order. If that save fails the dialog stays open. On success,
        /// setting DialogResult closes the window, and OnClosing lets it go because _closeConfirmed
        /// is set.
        /// </summary>
        private async Task HandleSubmitAsync()
        {
            if (_busy)
            {
                _submitPending = true;
                return;
            }

            _submitPending = false;

            if (dialogHost.IsOpen)
            {
                ClosePanel();
            }

            if (_orderDirty)
            {
                _busy = true;
                bool saved;
                try
                {
                    saved = await SaveSortOrdersAsync();
                }
                finally
                {
                    _busy = false;
                }

                if (!saved)
                {
                    return;
                }
            }

            _closeConfirmed = true;
            DialogResult = true;
        }

        /// <summary>
        /// Each row's 1-based position becomes its sort order, and only rows whose stored order
        /// differs are sent. For A1 B2 C3 D4 with B and C swapped, only C (to 2) and B (to 3) are
        /// updated. It stops at the first failure: rows already sent keep their new order and
        /// _orderDirty stays true. The done button and list are disabled during the loop and
        /// enabled again in finally.
        /// </summary>
        private async Task<bool> SaveSortOrdersAsync()
        {
            doneButton.IsEnabled = false;
            categoryList.IsEnabled = false;

            try
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    var item = _items[i];
                    int sortOrder = i + 1;
                    if (item.SortOrder == sortOrder)
                    {
                        continue;
                    }

                    await _selroNexService.UpdateProductCategoryAsync(new ProductCategory
                    {
                        CategoryId = item.CategoryId,
                        Name = item.Name,
                        IsActive = item.IsActive,
                        SortOrder = sortOrder
                    });

                    item.SortOrder = sortOrder;
                }

                _orderDirty = false;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "жӣҙж–°жҺ’еәҸеӨұж•—пјҡ\n" + ex.Message
                        + "\n\nзӣ®еүҚй ҶеәҸеҸҜиғҪзҒ«д»ҳдёҚдёҖиҮҙпјҢе»әиӯ°й—ңй–үдёҰйҮҚж–°жү“й–ӢжңҚеӢҷдёӯеҝғд»ҘйҮҚж–°зҚІеҸ–еҫҪеә•иіҮж–ҷгҖӮ",
                    "зҷјз”ҹйҢҜиӘӨ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
            finally
            {
                doneButton.IsEnabled = true;
                categoryList.IsEnabled = true;
            }
        }

        /// <summary>
        /// An open panel is closed and the window close is cancelled. A confirmed or unchanged
        /// dialog closes normally. Otherwise the close is cancelled and SaveOnClose is queued on
        /// the dispatcher so the save runs after this handler returns; if it succeeds, DialogResult
        /// closes the window again.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (dialogHost.IsOpen)
            {
                ClosePanel();
                e.Cancel = true;
                return;
            }

            if (_closeConfirmed || !_orderDirty)
            {
                base.OnClosing(e);
                return;
            }

            e.Cancel = true;
            Dispatcher.BeginInvoke(new Action(SaveOnClose));
        }

        private async void SaveOnClose()
        {
            await HandleSubmitAsync();
        }

        /// <summary>
        /// Makes exactly one of the three panels visible before opening the host; other handlers
        /// read editorPanel.Visibility to tell which panel is showing.
        /// </summary>
        private void ShowPanel(UIElement panel)
        {
            editorPanel.Visibility = ReferenceEquals(panel, editorPanel)
                ? Visibility.Visible
                : Visibility.Collapsed;
            deletePanel.Visibility = ReferenceEquals(panel, deletePanel)
                ? Visibility.Visible
                : Visibility.Collapsed;
            blockedPanel.Visibility = ReferenceEquals(panel, blockedPanel)
                ? Visibility.Visible
                : Visibility.Collapsed;
            dialogHost.IsOpen = true;
        }

        private void ClosePanel()
        {
            dialogHost.IsOpen = false;
        }

        /// <summary>
        /// A null or empty message hides the error text.
        /// </summary>
        private void SetPanelMessage(string message)
        {
            nameErrorText.Text = message ?? string.Empty;
            nameErrorText.Visibility = string.IsNullOrEmpty(message)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Clears a shown validation error as soon as the name is edited.
        /// </summary>
        private void EditNameText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (nameErrorText.Visibility == Visibility.Visible)
            {
                SetPanelMessage(null);
            }
        }

        private void PanelCancelButton_Click(object sender, RoutedEventArgs e)
        {
            ClosePanel();
        }

        /// <summary>
        /// Focus is deferred at Input priority so it runs after the host has finished opening; only
        /// the editor panel gets it.
        /// </summary>
        private void ConfirmationDialog_DialogOpened(object sender, DialogOpenedEventArgs e)
        {
            if (editorPanel.Visibility != Visibility.Visible)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(delegate
            {
                nameBox.Focus();
                nameBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// In the editor, Escape closes the panel and Enter saves, unless a button has focus, so
        /// that button handles the key itself. In the delete and blocked panels, Escape and Enter
        /// both just close the panel, so Enter never confirms a delete.
        /// </summary>
        private void ConfirmationDialog_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!dialogHost.IsOpen)
            {
                return;
            }

            if (editorPanel.Visibility == Visibility.Visible)
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    ClosePanel();
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Enter
                    && !(System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase))
                {
                    SaveCategoryAsync();
                    e.Handled = true;
                }

                return;
            }

            if (e.Key == System.Windows.Input.Key.Escape
                || (e.Key == System.Windows.Input.Key.Enter
                    && !(System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)))
            {
                ClosePanel();
                e.Handled = true;
            }
        }
    }
}
