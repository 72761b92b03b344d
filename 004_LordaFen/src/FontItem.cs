using System.Windows.Media;
using GalaSoft.MvvmLight;

/// <summary>
/// One installed font in the font panel: the shown (localised) name, the face name that is applied
/// and kept in the favourites, and the family used for the preview.
/// </summary>
internal sealed class FontItem : ObservableObject
{
    private bool _isFavorite;

    public FontItem(string name, string faceName, FontFamily family)
    {
        Name = name;
        FaceName = faceName;
        Family = family;
    }

    public string Name { get; }

    public string FaceName { get; }

    public FontFamily Family { get; }

    public bool IsFavorite
    {
        get { return _isFavorite; }
        set { Set(ref _isFavorite, value); }
    }
}
