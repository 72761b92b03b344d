/*
 * Backs a dialog that confirms submitting quote rows, either as a new quote or as an append to an
 * existing order looked up by number. The constructor copies each QuoteLineRowViewModel into a
 * DesignSubmitLine, and LoadSourceFiles picks the source files to upload through
 * QuoteSourceFilePolicy.Select with a 209,715,200-byte (200 MiB) argument. It uses exported image
 * paths when every row is an export row and document paths otherwise. Bound commands drive a
 * two-step line removal (request, then confirm or cancel), an asynchronous order lookup that sets
 * HasFoundOrder, and Confirm and Cancel, which set Result and then invoke CloseAction. Result,
 * GetMarkedLines and GetExportedPaths expose the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using DrareriaShared.UI.Models;

sealed partial class DesignSubmitViewModel : ViewModelBase
{
    /// <summary>
    /// Rows as passed in; SourceFileNote compares the changed-document count against this list's
    /// Count.
    /// </summary>
    readonly List<QuoteLineRowViewModel> _items;
    bool _isExportMode;
    /// <summary>
    /// Seeded from the stored preference in LoadSourceFiles and forced to true in export mode.
    /// </summary>
    bool _uploadSourceFiles;
    /// <summary>
    /// Full paths chosen for upload; _sourceFiles holds one display string per path, added in the
    /// same order.
    /// </summary>
    readonly List<string> _sourceFilesForSubmit = new List<string>();
    readonly System.Collections.ObjectModel.ObservableCollection<string> _sourceFiles =
        new System.Collections.ObjectModel.ObservableCollection<string>();
    int _rowsWithoutFileCount;
    int _docChangedFileCount;
    bool _isNewToSubmit;
    /// <summary>
    /// Byte total reported by the selection, shown by SourceFilesSummary.
    /// </summary>
    long _sourceTotalBytes;
    bool _hasExistingOrder;
    string _orderSearchNo = string.Empty;
    bool _hasFoundOrder;
    string _foundSummary = string.Empty;
    string _searchedOrderNo;
    string _orderSearchStatus = string.Empty;
    string _orderSummary = string.Empty;
    bool _isSearching;
    readonly System.Collections.ObjectModel.ObservableCollection<DesignSubmitLine> _lines;
    readonly RelayCommand<DesignSubmitLine> _requestRemoveLineCmd;
    readonly RelayCommand _confirmRemoveCmd;
    readonly RelayCommand _cancelRemoveCmd;
    readonly RelayCommand _searchOrderCmd;
    readonly RelayCommand _clearOrderCmd;
    readonly RelayCommand _confirmCmd;
    readonly RelayCommand _cancelCmd;
    /// <summary>
    /// Line awaiting removal; it is set only while the confirmation is open and cleared on confirm
    /// or cancel.
    /// </summary>
    DesignSubmitLine _pendingRemoveLine;
    bool _isRemoveConfirmOpen;
    /// <summary>
    /// Stays at the enum's default value until OnConfirm or OnCancel assigns it.
    /// </summary>
    DialogOutcome _result;
    Action _closeAction;
    public DesignSubmitViewModel(List<QuoteLineRowViewModel> items, bool hasExistingOrder, ISet<string> docIdsForSubmit = null, bool isNewToSubmit = false)
    {
        // Must be set before LoadSourceFiles, which branches on it; a null or empty list gives
        // mark mode, and a single non-export row is enough to switch to mark mode.
        IsExportMode = items != null && items.Count > 0 && items.All(i => i.IsExportRow);
        LoadSourceFiles(items, docIdsForSubmit, isNewToSubmit);

        _items = items;
        _hasExistingOrder = hasExistingOrder;

        _lines = new System.Collections.ObjectModel.ObservableCollection<DesignSubmitLine>();
        // seq counts every row from 1 and is used when DisplayIndex is not positive, so rows with
        // DisplayIndex 0, 5, 0 get Seq 1, 5, 3.
        int seq = 0;
        foreach (QuoteLineRowViewModel l in items)
        {
            seq++;
            // DisplayIndex 是关联图纸页内的 1-based 位次；兜底到全量序号
            _lines.Add(new DesignSubmitLine
            {
                Seq = l.DisplayIndex > 0 ? l.DisplayIndex : seq,
                MarkGuid = l.MarkGuid,
                ProductId = l.ProductId,
                ProductName = l.ProductName ?? l.ProductType ?? string.Empty,
                ProductState = l.ProductState,
                MaterialId = l.MaterialId,
                MaterialName = l.MaterialName ?? l.Material ?? string.Empty,
                MaterialState = l.MaterialState,
                TagStoreId = l.TagStoreId,
                Width = l.Width,
                Height = l.Height,
                Unit = l.Unit,
                ThumbnailBytes = l.ThumbnailBytes,
                ThumbnailImage = l.ThumbnailImage,
                Quantity = l.Quantity,
                Remark = l.Remark ?? string.Empty,
                SourceLineId = l.SourceLineId,
                RowKey = l.RowKey,
                LocalImagePath = l.IsExportRow ? l.ExportedLineImagePath : null,
                LocalSourceFilePath = l.IsExportRow ? l.ExportedImagePath : null
            });
        }

        // Commands are created last; their handlers share _pendingRemoveLine, the search fields
        // and _lines.
        _requestRemoveLineCmd = new RelayCommand<DesignSubmitLine>(OnRequestRemoveLine);
        _confirmRemoveCmd = new RelayCommand(OnConfirmRemove);
        _cancelRemoveCmd = new RelayCommand(OnCancelRemove);
        _searchOrderCmd = new RelayCommand(SearchOrder);
        _clearOrderCmd = new RelayCommand(ClearFoundOrder);
        _confirmCmd = new RelayCommand(OnConfirm);
        _cancelCmd = new RelayCommand(OnCancel);
    }
    public bool IsExportMode
    {
        get { return _isExportMode; }
        private set { _isExportMode = value; }
    }
    public bool IsMarkMode
    {
        get { return !IsExportMode; }
    }
    /// <summary>
    /// Returns the internal list itself, so changes made through it reach the view model's own
    /// state.
    /// </summary>
    internal IList<string> GetExportedPaths()
    {
        return _sourceFilesForSubmit;
    }
    public System.Collections.ObjectModel.ObservableCollection<string> SourceFiles
    {
        get { return _sourceFiles; }
    }
    public bool HasSourceFiles
    {
        get { return SourceFiles.Count > 0; }
    }
    public string SourceFilesSummary
    {
        get
        {
            if (!HasSourceFiles) return string.Empty;
            // Three files totalling 1,572,864 bytes give "共 3 个源文件，合计 1.5 MB".
            return string.Format("共 {0} 个源文件，合计 {1}", SourceFiles.Count, FormatBytes(_sourceTotalBytes));
        }
    }
    /// <summary>
    /// The first matching case wins: export mode, new submission, changed drawings, then missing
    /// files. With 4 rows of which 2 are changed the count message reads 2; with 4 of 4 the
    /// all-changed message is used.
    /// </summary>
    public string SourceFileNote
    {
        get
        {
            if (IsExportMode) return "将上传导出的图片文件";
            if (_isNewToSubmit) return "新提交：按全部图纸处理源文件";
            if (_docChangedFileCount > 0)
            {
                if (_docChangedFileCount != _items.Count)
                    return string.Format("{0} 行所在图纸已修改", _docChangedFileCount);
                return "所有行所在图纸均已修改";
            }
            if (_rowsWithoutFileCount > 0)
            {
                if (!HasSourceFiles) return "未找到可上传的源文件";
                return string.Format("{0} 行没有对应的源文件", _rowsWithoutFileCount);
            }
            return string.Empty;
        }
    }
    public bool HasSourceFileNote
    {
        get { return !string.IsNullOrEmpty(SourceFileNote); }
    }
    public bool UploadSourceFiles
    {
        get { return _uploadSourceFiles; }
        set
        {
            // Notifies only on a real change, so rebinding the same value raises no event.
            if (_uploadSourceFiles == value) return;
            _uploadSourceFiles = value;
            RaisePropertyChanged("UploadSourceFiles");
        }
    }
    /// <summary>
    /// Fills the upload lists and counters once, from the constructor; it depends on IsExportMode
    /// already being set.
    /// </summary>
    void LoadSourceFiles(List<QuoteLineRowViewModel> items, ISet<string> docIdsForSubmit, bool isNewToSubmit)
    {
        // Reads the stored upload preference; a null anywhere in the chain or any exception leaves
        // it false.
        try { _uploadSourceFiles = LordaFen.AttachBridge.Services?.State?.UploadCdrSourceFiles ?? false; }
        catch { _uploadSourceFiles = false; }
        _isNewToSubmit = isNewToSubmit;
        // With null items the lists stay empty and every count stays zero.
        if (items == null) return;

        if (IsExportMode)
        {
            // Export mode always uploads, whatever the stored preference; OnConfirm does not write
            // this forced value back.
            _uploadSourceFiles = true;
            var exportCandidates = new List<QuoteSourceFileCandidate>(items.Count);
            foreach (QuoteLineRowViewModel i in items)
            {
                // Probe for existence and size; a path that throws (invalid or inaccessible)
                // counts as missing with length 0.
                bool cExists = false; long cLen = 0L;
                if (!string.IsNullOrEmpty(i.ExportedImagePath))
                {
                    try { var ifn = new System.IO.FileInfo(i.ExportedImagePath); cExists = ifn.Exists; if (cExists) cLen = ifn.Length; }
                    catch { cExists = false; }
                }
                // Every export candidate has an empty DocId and DocDirty false, so only existence
                // and size differ between them.
                exportCandidates.Add(new QuoteSourceFileCandidate { DocId = string.Empty, FilePath = i.ExportedImagePath, DocDirty = false, FileExists = cExists, SizeBytes = cLen });
            }
            QuoteSourceFileSelection export = QuoteSourceFilePolicy.Select(exportCandidates, 200L * 1024 * 1024);
            // No drawing counts as changed in export mode.
            _docChangedFileCount = 0;
            _rowsWithoutFileCount = export.RowsWithoutFile;
            _sourceTotalBytes = export.TotalBytes;
            // Each chosen file adds its full path for upload and its name with formatted size for
            // display.
            foreach (QuoteSourceFileEntry f in export.Files) { _sourceFilesForSubmit.Add(f.Path); _sourceFiles.Add(System.IO.Path.GetFileName(f.Path) + "  (" + FormatBytes(f.SizeBytes)); }
            return;
        }

        var candidates = new List<QuoteSourceFileCandidate>(items.Count);
        foreach (QuoteLineRowViewModel i in items)
        {
            // A row is dirty on a new submission or when its non-empty DocId is in
            // docIdsForSubmit; for example DocId "d1" with set {"d1"} is dirty, while a null set
            // leaves every row clean unless it is a new submission.
            bool itemDocDirty = isNewToSubmit
                                || (docIdsForSubmit != null && !string.IsNullOrEmpty(i.DocId) && docIdsForSubmit.Contains(i.DocId));
            bool exists = false; long len = 0L;
            // Dirty rows skip the probe and reach the policy with FileExists false and SizeBytes
            // 0.
            if (!itemDocDirty && !string.IsNullOrEmpty(i.DocumentPath))
            {
                try { var fi = new System.IO.FileInfo(i.DocumentPath); exists = fi.Exists; if (exists) len = fi.Length; }
                catch { exists = false; }
            }
            candidates.Add(new QuoteSourceFileCandidate { DocId = i.DocId, FilePath = i.DocumentPath, DocDirty = itemDocDirty, FileExists = exists, SizeBytes = len });
        }
        QuoteSourceFileSelection selection = QuoteSourceFilePolicy.Select(candidates, 200L * 1024 * 1024);
        _docChangedFileCount = selection.RowsDirty;
        _rowsWithoutFileCount = selection.RowsWithoutFile;
        _sourceTotalBytes = selection.TotalBytes;
        foreach (QuoteSourceFileEntry f in selection.Files)
        {
            _sourceFilesForSubmit.Add(f.Path);
            _sourceFiles.Add(System.IO.Path.GetFileName(f.Path) + "  (" + FormatBytes(f.SizeBytes));
        }

        // Logging is wrapped so that a logger failure cannot abort construction of the dialog.
        try
        {
            SilverUtil.Logging.LocalLogger.Debug(
                "SubmitQuote",
                string.Format("[CDR源文件] 将上传(已改{0}文件/无文件{1})", _sourceFilesForSubmit.Count, _docChangedFileCount)
                    + string.Format(" 无文件行{0}{1}", _rowsWithoutFileCount, isNewToSubmit ? " 新提交(全量)" : string.Empty));
            foreach (string fp in _sourceFilesForSubmit)
                SilverUtil.Logging.LocalLogger.Debug("SubmitQuote", "  路径: " + fp);
        }
        catch { }
    }

    /// <summary>
    /// Uses 1024-based thresholds with one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB",
    /// 5,368,709,120 gives "5.0 GB".
    /// </summary>
    static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return string.Format("{0:F1} GB", bytes / (1024.0 * 1024 * 1024));
        if (bytes >= 1024L * 1024) return string.Format("{0:F1} MB", bytes / (1024.0 * 1024));
        if (bytes >= 1024L) return string.Format("{0:F1} KB", bytes / 1024.0);
        return string.Format("{0} B", bytes);
    }

    public bool HasExistingOrder
    {
        get { return _hasExistingOrder; }
        // There is no equality check, so every assignment re-notifies all the titles and
        // visibility flags derived from this value.
        set
        {
            _hasExistingOrder = value;
            RaisePropertyChanged("HasExistingOrder");
            RaisePropertyChanged("IsNewOrder");
            RaisePropertyChanged("ShowLineTags");
            RaisePropertyChanged("DialogTitle");
            RaisePropertyChanged("ConfirmActionText");
            RaisePropertyChanged("ShowOrderSearch");
        }
    }
    public bool IsNewOrder
    {
        get { return !HasExistingOrder; }
    }
    public bool ShowLineTags
    {
        // True once either the caller supplied an order or a search found one.
        get { return HasExistingOrder || HasFoundOrder; }
    }
    public string DialogTitle
    {
        get
        {
            if (!HasExistingOrder && !HasFoundOrder) return "提交报价";
            return "追加到已有订单";
        }
    }
    public string ConfirmActionText
    {
        get
        {
            if (!HasExistingOrder && !HasFoundOrder) return "提交";
            return "追加";
        }
    }
    public string SearchOrderNo
    {
        get { return _orderSearchNo; }
        set
        {
            _orderSearchNo = value;
            RaisePropertyChanged("SearchOrderNo");
        }
    }
    public bool HasFoundOrder
    {
        get { return _hasFoundOrder; }
        // IsNewOrder is not raised here because it depends only on HasExistingOrder.
        set
        {
            _hasFoundOrder = value;
            RaisePropertyChanged("HasFoundOrder");
            RaisePropertyChanged("ShowLineTags");
            RaisePropertyChanged("DialogTitle");
            RaisePropertyChanged("ConfirmActionText");
            RaisePropertyChanged("ShowOrderSearch");
        }
    }
    public string FoundOrderSummary
    {
        get { return _foundSummary; }
        set
        {
            _foundSummary = value;
            RaisePropertyChanged("FoundOrderSummary");
        }
    }
    public string SearchedOrderNo
    {
        get { return _searchedOrderNo; }
        set
        {
            _searchedOrderNo = value;
            RaisePropertyChanged("SearchedOrderNo");
        }
    }
    public string OrderSearchStatus
    {
        get { return _orderSearchStatus; }
        set
        {
            _orderSearchStatus = value;
            RaisePropertyChanged("OrderSearchStatus");
            RaisePropertyChanged("HasSearchStatus");
        }
    }
    public bool HasSearchStatus
    {
        get { return !string.IsNullOrEmpty(OrderSearchStatus); }
    }
    public bool ShowOrderSearch
    {
        // The search is shown only for a new order that has no found order; it hides after a
        // successful lookup and reappears after ClearFoundOrder.
        get { return IsNewOrder && !HasFoundOrder; }
    }
    public string OrderSummary
    {
        get { return _orderSummary; }
        set
        {
            _orderSummary = value;
            RaisePropertyChanged("OrderSummary");
        }
    }
    public System.Collections.ObjectModel.ObservableCollection<DesignSubmitLine> Lines
    {
        get { return _lines; }
    }
    public bool HasLines
    {
        get { return Lines.Count > 0; }
    }
    public RelayCommand<DesignSubmitLine> RequestRemoveLineCommand { get { return _requestRemoveLineCmd; } }
    public RelayCommand ConfirmRemoveCommand { get { return _confirmRemoveCmd; } }
    public RelayCommand CancelRemoveCommand { get { return _cancelRemoveCmd; } }
    public RelayCommand SearchOrderInDialogCommand { get { return _searchOrderCmd; } }
    public RelayCommand ClearFoundOrderCommand { get { return _clearOrderCmd; } }
    public RelayCommand ConfirmCommand { get { return _confirmCmd; } }
    public RelayCommand CancelCommand { get { return _cancelCmd; } }
    public DesignSubmitLine PendingRemoveLine
    {
        get { return _pendingRemoveLine; }
        // RemoveConfirmTitle is derived from this value, so it is re-notified together with it.
        private set
        {
            if (_pendingRemoveLine == value) return;
            _pendingRemoveLine = value;
            RaisePropertyChanged("PendingRemoveLine");
            RaisePropertyChanged("RemoveConfirmTitle");
        }
    }
    public string RemoveConfirmTitle
    {
        get
        {
            if (_pendingRemoveLine != null)
                return "确定移除「" + _pendingRemoveLine.DisplayName + "」吗？";
            return string.Empty;
        }
    }
    public bool IsRemoveConfirmOpen
    {
        get { return _isRemoveConfirmOpen; }
        set
        {
            if (_isRemoveConfirmOpen == value) return;
            _isRemoveConfirmOpen = value;
            RaisePropertyChanged("IsRemoveConfirmOpen");
        }
    }
    void OnRequestRemoveLine(DesignSubmitLine line)
    {
        if (line == null) return;
        PendingRemoveLine = line;
        IsRemoveConfirmOpen = true;
    }
    /// <summary>
    /// Pending state is cleared first so that the confirmation closes even when nothing is pending;
    /// HasLines is computed and needs a manual notification after Remove.
    /// </summary>
    void OnConfirmRemove()
    {
        DesignSubmitLine line = _pendingRemoveLine;
        PendingRemoveLine = null;
        IsRemoveConfirmOpen = false;
        if (line == null) return;
        Lines.Remove(line);
        RaisePropertyChanged("HasLines");
    }
    void OnCancelRemove()
    {
        PendingRemoveLine = null;
        IsRemoveConfirmOpen = false;
    }

    /// <summary>
    /// Trims the typed number; a blank entry only sets a prompt status and never queries.
    /// </summary>
    async void SearchOrder()
    {
        string orderNo = SearchOrderNo?.Trim();
        if (string.IsNullOrEmpty(orderNo))
        {
            OrderSearchStatus = "请输入订单号";
            return;
        }
        // Ignores repeat requests while a lookup is running; the finally block resets the flag on
        // success, not-found and failure alike.
        if (IsSearchingOrder) return;
        IsSearchingOrder = true;
        OrderSearchStatus = "正在查询…";
        try
        {
            try
            {
                // Any exception from the lookup, including from an absent service, is caught below
                // and shown as a retry message.
                var found = await LordaFen.AttachBridge.Services.SelroNexQueries.GetOrderByNoAsync(orderNo);
                if (found != null)
                {
                    HasFoundOrder = true;
                    SearchedOrderNo = found.OrderNo;
                    // Joins the number, customer, products and amount with two spaces, with the
                    // amount prefixed by ¥.
                    FoundOrderSummary = string.Format("{0}  {1}  {2}  ¥{3}", found.OrderNo, found.CustomerName, found.ProductSummary, found.TotalAmount);
                    OrderSearchStatus = string.Empty;
                }
                else
                {
                    OrderSearchStatus = "未找到订单「" + orderNo + "」";
                }
            }
            catch (Exception)
            {
                OrderSearchStatus = "查询订单失败，请稍后重试";
            }
        }
        finally
        {
            IsSearchingOrder = false;
        }
    }

    public bool IsSearchingOrder
    {
        get { return _isSearching; }
        set
        {
            if (_isSearching == value) return;
            _isSearching = value;
            RaisePropertyChanged("IsSearchingOrder");
        }
    }
    /// <summary>
    /// Resets every search field, which re-shows the search box when the dialog is not bound to an
    /// existing order.
    /// </summary>
    void ClearFoundOrder()
    {
        HasFoundOrder = false;
        SearchedOrderNo = null;
        FoundOrderSummary = string.Empty;
        SearchOrderNo = string.Empty;
        OrderSearchStatus = string.Empty;
    }
    /// <summary>
    /// Checks run in order (no lines, an incomplete line, an inactive product or material reported
    /// by QuoteSubmitPolicy). The first failure shows a warning and leaves the dialog open without
    /// setting Result.
    /// </summary>
    void OnConfirm()
    {
        if (Lines.Count == 0)
        {
            MessageBox.Show("没有可提交的行", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (Lines.Any(IsIncompleteLine))
        {
            MessageBox.Show("存在未填写完整的行，请补全后再提交", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string inactive = QuoteSubmitPolicy.DescribeInactive(Lines);
        if (inactive != null)
        {
            MessageBox.Show(inactive, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // The preference is saved only in mark mode, so the forced export value is never
            // stored; failures are ignored.
            LordaFen.Services.IDrareriaStateStore state = LordaFen.AttachBridge.Services?.State;
            if (state != null && !IsExportMode)
                state.UploadCdrSourceFiles = UploadSourceFiles;
        }
        catch { }
        // Result is assigned before CloseAction so that the closing code already sees the outcome.
        Result = DialogOutcome.Confirmed;
        CloseAction?.Invoke();
    }
    void OnCancel()
    {
        Result = DialogOutcome.Cancelled;
        CloseAction?.Invoke();
    }
    public DialogOutcome Result
    {
        get { return _result; }
        private set { _result = value; }
    }
    public Action CloseAction
    {
        get { return _closeAction; }
        set { _closeAction = value; }
    }
    public List<DesignSubmitLine> GetMarkedLines()
    {
        // Reads the current Lines, so rows removed in the dialog are excluded.
        return Lines.Where(IsMarkedLine).ToList();
    }
    /// <summary>
    /// A line stands for a mark or an exported product when it still carries its mark guid or row
    /// key.
    /// </summary>
    static bool IsMarkedLine(DesignSubmitLine line)
    {
        return line != null && (!string.IsNullOrEmpty(line.MarkGuid) || !string.IsNullOrEmpty(line.RowKey));
    }
    /// <summary>
    /// A line cannot be submitted without a product name or with a quantity below one.
    /// </summary>
    static bool IsIncompleteLine(DesignSubmitLine line)
    {
        return line == null || string.IsNullOrWhiteSpace(line.ProductName) || line.Quantity < 1;
    }
}
