/*
 * Lets a user record one payment spread across a customer's unpaid orders, or edit the note and
 * voucher of a receipt that already exists. The first constructor loads the customer's unpaid
 * orders when the window loads, showing the named source order and holding the others aside until
 * the user includes them; the second shows a given list of orders at once. Checkbox, row and
 * amount edits all pass through the shared AllocationTracker and end in Recalculate, which
 * refreshes the totals, texts and Confirm state, while the _updating flag keeps these handlers
 * from re-entering one another. Confirm uploads any voucher picked in this session, then either
 * updates the receipt's metadata or builds a PaymentModel from the selected rows and records it.
 */
using DrareriaShared.UI.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using BrareRia.SelroNex.ViewModels;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using Prism.Commands;

namespace Dialogs
{
    /// <summary>
    /// Records a payment against a customer's unpaid orders, or shows an existing receipt
    /// so that its note and voucher can be edited.
    /// </summary>
    internal sealed partial class PaymentDialog : SelroNexDialogBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Supplies unpaid orders, payment methods, voucher-free receipt updates and new receipts,
        /// and is handed on to the customer detail view model.
        /// </summary>
        private readonly ISelroNexService _service;

        /// <summary>
        /// Fixed by the constructor used; ReloadAsync picks its reload path from it, and
        /// UpdateSummaryPanel hides the summary in GivenOrders mode.
        /// </summary>
        private readonly DialogMode _mode;

        /// <summary>
        /// Matched by exact OrderNo against the loaded orders; the matching order becomes the row
        /// that stays in the grid when other orders are excluded.
        /// </summary>
        private readonly string? _sourceOrderNo;

        /// <summary>
        /// When null or empty, both load methods return before calling the service and the customer
        /// link does nothing; in GivenOrders mode it is the first non-empty CustomerId among the
        /// given orders.
        /// </summary>
        private readonly string? _customerId;

        /// <summary>
        /// Row of the source order, kept out of _otherRows; null when no loaded order matched
        /// _sourceOrderNo.
        /// </summary>
        private OrderRow? _sourceRow;

        /// <summary>
        /// Rows shown in the grid and the same collection the tracker was built over, so adding or
        /// removing rows here changes what the tracker allocates across.
        /// </summary>
        private readonly ObservableCollection<OrderRow> _rows = new ObservableCollection<OrderRow>();

        /// <summary>Further unpaid orders of the customer that can be taken into the list.</summary>
        private readonly List<OrderRow> _otherRows = new List<OrderRow>();

        private bool _autoAllocate = true;
        private bool _hasVoucher;
        private string? _customerName;

        /// <summary>
        /// Set by ShowExistingReceipt; from then on row changes stop recalculating, the navigation
        /// links are ignored and Confirm only updates the receipt's note and voucher.
        /// </summary>
        private bool _isReceiptMode;
        private string? _receiptId;
        /// <summary>
        /// Method name from an existing receipt, held until the method list contains an item with
        /// that name and cleared once it is selected.
        /// </summary>
        private string? _pendingMethodName;

        /// <summary>
        /// Re-entrancy guard: true while code itself changes rows, the tracker or the amount box,
        /// so the TextChanged and row callbacks those writes raise do not start another
        /// recalculation.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// True while UpdateSelectAllState writes the checkbox, so SelectAll_Changed does not treat
        /// that write as a user action.
        /// </summary>
        private bool _syncingSelectAll;
        /// <summary>
        /// True for the whole of a save; it disables Confirm and makes drag-and-drop ignore files.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// True while a detail dialog opened from a link is in use, so a second click is ignored.
        /// </summary>
        private bool _navigating;

        /// <summary>Local file picked or dropped in this session.</summary>
        private string? _pickedVoucherPath;

        /// <summary>
        /// Bumped by every ShowVoucherPreview; a remote fetch only shows its image if the counter
        /// still holds the value it started with. Example: a remote path starts fetch 3, the user
        /// clears the voucher (4), and fetch 3 finishes and is dropped.
        /// </summary>
        private int _previewVersion;

        private readonly AllocationTracker<OrderRow> _tracker;

        private LoadState _state;

        /// <summary>
        /// CustomerOrders mode: the grid starts empty in the Loading state and orders are fetched
        /// on Loaded; ReloadCommand repeats that load.
        /// </summary>
        public PaymentDialog(ISelroNexService service, string? customerId, string? sourceOrderNo)
        {
            // The tracker is set up before InitializeComponent because change handlers hooked up
            // by the markup can already run during it and use _tracker.
            var tracker = new AllocationTracker<OrderRow>(_rows);
            tracker.SetSourceFirst(true);
            _tracker = tracker;
            InitializeComponent();
            _service = service;
            _mode = DialogMode.CustomerOrders;
            _sourceOrderNo = sourceOrderNo;
            _customerId = customerId;

            ReloadCommand = new DelegateCommand(async () => await LoadOrdersAsync());

            DataContext = this;
            State = LoadState.Loading;

            ordersGrid.ItemsSource = _rows;

            Loaded += OnLoaded;
        }

        /// <summary>
        /// GivenOrders mode: the passed orders are shown at once in the Ready state, only payment
        /// methods are fetched on Loaded, and ReloadCommand re-fetches unpaid orders by customer
        /// id; the source-first option is not set here.
        /// </summary>
        public PaymentDialog(ISelroNexService service, List<OrderModel> orders, bool forceReload = false)
        {
            _tracker = new AllocationTracker<OrderRow>(_rows);
            InitializeComponent();
            _service = service;
            _mode = DialogMode.GivenOrders;
            // A null list leaves the customer id null, so later reloads return without doing
            // anything.
            _customerId = orders != null
                ? orders.Select(o => o.CustomerId).FirstOrDefault(id => !string.IsNullOrEmpty(id))
                : null;

            ReloadCommand = new DelegateCommand(async () => await RefreshOrdersAsync());

            DataContext = this;
            ordersGrid.ItemsSource = _rows;
            ShowOrders(orders);
            State = LoadState.Ready;

            // A failed method load is swallowed, leaving the method combo empty with the state
            // still Ready.
            Loaded += async (sender, e) =>
            {
                try
                {
                    await LoadPaymentMethodsAsync(forceReload);
                }
                catch
                {
                }
            };
        }

        public ICommand ReloadCommand { get; }

        /// <summary>
        /// Set on every Recalculate from the tracker's allocated total and read by the caller after
        /// the dialog closes.
        /// </summary>
        public decimal TotalAmount { get; private set; }

        public string? Method { get; private set; }

        public string? Note { get; private set; }

        /// <summary>
        /// Holds a local file path after picking or dropping, and the uploaded file key once
        /// UploadVoucherAsync succeeds.
        /// </summary>
        public string? VoucherPath { get; private set; }

        public List<AllocationItem>? Allocations { get; private set; }

        /// <summary>
        /// Null after an overpayment response, even though the service returned an object.
        /// </summary>
        public PaymentModel? SavedReceipt { get; private set; }

        public bool SaveSucceeded { get; private set; }

        /// <summary>
        /// Raises a change notice on every set, even when the name is the same.
        /// </summary>
        public string? CustomerName
        {
            get => _customerName;
            private set
            {
                _customerName = value;
                OnPropertyChanged(ResourceStrings.fqv(-1226150575));
            }
        }

        /// <summary>
        /// Set from AutoAllocate_Changed only after the tracker has been switched, and notifies
        /// only on a real change.
        /// </summary>
        public bool AutoAllocate
        {
            get => _autoAllocate;
            private set
            {
                if (_autoAllocate == value)
                {
                    return;
                }
                _autoAllocate = value;
                OnPropertyChanged(ResourceStrings.fqv(-1226116355));
            }
        }

        public bool HasVoucher
        {
            get => _hasVoucher;
            private set
            {
                if (_hasVoucher == value)
                {
                    return;
                }
                _hasVoucher = value;
                OnPropertyChanged(ResourceStrings.fqv(-1226140121));
            }
        }

        /// <summary>
        /// Public setter that notifies on every assignment; the load methods move it through
        /// Loading to Ready or Error.
        /// </summary>
        public LoadState State
        {
            get => _state;
            set
            {
                _state = value;
                OnPropertyChanged(ResourceStrings.fqv(-1226155174));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Hooked up only by the CustomerOrders constructor.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await LoadOrdersAsync();
        }

        /// <summary>
        /// Fetches the customer's unpaid orders, keeps those with a positive balance, rebuilds the
        /// rows, then loads payment methods without forcing a reload. An exception from either call
        /// sets Error, so a method failure here also marks the whole load as failed.
        /// </summary>
        private async Task LoadOrdersAsync()
        {
            if (string.IsNullOrEmpty(_customerId))
            {
                return;
            }

            State = LoadState.Loading;
            try
            {
                // A null result from the service is treated as no orders.
                var orders = await _service.GetUnpaidOrdersAsync(_customerId) ?? new List<OrderModel>();
                orders = orders.Where(o => o.Balance > 0m).ToList();
                LoadCustomerOrders(orders);
                await LoadPaymentMethodsAsync(false);
                State = LoadState.Ready;
            }
            catch
            {
                State = LoadState.Error;
            }
        }

        /// <summary>
        /// GivenOrders reload: ShowOrders applies its own positive-balance filter, and payment
        /// methods are not fetched again.
        /// </summary>
        private async Task RefreshOrdersAsync()
        {
            if (string.IsNullOrEmpty(_customerId))
            {
                return;
            }

            State = LoadState.Loading;
            try
            {
                var orders = await _service.GetUnpaidOrdersAsync(_customerId) ?? new List<OrderModel>();
                ShowOrders(orders);
                State = LoadState.Ready;
            }
            catch
            {
                State = LoadState.Error;
            }
        }

        /// <summary>
        /// Used after a detail dialog has been shown, since orders may have changed there; the
        /// typed manual amount is cleared first so the reloaded balances drive the total.
        /// </summary>
        private async Task ReloadAsync()
        {
            _tracker.ResetManualAmount();
            if (_mode == DialogMode.CustomerOrders)
            {
                await LoadOrdersAsync();
            }
            else
            {
                await RefreshOrdersAsync();
            }
        }

        /// <summary>
        /// Only the source order is added to the grid; the rest are built as rows, sorted by
        /// CreatedAt and held in _otherRows until the include checkbox brings them in. If no order
        /// matches _sourceOrderNo, the grid starts empty and the others only show as a count in the
        /// summary panel.
        /// </summary>
        private void LoadCustomerOrders(List<OrderModel> orders)
        {
            _rows.Clear();
            _sourceRow = null;
            _otherRows.Clear();

            if (!string.IsNullOrEmpty(_sourceOrderNo))
            {
                var source = orders.FirstOrDefault(o => o.OrderNo == _sourceOrderNo);
                if (source != null)
                {
                    // Taken out of the list so the source order is not also placed in _otherRows;
                    // the list is the fresh copy made in LoadOrdersAsync.
                    orders.Remove(source);
                    _sourceRow = CreateRow(source, true, true);
                }
            }

            foreach (var order in orders.OrderBy(o => o.CreatedAt))
            {
                _otherRows.Add(CreateRow(order, false, false));
            }

            UpdateCustomerName();
            UpdateSummaryPanel();
            UpdateEmptyState();
            Dispatcher.BeginInvoke(new Action(UpdateSelectAllState));
            Recalculate();
        }

        /// <summary>
        /// Every order with a positive balance becomes a selected row allocated its full balance,
        /// in CreatedAt order. Example: balances 50, 0 and 30 give two rows with AllocatedAmount 50
        /// and 30. A null list gives an empty grid.
        /// </summary>
        private void ShowOrders(List<OrderModel>? orders)
        {
            _rows.Clear();

            var ordered = orders?.Where(o => o.Balance > 0m).OrderBy(o => o.CreatedAt);
            foreach (var order in ordered ?? Enumerable.Empty<OrderModel>())
            {
                CreateRow(order, false, true);
            }

            UpdateCustomerName();
            UpdateSummaryPanel();
            UpdateEmptyState();
            UpdateSelectAllState();
            Recalculate();
        }

        /// <summary>
        /// Prefers the source row's order, then the first grid row; with neither, the previous name
        /// stays, and a blank name is replaced by a resource text.
        /// </summary>
        private void UpdateCustomerName()
        {
            var order = _sourceRow?.Order ?? _rows.FirstOrDefault()?.Order;
            if (order != null)
            {
                CustomerName = string.IsNullOrWhiteSpace(order.CustomerName)
                    ? ResourceStrings.fqv(-1226116374)
                    : order.CustomerName;
            }
        }

        /// <summary>
        /// The null checks let this run before the named controls exist.
        /// </summary>
        private void UpdateEmptyState()
        {
            if (emptyOrdersText == null || ordersGrid == null)
            {
                return;
            }

            bool isEmpty = _rows.Count == 0;
            emptyOrdersText.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            ordersGrid.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Each row starts selected with its whole balance. The object initializer sets IsSelected
        /// and AllocatedAmount before assigning changed, so creating a row raises no recalculation.
        /// Afterwards the callback recalculates only outside receipt mode and outside guarded
        /// updates, so bulk changes end in a single Recalculate.
        /// </summary>
        private OrderRow CreateRow(OrderModel order, bool isSourceOrder, bool addToList)
        {
            var row = new OrderRow
            {
                Order = order,
                IsSourceOrder = isSourceOrder,
                IsSelected = true,
                AllocatedAmount = order.Balance,
                changed = () =>
                {
                    if (!_isReceiptMode && !_updating)
                    {
                        Recalculate();
                    }
                }
            };
            if (addToList)
            {
                _rows.Add(row);
            }
            return row;
        }

        /// <summary>
        /// Shown only in CustomerOrders mode when at least one other unpaid order exists, with that
        /// count formatted into the text.
        /// </summary>
        private void UpdateSummaryPanel()
        {
            if (summaryPanel == null)
            {
                return;
            }

            if (_mode == DialogMode.GivenOrders)
            {
                summaryPanel.Visibility = Visibility.Collapsed;
                return;
            }

            int count = _otherRows.Count;
            if (count > 0)
            {
                summaryPanel.Visibility = Visibility.Visible;
                summaryCountText.Text = string.Format(ResourceStrings.fqv(-1226116583), count);
                return;
            }

            summaryPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Including inserts each held-back order not yet in the grid right after the source row
        /// (or at the top when there is none), reset to selected with its full balance; excluding
        /// deselects and zeroes every held-back row and removes every non-source row. Example: with
        /// the source at index 0, held rows A, B and C go to indexes 1, 2 and 3. The rows change
        /// under _updating, then one ApplyTrackerChange refreshes the allocations.
        /// </summary>
        private void IncludeOtherOrders_Changed(object sender, RoutedEventArgs e)
        {
            if (_updating)
            {
                return;
            }

            _updating = true;
            try
            {
                bool include = selectAllOrdersCheck.IsChecked.GetValueOrDefault();
                // The source-only checkbox is only offered while other orders are in the grid.
                sourceOrderCheck.Visibility = include ? Visibility.Visible : Visibility.Collapsed;

                if (include)
                {
                    int insertAt = _sourceRow != null ? _rows.IndexOf(_sourceRow) + 1 : 0;
                    for (int i = 0; i < _otherRows.Count; i++)
                    {
                        var row = _otherRows[i];
                        if (!_rows.Contains(row))
                        {
                            row.IsSelected = true;
                            row.AllocatedAmount = row.Order.Balance;
                            _rows.Insert(insertAt + i, row);
                        }
                    }
                }
                else
                {
                    foreach (var row in _otherRows)
                    {
                        row.IsSelected = false;
                        row.AllocatedAmount = 0m;
                    }

                    // Walks backwards so that removing an item does not shift the indexes still to
                    // be visited.
                    for (int i = _rows.Count - 1; i >= 0; i--)
                    {
                        if (!_rows[i].IsSourceOrder)
                        {
                            _rows.RemoveAt(i);
                        }
                    }
                }
            }
            finally
            {
                _updating = false;
            }

            UpdateSelectAllState();
            UpdateEmptyState();
            ApplyTrackerChange(() => _tracker.RefreshAllocations(), false);
        }

        /// <summary>
        /// The tracker is switched under the guard. The total box is editable only while
        /// auto-allocation is on; with it off, amounts come from the rows and the box is read-only.
        /// </summary>
        private void AutoAllocate_Changed(object sender, RoutedEventArgs e)
        {
            if (_updating || autoAllocateCheck == null)
            {
                return;
            }

            bool enabled = autoAllocateCheck.IsChecked.GetValueOrDefault();
            _updating = true;
            try
            {
                _tracker.SetEnabled(enabled);
            }
            finally
            {
                _updating = false;
            }

            AutoAllocate = enabled;
            if (amountBox != null)
            {
                amountBox.IsReadOnly = !enabled;
            }

            UpdateSelectAllState();
            Recalculate();
        }

        /// <summary>
        /// Shows a LoadingView in the dialog host named by a resource string; any failure is
        /// ignored.
        /// </summary>
        private async void Help_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await DialogHost.Show(new LoadingView(), ResourceStrings.fqv(-1226116761));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the customer's detail dialog, then reloads after ShowWithOwner returns. The link
        /// and the grid stay disabled until EndNavigation runs in the finally block, and errors
        /// from the dialog or the reload are swallowed.
        /// </summary>
        private async void OpenCustomer_Click(object sender, RoutedEventArgs e)
        {
            if (_isReceiptMode || _navigating || string.IsNullOrEmpty(_customerId))
            {
                return;
            }

            BeginNavigation();
            try
            {
                try
                {
                    var viewModel = new CustomerDetailViewModel(_service, null, _customerId);
                    new CustomerDetailDialog { DataContext = viewModel }.ShowWithOwner(this);
                    await ReloadAsync();
                }
                catch
                {
                }
            }
            finally
            {
                EndNavigation();
            }
        }

        private async void OpenOrder_Click(object sender, RoutedEventArgs e)
        {
            // The order number comes from the OrderRow bound to the clicked hyperlink, so a link
            // outside a row does nothing.
            string? orderNo = ((sender as Hyperlink)?.DataContext as OrderRow)?.Order?.OrderNo;
            if (_isReceiptMode || _navigating || string.IsNullOrEmpty(orderNo))
            {
                return;
            }

            BeginNavigation();
            try
            {
                try
                {
                    new OrderDetailDialog(_service, orderNo).ShowOwned(this);
                    await ReloadAsync();
                }
                catch
                {
                }
            }
            finally
            {
                EndNavigation();
            }
        }

        private void BeginNavigation()
        {
            _navigating = true;
            if (openCustomerLink != null)
            {
                openCustomerLink.IsEnabled = false;
            }
            if (ordersGrid != null)
            {
                ordersGrid.IsEnabled = false;
            }
        }

        private void EndNavigation()
        {
            _navigating = false;
            if (openCustomerLink != null)
            {
                openCustomerLink.IsEnabled = true;
            }
            if (ordersGrid != null)
            {
                ordersGrid.IsEnabled = true;
            }
        }

        /// <summary>
        /// Trims the text and parses it with the current culture; empty or non-numeric text gives
        /// null, which the tracker receives as the manual amount.
        /// </summary>
        private decimal? ParseAmount()
        {
            if (!decimal.TryParse(amountBox.Text?.Trim(), out decimal amount))
            {
                return null;
            }
            return amount;
        }

        /// <summary>
        /// Before each change the tracker is told whether the source-only checkbox is ticked and
        /// how many held-back orders are not in the grid. Example: three held-back orders, none
        /// included, give a pending count of 3. The change runs under _updating so row callbacks do
        /// not recalculate midway, then one Recalculate follows.
        /// </summary>
        private void ApplyTrackerChange(Action change, bool syncSelectAll)
        {
            _tracker.SetSourceOnly(sourceOrderCheck != null && sourceOrderCheck.IsChecked.GetValueOrDefault());
            _tracker.SetPendingCount(_otherRows.Count(row => !_rows.Contains(row)));

            _updating = true;
            try
            {
                change();
            }
            finally
            {
                _updating = false;
            }

            if (syncSelectAll)
            {
                UpdateSelectAllState();
            }
            Recalculate();
        }

        /// <summary>
        /// Skipped while Recalculate writes the box itself (it holds _updating), so only user
        /// typing becomes the manual amount.
        /// </summary>
        private void AmountBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updating)
            {
                return;
            }
            ApplyTrackerChange(() => _tracker.SetManualAmount(ParseAmount()), true);
        }

        /// <summary>
        /// Returns early when re-entered or before the controls exist. Totals are recomputed
        /// through the tracker, and the amount box is overwritten only outside manual mode, so an
        /// amount being typed stays as typed. The texts are written under the guard so
        /// AmountBox_TextChanged ignores them, and the Confirm state is updated after the guard is
        /// released.
        /// </summary>
        private void Recalculate()
        {
            if (_updating || totalRun == null)
            {
                return;
            }

            _updating = true;
            try
            {
                _tracker.SetPendingCount(_otherRows.Count(row => !_rows.Contains(row)));
                _tracker.RecalculateTotals();
                TotalAmount = _tracker.GetTotalAllocated();
                if (!_tracker.IsManualMode())
                {
                    amountBox.Text = TotalAmount.ToString(ResourceStrings.fqv(-1226138230));
                }

                // Sums the balances of every row in the grid, whether selected or not.
                decimal balance = _rows.Sum(row => row.Balance);
                orderCountText.Text = string.Format(ResourceStrings.fqv(-1226116550), _rows.Count);
                amountText.Text = string.Format(ResourceStrings.fqv(-1226116571), balance);
                totalRun.Text = string.Format(ResourceStrings.fqv(-1226116536), TotalAmount);
                allocatedRun.Text = string.Format(ResourceStrings.fqv(-1226116536), balance);

                if (hintText != null)
                {
                    hintText.Text = _tracker.Hint;
                    hintText.Visibility = string.IsNullOrEmpty(_tracker.Hint) ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            finally
            {
                _updating = false;
            }

            UpdateConfirmButton();
        }

        /// <summary>
        /// In receipt mode only an ongoing save disables Confirm. Otherwise the tracker must be
        /// fulfilled and not over-allocated, and the total must be above zero. Example: a total of
        /// 0 keeps the button disabled.
        /// </summary>
        private void UpdateConfirmButton()
        {
            if (confirmButton == null)
            {
                return;
            }

            confirmButton.IsEnabled = _isReceiptMode
                ? !_saving
                : !_saving && _tracker.IsFulfilled() && !_tracker.IsOverAllocated() && TotalAmount > 0m;
        }

        /// <summary>
        /// Checked only when at least one toggleable row exists and all of them are selected; an
        /// empty grid leaves it unchecked. OrderRow.CanToggle is always true, so every row counts.
        /// </summary>
        private void UpdateSelectAllState()
        {
            if (selectAllCheck == null)
            {
                return;
            }

            var toggleable = _rows.Where(row => row.CanToggle).ToList();
            _syncingSelectAll = true;
            selectAllCheck.IsChecked = toggleable.Count > 0 && toggleable.All(row => row.IsSelected);
            _syncingSelectAll = false;
        }

        private void SelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingSelectAll || selectAllCheck == null)
            {
                return;
            }
            ApplyTrackerChange(() => _tracker.SetAllSelected(selectAllCheck.IsChecked.GetValueOrDefault()), false);
        }

        /// <summary>
        /// Unlike the other handlers it does not check _updating, but ApplyTrackerChange guards the
        /// refresh itself.
        /// </summary>
        private void RowSelection_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSelectAllState();
            ApplyTrackerChange(() => _tracker.RefreshAllocations(), false);
        }

        /// <summary>
        /// Changes not made by typing (box without keyboard focus, for example binding updates)
        /// only recalculate. Typing while auto-allocation is on just unticks that checkbox and
        /// leaves the rest to the checkbox's own change handling; otherwise the tracker leaves
        /// manual-total mode so the row amounts drive the total.
        /// </summary>
        private void RowAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updating)
            {
                return;
            }

            var box = sender as TextBox;
            if (box == null || !box.IsKeyboardFocused)
            {
                Recalculate();
                return;
            }

            if (autoAllocateCheck != null && autoAllocateCheck.IsChecked.GetValueOrDefault())
            {
                autoAllocateCheck.IsChecked = false;
                return;
            }

            ApplyTrackerChange(() => _tracker.ExitManualMode(), false);
        }

        private async Task LoadPaymentMethodsAsync(bool forceReload)
        {
            var methods = await _service.GetPaymentMethodsAsync(forceReload) ?? new List<PaymentMethod>();
            ApplyPaymentMethods(methods);
        }

        /// <summary>
        /// A pending method name is tried first; with no match the first method is selected, and an
        /// empty list leaves nothing selected.
        /// </summary>
        private void ApplyPaymentMethods(List<PaymentMethod>? methods)
        {
            if (methodCombo == null)
            {
                return;
            }

            var items = methods ?? new List<PaymentMethod>();
            methodCombo.ItemsSource = items;
            SelectPendingMethod();
            if (methodCombo.SelectedItem == null && items.Count > 0)
            {
                methodCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Turns the dialog into receipt-editing mode: the order UI is hidden, the receipt panel is
        /// shown at a fixed size, and the note and voucher are filled in. _pickedVoucherPath is
        /// cleared so the stored voucher is not uploaded again. The method combo is locked, and the
        /// receipt's method stays pending if the method list has not arrived yet, so
        /// ApplyPaymentMethods can still select it. A null record changes nothing.
        /// </summary>
        public void ShowExistingReceipt(PaymentRecordModel record, string receiptId)
        {
            if (record == null)
            {
                return;
            }

            _isReceiptMode = true;
            _receiptId = receiptId;
            titleBar.Title = ResourceStrings.fqv(-1226116486);
            confirmButton.Content = ResourceStrings.fqv(-1226119975);

            contentGrid.Visibility = Visibility.Collapsed;
            summaryPanel.Visibility = Visibility.Collapsed;
            ordersGrid.Visibility = Visibility.Collapsed;
            emptyOrdersText.Visibility = Visibility.Collapsed;
            readOnlyPanel.Visibility = Visibility.Collapsed;
            readOnlyBorder.Visibility = Visibility.Collapsed;
            receiptPanel.Visibility = Visibility.Visible;

            receiptTitleText.Text = string.IsNullOrEmpty(receiptId)
                ? ResourceStrings.fqv(-1226162917)
                : ResourceStrings.fqv(-1226116501) + receiptId;
            receiptAmountText.Text = string.Format(ResourceStrings.fqv(-1226116536), record.Amount);

            MinHeight = 340d;
            Height = 390d;

            _pendingMethodName = record.Method;
            noteBox.Text = record.Note ?? string.Empty;
            _pickedVoucherPath = null;
            if (!string.IsNullOrEmpty(record.VoucherPath))
            {
                VoucherPath = record.VoucherPath;
                ShowVoucherPreview(VoucherPath);
            }

            methodCombo.IsEnabled = false;
            methodCombo.ToolTip = ResourceStrings.fqv(-1226116196);
            SelectPendingMethod();
            UpdateConfirmButton();
        }

        /// <summary>
        /// Matches by exact Name; with no match the name stays pending for a later list.
        /// </summary>
        private void SelectPendingMethod()
        {
            if (string.IsNullOrEmpty(_pendingMethodName) || methodCombo == null)
            {
                return;
            }

            foreach (object item in methodCombo.Items)
            {
                if (item is PaymentMethod method && method.Name == _pendingMethodName)
                {
                    methodCombo.SelectedItem = method;
                    _pendingMethodName = null;
                    return;
                }
            }
        }

        /// <summary>
        /// _saving is set and Confirm disabled before the first await, so a second click cannot
        /// start another save. In receipt mode a false result from UpdateReceiptMetaAsync leaves
        /// the dialog open without a message. For a new payment, the method, the positive total and
        /// the fulfilled allocation are checked again, and the voucher is uploaded before the
        /// allocations are built so VoucherPath already holds the file key. Any exception is shown
        /// in an error box, and the finally block re-enables Confirm.
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            Note = noteBox.Text?.Trim();
            _saving = true;
            UpdateConfirmButton();

            try
            {
                try
                {
                    if (_isReceiptMode)
                    {
                        if (!await UploadVoucherAsync())
                        {
                            return;
                        }

                        if (await _service.UpdateReceiptMetaAsync(_receiptId, Note, VoucherPath))
                        {
                            SaveSucceeded = true;
                            DialogResult = true;
                            Close();
                        }
                        return;
                    }

                    Method = (methodCombo.SelectedItem as PaymentMethod)?.Name;
                    if (string.IsNullOrEmpty(Method))
                    {
                        MessageBox.Show(ResourceStrings.fqv(-1226116465), ResourceStrings.fqv(-1226175372), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (TotalAmount <= 0m || !_tracker.IsFulfilled())
                    {
                        MessageBox.Show(ResourceStrings.fqv(-1226116426), ResourceStrings.fqv(-1226175372), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (!await UploadVoucherAsync())
                    {
                        return;
                    }

                    var allocations = new List<AllocationItem>();
                    // Only selected rows with a positive amount are sent. Example: A selected at
                    // 50, B selected at 0 and C unselected at 30 send only A.
                    foreach (var row in _rows.Where(row => row.IsSelected && row.AllocatedAmount > 0m))
                    {
                        allocations.Add(new AllocationItem { Order = row.Order, Amount = row.AllocatedAmount });
                    }
                    Allocations = allocations;

                    // Customer id, phone and name are taken from the first allocated order; PaidAt
                    // uses local time.
                    var firstOrder = Allocations.First().Order;
                    var payment = new PaymentModel
                    {
                        CustomerId = firstOrder.CustomerId,
                        CustomerPhone = firstOrder.CustomerPhone,
                        CustomerName = firstOrder.CustomerName,
                        PaidAt = DateTime.Now,
                        Method = Method,
                        VoucherPath = VoucherPath,
                        OperatorName = ResourceStrings.fqv(-1226159363),
                        Note = Note,
                        TotalAmount = TotalAmount,
                        Allocations = Allocations
                            .Select(item => new PaymentAllocation { OrderNo = item.Order.OrderNo, Amount = item.Amount })
                            .ToList()
                    };

                    SavedReceipt = await _service.RecordReceiptAsync(payment);
                    // An overpayment (409) comes back flagged and was not recorded: it is shown as
                    // a failure below.
                    if (SavedReceipt?.IsOverpay == true)
                    {
                        SavedReceipt = null;
                        throw new InvalidOperationException("收款金额超过订单未付余额，未登记。");
                    }
                    // A null receipt without an exception leaves the dialog open with no message.
                    if (SavedReceipt != null)
                    {
                        SaveSucceeded = true;
                        DialogResult = true;
                        Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ResourceStrings.fqv(-1226134824) + ex.Message, ResourceStrings.fqv(-1226134860), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                _saving = false;
                UpdateConfirmButton();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The chosen file becomes both the shown voucher and the pending upload; the filter text
        /// comes from a resource via SetFilterOrNone.
        /// </summary>
        private void VoucherButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = ResourceStrings.fqv(-1226116173)
            };
            dialog.SetFilterOrNone(ResourceStrings.fqv(-1226116192));
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                VoucherPath = dialog.FileName;
                _pickedVoucherPath = dialog.FileName;
                ShowVoucherPreview(VoucherPath);
            }
        }

        /// <summary>
        /// File drops are accepted only while no save is running, and the button border is
        /// highlighted with a brush resource; DragLeave and Drop clear that highlight.
        /// </summary>
        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            if (!_saving && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                voucherButton.BorderBrush = (Brush)FindResource(ResourceStrings.fqv(-1226175283));
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void DropZone_DragLeave(object sender, DragEventArgs e)
        {
            voucherButton.ClearValue(Control.BorderBrushProperty);
            e.Handled = true;
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            voucherButton.ClearValue(Control.BorderBrushProperty);
            e.Handled = true;
            if (_saving)
            {
                return;
            }

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // The first dropped path that exists as a file is used and the rest are ignored; if
            // none exist, nothing changes.
            string? path = files?.FirstOrDefault(File.Exists);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            VoucherPath = path;
            _pickedVoucherPath = path;
            ShowVoucherPreview(path);
        }

        /// <summary>
        /// Clearing both fields means nothing is uploaded and the save sends a null VoucherPath.
        /// </summary>
        private void ClearVoucher_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            VoucherPath = null;
            _pickedVoucherPath = null;
            ShowVoucherPreview(null);
        }

        /// <summary>
        /// Every call starts a new preview version and resets the view to the placeholder; an empty
        /// path stops there. A local file gets a thumbnail decoded at 128 pixels and a 480-pixel
        /// tooltip image. A path that is not a local file, or one that fails to decode, shows the
        /// icon with the path as its tooltip and starts a background fetch tagged with this
        /// version.
        /// </summary>
        private void ShowVoucherPreview(string? path)
        {
            if (voucherButton == null)
            {
                return;
            }

            int version = ++_previewVersion;
            HasVoucher = !string.IsNullOrEmpty(path);
            voucherImage.Source = null;
            voucherImage.Visibility = Visibility.Collapsed;
            voucherIcon.Visibility = Visibility.Collapsed;
            voucherPlaceholderPanel.Visibility = Visibility.Visible;
            voucherButton.ToolTip = null;

            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            if (File.Exists(path))
            {
                try
                {
                    voucherImage.Source = LoadBitmap(path, 128);
                    voucherImage.Visibility = Visibility.Visible;
                    voucherPlaceholderPanel.Visibility = Visibility.Collapsed;
                    voucherButton.ToolTip = new Image
                    {
                        Source = LoadBitmap(path, 480),
                        MaxWidth = 320d,
                        MaxHeight = 320d,
                        Stretch = Stretch.Uniform
                    };
                    return;
                }
                catch
                {
                }
            }

            voucherIcon.Visibility = Visibility.Visible;
            voucherPlaceholderPanel.Visibility = Visibility.Collapsed;
            voucherButton.ToolTip = path;
            LoadPreviewAsync(path, version);
        }

        /// <summary>
        /// Fetches a voucher that is not a local file (a stored key or web address) and shows it,
        /// unless another preview has started since.
        /// </summary>
        private async void LoadPreviewAsync(string path, int version)
        {
            BitmapImage image = await DrareriaShared.UI.Extensions.ImageUtils.LoadBitmapAsync(path, 480);
            // A newer preview or a failed fetch leaves the icon shown.
            if (version != _previewVersion || image == null)
            {
                return;
            }

            voucherImage.Source = image;
            voucherImage.Visibility = Visibility.Visible;
            voucherIcon.Visibility = Visibility.Collapsed;
            voucherButton.ToolTip = new Image { Source = image, MaxWidth = 320d, MaxHeight = 320d, Stretch = Stretch.Uniform };
        }

        /// <summary>
        /// Uploads the voucher picked in this session and keeps its file key as VoucherPath. With
        /// nothing picked it succeeds at once; a failed upload is reported and stops the save.
        /// </summary>
        private async Task<bool> UploadVoucherAsync()
        {
            if (string.IsNullOrEmpty(_pickedVoucherPath))
            {
                return true;
            }

            ISelroNexFileUploadService upload = LordaFen.AttachBridge.Services?.Upload;
            string storeName = (_service as FailoverSelroNexService)?.GetPrimaryStoreName() ?? string.Empty;
            if (upload == null || string.IsNullOrEmpty(storeName))
            {
                MessageBox.Show("无法上传收款凭证：未连接文件服务或未选择门店。", ResourceStrings.fqv(-1226175372), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            try
            {
                SelroNexFileUploadResult result = await upload.UploadFileAsync(_pickedVoucherPath, storeName, null);
                if (result == null || string.IsNullOrEmpty(result.FileKey))
                {
                    MessageBox.Show("收款凭证上传失败。", ResourceStrings.fqv(-1226175372), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                VoucherPath = result.FileKey;
                _pickedVoucherPath = null;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("收款凭证上传失败：" + ex.Message, ResourceStrings.fqv(-1226175372), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private static BitmapImage CreateBitmap(byte[] data, int decodeWidth)
        {
            using (var stream = new MemoryStream(data))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = decodeWidth;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// OnLoad caching reads the whole image during EndInit, so the file is not held open
        /// afterwards; DecodePixelWidth limits the decoded size, and Freeze makes the image
        /// read-only and usable across threads.
        /// </summary>
        private static BitmapImage LoadBitmap(string path, int decodeWidth)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = decodeWidth;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private enum DialogMode
        {
            CustomerOrders,
            GivenOrders
        }

        /// <summary>
        /// One order and the amount taken from it, built at Confirm from the selected rows.
        /// </summary>
        internal sealed class AllocationItem
        {
            public OrderModel Order { get; set; } = null!;

            public decimal Amount { get; set; }
        }

        /// <summary>
        /// Grid row wrapping one order; setting IsSelected or AllocatedAmount notifies the binding,
        /// then calls changed so the dialog can recalculate. Both setters do this even when the
        /// value is unchanged.
        /// </summary>
        internal sealed class OrderRow : INotifyPropertyChanged, IAllocationLine
        {
            private bool _isSelected = true;
            private decimal _allocatedAmount;

            /// <summary>
            /// Assigned by CreateRow after the initial values are set.
            /// </summary>
            public Action? changed;

            public OrderModel Order { get; set; } = null!;

            public decimal Balance => Order.Balance;

            public DateTime CreatedAt => Order.CreatedAt;

            /// <summary>
            /// Falls back to the order number when the order name is blank.
            /// </summary>
            public string DisplayName => !string.IsNullOrWhiteSpace(Order.OrderName) ? Order.OrderName : Order.OrderNo;

            /// <summary>
            /// The product summary is shown only for orders with at least one line.
            /// </summary>
            public bool HasSummary => Order.Lines != null && Order.Lines.Count > 0;

            public string SummaryText => HasSummary ? Order.ProductSummary : string.Empty;

            public bool IsSourceOrder { get; set; }

            public bool CanToggle => true;

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    _isSelected = value;
                    OnPropertyChanged(ResourceStrings.fqv(-1226156476));
                    changed?.Invoke();
                }
            }

            public decimal AllocatedAmount
            {
                get => _allocatedAmount;
                set
                {
                    _allocatedAmount = value;
                    OnPropertyChanged(ResourceStrings.fqv(-1226116397));
                    changed?.Invoke();
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
