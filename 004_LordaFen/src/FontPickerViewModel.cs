/*
 * Lists the installed system fonts for a side panel, lets the user search them, mark favorites and
 * apply one to the selected text on the canvas. The constructor fills _all once, sorted and
 * de-duplicated by face name, then sets each item's favorite flag from the shared state, then
 * filters; seeding must follow the build because it walks _all. FilterFonts rebuilds Fonts from
 * _all whenever the search text or the favorites-only switch changes. Favorite changes are written
 * back to the shared state as a list of face names. Applying a font runs on a background task and
 * reports the outcome in a toast.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

/// <summary>
/// <para>侧栏字体面板的视图模型。负责枚举/搜索/收藏系统字体，
/// 并把选中的字体应用到画布上选中的文字元素。
/// </para>
/// </summary>
internal sealed partial class FontPickerViewModel : ViewModelBase
{
    /// <summary>完整系统字体列表。</summary>
    private readonly List<FontItem> _all = new List<FontItem>();
    /// <summary>当前收藏集合（以 FaceName 为键）。</summary>
    private readonly HashSet<string> _favSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>搜索框绑定，大小写不敏感按 <see cref="FontItem.Name"/> 过滤。</summary>
    private string _searchText = string.Empty;
    /// <summary>字体面板「仅显示收藏」开关。</summary>
    private bool _showFavoritesOnly;
    /// <summary>搜索+收藏双重过滤后的结果。</summary>
    private readonly ObservableCollection<FontItem> _fonts = new ObservableCollection<FontItem>();

    /// <summary>构造函数：初始化命令、字体列表和收藏标记，并执行首次过滤。</summary>
    public FontPickerViewModel()
    {
        ToggleFavoriteCommand = new RelayCommand<FontItem>(DoToggleFavorite);
        ApplyFontCommand = new RelayCommand<FontItem>(DoApplyFont);
        DoBuildCandidateList();
        ApplySeedFavorites();
        FilterFonts();
    }

    /// <summary>
    /// 已经按当前搜索关键词 + 是否仅收藏过滤后的结果集合。
    /// </summary>
    public ObservableCollection<FontItem> Fonts { get { return _fonts; } }

    /// <summary>切换字体的收藏状态。</summary>
    public RelayCommand<FontItem> ToggleFavoriteCommand { get; private set; }

    /// <summary>把被点击的字体应用到画布上选中的文本对象。</summary>
    public RelayCommand<FontItem> ApplyFontCommand { get; private set; }

    /// <summary>搜索文本；变化时立即重过滤。</summary>
    public string SearchText
    {
        get { return _searchText; }
        set { if (Set(ref _searchText, value)) FilterFonts(); }
    }

    /// <summary>开 = 仅显示收藏；关 = 显示全部。</summary>
    public bool ShowFavoritesOnly
    {
        get { return _showFavoritesOnly; }
        set { if (Set(ref _showFavoritesOnly, value)) FilterFonts(); }
    }

    public bool ShowAll
    {
        get { return !_showFavoritesOnly; }
        // Mirror of ShowFavoritesOnly: setting it goes through that setter, which refilters and
        // raises its change.
        set { ShowFavoritesOnly = !value; }
    }


    /// <summary>
    /// 用已保存的收藏集覆盖本地收藏，并把所有匹配项的 IsFavorite 对齐。
    /// </summary>
    private void ApplySeedFavorites()
    {
        try
        {
            var raw = LordaFen.AttachBridge.Services.State.FavoriteFonts;
            // An empty or all-blank saved list leaves the favorites as they are, which at
            // construction means none.
            if (raw == null || raw.Count == 0) return;
            var seed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in raw) if (!string.IsNullOrWhiteSpace(w)) seed.Add(w.Trim());
            if (seed.Count == 0) return;
            _favSet.Clear();
            foreach (var item in _all)
            {
                // Saved names not matching any installed face are dropped here, so _favSet can end
                // up smaller than seed.
                var v = seed.Contains(item.FaceName);
                item.IsFavorite = v;
                if (v) _favSet.Add(item.FaceName);
            }
            // Example: saved {Arial, Gone} with only Arial installed gives one favorite against
            // two seeds, so the pruned list ["Arial"] is saved back.
            if (_favSet.Count != seed.Count) PersistFavs();
        }
        catch { }
    }

    /// <summary>构建候选列表（枚举系统字体并去重后排序），写入 _all。</summary>
    private void DoBuildCandidateList()
    {
        try
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FontFamily family in System.Windows.Media.Fonts.SystemFontFamilies)
            {
                string name = GetLocalizedName(family);
                // Names containing a comma are skipped and never listed.
                if (string.IsNullOrWhiteSpace(name) || name.IndexOf(',') >= 0) continue;
                string faceName = GetFaceName(family, name);
                // Duplicates are detected by face name ignoring case; the first family seen keeps
                // the entry.
                if (!string.IsNullOrWhiteSpace(faceName) && seen.Add(faceName))
                    _all.Add(new FontItem(name, faceName, family));
            }
        }
        catch
        {
        }
        // Runs even when enumeration threw, so any fonts collected before the failure are still
        // listed in order.
        _all.Sort(CompareFonts);
    }

    /// <summary>取字体的本地化名称，找不到时退回到 Source。</summary>
    private static string GetLocalizedName(FontFamily family)
    {
        if (family.FamilyNames != null)
        {
            foreach (var pair in family.FamilyNames)
            {
                string tag = pair.Key != null ? pair.Key.IetfLanguageTag : null;
                // Takes the first family name whose language tag starts with the string-table
                // prefix (ignoring case) and whose value is not blank.
                if (tag != null && tag.StartsWith(StringTable.bgg(-533079705), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(pair.Value))
                    return pair.Value.Trim();
            }
        }
        // Falls back to Source, or to the family's ToString when Source is null.
        return (family.Source ?? family.ToString()).Trim();
    }

    /// <summary>取字体的 FaceName；Source 为空时使用传入的名称。</summary>
    private static string GetFaceName(FontFamily family, string fallback)
    {
        string source = family?.Source;
        if (string.IsNullOrWhiteSpace(source)) return fallback;
        return source.Trim();
    }

    // ── 内部实现 ────────────────────────────────────────────────────────────

    /// <summary>
    /// 收藏按钮：把目标字体在 <see cref="_favSet"/> 中切换并保存，
    /// 在「仅收藏」且已取消收藏时刷新列表。
    /// </summary>
    private void DoToggleFavorite(FontItem item)
    {
        if (item == null) return;
        if (_favSet.Contains(item.FaceName)) _favSet.Remove(item.FaceName);
        else _favSet.Add(item.FaceName);
        // The flag is read back from the set so the item and _favSet agree after the toggle.
        item.IsFavorite = _favSet.Contains(item.FaceName);
            PersistFavs();
        // Only a removal in favorites-only mode needs a refilter, so the unstarred font disappears
        // from the view.
        if (_showFavoritesOnly && !_favSet.Contains(item.FaceName)) FilterFonts();
    }

    /// <summary>把当前收藏集合写回共享状态。</summary>
    private void PersistFavs()
    {
        try
        {
            LordaFen.AttachBridge.Services.State.FavoriteFonts = new List<string>(_favSet);
        }
        catch { }
    }

    private void FilterFonts()
    {
        // Null search text counts as empty and matches every font; the text is used as stored,
        // without trimming.
        string trimmedText = _searchText ?? string.Empty;
        Fonts.Clear();
        foreach (FontItem item in _all)
        {
            // The favorites check comes before the search match; surviving items keep _all's
            // sorted order.
            if (_showFavoritesOnly && !_favSet.Contains(item.FaceName)) continue;
            if (trimmedText.Length == 0 || item.Name.IndexOf(trimmedText, StringComparison.OrdinalIgnoreCase) >= 0) Fonts.Add(item);
        }
    }

    /// <summary>Sets the font of the text objects selected on the canvas.</summary>
    private async void DoApplyFont(FontItem item)
    {
        if (item == null) return;
        // Without a connected service nothing happens and no toast is shown.
        var cdr = LordaFen.Common.CdrServiceLocator.RequireConnected();
        if (cdr == null) return;
        // The host window handle is taken before the await; the toast is shown on that window.
        IntPtr host = cdr.GetHostWindowHandle();
        string face = item.FaceName;
        // SetTextFont runs on a worker thread and returns how many text objects changed.
        int changed = await System.Threading.Tasks.Task.Run(() => cdr.SetTextFont(face));
        // Zero or fewer changes shows the select-text prompt, with the error flag set.
        ToastNotifier.ShowToast(host, changed > 0 ? "已应用字体 " + item.Name : "请先选择文字对象", changed <= 0, 2000);
    }

    /// <summary>Orders the fonts by their shown name in the current culture.</summary>
    private static int CompareFonts(FontItem a, FontItem b)
    {
        // Order depends on the current culture, so the list order can differ between machines.
        return string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
    }
}
