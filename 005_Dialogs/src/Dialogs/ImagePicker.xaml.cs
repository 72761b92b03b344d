/*
 * A square image tile that shows a thumbnail of the image named by Source and a larger preview in
 * the pick button's tooltip. A Source that is an existing file is decoded from disk. Any other
 * value first shows the error icon, and is then resolved through ImageUtils.ResolvePath and
 * downloaded with the shell's HTTP client. Pick, clear and drop each run an optional bound
 * command, and clear and drop fall back to setting Source directly when no command runs. A refresh
 * counter discards downloads that finish after Source has changed again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrareriaShared.UI.Extensions;
using LordaFen.Services;
using SilverUtil.FileUpload;
using MD = MaterialDesignThemes.Wpf;

namespace Dialogs
{
    internal sealed partial class ImagePicker : UserControl
    {
        public ImagePicker()
        {
            InitializeComponent();
            // The TileSize change callback does not fire for the default value of 72, so the tile
            // is sized here once to start square.
            Width = Height = TileSize;
        }

        /// <summary>
        /// Every change runs RefreshSource, whether it comes from a binding, a drop or a clear.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(string), typeof(ImagePicker),
                new PropertyMetadata(null, OnSourceChanged));

        public static readonly DependencyProperty PickCommandProperty =
            DependencyProperty.Register(nameof(PickCommand), typeof(ICommand), typeof(ImagePicker));

        public static readonly DependencyProperty ClearCommandProperty =
            DependencyProperty.Register(nameof(ClearCommand), typeof(ICommand), typeof(ImagePicker));

        public static readonly DependencyProperty DropCommandProperty =
            DependencyProperty.Register(nameof(DropCommand), typeof(ICommand), typeof(ImagePicker));

        /// <summary>
        /// The callback copies the new value into EmptyTextBlock and turns null into an empty
        /// string; HintText below works the same way.
        /// </summary>
        public static readonly DependencyProperty EmptyTextProperty =
            DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(ImagePicker),
                new PropertyMetadata("Pick image", OnEmptyTextChanged));

        public static readonly DependencyProperty HintTextProperty =
            DependencyProperty.Register(nameof(HintText), typeof(string), typeof(ImagePicker),
                new PropertyMetadata("Drop file", OnHintTextChanged));

        public static readonly DependencyProperty TileSizeProperty =
            DependencyProperty.Register(nameof(TileSize), typeof(double), typeof(ImagePicker),
                new PropertyMetadata(72d, OnTileSizeChanged));

        /// <summary>
        /// This has no change callback. BuildPreview reads it when it builds a tooltip, so a new
        /// value only shows after the next refresh.
        /// </summary>
        public static readonly DependencyProperty PreviewMaxSizeProperty =
            DependencyProperty.Register(nameof(PreviewMaxSize), typeof(double), typeof(ImagePicker), new PropertyMetadata(320d));

        public string Source
        {
            get => (string)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public ICommand PickCommand
        {
            get => (ICommand)GetValue(PickCommandProperty);
            set => SetValue(PickCommandProperty, value);
        }

        public ICommand ClearCommand
        {
            get => (ICommand)GetValue(ClearCommandProperty);
            set => SetValue(ClearCommandProperty, value);
        }

        public ICommand DropCommand
        {
            get => (ICommand)GetValue(DropCommandProperty);
            set => SetValue(DropCommandProperty, value);
        }

        public string EmptyText
        {
            get => (string)GetValue(EmptyTextProperty);
            set => SetValue(EmptyTextProperty, value);
        }

        public string HintText
        {
            get => (string)GetValue(HintTextProperty);
            set => SetValue(HintTextProperty, value);
        }

        public double TileSize
        {
            get => (double)GetValue(TileSizeProperty);
            set => SetValue(TileSizeProperty, value);
        }

        public double PreviewMaxSize
        {
            get => (double)GetValue(PreviewMaxSizeProperty);
            set => SetValue(PreviewMaxSizeProperty, value);
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((ImagePicker)d).RefreshSource();

        private static void OnEmptyTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ImagePicker)d).EmptyTextBlock.Text = e.NewValue as string ?? string.Empty;
        }

        private static void OnHintTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ImagePicker)d).HintTextBlock.Text = e.NewValue as string ?? string.Empty;
        }

        private static void OnTileSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ImagePicker)d;
            // Width and Height are both set so the tile stays square.
            picker.Width = picker.Height = (double)e.NewValue;
        }

        /// <summary>
        /// The decode width for the tooltip preview, which PreviewMaxSize then caps on screen.
        /// </summary>
        private const int PreviewDecodePixels = 480;

        /// <summary>
        /// RefreshSource increments this, and a download keeps the value it started with. If Source
        /// changes during a download (seq 1 starts, Source changes and seq becomes 2), the late
        /// result sees 1 != 2 and is dropped.
        /// </summary>
        private int _refreshSeq;

        private void RefreshSource()
        {
            // A null or whitespace-only Source becomes an empty reference and shows the
            // placeholder.
            var reference = (Source ?? string.Empty).Trim();
            var hasReference = reference.Length > 0;
            var seq = ++_refreshSeq;

            // Reset all visuals before deciding, so nothing from the previous Source stays on
            // screen.
            ShowThumb(thumb: null);
            PlaceholderPanel.Visibility = hasReference ? Visibility.Collapsed : Visibility.Visible;
            ErrorIcon.Visibility = Visibility.Collapsed;
            PickButton.ToolTip = null;
            // MouseEnter does not fire again when the pointer is already over the tile, so the
            // clear overlay is set here from IsMouseOver.
            ClearOverlay.Visibility = (hasReference && IsMouseOver) ? Visibility.Visible : Visibility.Collapsed;
            if (!hasReference) return;

            if (File.Exists(reference))
            {
                // TryDecode returns null on any failure, including a relative path that the
                // absolute Uri constructor rejects, and that case shows the error icon.
                var thumb = TryDecode(reference, TileDecodePixels);
                if (thumb != null)
                {
                    ShowThumb(thumb);
                    // The preview decode can fail on its own, and BuildPreview then returns null,
                    // so the thumbnail shows with no tooltip.
                    PickButton.ToolTip = BuildPreview(TryDecode(reference, PreviewDecodePixels));
                }
                else ShowBroken(reference);
                return;
            }

            // The error icon stays up until a download succeeds, and the tooltip shows the raw
            // reference.
            ShowBroken(reference);
            var resolved = ImageUtils.ResolvePath(reference);
            // A download is started only when the resolved value is non-null and is not an
            // existing local file.
            if (resolved == null || File.Exists(resolved)) return;
            // The task is not awaited. LoadFromCenterAsync swallows its own exceptions.
            _ = LoadFromCenterAsync(resolved, seq);
        }

        /// <summary>
        /// Passing null hides the image but does not show the placeholder again, so callers set
        /// PlaceholderPanel themselves.
        /// </summary>
        private void ShowThumb(BitmapImage thumb)
        {
            PreviewImage.Source = thumb;
            PreviewImage.Visibility = thumb != null ? Visibility.Visible : Visibility.Collapsed;
            if (thumb != null) PlaceholderPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowBroken(string tip)
        {
            ErrorIcon.Visibility = Visibility.Visible;
            PlaceholderPanel.Visibility = Visibility.Collapsed;
            PickButton.ToolTip = tip;
        }

        /// <summary>
        /// Fetches the bytes, decodes a thumbnail and a preview, and replaces the error state that
        /// RefreshSource set. On a missing client, empty bytes, a stale seq or an exception it
        /// returns with that error state still shown.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFromCenterAsync(string path, int seq)
        {
            try
            {
                var client = GetHttpClient();
                if (client == null) return;
                var bytes = await client.GetBytesAsync(path, 30000);
                // A stale sequence number means Source changed while this download was running, so
                // its result must not overwrite the newer state.
                if (seq != _refreshSeq || bytes == null || bytes.Length == 0) return;

                var thumb = Decode(bytes, TileDecodePixels);
                var preview = Decode(bytes, PreviewDecodePixels);
                if (seq != _refreshSeq) return;
                ShowThumb(thumb);
                // ShowThumb hides only the placeholder, so the error icon that RefreshSource
                // showed is hidden here.
                ErrorIcon.Visibility = Visibility.Collapsed;
                PickButton.ToolTip = BuildPreview(preview);
            }
            catch { }
        }

        /// <summary>
        /// Decodes at twice the tile size with a floor of 128: TileSize 72 gives 144, and TileSize
        /// 40 gives 80, which is raised to 128.
        /// </summary>
        private int TileDecodePixels => (int)Math.Max(128, TileSize * 2d);

        /// <summary>
        /// Returns null for a failed decode, so that the tooltip is cleared and not left showing an
        /// empty image.
        /// </summary>
        private Image BuildPreview(BitmapImage preview)
        {
            if (preview == null) return null;
            return new Image
            {
                Source = preview,
                MaxWidth = PreviewMaxSize,
                MaxHeight = PreviewMaxSize,
                Stretch = Stretch.Uniform
            };
        }

        /// <summary>
        /// Loads a local file at a given decode width and returns null on any exception.
        /// </summary>
        private static BitmapImage TryDecode(string path, int decodePixelWidth)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open after
                // this method returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = decodePixelWidth;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                // Freezing makes the bitmap immutable and usable from any thread.
                bitmap.Freeze();
                return bitmap;
            }
            catch { return null; }
        }

        /// <summary>
        /// The same decode as TryDecode, but from downloaded bytes.
        /// </summary>
        private static BitmapImage Decode(byte[] bytes, int decodePixelWidth)
        {
            try
            {
                using (var stream = new MemoryStream(bytes))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad is required because the MemoryStream is disposed when the using block
                    // ends. A lazily loaded bitmap would later read from a closed stream.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.DecodePixelWidth = decodePixelWidth;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch { return null; }
        }

        private void OnPickClick(object sender, RoutedEventArgs e)
        {
            // The command runs with a null parameter, and there is no fallback when it is missing
            // or cannot execute.
            if (PickCommand != null && PickCommand.CanExecute(null)) PickCommand.Execute(null);
        }

        private void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops it from bubbling to enclosing elements.
            e.Handled = true;
            // SetCurrentValue is the fallback because it changes the value without replacing a
            // binding set on Source.
            if (ClearCommand != null && ClearCommand.CanExecute(null))
                ClearCommand.Execute(null);
            else
                SetCurrentValue(SourceProperty, null);
        }

        private void OnRootMouseEnter(object sender, MouseEventArgs e)
        {
            // The overlay is only offered when there is something to clear.
            ClearOverlay.Visibility = string.IsNullOrWhiteSpace(Source) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnRootMouseLeave(object sender, MouseEventArgs e)
        {
            ClearOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rejects drags that carry no image file, and highlights the button border when the drag
        /// is accepted.
        /// </summary>
        private void OnDragOver(object sender, DragEventArgs e)
        {
            if (GetDroppedFile(e) == null)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Copy;
            var highlight = TryFindResource("PrimaryHueMidBrush") as Brush;
            // If the theme brush is not found, the border is left as it is.
            if (highlight != null) PickButton.BorderBrush = highlight;
            e.Handled = true;
        }

        private void OnDragLeave(object sender, DragEventArgs e)
        {
            // Clearing the local value puts back whatever border the style or template gives.
            PickButton.ClearValue(Control.BorderBrushProperty);
            e.Handled = true;
        }

        /// <summary>
        /// Resets the highlight, then passes the first dropped image path to DropCommand, or writes
        /// it to Source when the command is absent or refuses it.
        /// </summary>
        private void OnDrop(object sender, DragEventArgs e)
        {
            PickButton.ClearValue(Control.BorderBrushProperty);
            e.Handled = true;

            var path = GetDroppedFile(e);
            if (path == null) return;

            if (DropCommand != null && DropCommand.CanExecute(path))
                DropCommand.Execute(path);
            else
                SetCurrentValue(SourceProperty, path);
        }

        private static string GetDroppedFile(DragEventArgs e)
        {
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files)) return null;
            // With several files dropped, only the first one whose extension maps to an image type
            // is used. A drop with none of these gives null.
            return files.FirstOrDefault(IsImageFile);
        }

        /// <summary>The shell's HTTP client, as the plug-in has it; null before the shell hands it in.</summary>
        private static IDrareriaHttpClient GetHttpClient() => LordaFen.AttachBridge.Services?.Http;

        /// <summary>A file whose extension names an image type.</summary>
        private static bool IsImageFile(string path)
        {
            // Path.GetExtension keeps the leading dot, and the comparison is ordinal, so the
            // result must start exactly with "image/".
            return FileRecordApi.GuessMimeType(Path.GetExtension(path)).StartsWith("image/", StringComparison.Ordinal);
        }
    }
}
