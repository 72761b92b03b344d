using LordaFen.Services.CanvasBoard;
using GalaSoft.MvvmLight;

/// <summary>
/// 画板列表中的一张卡片：一张已保存的画板，或列表首位的“新建画板”卡片。
/// </summary>
internal sealed class CanvasBoardCardViewModel : ViewModelBase
{
    private string _name;

    public CanvasBoardCardViewModel(CanvasBoardInfo info)
    {
        Info = info;
        // Name is filled from the info once here; later edits stay until RefreshName is called.
        RefreshName();
    }

    /// <summary>“新建画板”卡片：没有画板信息。</summary>
    public static CanvasBoardCardViewModel CreateEmpty()
    {
        return new CanvasBoardCardViewModel(null);
    }

    public CanvasBoardInfo Info { get; private set; }

    /// <summary>
    /// A null Info marks the create card, and BoardId and CoverPath are then null.
    /// </summary>
    public bool IsCreateCard { get { return Info == null; } }

    public string BoardId { get { return Info == null ? null : Info.BoardId; } }

    /// <summary>名称输入框绑定的名称；重命名失败时由 RefreshName 恢复。</summary>
    public string Name
    {
        get { return _name; }
        set { Set(ref _name, value); }
    }

    public string MetaText { get { return CanvasBoardMetaText.GalleryCard(Info); } }

    public string CoverPath { get { return Info == null ? null : Info.CoverPath; } }

    /// <summary>恢复画板信息中的名称。</summary>
    public void RefreshName()
    {
        // On the create card this clears the name.
        Name = Info == null ? null : Info.DisplayName;
    }
}
