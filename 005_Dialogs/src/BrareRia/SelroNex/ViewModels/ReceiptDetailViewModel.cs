using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using DrareriaShared.UI.Extensions;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Dialogs;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// Drill-down detail for one payment document. Keyed by its voucher code.
    /// </summary>
    internal sealed class ReceiptDetailViewModel : BindableBase
    {
        private readonly ISelroNexService _selroNexService;
        private readonly string _paymentVoucherCode;
        private PaymentModel _receipt;
        private bool _canVoid;
        private readonly DelegateCommand _voidCommand;
        private readonly DelegateCommand _editMetaCommand;
        private readonly DelegateCommand<PaymentAllocation> _viewOrderCommand;
        private readonly DelegateCommand _openVoucherCommand;

        // ⑦ Voucher image state.
        private BitmapImage _voucherImage;
        private bool _isVoucherLoading;
        private bool _isVoucherLoadFailed;
        // Bumped each time the image (re)loads; only a result whose token is still
        // the latest is applied.
        private int _voucherLoadToken;

        public ReceiptDetailViewModel(ISelroNexService selroNexService, string paymentVoucherCode)
        {
            _selroNexService = selroNexService;
            _paymentVoucherCode = paymentVoucherCode;

            _voidCommand = new DelegateCommand(ExecuteVoid);
            _editMetaCommand = new DelegateCommand(ExecuteEditMeta);
            _viewOrderCommand = new DelegateCommand<PaymentAllocation>(ExecuteViewOrder);
            _openVoucherCommand = new DelegateCommand(ExecuteOpenVoucher);

            // Not awaited, so Receipt, Allocations and the Can* flags stay null or false until the
            // first load completes.
            _ = LoadAsync();
        }

        /// <summary>The payment document.</summary>
        public PaymentModel Receipt
        {
            get { return _receipt; }
            set
            {
                // The dependents are raised only when the reference changes. _canVoid changes are
                // raised separately by ApplyVoidPermissionAsync.
                if (SetProperty(ref _receipt, value))
                {
                    RaisePropertyChanged(nameof(Allocations));
                    RaisePropertyChanged(nameof(HasVoucher));
                    RaisePropertyChanged(nameof(CanVoid));
                    RaisePropertyChanged(nameof(CanEditMeta));
                    RaisePropertyChanged(nameof(StatusText));
                }
            }
        }

        public System.Collections.Generic.List<PaymentAllocation> Allocations
        {
            get { return Receipt?.Allocations; }
        }

        public bool HasVoucher
        {
            get { return !string.IsNullOrEmpty(Receipt?.VoucherPath); }
        }

        public bool CanVoid
        {
            // _canVoid stays false until ApplyVoidPermissionAsync finishes, so voiding is
            // unavailable while the permission is being resolved.
            get { return _canVoid && Receipt != null && !Receipt.IsVoided; }
        }

        /// <summary>③ Edit the voucher's method / note / image – same permission and
        /// void-state gate as voiding.</summary>
        public bool CanEditMeta
        {
            get { return CanVoid; }
        }

        public string StatusText
        {
            get
            {
                if (Receipt == null)
                {
                    return string.Empty;
                }
                // The reason part is added only when a reason is set. Otherwise the format gets an
                // empty string.
                return Receipt.IsVoided
                    ? string.Format(LanguageHelper.GetStr("RpShopVOIDEDAt"), Receipt.VoidedAt,
                        string.IsNullOrEmpty(Receipt.VoidReason) ? string.Empty : LanguageHelper.GetStr("RpShopReason") + Receipt.VoidReason)
                    : LanguageHelper.GetStr("RpShopValid");
            }
        }

        public DelegateCommand VoidCommand { get { return _voidCommand; } }
        public DelegateCommand EditMetaCommand { get { return _editMetaCommand; } }
        public DelegateCommand<PaymentAllocation> ViewOrderCommand { get { return _viewOrderCommand; } }
        public DelegateCommand OpenVoucherCommand { get { return _openVoucherCommand; } }

        /// <summary>⑦ Decode-resized voucher image, or null when there's no voucher /
        /// it hasn't loaded / it failed.</summary>
        public BitmapImage VoucherImage
        {
            get { return _voucherImage; }
            private set { SetProperty(ref _voucherImage, value); }
        }

        /// <summary>⑦ True while the decode-resized image is loading — drives the
        /// placeholder spinner so the detail panel isn't blank for a beat.</summary>
        public bool IsVoucherLoading
        {
            get { return _isVoucherLoading; }
            private set { SetProperty(ref _isVoucherLoading, value); }
        }

        /// <summary>⑦ True when the voucher image could not be loaded – the detail view
        /// shows a failed state alongside the existing "Open" button rather than a
        /// broken image.</summary>
        public bool IsVoucherLoadFailed
        {
            get { return _isVoucherLoadFailed; }
            private set { SetProperty(ref _isVoucherLoadFailed, value); }
        }

        /// <summary>⑦ Loads the decode-resized voucher and publishes it, guarded by
        /// <see cref="_voucherLoadToken"/> so a stale result never clobbers a newer
        /// receipt.</summary>
        private async Task LoadVoucherImageAsync()
        {
            // The token is bumped before any await, so a load started later always holds a higher
            // token than one still in flight.
            int token = ++_voucherLoadToken;

            // Reset state so the view never shows a previous receipt's image/error
            // while the new one loads.
            VoucherImage = null;
            IsVoucherLoadFailed = false;

            string voucherPath = Receipt?.VoucherPath;
            // The token is already bumped, so returning here also makes any in-flight load for an
            // older path discard its result.
            if (string.IsNullOrEmpty(voucherPath))
            {
                IsVoucherLoading = false;
                return;
            }

            IsVoucherLoading = true;
            BitmapImage image = await ImageUtils.LoadBitmapAsync(voucherPath, 480);

            // Stale-result guard: only the latest load may publish.
            if (token != _voucherLoadToken)
            {
                return;
            }

            IsVoucherLoading = false;
            VoucherImage = image;
            // The path was non-empty here, so a null image counts as a failed load rather than "no
            // voucher".
            IsVoucherLoadFailed = image == null;
        }

        /// <summary>Reload the payment document, this staff's void permission and the
        /// voucher image.</summary>
        private async Task LoadAsync()
        {
            try
            {
                PaymentModel payment = await _selroNexService.GetReceiptAsync(_paymentVoucherCode);
                Receipt = payment;
            }
            catch
            {
                // a transient fetch failure leaves the previous snapshot on screen
                // rather than blanking the panel
            }

            // Both run after every fetch, even a failed one, so the voucher reload then works from
            // the previous Receipt. Permission is re-read on each reload, not cached.
            await Task.WhenAll(ApplyVoidPermissionAsync(), LoadVoucherImageAsync());
        }

        private async Task ApplyVoidPermissionAsync()
        {
            try
            {
                DrareriaShared.UI.Models.StaffMember staffMember = await _selroNexService.GetCurrentUserAsync();
                // A null staff member counts as having no permission, the same as a failed lookup
                // below.
                _canVoid = staffMember != null
                           && staffMember.HasPermission(DrareriaShared.UI.Util.PermissionHelper.VoidRefund);
            }
            catch
            {
                _canVoid = false;
            }

            RaisePropertyChanged(nameof(CanVoid));
            RaisePropertyChanged(nameof(CanEditMeta));
        }

        /// <summary>③ Edit the method/note/image in the payment dialog, pre-filled with
        /// this receipt, then reload after a successful save.</summary>
        private async void ExecuteEditMeta()
        {
            // These commands have no CanExecute, so this guard is what stops an edit of a missing
            // or voided receipt.
            if (Receipt == null || Receipt.IsVoided)
            {
                return;
            }

            Window owner = GetOwnerWindow();
            PaymentDialog window = new PaymentDialog(_selroNexService, new List<OrderModel>(), true)
            {
                Owner = owner
            };
            // Pre-filled from the current snapshot and tied to this receipt's voucher code.
            window.ShowExistingReceipt(new PaymentRecordModel
            {
                Amount = Receipt.TotalAmount,
                Method = Receipt.Method,
                Note = Receipt.Note,
                VoucherPath = Receipt.VoucherPath
            }, _paymentVoucherCode);
            window.ShowDialog();
            // Nothing is reloaded when the dialog is cancelled or the save fails.
            if (!window.SaveSucceeded)
            {
                return;
            }

            await LoadAsync();
        }

        private async void ExecuteVoid()
        {
            // These commands have no CanExecute, so this guard is what stops a second void or a
            // void before load.
            if (Receipt == null || Receipt.IsVoided)
            {
                return;
            }

            // A shared receipt's prompt gives the amount and how many orders it covers. Otherwise
            // it gives the amount and the method.
            string confirmText = Receipt.IsShared
                ? string.Format(LanguageHelper.GetStr("RpShopVoidSharedConfirm"), Receipt.AmountDisplay, Receipt.OrderCount)
                : LanguageHelper.GetStr("RpShopVoidOf") + Receipt.AmountDisplay + LanguageHelper.GetStr("RpShopVoidViaMethod") + Receipt.Method + LanguageHelper.GetStr("RpShopVoidContinue");

            MessageBoxResult result = MessageBox.Show(
                confirmText,
                LanguageHelper.GetStr("RpShopConfirmVoidTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                await _selroNexService.VoidPaymentAsync(_paymentVoucherCode, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    LanguageHelper.GetStr("RpShopConfirmVoidTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            // Reloads so IsVoided, StatusText and the Can* flags reflect the void.
            await LoadAsync();
        }

        private void ExecuteOpenVoucher()
        {
            string voucherPath = Receipt?.VoucherPath;
            if (string.IsNullOrEmpty(voucherPath))
            {
                return;
            }

            var viewer = new FilePreviewDialog(ImageUtils.ResolvePath(voucherPath),
                ImageUtils.BuildFileName(voucherPath, _paymentVoucherCode), null)
            {
                Owner = GetOwnerWindow()
            };
            viewer.ShowDialog();
        }

        private static Window GetOwnerWindow()
        {
            // Falls back to the main window when no window is active, e.g. when the app is in the
            // background.
            return Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                   ?? Application.Current.MainWindow;
        }

        private void ExecuteViewOrder(PaymentAllocation allocation)
        {
            // Allocations without an order number have nothing to open and are ignored.
            if (allocation == null || string.IsNullOrEmpty(allocation.OrderNo))
            {
                return;
            }

            OrderDetailDialog window = new OrderDetailDialog(_selroNexService, allocation.OrderNo);
            window.ShowOwned(GetOwnerWindow());
        }
    }
}
