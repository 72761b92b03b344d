/*
 * Backs a price-rule maintenance screen. It loads products, materials and price books from the
 * service, joins them into display rows, and filters those rows by product, material and search
 * text. A single modal dialog is switched by DialogMode between a read-only detail view, an editor
 * and overlays for trial pricing, tier boundaries and unit-change prompts; a closed overlay goes
 * back to _returnMode. The editor works on the working copy _editBook, and BuildBookFromEditor
 * folds the editor fields back into a PriceBook before trial, tier changes and save. Rows appear
 * only after LoadMasterDataAsync has filled the lists, and a save updates the local list, rebuilds
 * the rows and reopens the detail view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 计价规则维护页：单表 + 搜索 + 品名 × 材质档次组合计价 + 向导录入向导+试算+对话框。
    /// </summary>
    internal sealed class PriceBookManageViewModel : BindableBase
    {
        // -------------------------------------------------------------------
        // 搜索 + 列表数据
        // -------------------------------------------------------------------
        private readonly ObservableCollection<Product> _products;
        public ObservableCollection<Product> Products
        {
            get => _products;
        }

        private readonly ObservableCollection<Material> _materials;
        public ObservableCollection<Material> Materials
        {
            get => _materials;
        }

        /// <summary>
        /// Every joined row built by RebuildRows, before any filter. BookItems is the filtered view
        /// of this list, so changing a filter or the search text never calls the service again;
        /// only RebuildRows and LoadMasterDataAsync change what is here.
        /// </summary>
        private readonly List<PriceBookEntry> _allRows = new List<PriceBookEntry>();

        /// <summary>
        /// Bound list of rows shown on screen. ApplyFilter clears and refills it in _allRows order
        /// each time, so entries are the same PriceBookEntry objects held in _allRows, not copies.
        /// </summary>
        private readonly ObservableCollection<PriceBookEntry> _bookItems;
        public ObservableCollection<PriceBookEntry> BookItems
        {
            get => _bookItems;
        }

        private string _selectedProductFilterId = string.Empty;
        public string SelectedProductFilterId
        {
            get => _selectedProductFilterId;
            set
            {
                // Null is stored as an empty string, so "no filter" has a single value that
                // ApplyFilter and HasActiveFilters test with IsNullOrEmpty. When the value did not
                // change, nothing is raised and the rows are not filtered again.
                if (!SetProperty(ref _selectedProductFilterId, value ?? string.Empty, "SelectedProductFilterId"))
                {
                    return;
                }

                RaisePropertyChanged("ProductFilterDisplay");
                RaisePropertyChanged("HasActiveFilters");
                ApplyFilter();
            }
        }

        public string ProductFilterDisplay
        {
            get
            {
                // Shows the "all products" label both when no filter is set and when the id no
                // longer matches any loaded product. A stale id therefore still reads as "all",
                // though ApplyFilter keeps filtering by it until LoadMasterDataAsync clears it.
                if (string.IsNullOrEmpty(SelectedProductFilterId))
                {
                    return "全部品名";
                }

                Product product = Products.FirstOrDefault((Product x) => x.ProductId == SelectedProductFilterId);
                return product?.Name ?? "全部品名";
            }
        }

        private string _selectedMaterialFilterId = string.Empty;
        public string SelectedMaterialFilterId
        {
            get => _selectedMaterialFilterId;
            set
            {
                if (!SetProperty(ref _selectedMaterialFilterId, value ?? string.Empty, "SelectedMaterialFilterId"))
                {
                    return;
                }

                RaisePropertyChanged("MaterialFilterDisplay");
                RaisePropertyChanged("HasActiveFilters");
                ApplyFilter();
            }
        }

        public string MaterialFilterDisplay
        {
            get
            {
                // Works the same way as the product label: the "all materials" text is shown for
                // an empty id and for an id not found in Materials.
                if (string.IsNullOrEmpty(SelectedMaterialFilterId))
                {
                    return "全部材质";
                }

                Material material = Materials.FirstOrDefault((Material x) => x.MaterialId == SelectedMaterialFilterId);
                return material?.Name ?? "全部材质";
            }
        }

        public bool HasActiveFilters
        {
            get
            {
                if (!string.IsNullOrEmpty(SelectedProductFilterId) || !string.IsNullOrEmpty(SelectedMaterialFilterId))
                {
                    return true;
                }

                return false;
            }
        }

        public string BookCountDisplay
        {
            get
            {
                // The count comes from BookItems, so it is the number of rows that pass the
                // filters. ApplyFilter raises this property because it is computed and has no
                // backing field.
                return "计价规则 · " + BookItems.Count + " 条";
            }
        }

        public bool IsEmpty
        {
            get
            {
                // Returns false while master data is loading, so the empty placeholder is not
                // shown over a list that is still being filled. The IsLoadingMasterData setter
                // raises IsEmpty when loading ends.
                if (!IsLoadingMasterData)
                {
                    return BookItems.Count == 0;
                }

                return false;
            }
        }

        public string EmptyText
        {
            get
            {
                // The flag set when the service returned no book list takes precedence. Otherwise
                // any search text or filter selects the "nothing found" message instead of the "no
                // rules yet" one.
                if (_priceBooksUnavailable)
                {
                    return "暂无计价规则";
                }

                if (!string.IsNullOrWhiteSpace(SearchText) || !string.IsNullOrEmpty(SelectedProductFilterId) || !string.IsNullOrEmpty(SelectedMaterialFilterId))
                {
                    return "未找到相关计价";
                }

                return "暂无计价规则";
            }
        }

        private readonly ObservableCollection<string> _detailExamples;
        public ObservableCollection<string> DetailExamples
        {
            get => _detailExamples;
        }

        private readonly DelegateCommand<PriceBookEntry> _openDetailCommand;
        public DelegateCommand<PriceBookEntry> OpenDetailCommand
        {
            get => _openDetailCommand;
        }

        private readonly DelegateCommand _newBookCommand;
        public DelegateCommand NewBookCommand
        {
            get => _newBookCommand;
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Unlike the filter ids, a null value is stored as is; ApplyFilter treats null as
                // an empty search, which matches every row.
                if (SetProperty(ref _searchText, value, "SearchText"))
                {
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        /// Joins products with books. Books are taken per product, in the order of Products, so a
        /// book whose product is not loaded never becomes a row. A book with a material id that is
        /// not in Materials is skipped, while a book with an empty material id is kept with
        /// Material left null. Each row holds book.Clone() rather than the entry from _priceBooks,
        /// and a summary built with BuildSummary.
        /// </summary>
        private void RebuildRows()
        {
            _allRows.Clear();
            foreach (Product item in Products)
            {
                foreach (PriceBook item2 in _priceBooks.Where((PriceBook b) => b.ProductId == item.ProductId))
                {
                    Material material = Materials.FirstOrDefault((Material m) => m.MaterialId == item2.MaterialId);
                    // Both cases are needed: an empty id passes with a null Material, but a set id
                    // with no loaded material drops the row.
                    if (!string.IsNullOrEmpty(item2.MaterialId) && material == null)
                    {
                        continue;
                    }

                    _allRows.Add(new PriceBookEntry
                    {
                        Book = item2.Clone(),
                        Product = item,
                        Material = material,
                        Summary = BuildSummary(item2, item),
                        UpdatedDisplay = item2.UpdatedAt.ToString("yyyy-MM-dd HH:mm")
                    });
                }
            }

            // The filters are run again at once so BookItems matches the rebuilt rows; without
            // this the screen would keep showing rows from before the rebuild.
            ApplyFilter();
        }

        /// <summary>
        /// Product and material filters are exact ordinal matches on the ids in the row's book. The
        /// search text is trimmed and matched case-insensitively as a substring of the product
        /// name, material name, summary or remark; one hit is enough. Example: search "  ab "
        /// becomes "ab" and keeps a row whose remark is "xAbx". Blank search text keeps every row
        /// that passed the two filters.
        /// </summary>
        private void ApplyFilter()
        {
            string value = (SearchText ?? string.Empty).Trim();
            string productId = SelectedProductFilterId ?? string.Empty;
            string materialId = SelectedMaterialFilterId ?? string.Empty;
            BookItems.Clear();
            foreach (PriceBookEntry entry in _allRows)
            {
                if (productId.Length > 0 && !string.Equals(entry.Book?.ProductId, productId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (materialId.Length > 0 && !string.Equals(entry.Book?.MaterialId, materialId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (value.Length <= 0 || ContainsText(entry.ProductName, value) || ContainsText(entry.MaterialName, value) || ContainsText(entry.Summary, value) || ContainsText(entry.RemarkText, value))
                {
                    BookItems.Add(entry);
                }
            }

            // IsLastRow is recalculated after each filter, because a row that was last before may
            // now sit in the middle. With three visible rows, only index 2 gets true.
            for (int i = 0; i < BookItems.Count; i++)
            {
                BookItems[i].IsLastRow = i == BookItems.Count - 1;
            }

            // These three properties are computed from BookItems and the filter state, so they are
            // raised by hand after each refill.
            RaisePropertyChanged("BookCountDisplay");
            RaisePropertyChanged("IsEmpty");
            RaisePropertyChanged("EmptyText");
        }

        /// <summary>
        /// Null or empty text never matches. An empty search string never reaches here, because
        /// ApplyFilter checks its length first.
        /// </summary>
        private static bool ContainsText(string text, string search)
        {
            if (!string.IsNullOrEmpty(text))
            {
                return text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return false;
        }

        /// <summary>
        /// A book with exactly two boundaries and one rule counts as simple: the summary shows the
        /// rule's calc label, display unit price and basis unit, plus the minimum billable amount
        /// when the calc is not "once" and the minimum is above zero. Any other book counts as
        /// tiered and shows its rule count. Example: three rules measured by area give the count 3,
        /// the area label and the measure unit. A quantity-measured book uses a fixed per-piece
        /// text instead of the measure label.
        /// </summary>
        private static string BuildSummary(PriceBook b, Product prod)
        {
            if (b.Boundaries.Count == 2 && b.Rules.Count == 1)
            {
                PriceRule priceRule = b.Rules[0];
                string unit = priceRule.BasisUnitFor(prod?.Unit);
                string value = PriceCalc.Label(priceRule.Calc) + " · " + DecimalFormatter.FormatDecimal(priceRule.DisplayUnitPriceYuan) + " 元/" + unit;
                if (priceRule.Calc != "once" && priceRule.DisplayMinBillable.HasValue && priceRule.DisplayMinBillable.Value > 0m)
                {
                    decimal display = priceRule.DisplayMinBillable.Value;
                    value += $"（最低按 {display} {unit} 计费，实际 {display} {unit}）";
                }

                return value;
            }

            // The measure unit comes from the book's measure, the product's unit and the book's
            // chosen display unit; this result is used only in the non-quantity text below.
            string measureUnit = PriceBookFormat.MeasureUnit(b.Measure, prod?.Unit, b.MeasureDisplayUnit);
            if (!(b.Measure == "quantity"))
            {
                return $"{b.Rules.Count} 档 · 按{PriceMeasure.Label(b.Measure)} · 按{measureUnit}";
            }

            return string.Format("{0} 档 · 按件计费", b.Rules.Count, measureUnit);
        }

        /// <summary>
        /// Searches _allRows, not BookItems, so a book hidden by the current filters can still be
        /// opened. Returns false for an empty id and for a book that has no row, for example when
        /// its product is not loaded or its material id is unknown.
        /// </summary>
        public bool SelectBookById(string priceBookId)
        {
            if (string.IsNullOrEmpty(priceBookId))
            {
                return false;
            }

            // Ids are compared ordinally, and rows without a book are passed over.
            PriceBookEntry entry = _allRows.FirstOrDefault((PriceBookEntry x) => x.Book != null && string.Equals(x.Book.PriceBookId, priceBookId, StringComparison.Ordinal));
            if (entry == null)
            {
                return false;
            }

            OpenDetail(entry);
            return true;
        }

        /// <summary>
        /// The current product and material are set first, because GetBookName (used in the title)
        /// and QuantityUnit (used by RefreshDetail) read them. The detail view keeps its own clone
        /// of the row's book. Trial history from any earlier book is dropped, and _returnMode is
        /// Detail so an overlay opened from here comes back to the detail view.
        /// </summary>
        private void OpenDetail(PriceBookEntry entry)
        {
            if (entry?.Book == null)
            {
                return;
            }

            _currentProduct = entry.Product;
            _currentMaterial = entry.Material;
            _detailBook = entry.Book.Clone();
            TrialHistory.Clear();
            RaisePropertyChanged("HasTrialHistory");
            _returnMode = DialogMode2.Detail;
            RefreshDetail();
            ShowDetailDialog();
            // Opening is done last, after the mode and texts are in place. If the dialog is
            // already open, the setter sees no change and does nothing more.
            IsDialogOpen = true;
        }

        /// <summary>
        /// Backing field for DialogMode. The setter below raises every Is* flag derived from it,
        /// because the view reads those flags and not the mode itself.
        /// </summary>
        private DialogMode2 _dialogMode;

        // -------------------------------------------------------------------
        // 对话框状态
        // -------------------------------------------------------------------
        public DialogMode2 DialogMode
        {
            get => _dialogMode;
            private set
            {
                DialogMode2 previous = _dialogMode;
                if (!SetProperty(ref _dialogMode, value, "DialogMode"))
                {
                    return;
                }

                RaisePropertyChanged("IsDetailDialog");
                RaisePropertyChanged("IsEditDialog");
                RaisePropertyChanged("IsTrialDialog");
                RaisePropertyChanged("IsIntervalManage");
                RaisePropertyChanged("IsUnitPrompt");
                RaisePropertyChanged("IsEditOverlayOpen");
                // When the mode leaves an overlay mode (Trial, IntervalManage or UnitPrompt) for a
                // mode that is not one, the overlay flags are cleared after a 400 ms timer instead
                // of at once. Moving from one overlay mode to another schedules nothing.
                if (IsOverlayMode(previous) && !IsOverlayMode(value))
                {
                    ScheduleOverlayReset();
                }
            }
        }

        /// <summary>
        /// Trial, IntervalManage and UnitPrompt are the overlay modes; all others, None included,
        /// are not.
        /// </summary>
        private static bool IsOverlayMode(DialogMode2 mode)
        {
            if (mode != DialogMode2.Trial && mode != DialogMode2.IntervalManage)
            {
                return mode == DialogMode2.UnitPrompt;
            }

            return true;
        }

        /// <summary>
        /// True in Detail mode, and also while an overlay is open over a dialog that returns to
        /// Detail, so the detail view stays visible under the overlay.
        /// </summary>
        public bool IsDetailDialog
        {
            get
            {
                if (DialogMode != DialogMode2.Detail)
                {
                    if (IsEditOverlayOpen)
                    {
                        return _returnMode == DialogMode2.Detail;
                    }

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Same rule as IsDetailDialog: an overlay opened from the editor keeps the editor visible
        /// under it, because _returnMode is Edit.
        /// </summary>
        public bool IsEditDialog
        {
            get
            {
                if (DialogMode != DialogMode2.Edit)
                {
                    if (IsEditOverlayOpen)
                    {
                        return _returnMode == DialogMode2.Edit;
                    }

                    return false;
                }

                return true;
            }
        }

        private bool _isNewBook;
        public bool IsNewBook
        {
            get => _isNewBook;
        }

        public bool IsTrialDialog
        {
            get
            {
                return DialogMode == DialogMode2.Trial;
            }
        }

        public bool IsIntervalManage
        {
            get
            {
                return DialogMode == DialogMode2.IntervalManage;
            }
        }

        public bool IsUnitPrompt
        {
            get
            {
                return DialogMode == DialogMode2.UnitPrompt;
            }
        }

        /// <summary>
        /// Tracks which overlay content is shown, apart from DialogMode. SetOverlay sets it when an
        /// overlay opens, and only ClearOverlay resets it, either directly or from the timer
        /// started when the mode leaves an overlay.
        /// </summary>
        private DialogMode2 _overlayMode;
        public bool IsOverlayTrial
        {
            get
            {
                return _overlayMode == DialogMode2.Trial;
            }
        }
        public bool IsOverlayIntervalManage
        {
            get
            {
                return _overlayMode == DialogMode2.IntervalManage;
            }
        }
        public bool IsOverlayUnitPrompt
        {
            get
            {
                return _overlayMode == DialogMode2.UnitPrompt;
            }
        }

        /// <summary>
        /// Stops a pending reset timer first. Otherwise a reset scheduled when the previous overlay
        /// closed could fire after the new overlay opens and clear it.
        /// </summary>
        private void SetOverlay(DialogMode2 mode)
        {
            if (_overlayTimer != null)
            {
                _overlayTimer.Stop();
                _overlayTimer = null;
            }

            _overlayMode = mode;
            RaisePropertyChanged("IsOverlayTrial");
            RaisePropertyChanged("IsOverlayIntervalManage");
            RaisePropertyChanged("IsOverlayUnitPrompt");
        }

        /// <summary>
        /// Besides resetting the overlay mode, this drops the current unit prompt, so all the
        /// UnitPrompt* texts become empty and a later ShowUnitPrompt is no longer blocked by an old
        /// prompt.
        /// </summary>
        public void ClearOverlay()
        {
            if (_overlayTimer != null)
            {
                _overlayTimer.Stop();
                _overlayTimer = null;
            }

            _overlayMode = DialogMode2.None;
            _unitPrompt = null;
            RaisePropertyChanged("IsOverlayTrial");
            RaisePropertyChanged("IsOverlayIntervalManage");
            RaisePropertyChanged("IsOverlayUnitPrompt");
            RaiseUnitPromptChanged();
        }

        /// <summary>
        /// Any pending timer is stopped before a new one replaces it, so only the newest timer can
        /// clear. A timer fires once and then stops itself.
        /// </summary>
        private void ScheduleOverlayReset()
        {
            if (_overlayTimer != null)
            {
                _overlayTimer.Stop();
            }

            DispatcherTimer timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400.0)
            };
            timer.Tick += delegate
            {
                timer.Stop();
                // Only the timer that is still current clears the field, so a stale tick cannot
                // null the reference to a newer timer.
                if (_overlayTimer == timer)
                {
                    _overlayTimer = null;
                }

                // If an overlay was reopened during the 400 ms wait, DialogMode is an overlay mode
                // again and the overlay is left in place.
                if (!IsOverlayMode(DialogMode))
                {
                    ClearOverlay();
                }
            };
            _overlayTimer = timer;
            timer.Start();
        }

        private UnitPrompt _unitPrompt;
        public string UnitPromptHeader
        {
            get
            {
                // Each prompt text falls back to an empty string when no prompt is held, for
                // example after ClearOverlay.
                return _unitPrompt?.GetHeader() ?? string.Empty;
            }
        }
        public string UnitPromptConvertTitle
        {
            get
            {
                return _unitPrompt?.GetConvertTitle() ?? string.Empty;
            }
        }
        public string UnitPromptConvertDetail
        {
            get
            {
                return _unitPrompt?.GetConvertDetail() ?? string.Empty;
            }
        }
        public string UnitPromptKeepTitle
        {
            get
            {
                return _unitPrompt?.GetKeepTitle() ?? string.Empty;
            }
        }
        public string UnitPromptKeepDetail
        {
            get
            {
                return _unitPrompt?.GetKeepDetail() ?? string.Empty;
            }
        }
        public string UnitPromptHint
        {
            get
            {
                return _unitPrompt?.Hint ?? string.Empty;
            }
        }

        /// <summary>
        /// Ignores a null prompt. While a prompt is already shown in UnitPrompt mode, a new request
        /// is ignored as well, so the shown prompt keeps its own actions. The mode is set before
        /// SetOverlay, and the overlay is narrower (520) than the trial overlay.
        /// </summary>
        public void ShowUnitPrompt(UnitPrompt prompt)
        {
            if (prompt == null || (_unitPrompt != null && DialogMode == DialogMode2.UnitPrompt))
            {
                return;
            }

            _unitPrompt = prompt;
            OverlayTitle = "计量单位已变更";
            OverlayWidth = 520.0;
            DialogMode = DialogMode2.UnitPrompt;
            SetOverlay(DialogMode2.UnitPrompt);
            RaiseUnitPromptChanged();
        }

        /// <summary>
        /// The selector picks which of the prompt's actions runs, and that action may be null. The
        /// editor is shown again only if the mode is still UnitPrompt. That mode change schedules
        /// the overlay reset, which later clears _unitPrompt.
        /// </summary>
        private void ApplyUnitPrompt(Func<UnitPrompt, Action> selectAction)
        {
            UnitPrompt prompt = _unitPrompt;
            if (prompt != null)
            {
                selectAction(prompt)?.Invoke();
            }

            if (DialogMode == DialogMode2.UnitPrompt)
            {
                DialogMode = DialogMode2.Edit;
            }
        }

        /// <summary>
        /// Runs the prompt's cancel action, if the prompt and action exist, and then returns to the
        /// editor. BackToReturnMode also routes here when a prompt is open.
        /// </summary>
        private void CancelUnitPrompt()
        {
            _unitPrompt?.GetCancelAction()?.Invoke();
            if (DialogMode == DialogMode2.UnitPrompt)
            {
                DialogMode = DialogMode2.Edit;
            }
        }

        /// <summary>
        /// Raises every property the prompt overlay binds to, because the texts are read from
        /// _unitPrompt and have no fields of their own.
        /// </summary>
        private void RaiseUnitPromptChanged()
        {
            RaisePropertyChanged("IsUnitPrompt");
            RaisePropertyChanged("UnitPromptHeader");
            RaisePropertyChanged("UnitPromptConvertTitle");
            RaisePropertyChanged("UnitPromptConvertDetail");
            RaisePropertyChanged("UnitPromptKeepTitle");
            RaisePropertyChanged("UnitPromptKeepDetail");
            RaisePropertyChanged("UnitPromptHint");
        }

        private string _newBookHint = string.Empty;
        public string NewBookHint
        {
            get => _newBookHint;
            private set
            {
                // HasNewBookHint depends only on this text, so it is raised only when the text
                // actually changes.
                if (SetProperty(ref _newBookHint, value, "NewBookHint"))
                {
                    RaisePropertyChanged("HasNewBookHint");
                }
            }
        }

        public bool HasNewBookHint
        {
            get
            {
                return !string.IsNullOrEmpty(NewBookHint);
            }
        }

        private bool _isNewBookHintWarning;
        public bool IsNewBookHintWarning
        {
            get => _isNewBookHintWarning;
            private set
            {
                SetProperty(ref _isNewBookHintWarning, value, "IsNewBookHintWarning");
            }
        }

        /// <summary>
        /// Read as true in any overlay mode. Setting it to true does nothing; setting it to false
        /// while an overlay is open goes through BackToReturnMode, so closing the overlay from the
        /// view returns to the same place as the back command.
        /// </summary>
        public bool IsEditOverlayOpen
        {
            get
            {
                if (DialogMode != DialogMode2.Trial && DialogMode != DialogMode2.IntervalManage)
                {
                    return DialogMode == DialogMode2.UnitPrompt;
                }

                return true;
            }
            set
            {
                if (!value && IsEditOverlayOpen)
                {
                    BackToReturnMode();
                }
            }
        }

        /// <summary>
        /// Closing (false) resets all dialog state through ResetDialog. Opening does no setup, so
        /// callers prepare the books, mode and titles before setting this to true.
        /// </summary>
        private bool _isDialogOpen;
        public bool IsDialogOpen
        {
            get => _isDialogOpen;
            set
            {
                if (!SetProperty(ref _isDialogOpen, value, "IsDialogOpen"))
                {
                    return;
                }

                if (!value)
                {
                    ResetDialog();
                }
            }
        }

        /// <summary>
        /// _returnMode is reset before DialogMode. Leaving an overlay mode schedules a timed reset,
        /// but the ClearOverlay that follows stops that timer and clears at once. After that, the
        /// new-book state, editor texts, all three working books and the trial history are dropped,
        /// so the next open starts empty.
        /// </summary>
        private void ResetDialog()
        {
            _returnMode = DialogMode2.None;
            DialogMode = DialogMode2.None;
            ClearOverlay();
            _isNewBook = false;
            RaisePropertyChanged("IsNewBook");
            SaveCommand.RaiseCanExecuteChanged();
            _newBookUnit = null;
            _unitMismatchHint = string.Empty;
            RemarkText = string.Empty;
            DetailRemark = string.Empty;
            NewBookHint = string.Empty;
            IsNewBookHintWarning = false;
            NewProduct = null;
            NewMaterial = null;
            _detailBook = null;
            _editBook = null;
            _trialBook = null;
            TrialHistory.Clear();
            RaisePropertyChanged("HasTrialHistory");
        }

        private string _dialogTitle = string.Empty;
        public string DialogTitle
        {
            get => _dialogTitle;
            private set
            {
                SetProperty(ref _dialogTitle, value, "DialogTitle");
            }
        }

        private DelegateCommand _dialogBackCommand;
        public DelegateCommand DialogBackCommand
        {
            get => _dialogBackCommand;
            private set
            {
                SetProperty(ref _dialogBackCommand, value, "DialogBackCommand");
            }
        }

        private double _dialogWidth = 820.0;
        public double DialogWidth
        {
            get => _dialogWidth;
            private set
            {
                SetProperty(ref _dialogWidth, value, "DialogWidth");
            }
        }

        private double _dialogHeight = 600.0;
        public double DialogHeight
        {
            get => _dialogHeight;
            private set
            {
                SetProperty(ref _dialogHeight, value, "DialogHeight");
            }
        }

        private string _overlayTitle = string.Empty;
        public string OverlayTitle
        {
            get => _overlayTitle;
            private set
            {
                SetProperty(ref _overlayTitle, value, "OverlayTitle");
            }
        }

        private double _overlayWidth = 660.0;
        public double OverlayWidth
        {
            get => _overlayWidth;
            private set
            {
                SetProperty(ref _overlayWidth, value, "OverlayWidth");
            }
        }

        /// <summary>
        /// Gives "product · material" when a material is set, otherwise the product name, or an
        /// empty string when neither is set.
        /// </summary>
        private string GetBookName()
        {
            if (_currentMaterial != null)
            {
                return $"{_currentProduct?.Name} · {_currentMaterial.Name}";
            }

            return _currentProduct?.Name ?? string.Empty;
        }

        /// <summary>
        /// Adds the book name after a dash only when one exists. For title T with product P and
        /// material M, the result is "T — P · M"; with no product or material, it is just T.
        /// </summary>
        private string WithBookName(string title)
        {
            if (!string.IsNullOrEmpty(GetBookName()))
            {
                return $"{title} — {GetBookName()}";
            }

            return title;
        }

        /// <summary>
        /// Clears the new-book flag as well, because SaveBookAsync uses this to show a book that
        /// was just created. Back from the detail view closes the dialog; the size is 820 × 600.
        /// </summary>
        private void ShowDetailDialog()
        {
            _isNewBook = false;
            RaisePropertyChanged("IsNewBook");
            SaveCommand.RaiseCanExecuteChanged();
            DialogMode = DialogMode2.Detail;
            DialogTitle = "计价详情 — " + GetBookName();
            DialogBackCommand = BackToListCommand;
            DialogWidth = 820.0;
            DialogHeight = 600.0;
        }

        /// <summary>
        /// A new book has no detail view, so its back button closes the dialog, while an existing
        /// book goes back to its detail. SaveCommand is re-queried because CanSave depends on the
        /// new-book state.
        /// </summary>
        private void ShowEditDialog()
        {
            DialogMode = DialogMode2.Edit;
            if (_isNewBook)
            {
                DialogTitle = BuildNewBookTitle();
                DialogBackCommand = BackToListCommand;
            }
            else
            {
                DialogTitle = "编辑计价 — " + GetBookName();
                DialogBackCommand = BackToDetailCommand;
            }

            DialogWidth = 900.0;
            DialogHeight = 640.0;
            SaveCommand.RaiseCanExecuteChanged();
        }

        private void CloseDialog()
        {
            IsDialogOpen = false;
        }

        /// <summary>
        /// Unsaved edits are dropped with _editBook, and the detail fields are rebuilt from
        /// _detailBook. A new book has no detail book, so back just closes the dialog.
        /// </summary>
        private void BackToDetail()
        {
            if (_detailBook == null)
            {
                CloseDialog();
                return;
            }

            _editBook = null;
            _returnMode = DialogMode2.Detail;
            RefreshDetail();
            ShowDetailDialog();
            IsDialogOpen = true;
        }

        /// <summary>
        /// An open unit prompt is cancelled rather than just hidden, so its cancel action runs.
        /// Otherwise the dialog goes back to _returnMode, refreshing detail first so it shows the
        /// current _detailBook. With no return mode, the dialog closes.
        /// </summary>
        private void BackToReturnMode()
        {
            if (DialogMode == DialogMode2.UnitPrompt)
            {
                CancelUnitPrompt();
            }
            else if (_returnMode == DialogMode2.Edit)
            {
                DialogMode = DialogMode2.Edit;
            }
            else if (_returnMode == DialogMode2.Detail)
            {
                RefreshDetail();
                DialogMode = DialogMode2.Detail;
            }
            else
            {
                CloseDialog();
            }
        }

        /// <summary>
        /// Set by RefreshDetail; true when the detail book has two boundaries and one rule.
        /// </summary>
        private bool _detailIsSimple;

        // -------------------------------------------------------------------
        // 详情 DetailBasis（只读）
        // -------------------------------------------------------------------
        public bool DetailIsSimple
        {
            get => _detailIsSimple;
            private set
            {
                SetProperty(ref _detailIsSimple, value, "DetailIsSimple");
            }
        }

        private string _detailBasisLabel = string.Empty;
        public string DetailBasisLabel
        {
            get => _detailBasisLabel;
            private set
            {
                SetProperty(ref _detailBasisLabel, value, "DetailBasisLabel");
            }
        }

        /// <summary>
        /// Null, not empty, for simple books, so HasDetailIntervalCount turns false and the count
        /// line is hidden.
        /// </summary>
        private string _detailIntervalCountLabel;
        public string DetailIntervalCountLabel
        {
            get => _detailIntervalCountLabel;
            private set
            {
                if (SetProperty(ref _detailIntervalCountLabel, value, "DetailIntervalCountLabel"))
                {
                    RaisePropertyChanged("HasDetailIntervalCount");
                }
            }
        }

        public bool HasDetailIntervalCount
        {
            get
            {
                return !string.IsNullOrEmpty(DetailIntervalCountLabel);
            }
        }

        private string _detailMinChargeLabel = string.Empty;
        public string DetailMinChargeLabel
        {
            get => _detailMinChargeLabel;
            private set
            {
                SetProperty(ref _detailMinChargeLabel, value, "DetailMinChargeLabel");
            }
        }

        private string _detailPrice = string.Empty;
        public string DetailPrice
        {
            get => _detailPrice;
            private set
            {
                SetProperty(ref _detailPrice, value, "DetailPrice");
            }
        }

        private string _detailSimpleSummary = string.Empty;
        public string DetailSimpleSummary
        {
            get => _detailSimpleSummary;
            private set
            {
                SetProperty(ref _detailSimpleSummary, value, "DetailSimpleSummary");
            }
        }

        private string _detailRemark = string.Empty;
        public string DetailRemark
        {
            get => _detailRemark;
            private set
            {
                if (SetProperty(ref _detailRemark, value, "DetailRemark"))
                {
                    RaisePropertyChanged("HasDetailRemark");
                }
            }
        }

        public bool HasDetailRemark
        {
            get
            {
                return !string.IsNullOrWhiteSpace(DetailRemark);
            }
        }

        /// <summary>
        /// One read-only row per rule of a tiered book, filled by RefreshDetail and cleared for
        /// simple books.
        /// </summary>
        private readonly ObservableCollection<PriceRow> _detailRuleRows;
        public ObservableCollection<PriceRow> DetailRuleRows
        {
            get => _detailRuleRows;
        }

        private readonly DelegateCommand _editFromDetailCommand;

        // -------------------------------------------------------------------
        // 向导录入 EditWizard
        // -------------------------------------------------------------------
        public DelegateCommand EditFromDetailCommand
        {
            get => _editFromDetailCommand;
        }

        /// <summary>
        /// The editor works on a clone of the detail book, so leaving the editor leaves _detailBook
        /// as it was. The book is tiered when it has more than two boundaries or more than one
        /// rule. _returnMode is Edit so overlays opened from the editor come back to it.
        /// </summary>
        private void EditFromDetail()
        {
            if (_detailBook == null)
            {
                return;
            }

            _editBook = _detailBook.Clone();
            _isTiered = _editBook.Boundaries.Count > 2 || _editBook.Rules.Count > 1;
            _returnMode = DialogMode2.Edit;
            LoadEditor();
            ShowEditDialog();
            IsDialogOpen = true;
        }

        /// <summary>
        /// The remark is always updated. When the book is null or has no boundaries or rules, the
        /// method stops there, and the other detail fields keep their previous values. Money is
        /// stored in fen and shown in yuan: MinChargeFen 1250 gives 1250 / 100 = 12.5. Example
        /// lines are rebuilt at the end for both simple and tiered books.
        /// </summary>
        private void RefreshDetail()
        {
            PriceBook priceBook = _detailBook;
            DetailRemark = priceBook?.Remark ?? string.Empty;
            if (priceBook?.Boundaries == null || priceBook.Rules == null || priceBook.Rules.Count == 0)
            {
                return;
            }

            // Uses the same simple/tiered test as BuildSummary and LoadEditor: exactly two
            // boundaries and one rule.
            DetailIsSimple = priceBook.Boundaries.Count == 2 && priceBook.Rules.Count == 1;
            string quantityUnit = QuantityUnit;
            if (DetailIsSimple)
            {
                PriceRule priceRule = priceBook.Rules[0];
                string value = priceRule.BasisUnitFor(quantityUnit);
                DetailBasisLabel = PriceCalc.Label(priceRule.Calc) + "（按件计费）";
                DetailIntervalCountLabel = null;
                DetailMinChargeLabel = string.Format("客户最低核算 {0} 元", (decimal)priceBook.MinChargeFen / 100m);
                DetailPrice = "¥ " + DecimalFormatter.FormatDecimal(priceRule.DisplayUnitPriceYuan) + " / " + value;
                string value2 = PriceCalc.Label(priceRule.Calc) + "（按件计费）";
                // The minimum billable amount is shown only for calcs other than "once" and only
                // when it is set and above zero; the minimum charge text is always added after it.
                if (priceRule.Calc != "once")
                {
                    decimal? displayMinBillable = priceRule.DisplayMinBillable;
                    if (displayMinBillable.HasValue)
                    {
                        displayMinBillable = priceRule.DisplayMinBillable;
                        if (displayMinBillable.Value > 0m)
                        {
                            displayMinBillable = priceRule.DisplayMinBillable;
                            decimal num = displayMinBillable.Value;
                            value2 += $"（最低按 {num} {value} 计费，实际 {num} {value}）";
                        }
                    }
                }

                value2 += $"，客户最低核算 {(decimal)priceBook.MinChargeFen / 100m} 元";
                DetailSimpleSummary = value2;
                DetailRuleRows.Clear();
            }
            else
            {
                // For tiered books the basis line names the measure and the measure unit instead
                // of a single price, and the simple-book fields are emptied.
                string measureUnit = PriceBookFormat.MeasureUnit(priceBook.Measure, quantityUnit, priceBook.MeasureDisplayUnit);
                DetailBasisLabel = "按" + PriceMeasure.Label(priceBook.Measure) + "分档，按" + measureUnit + "计费";
                DetailIntervalCountLabel = $"共 {priceBook.Rules.Count} 个计价区间";
                DetailMinChargeLabel = string.Format("客户最低核算 {0} 元", (decimal)priceBook.MinChargeFen / 100m);
                DetailPrice = string.Empty;
                DetailSimpleSummary = string.Empty;
                DetailRuleRows.Clear();
                for (int i = 0; i < priceBook.Rules.Count; i++)
                {
                    PriceRule priceRule2 = priceBook.Rules[i];
                    string value3 = priceRule2.BasisUnitFor(quantityUnit);
                    // Each row gets its range text from the book's boundaries at the same index,
                    // so the rule list and the boundary list must stay aligned: rule i prices the
                    // interval from boundary i to boundary i+1.
                    DetailRuleRows.Add(new PriceRow
                    {
                        RangeText = PriceBookFormat.RangeInequality(priceBook, i, quantityUnit, plusOneForDecimal: true),
                        Quantity = PriceCalc.Label(priceRule2.Calc),
                        UnitPriceText = "¥ " + DecimalFormatter.FormatDecimal(priceRule2.DisplayUnitPriceYuan),
                        UnitLabel = priceRule2.UnitLabelFor(quantityUnit),
                        MinBillableText = (((priceRule2.Calc != "once" && priceRule2.DisplayMinBillable.HasValue && priceRule2.DisplayMinBillable.Value > 0m) ? $"最低核算 {priceRule2.DisplayMinBillable.Value} {value3}" : "最低核算 —")),
                        IsLastRow = i == priceBook.Rules.Count - 1
                    });
                }
            }

            // Examples are cleared on every refresh, so they always describe the current
            // _detailBook.
            DetailExamples.Clear();
            BuildDetailExamples(priceBook, quantityUnit);
            RaisePropertyChanged("DetailRuleRows");
        }

        /// <summary>
        /// A quantity-measured book gets sample orders of 50, 200 and 500 pieces. Other measures
        /// get fixed width × height samples chosen by measure, each priced for one piece. An
        /// unknown measure leaves the list empty, and any sample the calculator cannot price is
        /// skipped, so fewer lines than samples can appear.
        /// </summary>
        private void BuildDetailExamples(PriceBook book, string quantityUnit)
        {
            if (book.Measure == "quantity")
            {
                int[] array = new int[3] { 50, 200, 500 };
                foreach (int num in array)
                {
                    QuotePriceResult quotePriceResult = QuotePriceCalculator.Calculate(book, null, null, "张", num);
                    if (quotePriceResult.HasPrice)
                    {
                        // MatchedIndex is read only when HasPrice is true, and it indexes the
                        // book's rule list to find the rule that applied.
                        PriceRule priceRule = book.Rules[quotePriceResult.MatchedIndex];
                        DetailExamples.Add((priceRule.Calc == "once") ? string.Format("订 {0} {1} · 按件 ¥{2} × {3} = {4}", num, quantityUnit, quotePriceResult.UnitPriceYuan, num, quotePriceResult.AmountYuan) : string.Format("订 {0} {1} · 折算 {2} = {3}", num, quantityUnit, DescribeBilling(book, quotePriceResult, priceRule, quantityUnit), quotePriceResult.AmountYuan));
                    }
                }

                return;
            }

            List<double[]> list = new List<double[]>();
            switch (book.Measure)
            {
                case "area":
                    // A tiered area book gets three samples and a single-rule area book two.
                    if (book.Rules.Count > 1)
                    {
                        list.Add(new double[2] { 0.6, 0.4 });
                        list.Add(new double[2] { 1.1, 1.1 });
                        list.Add(new double[2] { 0.1, 0.1 });
                    }
                    else
                    {
                        list.Add(new double[2] { 0.5, 0.5 });
                        list.Add(new double[2] { 3.0, 2.0 });
                    }

                    break;
                case "plank_width":
                    list.Add(new double[2] { 0.8, 5.0 });
                    list.Add(new double[2] { 0.6, 0.9 });
                    break;
                case "length":
                    list.Add(new double[2] { 3.0, 1.5 });
                    break;
            }

            foreach (double[] item in list)
            {
                QuotePriceResult quotePriceResult2 = QuotePriceCalculator.Calculate(book, item[0], item[1], "米", 1);
                if (quotePriceResult2.HasPrice)
                {
                    PriceRule priceRule2 = book.Rules[quotePriceResult2.MatchedIndex];
                    DetailExamples.Add($"示例：宽 {item[0]} 米 × 高 {item[1]} 米 → 折算 {DescribeBilling(book, quotePriceResult2, priceRule2, quantityUnit)} → 单价档 {quotePriceResult2.AmountYuan}");
                }
            }
        }

        /// <summary>
        /// A "once" rule is described by its per-piece price only. Otherwise the billed quantity is
        /// shown in display units: BillingQuantity × DisplayUnitScale, so BillingQuantity 0.25 with
        /// scale 100 shows 25. When the minimum billable amount applied, the text is replaced by
        /// one showing the raw quantity beside the billed one. A minimum-charge hit appends the
        /// order minimum in yuan.
        /// </summary>
        private static string DescribeBilling(PriceBook book, QuotePriceResult result, PriceRule rule, string quantityUnit)
        {
            if (rule.Calc == "once")
            {
                return "按件 ¥" + DecimalFormatter.FormatDecimal(rule.DisplayUnitPriceYuan);
            }

            string value = rule.BasisUnitFor(quantityUnit);
            decimal displayUnitScale = rule.DisplayUnitScale;
            decimal num = result.BillingQuantity * displayUnitScale;
            string text = string.Format("{0} {1}{2} × ¥{3}/{4}", PriceCalc.Label(rule.Calc), num, value, DecimalFormatter.FormatDecimal(rule.DisplayUnitPriceYuan), value);
            if (result.MinBillableHit)
            {
                decimal num2 = result.RawBillingQuantity * displayUnitScale;
                text = $"{PriceCalc.Label(rule.Calc)} {num2}{value} 实际，但低于单价表标注的 {num}{value}。按 {num}{value} 核算";
            }

            if (result.MinChargeHit)
            {
                text += string.Format("。按订单计客户最低核算 {0} 元", (decimal)book.MinChargeFen / 100m);
            }

            return text;
        }

        /// <summary>
        /// Acts only while a new book is being created. The first product picked fixes _newBookUnit
        /// (a blank unit counts as the piece unit). Later picks are compared against that first
        /// unit and set or clear the mismatch hint; _newBookUnit itself does not change. The
        /// quantity unit and the hint or title are then refreshed.
        /// </summary>
        private Product _newProduct;
        public Product NewProduct
        {
            get => _newProduct;
            set
            {
                if (!SetProperty(ref _newProduct, value, "NewProduct") || !_isNewBook)
                {
                    return;
                }

                _currentProduct = value;
                if (value != null)
                {
                    // Uses the same fallback as QuantityUnit, so a blank product unit compares
                    // equal to an explicit piece unit.
                    string value2 = (string.IsNullOrWhiteSpace(value.Unit) ? "个" : value.Unit);
                    if (_newBookUnit == null)
                    {
                        _newBookUnit = value2;
                    }
                    else
                    {
                        _unitMismatchHint = (string.Equals(_newBookUnit, value2, StringComparison.Ordinal) ? string.Empty : ("当前正在为同一04品名补充某材质档次的01计价规则。同一品名下所有材质档次应共用统一计量单位\r\n（当前品名为 “" + _newBookUnit + "”，所选品名为 “" + value2 + "”），请留意\r\n。"));
                    }
                }

                RefreshQuantityUnit();
                RefreshNewBookState();
            }
        }

        private Material _newMaterial;
        public Material NewMaterial
        {
            get => _newMaterial;
            set
            {
                // Like NewProduct, this only acts for a new book; it updates the current material
                // used in titles and the duplicate check.
                if (!SetProperty(ref _newMaterial, value, "NewMaterial") || !_isNewBook)
                {
                    return;
                }

                _currentMaterial = value;
                RefreshNewBookState();
            }
        }

        /// <summary>
        /// _isNewBook is set first so the editor and the setters below take the new-book branch.
        /// The selections are cleared, the editor starts from a default single-interval book in
        /// simple mode, and _returnMode is Edit so overlays come back to the editor.
        /// RefreshNewBookState runs last so the title and hint reflect the empty selection.
        /// </summary>
        private void StartNewBook()
        {
            _isNewBook = true;
            RaisePropertyChanged("IsNewBook");
            _currentProduct = null;
            _currentMaterial = null;
            _newBookUnit = null;
            _unitMismatchHint = string.Empty;
            NewProduct = null;
            NewMaterial = null;
            _detailBook = null;
            _editBook = CreateDefaultBook();
            _isTiered = false;
            _returnMode = DialogMode2.Edit;
            LoadEditor();
            ShowEditDialog();
            IsDialogOpen = true;
            RefreshNewBookState();
        }

        /// <summary>
        /// Preselects the product and then the material for a new book; an id that matches nothing
        /// leaves that selection null, and the hint asks for it.
        /// </summary>
        public void PrepareNewBook(string productId, string materialId)
        {
            StartNewBook();
            if (!string.IsNullOrEmpty(productId))
            {
                NewProduct = Products.FirstOrDefault((Product x) => x.ProductId == productId);
            }

            if (!string.IsNullOrEmpty(materialId))
            {
                NewMaterial = Materials.FirstOrDefault((Material x) => x.MaterialId == materialId);
            }
        }

        /// <summary>
        /// One open-ended interval, [0, null), priced by one area rule at zero with no minimum, so
        /// the editor has a complete structure to show before anything is entered.
        /// </summary>
        private static PriceBook CreateDefaultBook()
        {
            return new PriceBook
            {
                PriceBookId = NewBookId(),
                Measure = "area",
                MeasureDisplayUnit = "平方米",
                MinChargeFen = 0L,
                Boundaries = new List<decimal?>
                {
                    0m,
                    null
                },
                Rules = new List<PriceRule>
                {
                    new PriceRule
                    {
                        RuleId = "use_default",
                        Calc = "area",
                        UnitPriceFen = 0L,
                        MinBillable = 0m,
                        Rounding = "half_up",
                        Step = 0.01m
                    }
                },
                UpdatedAt = DateTime.Now
            };
        }

        /// <summary>
        /// "book_" followed by the first six hex digits of a new GUID in upper case, for example
        /// "book_3F9A0C". Uniqueness against existing books is not checked here.
        /// </summary>
        private static string NewBookId()
        {
            return "book_" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        }

        /// <summary>
        /// Maps a rule back to the unit selector value: length calcs give metre or centimetre, area
        /// gives square metre or square centimetre, and every other calc, "once" included, gives
        /// metre.
        /// </summary>
        private static string GetDisplayUnit(PriceRule rule)
        {
            if (PriceCalc.IsLength(rule.Calc))
            {
                if (!rule.UsesCentimeter)
                {
                    return "米";
                }

                return "厘米";
            }

            if (rule.Calc == "area")
            {
                if (!rule.UsesSquareCentimeter)
                {
                    return "平方米";
                }

                return "平方厘米";
            }

            return "米";
        }

        /// <summary>
        /// Pushes the product's unit into every tier row and raises each property whose text
        /// includes it, because the product can change while the editor is open.
        /// </summary>
        private void RefreshQuantityUnit()
        {
            string quantityUnit = QuantityUnit;
            foreach (PriceRow2 row in EditRuleRows)
            {
                row.SetQuantityUnit(quantityUnit);
            }

            RaisePropertyChanged("QuantityUnit");
            RaisePropertyChanged("SimpleUnitLabel");
            RaisePropertyChanged("SimpleBasisUnit");
            RaisePropertyChanged("SimpleSummary");
            RaiseMeasureChanged();
        }

        /// <summary>
        /// Checks _priceBooks, the full loaded list rather than the filtered rows, for a book with
        /// the same product and material ids. Without both selections it reports no duplicate.
        /// </summary>
        private bool IsDuplicateCombination()
        {
            if (NewProduct == null || NewMaterial == null)
            {
                return false;
            }

            return _priceBooks.Any((PriceBook b) => b.ProductId == NewProduct.ProductId && b.MaterialId == NewMaterial.MaterialId);
        }

        /// <summary>
        /// Saving is blocked while a save is running. An existing book can always be saved; a new
        /// one needs a product, a material and a combination that does not exist yet.
        /// </summary>
        private bool CanSave()
        {
            if (_isSaving)
            {
                return false;
            }

            if (!_isNewBook)
            {
                return true;
            }

            return NewProduct != null && NewMaterial != null && !IsDuplicateCombination();
        }

        /// <summary>
        /// Hint priority: a missing selection first (not a warning), then a duplicate (warning),
        /// then a unit mismatch, shown only when the measure is quantity or the simple calc is
        /// "once". Otherwise the hint is cleared. The title and the save command are refreshed on
        /// every call.
        /// </summary>
        private void RefreshNewBookState()
        {
            if (!_isNewBook)
            {
                return;
            }

            DialogTitle = BuildNewBookTitle();
            SaveCommand.RaiseCanExecuteChanged();
            if (NewProduct == null || NewMaterial == null)
            {
                NewBookHint = "请选品名和材质";
                IsNewBookHintWarning = false;
            }
            else if (IsDuplicateCombination())
            {
                NewBookHint = "该组合已有，请选择其他计价组合";
                IsNewBookHintWarning = true;
            }
            else if (!string.IsNullOrEmpty(_unitMismatchHint) && (IsQuantityMeasure || SelectedCalcOption?.GetTag() == "once"))
            {
                NewBookHint = _unitMismatchHint;
                IsNewBookHintWarning = true;
            }
            else
            {
                NewBookHint = string.Empty;
                IsNewBookHintWarning = false;
            }
        }

        /// <summary>
        /// The title grows with the selections: no product gives the base text, a product alone
        /// adds its name, and both add product and material.
        /// </summary>
        private string BuildNewBookTitle()
        {
            if (NewProduct == null)
            {
                return "新建计价";
            }

            if (NewMaterial == null)
            {
                return "新建计价 · " + NewProduct.Name;
            }

            return "新建计价 · " + NewProduct.Name + " · " + NewMaterial.Name;
        }

        // -------------------------------------------------------------------
        // EditWizard 状态
        // -------------------------------------------------------------------
        public ObservableCollection<LabelItem> CalcOptions
        {
            get => _calcOptions;
        }

        public ObservableCollection<LabelEntry> MeasureOptions
        {
            get => _measureOptions;
        }

        public ObservableCollection<ListItem> BoundaryChips
        {
            get => _boundaryChips;
        }

        public ObservableCollection<PriceRow2> EditRuleRows
        {
            get => _editRuleRows;
        }

        public ObservableCollection<string> UnitOptions
        {
            get => _unitOptions;
        }

        public DelegateCommand SetupTieredCommand
        {
            get => _setupTieredCommand;
        }

        public DelegateCommand SwitchToSimpleCommand
        {
            get => _switchToSimpleCommand;
        }

        public DelegateCommand<ListItem> RemoveBoundaryCommand
        {
            get => _removeBoundaryCommand;
        }

        public DelegateCommand ConvertUnitSwitchCommand
        {
            get => _convertUnitSwitchCommand;
        }

        public DelegateCommand KeepUnitSwitchCommand
        {
            get => _keepUnitSwitchCommand;
        }

        public DelegateCommand CancelUnitSwitchCommand
        {
            get => _cancelUnitSwitchCommand;
        }

        public DelegateCommand SaveCommand
        {
            get => _saveCommand;
        }

        public DelegateCommand OpenTrialCommand
        {
            get => _openTrialCommand;
        }

        public DelegateCommand RunTrialCommand
        {
            get => _runTrialCommand;
        }

        public DelegateCommand OpenIntervalManageCommand
        {
            get => _openIntervalManageCommand;
        }

        public DelegateCommand ConfirmAddBoundaryCommand
        {
            get => _confirmAddBoundaryCommand;
        }

        public DelegateCommand BackToListCommand
        {
            get => _backToListCommand;
        }

        public DelegateCommand BackToDetailCommand
        {
            get => _backToDetailCommand;
        }

        public DelegateCommand BackToReturnModeCommand
        {
            get => _backToReturnModeCommand;
        }

        public DelegateCommand CloseOverlayCommand
        {
            get => _closeOverlayCommand;
        }

        /// <summary>
        /// Both option lists are filled in the constructor and do not change. LoadEditor and
        /// RebuildRuleRows rely on their order, using index 1 of the calc list and index 0 of the
        /// measure list as fallbacks.
        /// </summary>
        private readonly ObservableCollection<LabelItem> _calcOptions;
        private readonly ObservableCollection<LabelEntry> _measureOptions;
        private readonly ObservableCollection<ListItem> _boundaryChips;
        private readonly ObservableCollection<string> _unitOptions;
        private readonly ObservableCollection<PriceRow2> _editRuleRows;

        private readonly DelegateCommand _setupTieredCommand;
        private readonly DelegateCommand _switchToSimpleCommand;
        private readonly DelegateCommand<ListItem> _removeBoundaryCommand;
        private readonly DelegateCommand _convertUnitSwitchCommand;
        private readonly DelegateCommand _keepUnitSwitchCommand;
        private readonly DelegateCommand _cancelUnitSwitchCommand;
        private readonly DelegateCommand _saveCommand;
        private readonly DelegateCommand _openTrialCommand;
        private readonly DelegateCommand _runTrialCommand;
        private readonly DelegateCommand _openIntervalManageCommand;
        private readonly DelegateCommand _confirmAddBoundaryCommand;
        private readonly DelegateCommand _backToListCommand;
        private readonly DelegateCommand _backToDetailCommand;
        private readonly DelegateCommand _backToReturnModeCommand;
        private readonly DelegateCommand _closeOverlayCommand;

        /// <summary>
        /// Falls back to the piece unit when there is no current product or its unit is blank.
        /// </summary>
        public string QuantityUnit
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_currentProduct?.Unit))
                {
                    return _currentProduct.Unit;
                }

                return "个";
            }
        }

        private LabelItem _selectedCalcOption;
        public LabelItem SelectedCalcOption
        {
            get => _selectedCalcOption;
            set
            {
                // The previous option is kept to compare basis units. When either side is null or
                // the units differ, the typed price and minimum are cleared and the display unit
                // is reset to the new calc's default, since the old numbers were per a different
                // unit. Switching between two calcs that share a unit keeps the typed values.
                LabelItem previous = _selectedCalcOption;
                if (!SetProperty(ref _selectedCalcOption, value, "SelectedCalcOption"))
                {
                    return;
                }

                if (previous == null || value == null || !string.Equals(PriceCalc.Unit(previous.GetTag()), PriceCalc.Unit(value.GetTag()), StringComparison.Ordinal))
                {
                    SimpleUnitPrice = string.Empty;
                    SimpleMinBillable = string.Empty;
                    _simpleDisplayUnit = PriceCalculator.GetDefaultCode(value?.GetTag());
                }
                else if (!HasSimpleUnitOptions)
                {
                    // Same unit family but no unit choice for the new calc, so the display unit is
                    // pinned to the piece unit.
                    _simpleDisplayUnit = "个";
                }

                RaisePropertyChanged("SimpleDisplayUnit");
                RaisePropertyChanged("SimpleUnitLabel");
                RaisePropertyChanged("SimpleBasisUnit");
                RaisePropertyChanged("HasSimpleUnitOptions");
                RaisePropertyChanged("SimpleUnitOptions");
                RaisePropertyChanged("SimpleMinBillableEnabled");
                RaisePropertyChanged("SimpleSummary");
            }
        }

        /// <summary>
        /// Only length calcs and area offer a unit choice; "once" and no selection do not.
        /// </summary>
        public bool HasSimpleUnitOptions
        {
            get
            {
                if (SelectedCalcOption != null)
                {
                    if (!PriceCalc.IsLength(SelectedCalcOption.GetTag()))
                    {
                        return SelectedCalcOption.GetTag() == "area";
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gives the per-unit label used in the editor: "once" is per piece, area uses square
        /// centimetre or square metre from _simpleDisplayUnit, and any other calc uses centimetre
        /// or metre.
        /// </summary>
        public string SimpleUnitLabel
        {
            get
            {
                LabelItem option = SelectedCalcOption;
                if (option == null)
                {
                    return string.Empty;
                }

                if (!(option.GetTag() == "once"))
                {
                    if (!(option.GetTag() == "area"))
                    {
                        if (!(_simpleDisplayUnit == "厘米"))
                        {
                            return "按米";
                        }

                        return "按厘米";
                    }

                    if (!(_simpleDisplayUnit == "平方厘米"))
                    {
                        return "按平方米";
                    }

                    return "按平方厘米";
                }

                return "按件";
            }
        }

        /// <summary>
        /// The same mapping as SimpleUnitLabel but without the leading word, used as the unit in
        /// prices and summaries.
        /// </summary>
        public string SimpleBasisUnit
        {
            get
            {
                LabelItem option = SelectedCalcOption;
                if (option == null)
                {
                    return string.Empty;
                }

                if (!(option.GetTag() == "once"))
                {
                    if (!(option.GetTag() == "area"))
                    {
                        if (!(_simpleDisplayUnit == "厘米"))
                        {
                            return "米";
                        }

                        return "厘米";
                    }

                    if (!(_simpleDisplayUnit == "平方厘米"))
                    {
                        return "平方米";
                    }

                    return "平方厘米";
                }

                return "个";
            }
        }

        /// <summary>
        /// "Once" rules have no minimum billable amount, so the field is disabled for them and when
        /// nothing is selected.
        /// </summary>
        public bool SimpleMinBillableEnabled
        {
            get
            {
                if (SelectedCalcOption != null)
                {
                    return SelectedCalcOption.GetTag() != "once";
                }

                return false;
            }
        }

        /// <summary>
        /// Options come from the selected calc; with no selection, the calc passed is null.
        /// </summary>
        public List<SelectOption> SimpleUnitOptions
        {
            get
            {
                return PriceCalculator.GetOptions(SelectedCalcOption?.GetTag());
            }
        }

        /// <summary>
        /// Display unit for the simple editor. LoadEditor and the prompt actions write this field
        /// directly so the unit prompt is not triggered.
        /// </summary>
        private string _simpleDisplayUnit = "米";
        public string SimpleDisplayUnit
        {
            get => _simpleDisplayUnit;
            // The new unit is not stored here. It is applied by the prompt's first two actions, or
            // at once when UnitPrompt.Create returns null. The third action clears SimpleMinBillable
            // and keeps the old unit. Until one of these runs, the binding reads back the old
            // unit.
            set
            {
                // Anything that is not a known centimetre or square unit, null included, is
                // normalised to metre, and setting the current unit again does nothing.
                string normalized = NormalizeSimpleUnit(value);
                if (_simpleDisplayUnit == normalized)
                {
                    return;
                }

                // The two conversion factors are passed to the prompt as old/new and new/old
                // multipliers. Example: multipliers 1 for the old and 100 for the new unit give
                // 0.01 and 100.
                decimal num = PriceCalculator.GetMultiplier(_simpleDisplayUnit);
                decimal num2 = PriceCalculator.GetMultiplier(normalized);
                // Uses the target option's label, or the current label when no option matches; the
                // second text is that label without its leading character, or empty when it does
                // not start with it.
                string value3 = SimpleUnitOptions.FirstOrDefault((SelectOption x) => x.DisplayUnit == normalized)?.Label ?? SimpleUnitLabel;
                string text = (value3.StartsWith("按") ? value3.Substring(1) : string.Empty);
                UnitPrompt prompt = UnitPrompt.Create(SimpleUnitLabel, value3, SimpleBasisUnit, text, SimpleUnitPrice, SimpleMinBillable, num / num2, num2 / num, delegate
                {
                    _simpleDisplayUnit = normalized;
                    RaiseSimpleUnitChanged();
                }, delegate
                {
                    _simpleDisplayUnit = normalized;
                    RaiseSimpleUnitChanged();
                }, delegate
                {
                    SimpleMinBillable = string.Empty;
                    RaiseSimpleUnitChanged();
                });
                if (prompt == null)
                {
                    _simpleDisplayUnit = normalized;
                    RaiseSimpleUnitChanged();
                }
                else
                {
                    ShowUnitPrompt(prompt);
                }
            }
        }

        /// <summary>
        /// Raises every simple-editor property that depends on _simpleDisplayUnit, after the field
        /// has been changed directly.
        /// </summary>
        private void RaiseSimpleUnitChanged()
        {
            RaisePropertyChanged("SimpleDisplayUnit");
            RaisePropertyChanged("SimpleUnitLabel");
            RaisePropertyChanged("SimpleBasisUnit");
            RaisePropertyChanged("SimpleSummary");
        }

        /// <summary>
        /// Only the three exact unit strings are kept; every other value becomes metre.
        /// </summary>
        private static string NormalizeSimpleUnit(string unit)
        {
            if (string.Equals(unit, "厘米", StringComparison.OrdinalIgnoreCase))
            {
                return "厘米";
            }

            if (string.Equals(unit, "平方厘米", StringComparison.OrdinalIgnoreCase))
            {
                return "平方厘米";
            }

            if (string.Equals(unit, "平方米", StringComparison.OrdinalIgnoreCase))
            {
                return "平方米";
            }

            return "米";
        }

        /// <summary>
        /// Kept as raw text; only SimpleSummary and BuildBookFromEditor parse it, so invalid input
        /// shows as typed and is saved as zero.
        /// </summary>
        private string _simpleUnitPrice = string.Empty;
        public string SimpleUnitPrice
        {
            get => _simpleUnitPrice;
            set
            {
                if (!SetProperty(ref _simpleUnitPrice, value, "SimpleUnitPrice"))
                {
                    return;
                }

                RaisePropertyChanged("SimpleSummary");
            }
        }

        private string _simpleMinBillable = string.Empty;
        public string SimpleMinBillable
        {
            get => _simpleMinBillable;
            set
            {
                if (!SetProperty(ref _simpleMinBillable, value, "SimpleMinBillable"))
                {
                    return;
                }

                RaisePropertyChanged("SimpleSummary");
            }
        }

        /// <summary>
        /// Minimum charge in yuan as typed. ParseFen converts it to fen for saving and for the
        /// summary; invalid or negative text counts as zero.
        /// </summary>
        private string _minChargeText = "0";
        public string MinChargeText
        {
            get => _minChargeText;
            set
            {
                if (!SetProperty(ref _minChargeText, value, "MinChargeText"))
                {
                    return;
                }

                RaisePropertyChanged("SimpleSummary");
            }
        }

        private string _remarkText = string.Empty;
        public string RemarkText
        {
            get => _remarkText;
            set
            {
                if (!SetProperty(ref _remarkText, value, "RemarkText"))
                {
                    return;
                }

                RaisePropertyChanged("RemarkCounterText");
            }
        }

        /// <summary>
        /// Counts the characters of the current remark against 500; no limit is enforced here.
        /// </summary>
        public string RemarkCounterText
        {
            get
            {
                return ((RemarkText ?? string.Empty).Length) + " / 500";
            }
        }

        /// <summary>
        /// Builds the preview line. Example: label "area", price "12", minimum billable "0.5" and
        /// minimum charge "30" give the price per basis unit, the 0.5 minimum and 3000 fen shown as
        /// 30 yuan. A blank price shows as 0, and a minimum charge of zero or less is left out.
        /// </summary>
        public string SimpleSummary
        {
            get
            {
                if (SelectedCalcOption == null)
                {
                    return string.Empty;
                }

                string text = (string.IsNullOrWhiteSpace(SimpleUnitPrice) ? "0" : SimpleUnitPrice);
                string text2 = SelectedCalcOption.Label + " · ¥" + text + "/" + SimpleBasisUnit;
                decimal? num = ParsePositive(SimpleMinBillable);
                if (SimpleMinBillableEnabled && num.HasValue && num.Value > 0m)
                {
                    text2 += $"（最低按 {num.Value} {SimpleBasisUnit} 计费，实际 {num.Value} {SimpleBasisUnit}）";
                }

                long num2 = ParseFen(MinChargeText);
                if (num2 > 0)
                {
                    text2 += $"，客户最低核算 {(decimal)num2 / 100m} 元";
                }

                return text2;
            }
        }

        /// <summary>
        /// One flag drives both IsSimpleMode and IsTieredMode, so they are always opposites.
        /// </summary>
        private bool _isTiered;
        public bool IsSimpleMode
        {
            get => !_isTiered;
        }

        public bool IsTieredMode
        {
            get => _isTiered;
        }

        private LabelEntry _selectedMeasure;
        /// <summary>
        /// Set only while LoadEditor syncs the selector to the book, so that assignment skips the
        /// confirmation and rebuild path below.
        /// </summary>
        private bool _isSyncingMeasure;
        public LabelEntry SelectedMeasure
        {
            get => _selectedMeasure;
            // Three paths. While syncing, the value is only stored. With no book, a null value or
            // the book's own measure, it is also only stored. A real change asks for confirmation
            // first: on No, re-raising the property makes the selector show the stored value
            // again; on Yes, the book is rebuilt from the editor and reset below.
            set
            {
                if (_selectedMeasure == value)
                {
                    return;
                }

                if (_isSyncingMeasure)
                {
                    _selectedMeasure = value;
                    RaisePropertyChanged("SelectedMeasure");
                    RaiseMeasureChanged();
                    return;
                }

                if (_editBook == null || value == null || value.GetCode() == _editBook.Measure)
                {
                    _selectedMeasure = value;
                    RaisePropertyChanged("SelectedMeasure");
                    RaiseMeasureChanged();
                    return;
                }

                if (MessageBox.Show("按拉丝换成按板宽，页面结构会有变化，原档次会清空边界，请确认。", "换计量维度", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    RaisePropertyChanged("SelectedMeasure");
                    return;
                }

                // Folds the current editor fields into the book first, so the first rule kept
                // below has the latest prices.
                _editBook = BuildBookFromEditor();
                _editBook.Measure = value.GetCode();
                _editBook.MeasureDisplayUnit = OptionCatalog.GetDefaultValue(value.GetCode());
                _editBook.Boundaries = new List<decimal?>
                {
                    0m,
                    null
                };
                // The list is built before it is assigned, so _editBook.Rules here still reads the
                // rebuilt book's rules; the first one is cloned, or a zero-price area rule is used
                // when there is none. The book becomes one open interval in tiered mode.
                _editBook.Rules = new List<PriceRule>
                {
                    (_editBook.Rules.Count <= 0) ? new PriceRule
                    {
                        Calc = "area",
                        UnitPriceFen = 0L
                    } : _editBook.Rules[0].Clone()
                };
                _isTiered = true;
                _selectedMeasure = value;
                RaisePropertyChanged("SelectedMeasure");
                RaiseMeasureChanged();
                LoadEditor();
            }
        }

        /// <summary>
        /// Raises every property computed from the current measure.
        /// </summary>
        private void RaiseMeasureChanged()
        {
            RaisePropertyChanged("MeasureUnit");
            RaisePropertyChanged("MeasureDisplayUnit");
            RaisePropertyChanged("MeasureUnitOptions");
            RaisePropertyChanged("HasMeasureUnitOptions");
            RaisePropertyChanged("IsQuantityMeasure");
            RaisePropertyChanged("TrialNeedsSize");
        }

        /// <summary>
        /// The selector wins, then the edit book's measure, then "area" when there is neither.
        /// </summary>
        private string GetCurrentMeasure()
        {
            string text = _selectedMeasure?.GetCode();
            if (text == null)
            {
                text = _editBook?.Measure ?? "area";
            }

            return text;
        }

        public string MeasureUnit
        {
            get
            {
                return PriceBookFormat.MeasureUnit(GetCurrentMeasure(), QuantityUnit, _editBook?.MeasureDisplayUnit);
            }
        }

        public List<SelectOption> MeasureUnitOptions
        {
            get
            {
                return OptionCatalog.GetOptions(GetCurrentMeasure());
            }
        }

        /// <summary>
        /// A selector is only worth showing when more than one unit exists.
        /// </summary>
        public bool HasMeasureUnitOptions
        {
            get
            {
                return MeasureUnitOptions.Count > 1;
            }
        }

        public string MeasureDisplayUnit
        {
            get
            {
                return OptionCatalog.NormalizeOption(GetCurrentMeasure(), _editBook?.MeasureDisplayUnit);
            }
            // Ignored for quantity measures and when no book is being edited. Boundaries are
            // stored in base units and shown as stored × scale, so the scales of the current and
            // target units are both taken from the book's measure.
            set
            {
                if (GetCurrentMeasure() == "quantity" || _editBook == null)
                {
                    return;
                }

                string targetUnit = OptionCatalog.NormalizeOption(GetCurrentMeasure(), value);
                if (_editBook.MeasureDisplayUnit == targetUnit)
                {
                    return;
                }

                decimal currentScale = PriceBookFormat.MeasureScale(_editBook.Measure, _editBook.MeasureDisplayUnit);
                decimal targetScale = PriceBookFormat.MeasureScale(_editBook.Measure, targetUnit);
                // Open ends (null) are left out of the list of shown boundaries given to the
                // prompt.
                List<decimal> displayedBoundaries = _editBook.Boundaries.Where((decimal? v) => v.HasValue).Select((decimal? b) => b.Value * currentScale).ToList();
                UnitPrompt prompt = UnitPrompt.Create(PriceBookFormat.MeasureUnit(_editBook.Measure, QuantityUnit, _editBook.MeasureDisplayUnit), PriceBookFormat.MeasureUnit(_editBook.Measure, QuantityUnit, targetUnit), displayedBoundaries, targetScale / currentScale, delegate
                {
                    ApplyMeasureDisplayUnit(targetUnit, convert: true, currentScale, targetScale);
                }, delegate
                {
                    ApplyMeasureDisplayUnit(targetUnit, convert: false, currentScale, targetScale);
                }, delegate
                {
                    // Cancel only re-raises the property, so the selector shows the unit still
                    // stored in the book.
                    RaisePropertyChanged("MeasureDisplayUnit");
                });
                if (prompt == null)
                {
                    // With no prompt, the unit changes without converting.
                    ApplyMeasureDisplayUnit(targetUnit, convert: false, currentScale, targetScale);
                }
                else
                {
                    ShowUnitPrompt(prompt);
                }
            }
        }

        /// <summary>
        /// Converting multiplies each stored boundary by currentScale / targetScale, which keeps
        /// the shown numbers. Example with scales 1 and 100: a stored 2 shows as 2; after
        /// converting it is stored as 0.02 and still shows 2, while keeping it stores 2 and shows
        /// 200. Open ends are never touched.
        /// </summary>
        private void ApplyMeasureDisplayUnit(string displayUnit, bool convert, decimal currentScale, decimal targetScale)
        {
            if (convert)
            {
                decimal num = currentScale / targetScale;
                for (int i = 0; i < _editBook.Boundaries.Count; i++)
                {
                    if (_editBook.Boundaries[i].HasValue)
                    {
                        _editBook.Boundaries[i] = _editBook.Boundaries[i].Value * num;
                    }
                }
            }

            _editBook.MeasureDisplayUnit = displayUnit;
            RefreshBoundaries();
            RaisePropertyChanged("MeasureDisplayUnit");
            RaisePropertyChanged("MeasureUnit");
            RaisePropertyChanged("MeasureUnitOptions");
        }

        /// <summary>
        /// Shown boundaries and range texts depend on the display unit, so the chips and each row's
        /// range are rebuilt. The pending split value is checked again, because its meaning changes
        /// with the scale.
        /// </summary>
        private void RefreshBoundaries()
        {
            if (_editBook != null)
            {
                string value = OptionCatalog.NormalizeOption(_editBook.Measure, _editBook.MeasureDisplayUnit);
                _editBook.MeasureDisplayUnit = value;
            }

            RebuildBoundaryChips();
            foreach (PriceRow2 item in EditRuleRows)
            {
                item.RangeText = PriceBookFormat.RangeInequality(_editBook, item.Index, QuantityUnit, plusOneForDecimal: true);
            }

            ValidateSplitValue();
            RaisePropertyChanged("MeasureDisplayUnit");
            RaisePropertyChanged("MeasureUnit");
            RaisePropertyChanged("MeasureUnitOptions");
            RaisePropertyChanged("HasMeasureUnitOptions");
        }

        public bool IsQuantityMeasure
        {
            get
            {
                return GetCurrentMeasure() == "quantity";
            }
        }

        /// <summary>
        /// No trial book, or a book not measured by quantity, needs width and height. A
        /// quantity-measured book needs them only if any rule uses a length calc.
        /// </summary>
        public bool TrialNeedsSize
        {
            get
            {
                if (!(_trialBook?.Measure != "quantity"))
                {
                    if (_trialBook?.Rules != null)
                    {
                        return _trialBook.Rules.Any((PriceRule r) => PriceCalc.IsLength(r.Calc));
                    }

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Only switches into tiered mode, never out, so callers that want simple mode set
        /// _isTiered to false first. The measure selector is synced under the sync flag, falling
        /// back to the first option. In simple mode the calc option is set before the price fields,
        /// because its setter can clear them.
        /// </summary>
        private void LoadEditor()
        {
            if (_editBook == null)
            {
                return;
            }

            if (_editBook.Boundaries.Count > 2 || _editBook.Rules.Count > 1)
            {
                _isTiered = true;
            }

            _isSyncingMeasure = true;
            SelectedMeasure = MeasureOptions.FirstOrDefault(MatchesBookMeasure) ?? MeasureOptions[0];
            _isSyncingMeasure = false;
            _editBook.MeasureDisplayUnit = OptionCatalog.NormalizeOption(_editBook.Measure, _editBook.MeasureDisplayUnit);
            RemarkText = _editBook.Remark ?? string.Empty;
            if (IsSimpleMode)
            {
                PriceRule r2 = _editBook.Rules[0];
                SelectedCalcOption = CalcOptions.FirstOrDefault((LabelItem c) => c.GetTag() == r2.Calc) ?? CalcOptions[1];
                // Written to the field so the unit prompt in the property setter is not shown.
                _simpleDisplayUnit = GetDisplayUnit(r2);
                SimpleUnitPrice = DecimalFormatter.FormatDecimal(r2.DisplayUnitPriceYuan);
                decimal? num = r2.DisplayMinBillable;
                // The format drops trailing zeros, so 1.500 shows as "1.5"; no minimum gives an
                // empty field.
                SimpleMinBillable = (num.HasValue ? num.GetValueOrDefault().ToString("0.############") : null) ?? string.Empty;
                MinChargeText = ((decimal)_editBook.MinChargeFen / 100m).ToString("0.############");
                EditRuleRows.Clear();
                BoundaryChips.Clear();
            }
            else
            {
                // Tiered mode has no simple fields to fill; the chips and rows are rebuilt from
                // the book instead.
                MinChargeText = ((decimal)_editBook.MinChargeFen / 100m).ToString("0.############");
                RebuildBoundaryChips();
                RebuildRuleRows();
            }

            RaisePropertyChanged("IsSimpleMode");
            RaisePropertyChanged("IsTieredMode");
            RaisePropertyChanged("SimpleSummary");
            RaisePropertyChanged("QuantityUnit");
            RaisePropertyChanged("SimpleDisplayUnit");
            RaisePropertyChanged("SimpleUnitLabel");
            RaisePropertyChanged("SimpleBasisUnit");
            RaisePropertyChanged("HasSimpleUnitOptions");
            RaisePropertyChanged("SimpleUnitOptions");
            RaiseMeasureChanged();
        }

        private bool MatchesBookMeasure(LabelEntry measure)
        {
            return measure.GetCode() == _editBook.Measure;
        }

        /// <summary>
        /// One chip per boundary, showing stored × scale, or "∞" for the open end. Only inner
        /// boundaries can be removed, and every chip except the last is marked selected. Example:
        /// [0, 5, null] gives "0", "5" and "∞", and only "5" is removable.
        /// </summary>
        private void RebuildBoundaryChips()
        {
            BoundaryChips.Clear();
            List<decimal?> boundaries = _editBook.Boundaries;
            decimal num = PriceBookFormat.MeasureScale(_editBook.Measure, _editBook.MeasureDisplayUnit);
            for (int i = 0; i < boundaries.Count; i++)
            {
                ListItem chip = new ListItem();
                chip.SetPosition(i);
                string text;
                if (boundaries[i].HasValue)
                {
                    decimal? num2 = boundaries[i];
                    text = (num2.Value * num).ToString("0.############");
                }
                else
                {
                    text = "∞";
                }

                chip.Text = text;
                chip.CanRemove = i > 0 && i < boundaries.Count - 1;
                chip.IsSelected = i < boundaries.Count - 1;
                BoundaryChips.Add(chip);
            }
        }

        /// <summary>
        /// Each row's Index is the position of its rule, which ApplyRuleRows uses to write edits
        /// back. A unit switch requested by a row goes to ShowUnitPrompt.
        /// </summary>
        private void RebuildRuleRows()
        {
            EditRuleRows.Clear();
            for (int i = 0; i < _editBook.Rules.Count; i++)
            {
                PriceRule rule = _editBook.Rules[i];
                PriceRow2 row = new PriceRow2(QuantityUnit)
                {
                    Index = i,
                    IsLastRow = (i == _editBook.Rules.Count - 1),
                    RangeText = PriceBookFormat.RangeInequality(_editBook, i, QuantityUnit, plusOneForDecimal: true),
                    CalcOption = CalcOptions.FirstOrDefault((LabelItem c) => c.GetTag() == rule.Calc) ?? CalcOptions[1],
                    DisplayUnit = GetDisplayUnit(rule),
                    UnitPriceText = DecimalFormatter.FormatDecimal(rule.DisplayUnitPriceYuan),
                    MinBillableText = rule.DisplayMinBillable?.ToString("0.############") ?? string.Empty
                };
                row.UnitSwitchRequested = ShowUnitPrompt;
                EditRuleRows.Add(row);
            }
        }

        /// <summary>
        /// The simple fields are folded into the book first so the typed values become the first
        /// tier; the book keeps one interval until boundaries are added.
        /// </summary>
        private void SetupTiered()
        {
            if (!IsTieredMode)
            {
                _editBook = BuildBookFromEditor();
                _isTiered = true;
                LoadEditor();
            }
        }

        /// <summary>
        /// With one rule or none, the mode just switches. With more, after confirmation, only a
        /// clone of the first rule is kept on a single open interval, and the measure follows that
        /// rule's calc with its default display unit.
        /// </summary>
        private void SwitchToSimple()
        {
            if (IsSimpleMode)
            {
                return;
            }

            if (_editBook == null || _editBook.Rules == null || _editBook.Rules.Count <= 1)
            {
                _isTiered = false;
                LoadEditor();
                return;
            }

            if (MessageBox.Show("两个及以上计价区间暂时无法简化，只能保留第一条计价区间，其它将删除，请确认。", "切回简单计价", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            PriceRule priceRule = _editBook.Rules[0].Clone();
            _editBook.Boundaries = new List<decimal?>
            {
                0m,
                null
            };
            _editBook.Rules = new List<PriceRule>
            {
                priceRule
            };
            _editBook.Measure = PriceCalc.MeasureFor(priceRule.Calc);
            _editBook.MeasureDisplayUnit = OptionCatalog.GetDefaultValue(_editBook.Measure);
            _isTiered = false;
            LoadEditor();
        }

        private string _addBoundarySplitValue = string.Empty;
        public string AddBoundarySplitValue
        {
            get => _addBoundarySplitValue;
            set
            {
                // Every edit is checked again, so the error text follows the typing.
                if (SetProperty(ref _addBoundarySplitValue, value, "AddBoundarySplitValue"))
                {
                    ValidateSplitValue();
                }
            }
        }

        private string _addBoundaryError = string.Empty;
        public string AddBoundaryError
        {
            get => _addBoundaryError;
            private set
            {
                if (SetProperty(ref _addBoundaryError, value, "AddBoundaryError"))
                {
                    RaisePropertyChanged("HasAddBoundaryError");
                }
            }
        }

        public bool HasAddBoundaryError
        {
            get
            {
                return !string.IsNullOrEmpty(AddBoundaryError);
            }
        }

        /// <summary>
        /// The editor is folded into the book and tiered mode is forced before the overlay opens,
        /// so boundaries are added to a book that holds the latest edits. A suggested split value
        /// is filled in, and the overlay returns to the editor.
        /// </summary>
        private void OpenIntervalManage()
        {
            if (_editBook == null)
            {
                return;
            }

            _returnMode = DialogMode2.Edit;
            _editBook = BuildBookFromEditor();
            _isTiered = true;
            LoadEditor();
            AddBoundarySplitValue = SuggestSplitValue();
            AddBoundaryError = string.Empty;
            OverlayTitle = WithBookName("增加拉丝档次");
            OverlayWidth = 620.0;
            DialogMode = DialogMode2.IntervalManage;
            SetOverlay(DialogMode2.IntervalManage);
        }

        /// <summary>
        /// Suggests the last finite boundary (the second-to-last entry) in display units plus 1.
        /// Example: [0, 10, null] at scale 1 gives "11"; [0, null] gives "1".
        /// </summary>
        private string SuggestSplitValue()
        {
            if (_editBook?.Boundaries == null || _editBook.Boundaries.Count < 2)
            {
                return string.Empty;
            }

            decimal num = PriceBookFormat.MeasureScale(_editBook.Measure, _editBook.MeasureDisplayUnit);
            return ((_editBook.Boundaries[_editBook.Boundaries.Count - 2] ?? 0m) * num + 1m).ToString("0.############");
        }

        /// <summary>
        /// Compares in display units and returns i where boundary i ≤ value &lt; boundary i+1; a
        /// null upper boundary is open. Example: [0, 10, null] gives 0 for 5, 1 for 15, and -1 for
        /// a value below the first boundary or when there are no boundaries.
        /// </summary>
        private int FindIntervalIndex(decimal value, decimal scale)
        {
            List<decimal?> boundaries = _editBook?.Boundaries;
            if (boundaries == null)
            {
                return -1;
            }

            for (int i = 0; i < boundaries.Count - 1; i++)
            {
                decimal num = (boundaries[i] ?? 0m) * scale;
                if (value < num)
                {
                    break;
                }

                if (boundaries[i + 1].HasValue && !(value < boundaries[i + 1].Value * scale))
                {
                    continue;
                }

                return i;
            }

            return -1;
        }

        /// <summary>
        /// Exact decimal equality after scaling; the open end never matches.
        /// </summary>
        private bool BoundaryExists(decimal value, decimal scale)
        {
            return _editBook.Boundaries.Any((decimal? b) => b.HasValue && b.Value * scale == value);
        }

        private void ValidateSplitValue()
        {
            if (_editBook == null)
            {
                AddBoundaryError = string.Empty;
                return;
            }

            decimal splitValue;
            AddBoundaryError = CheckSplitValue(PriceBookFormat.MeasureScale(_editBook.Measure, _editBook.MeasureDisplayUnit), out splitValue);
        }

        /// <summary>
        /// Checks, in order: a number, above zero, not an existing boundary, inside an interval,
        /// and a whole number for quantity measures. Returns an empty string when the value passes,
        /// with the parsed value in splitValue.
        /// </summary>
        private string CheckSplitValue(decimal scale, out decimal splitValue)
        {
            splitValue = 0m;
            if (!decimal.TryParse((AddBoundarySplitValue ?? string.Empty).Trim(), out splitValue))
            {
                return "请输入有效数值";
            }

            if (splitValue <= 0m)
            {
                return "新档拉丝需大于 0";
            }

            if (BoundaryExists(splitValue, scale))
            {
                return "与现有档次边界相同，请换一个值或改现有档次";
            }

            if (FindIntervalIndex(splitValue, scale) < 0)
            {
                return "拉丝值超出现有档次范围";
            }

            if (_editBook.Measure == "quantity" && splitValue != decimal.Truncate(splitValue))
            {
                return "订货数量须为整数";
            }

            return string.Empty;
        }

        /// <summary>
        /// The value is stored divided by the scale (base units) at i + 1, and the new tier's rule
        /// is a clone of the split interval's rule, so both halves start with the same price.
        /// Example: [0, 10, null] with rules [A, B] and value 5 gives [0, 5, 10, null] and [A, A',
        /// B].
        /// </summary>
        private void ConfirmAddBoundary()
        {
            if (_editBook == null)
            {
                return;
            }

            decimal scale = PriceBookFormat.MeasureScale(_editBook.Measure, _editBook.MeasureDisplayUnit);
            decimal num;
            string text = CheckSplitValue(scale, out num);
            if (text.Length > 0)
            {
                AddBoundaryError = text;
                return;
            }

            int num2 = FindIntervalIndex(num, scale);
            _editBook.Boundaries.Insert(num2 + 1, num / scale);
            _editBook.Rules.Insert(num2 + 1, _editBook.Rules[num2].Clone());
            LoadEditor();
            AddBoundarySplitValue = SuggestSplitValue();
            AddBoundaryError = string.Empty;
        }

        /// <summary>
        /// CanRemove guarantees 0 &lt; index &lt; last, so both removals below stay in range. Yes
        /// drops the rule of the interval above the boundary, so the lower rule covers the merge;
        /// No drops the lower rule. Example: [0, 5, 10, null], rules [A, B, C], removing 5: Yes
        /// leaves [A, C]; No leaves [B, C]; both leave [0, 10, null].
        /// </summary>
        private void RemoveBoundary(ListItem chip)
        {
            if (chip == null || !chip.CanRemove || _editBook == null)
            {
                return;
            }

            int index = chip.GetPosition();
            MessageBoxResult messageBoxResult = MessageBox.Show("确定删除边界 " + chip.Text + " 这档吗？删除后编辑内容一起消失。", "删除计价档次", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (messageBoxResult == MessageBoxResult.Cancel)
            {
                return;
            }

            if (messageBoxResult == MessageBoxResult.Yes)
            {
                _editBook.Rules.RemoveAt(index);
                _editBook.Boundaries.RemoveAt(index);
            }
            else
            {
                _editBook.Rules.RemoveAt(index - 1);
                _editBook.Boundaries.RemoveAt(index);
            }

            LoadEditor();
            // The suggestion is refreshed only when the boundary overlay is open.
            if (DialogMode == DialogMode2.IntervalManage)
            {
                AddBoundarySplitValue = SuggestSplitValue();
                AddBoundaryError = string.Empty;
            }
        }

        // -------------------------------------------------------------------
        // 试算状态 Trial
        // -------------------------------------------------------------------
        private string _trialWidth = "500";
        /// <summary>
        /// These trial inputs are set without change notification; OpenTrial raises them itself
        /// after resetting the defaults.
        /// </summary>
        public string TrialWidth
        {
            get => _trialWidth;
            set
            {
                _trialWidth = value;
            }
        }

        private string _trialHeight = "2000";
        public string TrialHeight
        {
            get => _trialHeight;
            set
            {
                _trialHeight = value;
            }
        }

        private string _trialQuantity = "5";
        public string TrialQuantity
        {
            get => _trialQuantity;
            set
            {
                _trialQuantity = value;
            }
        }

        private string _trialUnit = "张";
        public string TrialUnit
        {
            get => _trialUnit;
            set
            {
                _trialUnit = value;
            }
        }

        /// <summary>
        /// Newest trial first, kept to at most three entries by AddTrialHistory, and cleared
        /// whenever another book's detail opens or the dialog closes.
        /// </summary>
        private readonly ObservableCollection<MatchRow> _trialHistory;
        public ObservableCollection<MatchRow> TrialHistory
        {
            get => _trialHistory;
        }

        public bool HasTrialHistory
        {
            get
            {
                return TrialHistory.Count > 0;
            }
        }

        private bool _trialHasResult;
        public bool TrialHasResult
        {
            get => _trialHasResult;
            private set
            {
                SetProperty(ref _trialHasResult, value, "TrialHasResult");
            }
        }

        private string _trialUnitPriceText = string.Empty;
        public string TrialUnitPriceText
        {
            get => _trialUnitPriceText;
            private set
            {
                SetProperty(ref _trialUnitPriceText, value, "TrialUnitPriceText");
            }
        }

        private string _trialAmountText = string.Empty;
        public string TrialAmountText
        {
            get => _trialAmountText;
            private set
            {
                SetProperty(ref _trialAmountText, value, "TrialAmountText");
            }
        }

        private string _trialAmountSub = string.Empty;
        public string TrialAmountSub
        {
            get => _trialAmountSub;
            private set
            {
                SetProperty(ref _trialAmountSub, value, "TrialAmountSub");
            }
        }

        private string _trialTierText = string.Empty;
        public string TrialTierText
        {
            get => _trialTierText;
            private set
            {
                SetProperty(ref _trialTierText, value, "TrialTierText");
            }
        }

        private string _trialTierValueText = string.Empty;
        public string TrialTierValueText
        {
            get => _trialTierValueText;
            private set
            {
                SetProperty(ref _trialTierValueText, value, "TrialTierValueText");
            }
        }

        private string _trialMeasureText = string.Empty;
        public string TrialMeasureText
        {
            get => _trialMeasureText;
            private set
            {
                SetProperty(ref _trialMeasureText, value, "TrialMeasureText");
            }
        }

        private string _trialCalcText = string.Empty;
        public string TrialCalcText
        {
            get => _trialCalcText;
            private set
            {
                SetProperty(ref _trialCalcText, value, "TrialCalcText");
            }
        }

        private string _trialRulePriceText = string.Empty;
        public string TrialRulePriceText
        {
            get => _trialRulePriceText;
            private set
            {
                SetProperty(ref _trialRulePriceText, value, "TrialRulePriceText");
            }
        }

        private string _trialMinBillableText = string.Empty;
        public string TrialMinBillableText
        {
            get => _trialMinBillableText;
            private set
            {
                SetProperty(ref _trialMinBillableText, value, "TrialMinBillableText");
            }
        }

        private string _trialPassText = string.Empty;
        public string TrialPassText
        {
            get => _trialPassText;
            private set
            {
                SetProperty(ref _trialPassText, value, "TrialPassText");
            }
        }

        private bool _trialPassIsOk = true;
        public bool TrialPassIsOk
        {
            get => _trialPassIsOk;
            private set
            {
                SetProperty(ref _trialPassIsOk, value, "TrialPassIsOk");
            }
        }

        private string _trialError = string.Empty;
        public string TrialError
        {
            get => _trialError;
            private set
            {
                if (SetProperty(ref _trialError, value, "TrialError"))
                {
                    RaisePropertyChanged("HasTrialError");
                }
            }
        }

        public bool HasTrialError
        {
            get
            {
                return !string.IsNullOrEmpty(TrialError);
            }
        }

        /// <summary>
        /// A trial from the editor uses a book built from the editor, unsaved edits included; from
        /// anywhere else it uses a clone of the detail book, which may be null. Inputs are reset to
        /// their defaults, and RunTrial runs before the mode changes, so the results are in place
        /// when the overlay appears.
        /// </summary>
        private void OpenTrial()
        {
            _returnMode = ((DialogMode == DialogMode2.Edit) ? DialogMode2.Edit : DialogMode2.Detail);
            _trialBook = ((_returnMode == DialogMode2.Edit) ? BuildBookFromEditor() : _detailBook?.Clone());
            TrialWidth = "500";
            TrialHeight = "2000";
            TrialQuantity = "5";
            TrialUnit = "张";
            RaisePropertyChanged("TrialWidth");
            RaisePropertyChanged("TrialHeight");
            RaisePropertyChanged("TrialQuantity");
            RaisePropertyChanged("TrialUnit");
            RaisePropertyChanged("TrialNeedsSize");
            OverlayTitle = WithBookName("试算价格");
            OverlayWidth = 660.0;
            RunTrial();
            DialogMode = DialogMode2.Trial;
            SetOverlay(DialogMode2.Trial);
        }

        /// <summary>
        /// A size that does not parse or is not positive becomes null rather than an error; the
        /// calculator decides whether it needs one. The quantity must be a positive integer. On
        /// success the rule at MatchedIndex supplies the texts, and a history entry is added for
        /// every priced run.
        /// </summary>
        private void RunTrial()
        {
            PriceBook priceBook = _trialBook;
            if (priceBook == null)
            {
                ShowTrialError("请先完善计价规则，再试算");
                return;
            }

            double? width = ParseSize(TrialWidth);
            double? height = ParseSize(TrialHeight);
            if (!int.TryParse((TrialQuantity ?? string.Empty).Trim(), out var result) || result <= 0)
            {
                ShowTrialError("试算数量须为正整数");
                return;
            }

            QuotePriceResult quotePriceResult = QuotePriceCalculator.Calculate(priceBook, width, height, TrialUnit, result);
            if (!quotePriceResult.HasPrice)
            {
                ShowTrialError(quotePriceResult.Explanation);
            }
            else
            {
                PriceRule priceRule = priceBook.Rules[quotePriceResult.MatchedIndex];
                string text = priceRule.BasisUnitFor(QuantityUnit);
                string quantityUnit = PriceBookFormat.MeasureUnit(priceBook.Measure, QuantityUnit, priceBook.MeasureDisplayUnit);
                decimal num = PriceBookFormat.MeasureScale(priceBook.Measure, priceBook.MeasureDisplayUnit);
                TrialHasResult = true;
                TrialError = string.Empty;
                TrialUnitPriceText = $"¥ {quotePriceResult.UnitPriceYuan} / 件";
                TrialAmountText = $"¥ {quotePriceResult.AmountYuan}";
                TrialAmountSub = $"{result} {QuantityUnit}";
                TrialTierText = $"第 {quotePriceResult.MatchedIndex + 1} 档 · {PriceBookFormat.RangeInequality(priceBook, quotePriceResult.MatchedIndex, QuantityUnit, false)}";
                // The measured value is shown in display units, MeasureValue × scale.
                TrialMeasureText = $"{PriceMeasure.Label(priceBook.Measure)} {quotePriceResult.MeasureValue * num} {quantityUnit}";
                TrialTierValueText = TrialMeasureText + "落入档 " + TrialTierText;
                // "Once" rules show the order quantity; others show the billed quantity in display
                // units, BillingQuantity × DisplayUnitScale.
                TrialCalcText = ((priceRule.Calc == "once") ? $"{result} {QuantityUnit}" : $"{PriceCalc.Label(priceRule.Calc)} {quotePriceResult.BillingQuantity * priceRule.DisplayUnitScale} {text}");
                TrialRulePriceText = "¥ " + DecimalFormatter.FormatDecimal(priceRule.DisplayUnitPriceYuan) + "/" + text;
                decimal? num2 = priceRule.DisplayMinBillable;
                TrialMinBillableText = ((priceRule.Calc != "once" && num2.HasValue && num2.Value > 0m) ? $"最低核算 {num2.Value} {text}" : "最低核算 —");
                TrialPassIsOk = true;
                TrialPassText = "核算通过";
                // The history input shows the parsed sizes, with 0 for an invalid size, when sizes
                // apply, and the quantity otherwise.
                string text2 = (TrialNeedsSize ? string.Format("宽 {0} 米 × 高 {1} 米（折算按 {2} 折算）", ParseSize(TrialWidth).GetValueOrDefault(), ParseSize(TrialHeight).GetValueOrDefault(), TrialUnit) : ($"{result} {QuantityUnit}"));
                string text3 = ("命中档 " + (quotePriceResult.MatchedIndex + 1) + " · " + PriceCalc.Label(priceRule.Calc));
                if (quotePriceResult.MinBillableHit)
                {
                    num2 = priceRule.DisplayMinBillable;
                    if (num2.HasValue)
                    {
                        text3 = text3 + "；低于档表标注的 " + num2.Value + " " + text + " 时，按该最低核算上调";
                    }
                }

                AddTrialHistory(text2, text3, $"¥ {quotePriceResult.UnitPriceYuan} / 件");
            }
        }

        /// <summary>
        /// Every result field is blanked so no value from an earlier run stays beside the error.
        /// </summary>
        private void ShowTrialError(string message)
        {
            TrialHasResult = false;
            TrialError = message;
            TrialUnitPriceText = "—";
            TrialAmountText = string.Empty;
            TrialAmountSub = string.Empty;
            TrialTierText = string.Empty;
            TrialMeasureText = string.Empty;
            TrialTierValueText = string.Empty;
            TrialCalcText = string.Empty;
            TrialRulePriceText = string.Empty;
            TrialMinBillableText = string.Empty;
            TrialPassIsOk = false;
            TrialPassText = "核算未通过";
        }

        /// <summary>
        /// Inserted at the top, then trimmed from the bottom to three entries, and the last-row
        /// flag is set again on all entries.
        /// </summary>
        private void AddTrialHistory(string input, string hit, string resultText)
        {
            TrialHistory.Insert(0, new MatchRow
            {
                Input = input,
                Hit = hit,
                Result = resultText
            });
            while (TrialHistory.Count > 3)
            {
                TrialHistory.RemoveAt(TrialHistory.Count - 1);
            }

            for (int index = 0; index < TrialHistory.Count; index++)
            {
                TrialHistory[index].IsLastRow = index == TrialHistory.Count - 1;
            }

            RaisePropertyChanged("HasTrialHistory");
        }

        private async void SaveFromDialog()
        {
            await SaveBookAsync();
        }

        /// <summary>
        /// _isSaving guards against a second save while one is pending. For a new book, the
        /// selection checks from CanSave run again and the hint is refreshed if they fail. Ids are
        /// assigned only for new books, and the structure is checked before the service is called.
        /// A null result or an exception leaves the dialog state as it was; success updates the
        /// local list, rebuilds the rows and shows the saved book in the detail view.
        /// </summary>
        internal async Task SaveBookAsync()
        {
            if (_isSaving)
            {
                return;
            }

            if (_isNewBook)
            {
                if (NewProduct == null || NewMaterial == null || IsDuplicateCombination())
                {
                    RefreshNewBookState();
                    return;
                }

                // The selections are copied to the current fields, which supply the ids below and
                // the names in titles.
                _currentProduct = NewProduct;
                _currentMaterial = NewMaterial;
            }

            PriceBook book = BuildBookFromEditor();
            if (_isNewBook)
            {
                book.ProductId = _currentProduct.ProductId;
                book.MaterialId = _currentMaterial.MaterialId;
            }

            string error;
            if (!book.IsStructurallyValid(out error))
            {
                MessageBox.Show(error, "计价规则", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isSaving = true;
            SaveCommand.RaiseCanExecuteChanged();
            try
            {
                try
                {
                    // Creates or updates depending on whether the book is new.
                    PriceBook saved = _isNewBook ? await _service.CreatePriceBookAsync(book) : await _service.UpdatePriceBookAsync(book);
                    if (saved == null)
                    {
                        MessageBox.Show("保存未成功，请稍后重试", "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    UpsertBook(saved);
                    _priceBooksUnavailable = false;
                    MasterDataHint = string.Empty;
                    _detailBook = saved.Clone();
                    _editBook = saved.Clone();
                    _isNewBook = false;
                    RaisePropertyChanged("IsNewBook");
                    // _isNewBook is already false here, so these setters skip the new-book branch
                    // and only clear the selections.
                    NewProduct = null;
                    NewMaterial = null;
                    _newBookUnit = null;
                    _unitMismatchHint = string.Empty;
                    NewBookHint = string.Empty;
                    IsNewBookHintWarning = false;
                    RebuildRows();
                    RefreshDetail();
                    _returnMode = DialogMode2.Detail;
                    ShowDetailDialog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                // Runs on every path out of the try, the early return after a null result
                // included, so the save command becomes available again.
                _isSaving = false;
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Replaces the entry with the same id or appends one, and stores a clone rather than the
        /// object passed in.
        /// </summary>
        private void UpsertBook(PriceBook book)
        {
            int index = _priceBooks.FindIndex((PriceBook b) => b.PriceBookId == book.PriceBookId);
            if (index >= 0)
            {
                _priceBooks[index] = book.Clone();
                return;
            }

            _priceBooks.Add(book.Clone());
        }

        /// <summary>
        /// Starts from a clone of the edit book, or a default book when there is none. Simple mode
        /// replaces the measure, boundaries and rules with one rule built from the simple fields.
        /// Tiered mode writes the row edits into the existing rules. The minimum charge and the
        /// remark are applied in both modes, and a blank remark is saved as null.
        /// </summary>
        private PriceBook BuildBookFromEditor()
        {
            PriceBook book = _editBook?.Clone() ?? CreateDefaultBook();
            if (IsSimpleMode)
            {
                string calc = SelectedCalcOption?.GetTag() ?? "area";
                // Only length and area calcs keep the chosen display unit; other calcs use metre.
                string displayUnit = (PriceCalc.IsLength(calc) || calc == "area") ? _simpleDisplayUnit : "米";
                PriceRule rule = new PriceRule
                {
                    RuleId = "use_default",
                    Calc = calc,
                    Rounding = "half_up",
                    Step = 0.01m,
                    DisplayUnit = displayUnit
                };
                rule.SetUnitPriceFromDisplay(ParseDecimal(SimpleUnitPrice).GetValueOrDefault());
                // An unparsable price becomes zero. The minimum billable amount applies only to
                // calcs other than "once"; blank or negative text gives null.
                rule.SetMinBillableFromDisplay((calc != "once") ? ParseNonNegative(SimpleMinBillable) : null);
                book.Measure = PriceCalc.MeasureFor(calc);
                book.MeasureDisplayUnit = OptionCatalog.GetDefaultValue(book.Measure);
                book.Boundaries = new List<decimal?>
                {
                    0m,
                    null
                };
                book.Rules = new List<PriceRule>
                {
                    rule
                };
            }
            else
            {
                ApplyRuleRows(book);
            }

            book.MinChargeFen = ParseFen(MinChargeText);
            string remark = (RemarkText ?? string.Empty).Trim();
            book.Remark = remark.Length == 0 ? null : remark;
            return book;
        }

        /// <summary>
        /// Rows whose Index is outside the rule list are skipped, and rules without a row keep
        /// their values; rounding and step are reset to fixed values for each edited rule.
        /// </summary>
        private void ApplyRuleRows(PriceBook book)
        {
            if (book?.Rules == null)
            {
                return;
            }

            foreach (PriceRow2 row in EditRuleRows)
            {
                if (row.Index >= 0 && row.Index < book.Rules.Count)
                {
                    PriceRule rule = book.Rules[row.Index];
                    rule.Calc = row.CalcOption?.GetTag() ?? "area";
                    rule.DisplayUnit = row.DisplayUnit;
                    rule.SetUnitPriceFromDisplay(ParseDecimal(row.UnitPriceText).GetValueOrDefault());
                    rule.SetMinBillableFromDisplay((rule.Calc != "once") ? ParseNonNegative(row.MinBillableText) : null);
                    rule.Rounding = "half_up";
                    rule.Step = 0.01m;
                }
            }
        }

        /// <summary>
        /// Invalid or negative text gives 0. Otherwise yuan × 100 is rounded half away from zero:
        /// "12.345" gives 1234.5, which becomes 1235, while "12.344" gives 1234.
        /// </summary>
        private static long ParseFen(string text)
        {
            decimal value;
            if (!decimal.TryParse((text ?? string.Empty).Trim(), out value) || value < 0m)
            {
                return 0L;
            }

            return (long)Math.Round(value * 100m, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns null only for text that does not parse; zero and negative values pass.
        /// </summary>
        private static decimal? ParseDecimal(string text)
        {
            decimal value;
            if (!decimal.TryParse((text ?? string.Empty).Trim(), out value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Zero counts as absent here, unlike ParseNonNegative.
        /// </summary>
        private static decimal? ParsePositive(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            decimal value;
            if (!decimal.TryParse(text.Trim(), out value) || value <= 0m)
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Zero is kept; blank, invalid or negative text gives null.
        /// </summary>
        private static decimal? ParseNonNegative(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            decimal value;
            if (!decimal.TryParse(text.Trim(), out value) || value < 0m)
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Non-positive or unparsable sizes give null.
        /// </summary>
        private static double? ParseSize(string text)
        {
            double value;
            if (!double.TryParse((text ?? string.Empty).Trim(), out value) || value <= 0.0)
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// New books need loaded products and materials; the IsLoadingMasterData setter and
        /// LoadMasterDataAsync re-query this.
        /// </summary>
        private bool CanCreateBook()
        {
            return !IsLoadingMasterData && Products.Count > 0 && Materials.Count > 0;
        }

        /// <summary>
        /// Both handlers share ApplyUnitPrompt and differ only in which prompt action they pick.
        /// </summary>
        private void ConvertUnitSwitch()
        {
            ApplyUnitPrompt((UnitPrompt prompt) => prompt.ConvertAction);
        }

        private void KeepUnitSwitch()
        {
            ApplyUnitPrompt((UnitPrompt prompt) => prompt.KeepAction);
        }

        // -------------------------------------------------------------------
        // 生命周期
        // -------------------------------------------------------------------
        private readonly ISelroNexService _service;
        /// <summary>
        /// Set after products and materials load but before books are requested, so a later call
        /// returns early even when the price-book request that follows throws.
        /// </summary>
        private bool _masterDataLoaded;
        /// <summary>
        /// True when the service returned no book list; it changes EmptyText and is cleared by a
        /// successful load or save.
        /// </summary>
        private bool _priceBooksUnavailable;
        private bool _isSaving;
        private readonly List<PriceBook> _priceBooks = new List<PriceBook>();

        /// <summary>
        /// Product and material of the book being shown or created; GetBookName and QuantityUnit
        /// read them.
        /// </summary>
        private Product _currentProduct;
        private Material _currentMaterial;
        /// <summary>
        /// Three separate books: the read-only detail copy, the editor's working copy and the
        /// snapshot used for trial pricing. ResetDialog clears all three.
        /// </summary>
        private PriceBook _detailBook;
        private PriceBook _editBook;
        private PriceBook _trialBook;
        /// <summary>
        /// Where an overlay returns to, and which dialog stays visible under it.
        /// </summary>
        private DialogMode2 _returnMode;
        /// <summary>
        /// Unit of the first product picked for a new book; later picks are compared with it.
        /// </summary>
        private string _newBookUnit;
        private string _unitMismatchHint = string.Empty;
        private DispatcherTimer _overlayTimer;

        private bool _isLoadingMasterData;
        public bool IsLoadingMasterData
        {
            get => _isLoadingMasterData;
            private set
            {
                // Loading changes whether a new book can be started and whether the empty
                // placeholder is shown.
                if (!SetProperty(ref _isLoadingMasterData, value, "IsLoadingMasterData"))
                {
                    return;
                }

                NewBookCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged("IsEmpty");
            }
        }

        private string _masterDataHint = string.Empty;
        public string MasterDataHint
        {
            get => _masterDataHint;
            private set
            {
                // HasMasterDataHint depends only on this text, so it is raised only when the text
                // changes.
                if (!SetProperty(ref _masterDataHint, value, "MasterDataHint"))
                {
                    return;
                }

                RaisePropertyChanged("HasMasterDataHint");
            }
        }

        public bool HasMasterDataHint
        {
            get
            {
                return !string.IsNullOrEmpty(MasterDataHint);
            }
        }

        /// <summary>
        /// The calc options are added in the order once, area, plank width, length, so index 1
        /// (area) is the fallback in LoadEditor and RebuildRuleRows; the first measure option
        /// (area) is the fallback for the measure selector. The close-overlay command reuses the
        /// back-to-return-mode instance. RebuildRows runs on empty lists, so the bound counts start
        /// at zero.
        /// </summary>
        public PriceBookManageViewModel(ISelroNexService service)
        {
            _service = service;
            _products = new ObservableCollection<Product>();
            _materials = new ObservableCollection<Material>();
            _bookItems = new ObservableCollection<PriceBookEntry>();
            _boundaryChips = new ObservableCollection<ListItem>();
            _editRuleRows = new ObservableCollection<PriceRow2>();
            _detailRuleRows = new ObservableCollection<PriceRow>();
            _detailExamples = new ObservableCollection<string>();
            _trialHistory = new ObservableCollection<MatchRow>();
            _unitOptions = new ObservableCollection<string>
            {
                "张",
                "厘米",
                "米"
            };

            _calcOptions = new ObservableCollection<LabelItem>();
            LabelItem onceOption = new LabelItem();
            onceOption.SetTag("once");
            onceOption.Label = "按件";
            _calcOptions.Add(onceOption);
            LabelItem areaOption = new LabelItem();
            areaOption.SetTag("area");
            areaOption.Label = "按面积";
            _calcOptions.Add(areaOption);
            LabelItem plankWidthOption = new LabelItem();
            plankWidthOption.SetTag("plank_width");
            plankWidthOption.Label = "每米都算";
            _calcOptions.Add(plankWidthOption);
            LabelItem lengthOption = new LabelItem();
            lengthOption.SetTag("length");
            lengthOption.Label = "按长度";
            _calcOptions.Add(lengthOption);

            _measureOptions = new ObservableCollection<LabelEntry>();
            LabelEntry areaMeasure = new LabelEntry();
            areaMeasure.SetCode("area");
            areaMeasure.Label = "拉丝面积";
            _measureOptions.Add(areaMeasure);
            LabelEntry plankWidthMeasure = new LabelEntry();
            plankWidthMeasure.SetCode("plank_width");
            plankWidthMeasure.Label = "板宽";
            _measureOptions.Add(plankWidthMeasure);
            LabelEntry lengthMeasure = new LabelEntry();
            lengthMeasure.SetCode("length");
            lengthMeasure.Label = "拉丝";
            _measureOptions.Add(lengthMeasure);
            LabelEntry quantityMeasure = new LabelEntry();
            quantityMeasure.SetCode("quantity");
            quantityMeasure.Label = "订货数量";
            _measureOptions.Add(quantityMeasure);

            _openDetailCommand = new DelegateCommand<PriceBookEntry>(OpenDetail);
            _newBookCommand = new DelegateCommand(StartNewBook, CanCreateBook);
            _editFromDetailCommand = new DelegateCommand(EditFromDetail);
            _backToListCommand = new DelegateCommand(CloseDialog);
            _backToDetailCommand = new DelegateCommand(BackToDetail);
            _backToReturnModeCommand = new DelegateCommand(BackToReturnMode);
            _openTrialCommand = new DelegateCommand(OpenTrial);
            _runTrialCommand = new DelegateCommand(RunTrial);
            _openIntervalManageCommand = new DelegateCommand(OpenIntervalManage);
            _confirmAddBoundaryCommand = new DelegateCommand(ConfirmAddBoundary);
            _setupTieredCommand = new DelegateCommand(SetupTiered);
            _switchToSimpleCommand = new DelegateCommand(SwitchToSimple);
            _removeBoundaryCommand = new DelegateCommand<ListItem>(RemoveBoundary);
            _convertUnitSwitchCommand = new DelegateCommand(ConvertUnitSwitch);
            _keepUnitSwitchCommand = new DelegateCommand(KeepUnitSwitch);
            _cancelUnitSwitchCommand = new DelegateCommand(CancelUnitPrompt);
            _saveCommand = new DelegateCommand(SaveFromDialog, CanSave);
            _closeOverlayCommand = BackToReturnModeCommand;
            RebuildRows();
        }

        /// <summary>
        /// Returns with a hint when there is no service, and does nothing once master data has
        /// loaded. Products and materials are replaced first, then the books. Filters that point at
        /// ids no longer loaded are cleared, then the rows are rebuilt. Any exception becomes a
        /// generic hint, and the loading flag is always reset.
        /// </summary>
        public async Task LoadMasterDataAsync()
        {
            if (_service == null)
            {
                MasterDataHint = "计价服务不可用";
                return;
            }

            if (_masterDataLoaded)
            {
                return;
            }

            IsLoadingMasterData = true;
            MasterDataHint = string.Empty;
            try
            {
                try
                {
                    List<Product> products = await _service.GetProductsAsync(null, null, true, "name");
                    List<Material> materials = await _service.GetMaterialsAsync(null, true);
                    Products.Clear();
                    if (products != null)
                    {
                        foreach (Product product in products)
                        {
                            Products.Add(product);
                        }
                    }

                    Materials.Clear();
                    if (materials != null)
                    {
                        foreach (Material material in materials)
                        {
                            Materials.Add(material);
                        }
                    }

                    _masterDataLoaded = true;
                    List<PriceBook> books = await _service.GetPriceBooksAsync(null, null, null);
                    if (books == null)
                    {
                        _priceBooksUnavailable = true;
                        MasterDataHint = "暂无计价规则";
                    }
                    else
                    {
                        _priceBooksUnavailable = false;
                        _priceBooks.Clear();
                        _priceBooks.AddRange(books);
                        // With books loaded but no products or materials, no rows or new books are
                        // possible, so the hint asks for those first.
                        MasterDataHint = (Products.Count == 0 || Materials.Count == 0) ? "请先维护品名和材质" : string.Empty;
                    }

                    NewBookCommand.RaiseCanExecuteChanged();
                    // Clearing a stale filter filters the current rows again; RebuildRows below
                    // then applies the cleared filter to the new data.
                    if (!string.IsNullOrEmpty(SelectedProductFilterId) && Products.All((Product p) => p.ProductId != SelectedProductFilterId))
                    {
                        SelectedProductFilterId = string.Empty;
                    }

                    if (!string.IsNullOrEmpty(SelectedMaterialFilterId) && Materials.All((Material m) => m.MaterialId != SelectedMaterialFilterId))
                    {
                        SelectedMaterialFilterId = string.Empty;
                    }

                    RaisePropertyChanged("ProductFilterDisplay");
                    RaisePropertyChanged("MaterialFilterDisplay");
                    RebuildRows();
                }
                catch (Exception)
                {
                    MasterDataHint = "计价数据加载失败";
                }
            }
            finally
            {
                IsLoadingMasterData = false;
            }
        }
    }
}
