/*
 * Wraps a canvas model object for data binding, giving null-safe defaults for its name, kind, size
 * text and busy flag when the model is null. Image objects with pixels get a thumbnail that is
 * loaded on first read and cached together with the source path it came from. It is reloaded only
 * when that path changes. ReleaseThumbnail drops the cache for a matching path and notifies
 * bindings, so their next read loads the thumbnail again.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using LordaFen.Services.CanvasBoard;
using LordaFen.Utils;
using GalaSoft.MvvmLight;

/// <summary>
/// CanvasObject 的视图层包装。
/// </summary>
internal sealed class CanvasObjectViewModel : ViewModelBase
{
    /// <summary>
    /// _thumbnailPath is the key that the cached _thumbnail was loaded for; null means nothing is
    /// cached.
    /// </summary>
    private ImageSource _thumbnail;
    private string _thumbnailPath;

    public CanvasObjectViewModel(CanvasObject model)
    {
        Model = model;
    }

    public CanvasObject Model { get; private set; }

    public string DisplayName
    {
        get { return Model != null ? Model.Name : string.Empty; }
    }

    public CanvasObjectKind Kind
    {
        get { return Model != null ? Model.Kind : CanvasObjectKind.Image; }
    }

    public ImageSource Thumbnail
    {
        get
        {
            ImageObject image = Model as ImageObject;
            if (image == null || !image.HasPixels)
            {
                return null;
            }

            // The comparison is ordinal and case-sensitive, so a path that differs even in letter
            // case causes a reload.
            if (!string.Equals(_thumbnailPath, image.SourcePath, StringComparison.Ordinal))
            {
                _thumbnailPath = image.SourcePath;
                // The load runs synchronously inside the getter, on whichever thread first reads
                // Thumbnail after a path change.
                _thumbnail = ThumbnailLoader.Load(image.SourcePath, CanvasViewportMath.DecodeWidthBucket(128d, image.PixelWidth));
            }

            return _thumbnail;
        }
    }

    /// <summary>
    /// Both flags read Thumbnail, so checking either one can trigger the load.
    /// </summary>
    public bool HasThumbnail
    {
        get { return Thumbnail != null; }
    }

    public bool HasNoThumbnail
    {
        get { return Thumbnail == null; }
    }

    public bool IsBusy
    {
        get { return Model != null && Model.IsBusy; }
    }

    public void ReleaseThumbnail(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        // This match ignores case; a blank path or a different path leaves the cache as it is.
        if (!string.Equals(_thumbnailPath, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _thumbnailPath = null;
        _thumbnail = null;
        // All three notifications are needed because each property derives from the cleared cache;
        // bound views re-read them and load the thumbnail again if the image still has pixels.
        RaisePropertyChanged(() => Thumbnail);
        RaisePropertyChanged(() => HasThumbnail);
        RaisePropertyChanged(() => HasNoThumbnail);
    }

    /// <summary>用于宽高显示，保留一位小数。</summary>
    public string SizeText
    {
        get
        {
            if (Model == null)
            {
                return string.Empty;
            }

            // The invariant culture keeps the decimal point as "."; "0.#" keeps at most one
            // decimal and drops a trailing zero, e.g. 12.34 by 8 gives "12.3 × 8".
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:0.#} × {1:0.#}",
                Model.Width,
                Model.Height);
        }
    }

    private bool _isActive;
    public bool IsActive
    {
        get { return _isActive; }
        set { Set(() => IsActive, ref _isActive, value); }
    }

    private string _statusText = string.Empty;
    public string StatusText
    {
        get { return _statusText; }
        set { Set(() => StatusText, ref _statusText, value); }
    }
}
