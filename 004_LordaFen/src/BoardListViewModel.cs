/*
 * Keeps the board list page: Reload asks the catalog for every board, wraps each in a card model
 * in _allProfiles, and copies them into the bound Boards collection in pages of 24, behind a
 * leading create card. HasMore, MoreText and LoadMore page through the remaining cards. Create,
 * rename and delete go to the catalog and then call Reload, so the list is always rebuilt from the
 * catalog rather than patched. Opening a board is handed to whoever set OpenBoardRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LordaFen.Common;
using LordaFen.Services.CanvasBoard;
using GalaSoft.MvvmLight;
using SilverUtil.Logging;

/// <summary>
/// “我的画板”页的 ViewModel。
/// </summary>
internal sealed class BoardListViewModel : ViewModelBase
{
    /// <summary>创建画板的目录。</summary>
    private readonly CanvasBoardCatalog _catalog;
    /// <summary>画板卡片集合。</summary>
    private ObservableCollection<CanvasBoardCardViewModel> _boards;
    /// <summary>
    /// How many entries of _allProfiles have been copied into _boards; _boards holds one more item,
    /// the create card.
    /// </summary>
    private int _visibleCount;

    public BoardListViewModel()
        : this(null)
    {
    }

    public BoardListViewModel(CanvasBoardCatalog catalog)
    {
        // If building the catalog throws, _catalog stays null: the page shows only the create
        // card, and create, rename and delete return null or false.
        try { _catalog = catalog ?? new CanvasBoardCatalog(); }
        catch (Exception ex) { LocalLogger.Warn("CanvasBoard", "CanvasBoardCatalog 初始化失败: " + ex.Message, "" , 0); }
        _boards = new ObservableCollection<CanvasBoardCardViewModel>();
        Reload();
    }

    /// <summary>画板卡片绑定的集合。</summary>
    private List<CanvasBoardCardViewModel> _allProfiles = new List<CanvasBoardCardViewModel>();
    public ObservableCollection<CanvasBoardCardViewModel> Boards { get { return _boards; } private set { _boards = value; } }

    /// <summary>设置后订阅：打开画板请求。</summary>
    public Action<string> OpenBoardRequested { get; set; }

    public bool HasMore { get { return _visibleCount < _allProfiles.Count; } }

    public string MoreText
    {
        get
        {
            // Example: 50 boards with 24 shown gives "LoadMore (26 remaining)"; when none remain
            // the text is null.
            int remaining = _allProfiles.Count - _visibleCount;
            return remaining > 0 ? "LoadMore (" + remaining + " remaining)" : null;
        }
    }

    /// <summary>加载下一页画板卡片。</summary>
    /// <returns>True = there were more boards to display.</returns>
    public bool LoadMore()
    {
        if (!HasMore) return false;
        // Each call shows up to 24 more cards, e.g. 24 shown of 50 gives a limit of 48.
        ShowMore(_visibleCount + 24);
        return true;
    }

    private void ShowMore(int limit)
    {
        // Copies only the range from the current count up to the limit, so cards already in
        // _boards are never added twice.
        int end = Math.Min(limit, _allProfiles.Count);
        for (int i = _visibleCount; i < end; i++)
            this._boards.Add(_allProfiles[i]);

        _visibleCount = end;

        RaisePropertyChanged("HasMore");
        RaisePropertyChanged("MoreText");
    }

    public void Reload()
    {
        // Keeps how many cards were shown so a reload after an edit does not shrink the page back
        // to the first 24.
        int prev = _visibleCount;
        _boards.Clear();
        _allProfiles = new List<CanvasBoardCardViewModel>();
        _visibleCount = 0;
        _boards.Add(CanvasBoardCardViewModel.CreateEmpty());
        if (_catalog != null)
        {
            foreach (var info in _catalog.List())
            {
                _allProfiles.Add(new CanvasBoardCardViewModel(info));
            }
        }
        // Example: 30 shown before and 50 boards now gives max(24, min(30, 50)) = 30 cards; on
        // first load prev is 0, giving 24.
        ShowMore(Math.Max(24, Math.Min(prev, _allProfiles.Count)));
    }

    /// <summary>新建空白画板，返回 BoardId（失败返回 null）。</summary>
    public string CreateBoard(string name)
    {
        if (_catalog == null) return null;
        try
        {
            var info = _catalog.CreateNew(name);
            // Reload runs before the callback so the new board's card is already in the list when
            // it opens.
            Reload();
            // 新建后直接打开
            if (OpenBoardRequested != null) OpenBoardRequested(info.BoardId);
            return info.BoardId;
        }
        catch (Exception ex)
        {
            // An exception thrown by the open callback also ends up here, so null can come back
            // after the board was created.
            LocalLogger.Error("CanvasBoard", "新建画板失败: " + ex, "", 0);
            return null;
        }
    }

    /// <summary>打开某张画板卡片。</summary>
    public void OpenBoard(CanvasBoardCardViewModel card)
    {
        if (card == null || card.IsCreateCard) return;
        if (OpenBoardRequested != null) OpenBoardRequested(card.BoardId);
    }

    /// <summary>重命名画板。返回成功与否。</summary>
    public bool RenameBoard(CanvasBoardCardViewModel card, string newName)
    {
        if (_catalog == null || card == null || card.Info == null) return false;
        // A blank or whitespace name is passed to the catalog as null; any other name is trimmed.
        if (!_catalog.Rename(card.BoardId, string.IsNullOrWhiteSpace(newName) ? null : newName.Trim()))
        {
            LocalLogger.Warn("CanvasBoard", "重命名画板失败: " + card.BoardId, "", 0);
            card.RefreshName(); // 恢复原名
            return false;
        }
        Reload();
        return true;
    }

    /// <summary>删除画板。永不误删正在使用的画板。</summary>
    public bool DeleteBoard(CanvasBoardCardViewModel card)
    {
        if (_catalog == null || card == null || card.Info == null) return false;
        // The delete policy is told whether another instance holds the board's writer lock; if it
        // refuses, nothing is deleted and false is returned.
        if (!CanvasBoardDeletePolicy.CanDelete(card.BoardId, CanvasBoardWriterLock.IsHeldByAnotherInstance(card.BoardId)))
        {
            LocalLogger.Warn("CanvasBoard", "画板正在被其他窗口使用，不能删除: " + card.BoardId, "", 0);
            return false;
        }
        if (!_catalog.Delete(card.BoardId)) return false;
        Reload();
        return true;
    }
}
