using System.Windows.Media;
using GalaSoft.MvvmLight;
using LordaFen.Services.IconSource;

/// <summary>One icon search result row: the icon and its preview, drawn from the SVG once it arrives.</summary>
internal sealed class IconItemViewModel : ViewModelBase
{
    private ImageSource _thumbnail;

    public IconItemViewModel(IconItem item)
    {
        Item = item;
    }

    public IconItem Item { get; }

    public string Name => Item != null ? Item.Name : string.Empty;

    public ImageSource Thumbnail
    {
        get { return _thumbnail; }
        private set { Set(ref _thumbnail, value); }
    }

    public void LoadThumbnail(string svg)
    {
        Thumbnail = SvgImageFactory.CreateImageSource(svg);
    }
}
