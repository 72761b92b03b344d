using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Dialogs;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using DrareriaShared.UI.Models;
using LordaFen;
using LordaFen.Common;
using LordaFen.Services;
using LordaFen.Utils;
using LordaFen.Utils.Naming;
using LordaFen.ViewModels.ToolUnits;
using LordaFen.Views;

/// <summary>
/// The export jobs: refresh the document and selection, pick the page range, the folder and the
/// naming template, fill the per-run values, and export each page or selected object under its
/// built name, with the result window.
/// </summary>
internal sealed partial class ExportViewModel
{
    /// <summary>
    /// The size of the first selected object, else of the page, in mm. It is used only for the
    /// naming preview.
    /// </summary>
    private double _sampleWidthMm;
    private double _sampleHeightMm;
    /// <summary>
    /// 1-based; 1 until a refresh reads the document.
    /// </summary>
    private int _currentPage = 1;
    private int _pageCount;

    public bool CanExport
    {
        get
        {
            // Every asked-per-run custom value must be filled; product and material rows may stay
            // empty (the segment is then left out of the name).
            return !string.IsNullOrEmpty(SelectedFormat) && Naming != null && !string.IsNullOrEmpty(SaveDirectory ?? DefaultDirectory)
                && _perRunRows.Where(row => !row.IsInfo).All(row => !string.IsNullOrWhiteSpace(row.Value));
        }
    }

    /// <summary>
    /// Null until the bridge services exist; every reader and writer below checks for this.
    /// </summary>
    private IDrareriaStateStore State => AttachBridge.Services?.State;

    private NamingTemplateLibrary ReadNamingLibrary()
    {
        IDrareriaStateStore state = State;
        return NamingTemplateLibrary.FromJson(state == null ? null : state.BatchExportNamingLibrary);
    }

    private void SaveNamingLibrary()
    {
        IDrareriaStateStore state = State;
        if (state != null && NamingLibrary != null)
        {
            state.BatchExportNamingLibrary = NamingLibrary.ToJson();
        }
    }

    private int ReadNamingIntroCount()
    {
        IDrareriaStateStore state = State;
        // Counts how often the intro was dismissed; 0 without a store.
        return state == null ? 0 : state.BatchExportNamingIntroVersion;
    }

    private void ShowNamingIntro()
    {
        IsNamingIntroVisible = true;
    }

    /// <summary>Closing the intro counts it as seen, so it does not open by itself again.</summary>
    private void DismissNamingIntro()
    {
        IsNamingIntroVisible = false;
        IDrareriaStateStore state = State;
        if (state != null)
        {
            // Each dismissal adds one to the stored count.
            state.BatchExportNamingIntroVersion = ReadNamingIntroCount() + 1;
        }
    }

    /// <summary>The last used folders; the newest one is the save folder, else the desktop.</summary>
    private void LoadLocalSettings()
    {
        _recentDirectories.Clear();
        IDrareriaStateStore state = State;
        if (state != null && state.BatchExportRecentDirectories != null)
        {
            foreach (string dir in state.BatchExportRecentDirectories.Where(d => !string.IsNullOrEmpty(d)))
            {
                _recentDirectories.Add(dir);
            }
        }
        // The first recent folder that still exists wins; folders that were deleted since are
        // passed over.
        SaveDirectory = _recentDirectories.FirstOrDefault(Directory.Exists) ?? DefaultDirectory;
    }

    private void ChangeSaveDirectory()
    {
        string chosen;
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            if (Directory.Exists(SaveDirectory))
            {
                dialog.SelectedPath = SaveDirectory;
            }
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            chosen = dialog.SelectedPath;
        }
        IDrareriaStateStore state = State;
        if (state != null)
        {
            state.AddBatchExportRecentDirectory(chosen);
        }
        // The list is reloaded first, and then the chosen folder is set, so it wins even where no
        // store kept it.
        LoadLocalSettings();
        SaveDirectory = chosen;
        // CanExport reads SaveDirectory, so it is raised after the change.
        RaisePropertyChanged(nameof(CanExport));
    }

    private void ComputeNamingTemplates()
    {
        _namingTemplates.Clear();
        if (NamingLibrary != null && NamingLibrary.Templates != null)
        {
            // Null template entries are skipped.
            foreach (NamingTemplate template in NamingLibrary.Templates.Where(t => t != null))
            {
                _namingTemplates.Add(template);
            }
        }
        RaisePropertyChanged(nameof(NamingTemplates));
        RaisePropertyChanged(nameof(HasMultipleNamingTemplates));
        RaisePropertyChanged(nameof(SelectedNamingId));
    }

    private void OpenNamingFormat()
    {
        NamingTemplateLibrary edited = NamingFormatDialog.Edit(CoraToolBoxView.Current, NamingLibrary, "." + FormatExtension());
        // A null result leaves the library and the template unchanged.
        if (edited == null)
        {
            return;
        }
        NamingLibrary = edited;
        // A library with no current template falls back to the default template.
        Naming = NamingLibrary.Current() ?? NamingTemplate.CreateDefault();
        SaveNamingLibrary();
        ComputeNamingTemplates();
        RefreshExportPlanNamingPreview();
    }

    /// <summary>
    /// One row per value the template asks for: the custom segments asked per run, and the product
    /// and material segments, which take the store's names as choices. Values typed earlier stay.
    /// </summary>
    private void RefreshExportPlanNamingPreview()
    {
        // Typed values are kept by segment id, so they survive the rebuild; a null id uses the
        // empty key.
        var old = _perRunRows.ToDictionary(row => row.SegmentId ?? string.Empty, row => row.Value);
        _perRunRows.Clear();
        if (Naming != null && Naming.Segments != null)
        {
            foreach (NamingSegment seg in Naming.Segments.Where(s => s != null && s.Enabled))
            {
                string value;
                old.TryGetValue(seg.Id ?? string.Empty, out value);
                if (seg.Kind == NamingSegmentKind.Custom && seg.PerRun)
                {
                    // A custom segment starts from its own stored value until something is typed.
                    _perRunRows.Add(new PerRunRowViewModel(seg.Id, seg.Name, value ?? seg.Value, seg.Options));
                }
                else if (seg.Kind == NamingSegmentKind.Builtin && seg.Builtin == NamingBuiltinKind.Product)
                {
                    _perRunRows.Add(new PerRunRowViewModel(seg.Id, seg.DisplayName, value ?? string.Empty,
                        new List<string>(_storeCatalog.GetProductNames()), true, true, false));
                }
                else if (seg.Kind == NamingSegmentKind.Builtin && seg.Builtin == NamingBuiltinKind.Material)
                {
                    _perRunRows.Add(new PerRunRowViewModel(seg.Id, seg.DisplayName, value ?? string.Empty,
                        new List<string>(_storeCatalog.GetMaterialNames()), true, false, true));
                }
            }
        }
        foreach (PerRunRowViewModel row in _perRunRows)
        {
            // Any change in a row refreshes the example and CanExport.
            row.PropertyChanged += (s, e) => RaiseNamingState();
        }
        // The first row becomes active; with no rows, no segment is active.
        ActivePerRunSegmentId = _perRunRows.Count > 0 ? _perRunRows[0].SegmentId : null;
        RaisePropertyChanged(nameof(PerRunRows));
        RaisePropertyChanged(nameof(HasPerRunRows));
        RaisePropertyChanged(nameof(HasInfoRows));
        RaiseNamingState();
    }

    private void RaiseNamingState()
    {
        RaisePropertyChanged(nameof(NamingExample));
        RaisePropertyChanged(nameof(HasNamingExample));
        RaisePropertyChanged(nameof(CanExport));
    }

    /// <summary>The store's catalogue arrived: the product and material rows get its names as choices.</summary>
    private void OnStoreCatalogLoaded()
    {
        // The catalogue can arrive on another thread, and the rows are bound to the UI, so the
        // update goes through the dispatcher.
        Action apply = () =>
        {
            foreach (PerRunRowViewModel row in _perRunRows)
            {
                if (row.IsProduct)
                {
                    // An empty catalogue marks the row with a load-failure text.
                    row.UpdateCatalog(new List<string>(_storeCatalog.GetProductNames()), _storeCatalog.IsProductsEmpty() ? "商品列表加载失败" : string.Empty);
                    row.RefreshProductLink(_storeCatalog.GetActiveProducts());
                }
                else if (row.IsMaterial)
                {
                    row.UpdateCatalog(new List<string>(_storeCatalog.GetMaterialNames()), _storeCatalog.IsMaterialsEmpty() ? "材料列表加载失败" : string.Empty);
                    row.RefreshMaterialLink(_storeCatalog.GetActiveMaterials());
                }
            }
        };
        if (_dispatcher.CheckAccess())
        {
            apply();
        }
        else
        {
            _dispatcher.BeginInvoke(apply);
        }
    }

    /// <summary>Reads the document name, the page count and the selection again, and reloads the store's names.</summary>
    private async void RefreshOptions()
    {
        // A refresh already running makes this call return; the flag is cleared in finally.
        if (_isRefreshing)
        {
            return;
        }
        _isRefreshing = true;
        try
        {
            // The catalogue reload is started and not awaited.
            _ = _storeCatalog.ReloadAsync();
            ICdrService svc = CdrServiceLocator.Connected;
            if (svc == null)
            {
                SelectedCount = 0;
                return;
            }
            CdrDocumentInfo doc = await Task.Run(() => svc.GetDocumentInfo());
            List<CdrShapeInfo> shapes = await Task.Run(() => svc.GetSelectedInUnit("mm")) ?? new List<CdrShapeInfo>();
            // The name changes only when the host gives one; a document without a file name keeps
            // the previous name.
            if (doc != null && !string.IsNullOrEmpty(doc.FileName))
            {
                DocumentFileName = Path.GetFileNameWithoutExtension(doc.FileName);
                RaisePropertyChanged(nameof(DocumentFileName));
            }
            _pageCount = doc != null ? doc.Pages : 0;
            // Page indexes are 1-based; 0 or below falls back to page 1.
            _currentPage = doc != null && doc.PageIndex > 0 ? doc.PageIndex : 1;
            SelectedCount = shapes.Count;
            // The preview size is the first selected object, else the page, else 0, which means
            // the size is unknown.
            _sampleWidthMm = shapes.Count > 0 ? shapes[0].Width : doc?.PageWidth ?? 0;
            _sampleHeightMm = shapes.Count > 0 ? shapes[0].Height : doc?.PageHeight ?? 0;
        }
        catch
        {
        }
        finally
        {
            // This runs on every path, including no host and failures, so the preview and
            // CanExport always refresh.
            _isRefreshing = false;
            RaiseNamingState();
        }
    }

    private async void ShowExportRangePage()
    {
        CdrPagesInfo pages = null;
        try
        {
            pages = await CoraService.CorelService.LoadPagesAsync();
        }
        catch
        {
        }
        // The fresh page list is preferred; without it, the count from the last refresh is used.
        int pageCount = pages != null && pages.Pages != null ? pages.Pages.Count : _pageCount;
        int current = pages != null && pages.CurrentPage > 0 ? pages.CurrentPage : _currentPage;
        // Custom mode reopens with the last range. Other modes start from the current page and end
        // at the last page.
        PageRangeSelection selection = PageRangeDialog.SelectPageRange(CoraToolBoxView.Current, PageSelectionMode,
            PageSelectionMode == PageRangeMode.Custom ? PageFrom : current, PageSelectionMode == PageRangeMode.Custom ? PageTo : pageCount);
        if (selection == null)
        {
            return;
        }
        PageSelectionMode = selection.Mode;
        PageFrom = selection.From;
        PageTo = selection.To;
    }

    /// <summary>The naming context of one exported item; index 0 with the sample size is the preview.</summary>
    private NamingTokenContext GetExportScope()
    {
        // The total is at least 1, so the preview keeps a sequence even with nothing selected.
        return BuildScope(1, Math.Max(1, SelectedCount), _sampleWidthMm, _sampleHeightMm, true);
    }

    private NamingTokenContext BuildScope(int index, int total, double widthMm, double heightMm, bool preview)
    {
        var ctx = new NamingTokenContext
        {
            Index = index,
            Total = total,
            PreviewMode = preview,
            SizeKnown = widthMm > 0 && heightMm > 0,
            SequenceKnown = true,
            SizeWidthMm = widthMm,
            SizeHeightMm = heightMm,
        };
        foreach (PerRunRowViewModel row in _perRunRows)
        {
            if (!string.IsNullOrEmpty(row.SegmentId) && !string.IsNullOrWhiteSpace(row.Value))
            {
                // Blank values are left out, and the rest are trimmed.
                ctx.PerRunValues[row.SegmentId] = row.Value.Trim();
            }
        }
        return ctx;
    }

    /// <summary>The document name with the chosen format's extension ("未命名.jpg").</summary>
    private string SampleFileStemForNamingPreview()
    {
        return (string.IsNullOrEmpty(DocumentFileName) ? "未命名" : DocumentFileName) + "." + FormatExtension();
    }

    private string FormatExtension()
    {
        // TIFF gives "tif". Any other format gives its lowercase name, and "jpg" when none is
        // selected.
        return string.Equals(SelectedFormat, "TIFF", StringComparison.OrdinalIgnoreCase) ? "tif" : (SelectedFormat ?? "jpg").ToLowerInvariant();
    }

    /// <summary>The pixel width the max-edge option asks for; 0 keeps the original size.</summary>
    private int ResolveMaxEdge()
    {
        string text = SelectedMaxEdge ?? string.Empty;
        int end = 0;
        while (end < text.Length && char.IsDigit(text[end])) end++;
        int value;
        // Only leading digits count: "2000px" gives 2000. Text without a leading digit, or a
        // number beyond the int range, gives 0.
        return int.TryParse(text.Substring(0, end), NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : 0;
    }

    /// <summary>
    /// Exports the pages of the chosen range, or else each selected object (the current page when
    /// nothing is selected), named by the template, into the save folder; the result window shows
    /// each item and can cancel, retry the failed ones, reveal a file or open the folder.
    /// </summary>
    private async void Export()
    {
        ICdrService svc = CdrServiceLocator.RequireConnected();
        if (svc == null)
        {
            return;
        }
        IntPtr host = svc.GetHostWindowHandle();
        // CanExport is checked again because the command may run while it is false.
        if (!CanExport)
        {
            ToastNotifier.ShowToast(host, "请先填写命名所需的内容", true, 2500);
            return;
        }
        string directory = string.IsNullOrEmpty(SaveDirectory) ? DefaultDirectory : SaveDirectory;
        // Does nothing when the folder already exists.
        Directory.CreateDirectory(directory);
        CdrDocumentInfo doc = await Task.Run(() => svc.GetDocumentInfo()) ?? new CdrDocumentInfo();
        List<CdrShapeInfo> shapes = await Task.Run(() => svc.GetSelectedInUnit("mm")) ?? new List<CdrShapeInfo>();

        // Each item: (page, item index or -1 for the whole page, width mm, height mm).
        var items = new List<Tuple<int, int, double, double>>();
        int current = doc.PageIndex > 0 ? doc.PageIndex : 1;
        if (IsPageRangeMode)
        {
            string message;
            IList<int> pages = PageRangePlanner.ResolvePageIndexes(PageSelectionMode, PageFrom, PageTo, doc.Pages, current, out message);
            // An empty page list stops the export, with the planner's message when it gives one.
            if (pages.Count == 0)
            {
                ToastNotifier.ShowToast(host, message ?? "没有可导出的页面", true, 2500);
                return;
            }
            CdrPagesInfo info = await CoraService.CorelService.LoadPagesAsync();
            foreach (int page in pages)
            {
                CdrPageInfo p = info?.Pages?.FirstOrDefault(x => x != null && x.Index == page);
                // Each page takes its own size from the page list, else the document's page size.
                items.Add(Tuple.Create(page, -1, p != null ? p.Width : doc.PageWidth, p != null ? p.Height : doc.PageHeight));
            }
        }
        else if (shapes.Count > 0)
        {
            for (int i = 0; i < shapes.Count; i++)
            {
                // The item index is the position in the selection read just above.
                items.Add(Tuple.Create(current, i, shapes[i].Width, shapes[i].Height));
            }
        }
        else
        {
            // With nothing selected, the current page is exported whole.
            items.Add(Tuple.Create(current, -1, doc.PageWidth, doc.PageHeight));
        }

        string ext = FormatExtension();
        var names = new List<string>();
        var rows = new List<ExportResultRowViewModel>();
        // The max-edge width in pixels; 0 keeps the original size.
        int width = ResolveMaxEdge();
        for (int i = 0; i < items.Count; i++)
        {
            // Only the stem of the built name is kept; the extension is added once, later.
            string name = Path.GetFileNameWithoutExtension(FileNameBuilder.Build(Naming,
                BuildScope(i + 1, items.Count, items[i].Item3, items[i].Item4, false), "." + ext));
            if (string.IsNullOrEmpty(name))
            {
                // An empty name falls back to the document name plus the 1-based number, as in
                // "未命名_3".
                name = (string.IsNullOrEmpty(DocumentFileName) ? "未命名" : DocumentFileName) + "_" + (i + 1).ToString(CultureInfo.InvariantCulture);
            }
            string unique = name;
            // Names that differ only in case count as the same: a second "a" becomes "a (2)", and
            // a third becomes "a (3)".
            for (int n = 2; names.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
            {
                unique = name + " (" + n + ")";
            }
            names.Add(unique);
            // Sizes show at most one decimal, as in "210×297mm".
            rows.Add(new ExportResultRowViewModel(i, unique + "." + ext,
                string.Format(CultureInfo.InvariantCulture, "{0:0.#}×{1:0.#}mm", items[i].Item3, items[i].Item4),
                ResolutionDpi.ToString(CultureInfo.InvariantCulture)));
        }

        var result = new ExportResultViewModel(rows, directory);
        ExportResultWindow window = ExportResultWindow.Open(CoraToolBoxView.Current, result, directory);
        result.BackRequested += () => window.Close();
        // PNG is exported on a transparent background, and every other format on white.
        string background = string.Equals(SelectedFormat, "PNG", StringComparison.OrdinalIgnoreCase) ? "transparent" : "white";
        Func<int, Task> run = async index =>
        {
            result.MarkRunning(index);
            Tuple<int, int, double, double> item = items[index];
            ExportItemOutcome outcome;
            try
            {
                // An Item2 below 0 exports the whole page; otherwise the selected object at that
                // index is exported.
                outcome = await Task.Run(() => item.Item2 < 0
                    ? svc.ExportPageWhole(item.Item1, directory, ext, names[index], background, width, ResolutionDpi)
                    : svc.ExportSelectionItem(item.Item2, directory, ext, names[index], background, width, ResolutionDpi));
            }
            catch (Exception ex)
            {
                // An exception counts as an abort, so it cancels the remaining items.
                outcome = ExportItemOutcome.Abort(ex.Message);
            }
            if (outcome != null && outcome.IsSuccess)
            {
                // The path is built the same way as the name sent to the host.
                result.MarkDone(index, Path.Combine(directory, names[index] + "." + ext));
            }
            else
            {
                result.MarkFailed(index, outcome?.Message ?? "导出失败");
                // A plain failure moves on to the next item; an abort or a missing outcome cancels
                // the rest.
                if (outcome == null || outcome.IsAbort)
                {
                    result.BeginCancel();
                }
            }
        };
        Func<IEnumerable<int>, Task> runAll = async indexes =>
        {
            var watch = Stopwatch.StartNew();
            foreach (int index in indexes.ToList())
            {
                // After a cancel the remaining items are marked as cancelled rather than skipped,
                // so every row ends in a final state.
                if (result.CancelRequested)
                {
                    result.MarkFailed(index, "已取消");
                    continue;
                }
                // Items run one after another and never in parallel.
                await run(index);
            }
            // The elapsed time covers this pass only; a retry times itself.
            result.Finish(watch.Elapsed);
        };
        result.RetryRequested += async () =>
        {
            // The failed indexes are collected before BeginRetry runs, from the rows as they stood
            // after the last pass.
            List<int> failed = result.Rows.Where(r => r.IsFailed).Select(r => r.Index).ToList();
            result.BeginRetry();
            await runAll(failed);
        };
        await runAll(Enumerable.Range(0, items.Count));
    }
}
