using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using GalaSoft.MvvmLight;

/// <summary>
/// One card of the prompt template list. Only CoverImage raises PropertyChanged; the text fields
/// are filled once when the list loads.
/// </summary>
internal sealed class TemplateViewModel : ViewModelBase
{
    private ImageSource _coverImage;

    public string TemplateId { get; set; }
    public string TemplateKey { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public string ShortDescription { get; set; }
    public int? BillingPoints { get; set; }
    public string ProviderModel { get; set; }
    public string Scene { get; set; }
    public string CoverUrl { get; set; }

    public ImageSource CoverImage
    {
        get => _coverImage;
        private set { _coverImage = value; RaisePropertyChanged(nameof(CoverImage)); }
    }

    /// <summary>
    /// Downloads the cover on the calling thread and hands the frozen bitmap to the dispatcher. A
    /// card without a cover URL, or one whose cover is already loaded, is skipped.
    /// </summary>
    public async Task LoadCoverAsync(Dispatcher dispatcher, CancellationToken token)
    {
        if (CoverImage != null || string.IsNullOrWhiteSpace(CoverUrl))
            return;
        var bitmap = await Task.Run(() => TemplateBrowserViewModel.DownloadBitmap(CoverUrl), token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (bitmap != null)
            await dispatcher.InvokeAsync(() => CoverImage = bitmap);
    }
}
