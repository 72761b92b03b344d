/*
 * Holds the issue settings for a quotation dialog: output format, validity, payment terms, notes,
 * signature area and logo. It also holds a generating state that swaps the settings panel for a
 * progress panel. Derived properties such as IsPng, HasValidityDays and the two visibility flags
 * are computed from their source fields and re-announced by the source setters. The generate and
 * cancel commands set Confirmed, find the open window whose DataContext is this instance, and
 * close it with a matching DialogResult.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Linq;
using System.Windows;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 見積書を発行する前の「発行設定」画面の状態を保持する。
    /// 発行条件と進捗を一元管理する。
    /// </summary>
    internal sealed class QuotationSettingsViewModel : BindableBase
    {
        /// <summary>
        /// Defaults are PDF output, unlimited validity with 0 days, empty texts, signature area and
        /// logo included, and neither generating nor confirmed.
        /// </summary>
        private bool _isPdf = true;
        private bool _unlimitedValidity = true;
        private int _validityDays;
        private string _paymentTerms = string.Empty;
        private string _extraNotes = string.Empty;
        private bool _includeSignatureArea = true;
        private bool _showStoreLogo = true;
        private bool _isGenerating;
        private string _progressText = ResourceStrings.fqv(-1226140610);
        private bool _confirmed;

        public QuotationSettingsViewModel()
        {
            GenerateCommand = new DelegateCommand(OnGenerate);
            CancelCommand = new DelegateCommand(OnCancel);

            // 初期状態の出力形式を通知しておく
            RaisePropertyChanged(nameof(IsPdf));
            RaisePropertyChanged(nameof(IsPng));
        }

        /// <summary>出力形式。true=PDF, false=PNG。</summary>
        public bool IsPdf
        {
            get => _isPdf;
            set
            {
                // IsPng is raised even when the value did not change. Because IsPng's setter
                // writes IsPdf, a change from either side notifies both properties.
                _ = SetProperty(ref _isPdf, value);
                RaisePropertyChanged(nameof(IsPng));
            }
        }

        /// <summary>出力形式。true=PNG, false=PDF（IsPdf の反転）。</summary>
        public bool IsPng
        {
            get => !IsPdf;
            set => IsPdf = !value;
        }

        /// <summary>無期限。true の時は見積有効日数の入力欄を無効化する。</summary>
        public bool UnlimitedValidity
        {
            get => _unlimitedValidity;
            set
            {
                // HasValidityDays is derived, so it is re-raised here. ValidityDays keeps its
                // value while unlimited validity is on.
                _ = SetProperty(ref _unlimitedValidity, value);
                RaisePropertyChanged(nameof(HasValidityDays));
            }
        }

        /// <summary>無期限の反転。true の時に見積有効日数の入力欄を有効化する。</summary>
        public bool HasValidityDays => !UnlimitedValidity;

        /// <summary>見積有効日数。</summary>
        public int ValidityDays
        {
            get => _validityDays;
            // No range check is applied, so any int, including 0 or a negative number, is stored.
            set => _ = SetProperty(ref _validityDays, value);
        }

        /// <summary>支払条件文言。</summary>
        public string PaymentTerms
        {
            get => _paymentTerms;
            set => _ = SetProperty(ref _paymentTerms, value);
        }

        /// <summary>備考（任意）。</summary>
        public string ExtraNotes
        {
            get => _extraNotes;
            set => _ = SetProperty(ref _extraNotes, value);
        }

        /// <summary>署名欄を見積書に含める。</summary>
        public bool IncludeSignatureArea
        {
            get => _includeSignatureArea;
            set => _ = SetProperty(ref _includeSignatureArea, value);
        }

        /// <summary>見積書に店舗ロゴを入れる（既定ON）。</summary>
        public bool ShowStoreLogo
        {
            get => _showStoreLogo;
            set => _ = SetProperty(ref _showStoreLogo, value);
        }

        /// <summary>生成中フラグ。true の間は設定欄を隠し、進捗表示へ切り替える。</summary>
        public bool IsGenerating
        {
            get => _isGenerating;
            set
            {
                // Both visibility flags derive from this field, so they are re-raised together and
                // exactly one of the two panels is visible at a time.
                _ = SetProperty(ref _isGenerating, value);
                RaisePropertyChanged(nameof(IsSettingsVisible));
                RaisePropertyChanged(nameof(IsProgressVisible));
            }
        }

        /// <summary>進捗表示の文言。</summary>
        public string ProgressText
        {
            get => _progressText;
            set => _ = SetProperty(ref _progressText, value);
        }

        /// <summary>設定欄の表示可否（生成中は非表示）。</summary>
        public bool IsSettingsVisible => !IsGenerating;

        /// <summary>進捗表示の表示可否。</summary>
        public bool IsProgressVisible => IsGenerating;

        /// <summary>「発行する」確定時のみ true（呼出元はこれを見て処理を続行/中止する）。</summary>
        public bool Confirmed
        {
            get => _confirmed;
            // No change notification is raised here, so bindings do not see changes. The value is
            // read through the getter.
            private set => _confirmed = value;
        }

        /// <summary>「発行する」コマンド。</summary>
        public DelegateCommand GenerateCommand { get; }

        /// <summary>「キャンセル」コマンド。</summary>
        public DelegateCommand CancelCommand { get; }

        /// <summary>確定時の処理。呼出元が参照できるよう Confirmed を立ててダイアログを閉じる。</summary>
        private void OnGenerate()
        {
            Confirmed = true;
            // The window is found by comparing its DataContext by reference with this instance. If
            // Application.Current is null or no window matches, Confirmed stays set but nothing
            // closes. Setting DialogResult requires a window shown with ShowDialog, and the value
            // becomes ShowDialog's return value.
            Window? window = Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(ContainsQuotationSettingsDataContext);
            if (window is not null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        /// <summary>キャンセル時の処理。Confirmed は false のまま閉じる。</summary>
        private void OnCancel()
        {
            // Mirrors OnGenerate with false, so Confirmed is cleared and ShowDialog returns false
            // for the matching window.
            Confirmed = false;
            Window? window = Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(ContainsQuotationSettingsDataContext);
            if (window is not null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        /// <summary>対象ウィンドウのDataContextがこのViewModelかを判定する。</summary>
        private bool ContainsQuotationSettingsDataContext(Window win) => ReferenceEquals(win.DataContext, this);
    }
}
