/*
 * Backs a dialog for choosing which pages of the active document to use: all pages, the current
 * page, or a custom From–To range. LoadAsync must finish before anything can be confirmed. It
 * fetches page info through an injectable delegate, builds one row per page and sets IsLoaded.
 * After that, the three mode flags go through SetMode, and From/To edits go through
 * OnRangeChanged. Both paths rewrite each row's IsSelected and raise change notices for CanConfirm
 * and RangeHint. ToSelection then reads the final Mode, From and To.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using LordaFen.Utils;
using GalaSoft.MvvmLight;

namespace LordaFen.ViewModels
{
    public sealed class PageRangeDialogViewModel : global::GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Called once per load attempt. If it throws or returns no pages, the dialog stays
        /// unloaded.
        /// </summary>
        private readonly Func<Task<CdrPagesInfo?>> _loadPages;

        private ObservableCollection<PageRangeRowViewModel> _pages;
        private int _pageCount;
        private int _currentPage;
        private bool _isLoading;
        private bool _isLoaded;
        private string _statusText = string.Empty;

        /// <summary>
        /// Mode, From and To start as the caller's values. The constructor does not clamp them, and
        /// they are not reconciled with the page count until LoadAsync succeeds.
        /// </summary>
        private PageRangeMode _mode;
        private int _from;
        private int _to;

        /// <param name="mode">初始模式。</param>
        /// <param name="from">自定义起始页初始值。</param>
        /// <param name="to">自定义结束页初始值。</param>
        /// <param name="loadPages">
        /// 可选页清单加载委托；为空时使用 <see cref="ICdrService"/> 默认门面。
        /// 单测可注入假实现以避开 COM 依赖。
        /// </param>
        public PageRangeDialogViewModel(PageRangeMode mode, int from, int to, Func<Task<CdrPagesInfo?>>? loadPages = null)
        {
            // With no delegate supplied, the default fetch through the shared service facade is
            // used.
            _loadPages = loadPages ?? DefaultLoadPagesAsync;

            _mode = mode;
            _from = from;
            _to = to;
            // Created empty so bindings never see null. LoadAsync refills this same instance with
            // Clear and Add rather than replacing it.
            _pages = new ObservableCollection<PageRangeRowViewModel>();
        }

        public ObservableCollection<PageRangeRowViewModel> Pages
        {
            get { return _pages; }
            private set { _pages = value; }
        }

        /// <summary>
        /// 活动文档总页数；加载完成前为 0。
        /// </summary>
        public int PageCount
        {
            get { return _pageCount; }
            // Raises no change notice. It is written once in LoadAsync, before IsLoaded turns
            // true.
            private set { _pageCount = value; }
        }

        /// <summary>
        /// 当前页（1-based）；加载完成前为 0。
        /// </summary>
        public int CurrentPage
        {
            get { return _currentPage; }
            private set { _currentPage = value; }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            private set
            {
                if (_isLoading == value)
                {
                    return;
                }

                _isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
                // IsNotLoading is derived from the same field, so both notices are raised
                // together.
                RaisePropertyChanged(nameof(IsNotLoading));
            }
        }

        public bool IsNotLoading
        {
            get { return !_isLoading; }
        }

        public bool IsLoaded
        {
            get { return _isLoaded; }
            private set
            {
                if (_isLoaded == value)
                {
                    return;
                }

                _isLoaded = value;
                RaisePropertyChanged(nameof(IsLoaded));
                // CanConfirm returns false until loaded, so its notice is raised along with
                // IsLoaded.
                RaisePropertyChanged(nameof(CanConfirm));
            }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set
            {
                if (_statusText == value)
                {
                    return;
                }

                // A null assignment is stored as an empty string.
                _statusText = value ?? string.Empty;
                RaisePropertyChanged(nameof(StatusText));
            }
        }

        public PageRangeMode Mode
        {
            get { return _mode; }
            private set
            {
                if (_mode == value)
                {
                    return;
                }

                _mode = value;
                RaisePropertyChanged(nameof(Mode));
            }
        }

        /// <summary>
        /// 自定义起始页（1-based）。仅在 <see cref="PageRangeMode.Custom"/> 下读；值不小于 1。
        /// </summary>
        public int From
        {
            get { return _from; }
            set
            {
                // Only the lower bound is enforced here. For example, To = 9 on a 4-page document
                // stays 9, which makes CanConfirm false and RangeHint non-empty rather than
                // silently altering the input.
                var clamped = value < 1 ? 1 : value;
                if (_from == clamped)
                {
                    return;
                }

                _from = clamped;
                RaisePropertyChanged(nameof(From));
                // Rows are re-highlighted and validation notices are raised after each accepted
                // change.
                OnRangeChanged();
            }
        }

        public int To
        {
            get { return _to; }
            set
            {
                var clamped = value < 1 ? 1 : value;
                if (_to == clamped)
                {
                    return;
                }

                _to = clamped;
                RaisePropertyChanged(nameof(To));
                OnRangeChanged();
            }
        }

        public bool IsAllPages
        {
            get { return Mode == PageRangeMode.AllPages; }
            set
            {
                // Setting true switches the mode. Setting false on the active flag leaves the mode
                // unchanged and re-raises the notice, so a two-way bound control reads true again.
                // Setting false on an inactive flag does nothing.
                if (value)
                {
                    SetMode(PageRangeMode.AllPages);
                }
                else if (Mode == PageRangeMode.AllPages)
                {
                    RaisePropertyChanged(nameof(IsAllPages));
                }
            }
        }

        public bool IsCurrentPage
        {
            get { return Mode == PageRangeMode.CurrentPage; }
            set
            {
                if (value)
                {
                    SetMode(PageRangeMode.CurrentPage);
                }
                else if (Mode == PageRangeMode.CurrentPage)
                {
                    RaisePropertyChanged(nameof(IsCurrentPage));
                }
            }
        }

        public bool IsCustom
        {
            get { return Mode == PageRangeMode.Custom; }
            set
            {
                if (value)
                {
                    SetMode(PageRangeMode.Custom);
                }
                else if (Mode == PageRangeMode.Custom)
                {
                    RaisePropertyChanged(nameof(IsCustom));
                }
            }
        }

        /// <summary>
        /// 当前选择是否合法且可以确认。
        /// - 未加载：false；
        /// - AllPages / CurrentPage：合法；
        /// - Custom：1 ≤ From ≤ To ≤ PageCount。
        /// </summary>
        public bool CanConfirm
        {
            get
            {
                if (!IsLoaded)
                {
                    return false;
                }

                if (Mode != PageRangeMode.Custom)
                {
                    return true;
                }

                // Example with PageCount = 5: From = 2 and To = 4 passes. From = 4 and To = 2
                // fails, and so does To = 6.
                return From >= 1 && To >= 1 && From <= To && To <= PageCount;
            }
        }

        /// <summary>
        /// 自定义模式下的输入校验提示；其他模式 / 校验通过时返回空串。
        /// </summary>
        public string RangeHint
        {
            get
            {
                if (!IsLoaded || Mode != PageRangeMode.Custom)
                {
                    return string.Empty;
                }

                if (From >= 1 && To >= 1 && From <= To && To <= PageCount)
                {
                    return string.Empty;
                }

                // For a 4-page document, the message ends with "≤ 4。".
                return "起始页与结束页需满足 1 ≤ 起始 ≤ 结束 ≤ " + PageCount.ToString() + "。";
            }
        }

        /// <summary>
        /// 加载页清单。重复调用幂等；首次会：
        /// 1. 设置 <see cref="IsLoading"/> 与状态文本；
        /// 2. 调用页清单加载委托拿到页清单；
        /// 3. 一次性分配 <see cref="Pages"/> 行（按 <see cref="CurrentPage"/> 高亮）；
        /// 4. 切到 <see cref="IsLoaded"/>=true 并刷新选中态。
        /// 失败时维持 <see cref="IsLoaded"/>=false 并填入失败提示，宿主可关闭对话框。
        /// </summary>
        public async Task LoadAsync()
        {
            // Calls made while a load runs, or after a load succeeded, return immediately. After a
            // failure IsLoaded stays false, so calling again retries.
            if (IsLoading || IsLoaded)
            {
                return;
            }

            IsLoading = true;
            StatusText = "正在加载当前文档页面列表...";
            // Pushes the not-yet-loaded CanConfirm value (false) to bindings as loading starts.
            RaisePropertyChanged(nameof(CanConfirm));

            try
            {
                CdrPagesInfo? info;
                try
                {
                    // Resumes on the captured context, so the collection and property updates
                    // below run where the awaiting caller started.
                    info = await _loadPages().ConfigureAwait(true);
                }
                catch
                {
                    // The early return still passes through the outer finally, which clears
                    // IsLoading.
                    StatusText = "无法加载当前文档页面列表。";
                    return;
                }

                // A null result, a null page list and an empty page list are all treated as
                // failure.
                if (info == null || info.Pages == null || info.Pages.Count == 0)
                {
                    StatusText = "无法加载当前文档页面列表。";
                    return;
                }

                PageCount = info.Pages.Count;
                // A reported page beyond the count is capped, and zero or negative falls back to
                // 1. Example with PageCount = 5: a reported 7 becomes 5, and 0 becomes 1.
                CurrentPage = info.CurrentPage > 0 ? Math.Min(info.CurrentPage, PageCount) : 1;

                Pages.Clear();
                // Null entries and indexes below 1 are dropped and the rest are sorted by Index.
                // The row count can therefore be smaller than PageCount, which uses the raw list
                // count.
                var ordered = info.Pages.Where(static p => p != null && p.Index >= 1).OrderBy(static p => p.Index);
                foreach (var p in ordered)
                {
                    Pages.Add(new PageRangeRowViewModel(
                        p.Index,
                        p.Name,
                        FormatPageSize(p),
                        p.ShapeCount,
                        p.Index == CurrentPage));
                }

                // Set after the rows exist because RefreshSelectionHighlight and
                // ClampCustomToRange do nothing while IsLoaded is false.
                IsLoaded = true;

                StatusText = "共 " + PageCount.ToString() + " 页，当前第 " + CurrentPage.ToString() + " 页。";

                // 加载完成后按页数修正一次 From/To 边界。
                ClampCustomToRange();
                RefreshSelectionHighlight();
                // Raises From, To, CanConfirm and RangeHint so bindings pick up the clamped values
                // and the loaded state.
                RefreshCommandsCanExecute();
            }
            catch
            {
                // Catches anything thrown while building rows. IsLoaded may be left false, which
                // allows a retry.
                StatusText = "无法加载当前文档页面列表。";
            }
            finally
            {
                // Runs on every path, including the early returns above, so the dialog never stays
                // stuck in the loading state.
                IsLoading = false;
                RaisePropertyChanged(nameof(CanConfirm));
            }
        }

        /// <summary>
        /// Copies the current fields as they are. After loading, AllPages gives 1 to PageCount and
        /// CurrentPage gives that page twice. Before loading, the constructor values come back
        /// unchanged.
        /// </summary>
        public PageRangeSelection ToSelection()
        {
            return new PageRangeSelection
            {
                Mode = Mode,
                From = From,
                To = To
            };
        }

        private void SetMode(PageRangeMode value)
        {
            if (_mode == value)
            {
                // Re-raising all flags lets radio-style bindings resync even when nothing changed.
                RaiseAllModeFlags();
                return;
            }

            var prev = _mode;
            _mode = value;

            // From and To are only overwritten once PageCount and CurrentPage are known. Before
            // loading they keep their previous values.
            if (IsLoaded)
            {
                if (value == PageRangeMode.AllPages)
                {
                    _from = 1;
                    _to = PageCount;
                }
                else if (value == PageRangeMode.CurrentPage)
                {
                    _from = CurrentPage;
                    _to = CurrentPage;
                }
                else if (value == PageRangeMode.Custom && prev != PageRangeMode.Custom)
                {
                    // 切到 Custom 时给一个安全默认（全选），避免上一轮残留值导致模糊范围
                    _from = 1;
                    _to = PageCount;
                }
            }

            // The backing fields are written directly, which bypasses the From/To setters and
            // OnRangeChanged. RefreshCommandsCanExecute and RefreshSelectionHighlight supply those
            // notices and row updates instead.
            RaiseAllModeFlags();
            RefreshCommandsCanExecute();
            RefreshSelectionHighlight();
        }

        /// <summary>
        /// Aligns From and To with the active mode once the page count is known. In Custom mode
        /// each value is clamped into 1 to PageCount.
        /// </summary>
        private void ClampCustomToRange()
        {
            if (!IsLoaded)
            {
                return;
            }

            if (Mode == PageRangeMode.AllPages)
            {
                _from = 1;
                _to = PageCount;
            }
            else if (Mode == PageRangeMode.CurrentPage)
            {
                _from = CurrentPage;
                _to = CurrentPage;
            }
            else
            {
                _from = Clamp(_from <= 0 ? 1 : _from, 1, PageCount);
                // A non-positive To means "to the last page". Example with PageCount = 4: From = 0
                // and To = 0 become 1..4, and From = 2 and To = 9 become 2..4.
                _to = Clamp(_to <= 0 ? PageCount : _to, 1, PageCount);
            }
            RaisePropertyChanged(nameof(From));
            RaisePropertyChanged(nameof(To));
        }

        private void OnRangeChanged()
        {
            RefreshSelectionHighlight();
            RaisePropertyChanged(nameof(CanConfirm));
            RaisePropertyChanged(nameof(RangeHint));
        }

        /// <summary>
        /// Marks rows according to the mode: all rows for AllPages, only the current page's row for
        /// CurrentPage, and rows with From ≤ Index ≤ To for Custom.
        /// </summary>
        private void RefreshSelectionHighlight()
        {
            if (!IsLoaded)
            {
                return;
            }

            foreach (var row in Pages)
            {
                if (Mode == PageRangeMode.AllPages)
                {
                    row.IsSelected = true;
                }
                else if (Mode == PageRangeMode.CurrentPage)
                {
                    row.IsSelected = row.Index == CurrentPage;
                }
                else
                {
                    row.IsSelected = row.Index >= From && row.Index <= To;
                }
            }
        }

        private void RefreshCommandsCanExecute()
        {
            RaisePropertyChanged(nameof(From));
            RaisePropertyChanged(nameof(To));
            RaisePropertyChanged(nameof(CanConfirm));
            RaisePropertyChanged(nameof(RangeHint));
        }

        private void RaiseAllModeFlags()
        {
            RaisePropertyChanged(nameof(Mode));
            RaisePropertyChanged(nameof(IsAllPages));
            RaisePropertyChanged(nameof(IsCurrentPage));
            RaisePropertyChanged(nameof(IsCustom));
        }

        /// <summary>
        /// Assumes lo ≤ hi. After a successful load PageCount is at least 1, so that holds.
        /// Example: Clamp(9, 1, 4) = 4 and Clamp(0, 1, 4) = 1.
        /// </summary>
        private static int Clamp(int v, int lo, int hi)
        {
            if (v < lo)
            {
                return lo;
            }

            return v > hi ? hi : v;
        }

        private static string FormatPageSize(CdrPageInfo p)
        {
            // The invariant culture keeps "." as the decimal mark, and "0.##" drops trailing
            // zeros. Example: 210.0 × 297.5 formats as "210 × 297.5 mm".
            return p.Width.ToString("0.##", CultureInfo.InvariantCulture) + " × " + p.Height.ToString("0.##", CultureInfo.InvariantCulture) + " mm";
        }

        private static async Task<CdrPagesInfo?> DefaultLoadPagesAsync()
        {
            return await CoraService.CorelService.LoadPagesAsync();
        }
    }
}
