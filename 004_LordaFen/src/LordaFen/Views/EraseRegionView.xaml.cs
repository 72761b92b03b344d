/*
 * Shows an image with a mask canvas over it, lets the user paint strokes on the mask, and sends
 * the image and mask out to erase the painted area or to inpaint it from a text prompt, then
 * offers the result for import. Each collected stroke goes onto a stroke undo stack. Each finished
 * request pushes a snapshot of the image path, strokes and viewport onto a second undo stack, and
 * undo and redo try the stroke stacks before the snapshot stacks. The fields zoom, zoomScale and
 * panTranslate hold the viewport and also set the live brush width. Requests run their blocking
 * step on a worker task while SetBusy locks the UI, and temp files are tracked in one set that is
 * pruned after each request, on import and on unload.
 */
using DrareriaShared.UI.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LordaFen.Common;
using LordaFen.Controls;
using LordaFen.Services;
using Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json;
using DrawingColor = System.Windows.Media.Color;
using MediaColor = System.Windows.Media.Color;
using Panel = System.Windows.Controls.Panel;
using SilverUtil;
using SilverUtil.SilverEnvUtil;
using SilverUtil.Logging;

namespace LordaFen.Views
{
    public partial class EraseRegionView : UserControl
    {
        /// <summary>
        /// Carries the result of an import: the flag and the path of the result image the host
        /// should import. The view raises it only from ImportButton_Click, and always with
        /// ShouldImport true.
        /// </summary>
        public sealed class ImportRequestedEventArgs : EventArgs
        {
            private readonly bool shouldImport;
            private readonly string resultPath;

            public ImportRequestedEventArgs(bool shouldImport, string resultPath)
            {
                this.shouldImport = shouldImport;
                this.resultPath = resultPath;
            }
            public bool ShouldImport
            {
                get { return shouldImport; }
            }
            public string ResultPath
            {
                get { return resultPath; }
            }
        }

        /// <summary>
        /// A zoom factor and a pan offset. LoadImage takes it as an override, and EditSnapshot
        /// stores the same two values.
        /// </summary>
        public struct ViewportState
        {
            public double Scale;
            public Vector Translation;
        }

        private enum EraseMode
        {
            Erase = 0,
            Inpaint = 1
        }

        /// <summary>
        /// One step of result history: the image shown at that point, clones of its mask strokes
        /// and redo strokes, and its viewport. Clones are stored so later edits on the live canvas
        /// cannot change a saved step.
        /// </summary>
        private sealed class EditSnapshot
        {
            public string imagePath;
            public List<Stroke> strokes;
            public List<Stroke> redoStrokes;
            public double scale;
            public Vector translation;
        }

        /// <summary>
        /// Pan state: panStartPoint and panStartTranslation are captured in BeginPan, and UpdatePan
        /// adds the mouse delta to the saved translation instead of adding up small steps.
        /// </summary>
        private bool isPanning;
        private Point panStartPoint;
        private Vector panStartTranslation;
        /// <summary>
        /// Current zoom, kept in step with zoomScale.ScaleX/ScaleY. The code clamps it to 0.2–6.0,
        /// and it multiplies the brush preview width.
        /// </summary>
        private double zoom = 1.0;
        private string currentImagePath;
        /// <summary>
        /// Set by SetBusy for the length of a request; the click handlers check it so a second
        /// request cannot start while one runs.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Path of the latest result image, offered for import; undo and redo move it, and cleanup
        /// keeps the file it names.
        /// </summary>
        private string pendingResultPath;
        private Cursor savedCursor;
        /// <summary>
        /// True while Mouse.OverrideCursor shows the pan cursor, so savedCursor is saved once and
        /// restored once.
        /// </summary>
        private bool cursorOverridden;
        /// <summary>
        /// Merges redraw requests: at most one queued redraw exists at a time.
        /// </summary>
        private bool redrawQueued;
        /// <summary>
        /// Brush size in image units, from the slider; the live preview width is this times zoom.
        /// </summary>
        private double baseBrushSize = 24;
        /// <summary>
        /// Stroke undo and redo stacks for mask painting; they hold the same Stroke objects that
        /// are in maskCanvas.Strokes.
        /// </summary>
        private readonly Stack<Stroke> undoStrokes = new Stack<Stroke>();
        private readonly Stack<Stroke> redoStrokeStack = new Stack<Stroke>();
        /// <summary>
        /// Result history: each entry is the state just before a request result or a restore
        /// replaced it.
        /// </summary>
        private readonly Stack<EditSnapshot> undoSnapshots = new Stack<EditSnapshot>();
        private readonly Stack<EditSnapshot> redoSnapshots = new Stack<EditSnapshot>();
        /// <summary>
        /// Set once the user imports; on unload it decides whether the pending result file survives
        /// cleanup.
        /// </summary>
        private bool imported;
        private EraseMode currentMode;
        private string brushColor = StringTable.bgg(-533174919);
        private string backgroundColor = StringTable.bgg(-533101154);
        /// <summary>
        /// Mutable brush shared by the canvas border; ApplyBackgroundColor changes its Color in
        /// place rather than swapping brushes. If the text converts to no colour, the brush starts
        /// with the default Color value.
        /// </summary>
        private readonly SolidColorBrush backgroundBrush = new SolidColorBrush(
        (DrawingColor)(ConvertColor(StringTable.bgg(-533101154)) ?? default(DrawingColor)));
        /// <summary>
        /// A result counts only while its file still exists on disk, so a deleted temp file
        /// disables import.
        /// </summary>
        public bool HasPendingResult
        {
            get
            { return !string.IsNullOrWhiteSpace(pendingResultPath) && File.Exists(pendingResultPath); }
        }
        /// <summary>
        /// Temp files this view created and may delete; compared case-insensitively to match
        /// Windows paths.
        /// </summary>
        private readonly HashSet<string> tempFiles = new HashSet<string>(StringComparer
        .OrdinalIgnoreCase);

        /// <summary>
        /// Raised by ImportButton_Click after temp files are pruned, so the path it carries points
        /// to a kept file.
        /// </summary>
        public event EventHandler<ImportRequestedEventArgs> ImportRequested;

        /// <summary>
        /// Parameterless form for XAML: no image is loaded and the view starts in erase mode.
        /// </summary>
        public EraseRegionView() : this(null, false)
        {
        }

        /// <summary>构造擦除区域视图；如果传入 imageUrl 则自动载入图片，<paramref name="startInpaintMode"/> 指定初始模式。</summary>
        public EraseRegionView(string imageUrl, bool startInpaintMode = false)
        {
            InitializeComponent();
            // Must run after InitializeComponent, since it reads the sliders and writes
            // maskCanvas's drawing attributes.
            InitializeBrush();
            // Binds the standard Undo and Redo commands, so their usual key gestures reach the
            // same handlers as the buttons.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo,
            UndoCommand_Executed, UndoCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo,
            RedoCommand_Executed, RedoCommand_CanExecute));
            // Starts both buttons disabled, because every stack is empty here.
            UpdateUndoRedoButtons();
            if (maskCanvas != null)
            {
                maskCanvas.StrokeCollected += MaskCanvas_StrokeCollected;
            }
            // Loaded before UpdateImportButton, though no result is pending yet, so import stays
            // disabled.
            if (!string.IsNullOrWhiteSpace(imageUrl))
            {
                LoadImage(imageUrl);
            }
            UpdateImportButton();
            // Unload triggers temp file cleanup; see OnUnloaded.
            Unloaded += OnUnloaded;
            ApplyBackgroundColor(backgroundColor);
            UpdateLocalEraseTooltip();
            // force is passed because currentMode already defaults to Erase, and without it
            // SetMode would return early and never set up the buttons and panels.
            SetMode(startInpaintMode ? EraseMode.Inpaint : EraseMode.Erase, true);
        }
        /// <summary>载入画布背景图片；URL 为文件路径时直接读取本地文件，<paramref name="preserveViewport"/> 为 true 时保留当前视口。</summary>
        public bool LoadImage(string imageUrl, bool preserveViewport = false, ViewportState? viewportOverride = null)
        {
            // Blank input returns false and leaves currentImagePath and the shown image unchanged.
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return false;
            }
            ViewportState? viewport;
            // Captures the viewport before the new bitmap triggers layout, so preserveViewport
            // restores the old view rather than the reset one.
            double currentZoom = zoom;
            var currentTranslation = new Vector(panTranslate.X, panTranslate.Y);
            bool hasImage = sourceImage?.Source != null;
            viewport = null;
            // Viewport choice, in order of precedence: an explicit override, then the current view
            // if preserveViewport is set and an image was already showing, otherwise a reset to
            // 1.0 and no pan.
            if (viewportOverride.HasValue)
            {
                viewport = viewportOverride;
            }
            else if (preserveViewport && hasImage)
            {
                viewport = new ViewportState
                {
                    Scale = currentZoom,
                    Translation = currentTranslation
                };
            }
            // Set before the load is tried, so a failed load still changes the path used for
            // snapshots and the mask file name.
            currentImagePath = imageUrl;
            try
            {
                Uri uri = ToImageUri(imageUrl);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit and lets go of it, so the temp result
                // file can be deleted or replaced while its image is still shown.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Bypasses WPF's image cache so a new file at a path used before is read afresh
                // rather than served stale.
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = uri;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable across threads.
                bitmap.Freeze();
                sourceImage.Source = bitmap;
                // Applying the viewport is deferred to Loaded priority so it runs after layout of
                // the new image and after SyncCanvasSize has resized the mask.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(
                delegate
                {
                    if (viewport.HasValue)
                    {
                        SetViewport(viewport.Value.Scale, viewport.Value.Translation);
                    }
                    else
                    {
                        ResetViewport();
                    }
                }));
                return true;
            }
            catch (Exception ex)
            {
                LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101176) + ex.Message,
                SilverUtil.Logging.LogLevel.Warn);
                // On failure the view is left with no image, which blocks any request until a good
                // load succeeds.
                sourceImage.Source = null;
                return false;
            }
        }
        private static Uri ToImageUri(string path)
        {
            Uri uri;
            // Strings that already parse as absolute URIs (file or web) pass through; anything
            // else is taken as a local path relative to the current directory.
            if (Uri.TryCreate(path, UriKind.Absolute, out uri))
            {
                return uri;
            }
            return new Uri(Path.GetFullPath(path), UriKind.Absolute);
        }
        private void InitializeBrush()
        {
            // Falls back to 24 if the slider is not there yet; that matches the field's starting
            // value.
            double size = brushSizeSlider?.Value ?? 24;
            baseBrushSize = size;
            LocalLogger.Write(StringTable.bgg(-533151681), string.Format(StringTable.bgg(-533100949),
            baseBrushSize), SilverUtil.Logging.LogLevel.Debug);
            // Ellipse tip with pressure ignored gives a uniform round brush. The colour set here
            // is replaced at once by ApplyBrushColor below.
            var attributes = new DrawingAttributes
            {
                Color = MediaColor.FromArgb(190, 255, 0, 181),
                Width = size,
                Height = size,
                FitToCurve = true,
                IgnorePressure = true,
                IsHighlighter = true,
                StylusTip = StylusTip.Ellipse
            };
            maskCanvas.DefaultDrawingAttributes = attributes;
            maskCanvas.Opacity = opacitySlider?.Value ?? 0.75;
            // Sets the preview width to baseBrushSize times zoom; at start zoom is 1.0, so the
            // width stays the slider value.
            ApplyBrushScale(StringTable.bgg(-533100979));
            // Applies the colour from the brushColor field, so the default attribute colour above
            // only lasts if that text fails to convert.
            ApplyBrushColor(brushColor);
        }
        private void SourceImage_Loaded(object sender, RoutedEventArgs e)
        {
            SyncCanvasSize();
        }
        private void SourceImage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SyncCanvasSize();
        }
        private void ClipGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skips the pass before layout, when the grid has no size and a zero-size clip would
            // hide everything.
            if (clipGrid == null || canvasBorder == null || clipGrid.ActualWidth <= 0
            || clipGrid.ActualHeight <= 0)
            {
                return;
            }
            // Inner clip radius is the outer corner radius minus the border thickness, floored at
            // 0; for example a radius of 12 and a border of 2 give a clip radius of 10.
            double radius = canvasBorder.CornerRadius.TopLeft - canvasBorder.BorderThickness.Left;
            if (radius < 0)
            {
                radius = 0;
            }
            clipGrid.Clip = new RectangleGeometry(new Rect(0, 0, clipGrid.ActualWidth
            , clipGrid.ActualHeight), radius, radius);
        }
        private void SyncCanvasSize()
        {
            var source = sourceImage.Source as BitmapSource;
            if (source == null)
            {
                return;
            }
            // Math.Max leaves the size at 1 before layout has measured the image; the test below
            // treats that as "not measured yet".
            double width = Math.Max(1, sourceImage.ActualWidth);
            double height = Math.Max(1, sourceImage.ActualHeight);
            // Before layout, falls back to the bitmap's pixel size so the mask canvas is never
            // left at 1×1.
            if (width <= 1 || height <= 1)
            {
                width = source.PixelWidth;
                height = source.PixelHeight;
            }
            // Keeps the ink canvas the same size as the image on screen, so strokes line up with
            // image pixels in RenderMaskPng.
            maskCanvas.Width = width;
            maskCanvas.Height = height;
            RefreshLayout();
        }
        private void ResetViewport()
        {
            // Both ScaleX and ScaleY and the zoom field are set together; brush scale and redraw
            // follow, as in every zoom change.
            zoom = 1.0;
            zoomScale.ScaleX = 1.0;
            zoomScale.ScaleY = 1.0;
            panTranslate.X = 0;
            panTranslate.Y = 0;
            ApplyBrushScale(StringTable.bgg(-533101019));
            ScheduleRedraw();
        }
        private void SetViewport(double scale, Vector translation)
        {
            // Stored snapshot scales pass through the same 0.2–6.0 clamp as wheel zoom; the
            // translation is taken as given.
            double clamped = Clamp(scale, 0.2, 6.0);
            zoom = clamped;
            zoomScale.ScaleX = clamped;
            zoomScale.ScaleY = clamped;
            panTranslate.X = translation.X;
            panTranslate.Y = translation.Y;
            ApplyBrushScale(StringTable.bgg(-533101031));
            ScheduleRedraw();
        }
        private void CanvasBorder_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sourceImage.Source == null || zoomGrid == null)
            {
                return;
            }
            // Each wheel notch changes zoom by 10%: for example 1.0 becomes 1.1 on scroll up and
            // 0.9 on scroll down.
            double factor = e.Delta > 0 ? 1.1 : 0.9;
            double newZoom = Clamp(zoom * factor, 0.2, 6.0);
            // At a clamp limit the zoom does not change, so the event is not handled and nothing
            // is redrawn.
            if (Math.Abs(newZoom - zoom) < 0.0001)
            {
                return;
            }
            // The cursor offset from the grid centre sets how the pan shifts so the zoom follows
            // the cursor rather than the centre.
            Point position = e.GetPosition(zoomGrid);
            double width = zoomGrid.ActualWidth;
            double height = zoomGrid.ActualHeight;
            var center = new Point(width * 0.5, height * 0.5);
            var offset = new Vector(position.X - center.X, position.Y - center.Y);
            // Pan shifts by (old - new) × offset. For example, zooming 1.0 → 1.1 with the cursor
            // 100 px right of centre moves the pan by -10 px.
            panTranslate.X += (zoom - newZoom) * offset.X;
            panTranslate.Y += (zoom - newZoom) * offset.Y;
            zoom = newZoom;
            zoomScale.ScaleX = newZoom;
            zoomScale.ScaleY = newZoom;
            ApplyBrushScale(StringTable.bgg(-533100813));
            ScheduleRedraw();
            // Marked handled so the wheel does not also scroll a parent ScrollViewer.
            e.Handled = true;
        }
        private void CanvasBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the middle button pans; left-button input is left for the ink canvas to draw
            // strokes.
            if (e.ChangedButton == MouseButton.Middle)
            {
                BeginPan(e.GetPosition(canvasBorder));
                e.Handled = true;
            }
        }
        private void CanvasBorder_MouseMove(object sender, MouseEventArgs e)
        {
            // Called on every move, but UpdatePan does nothing unless a pan is active.
            UpdatePan(e.GetPosition(canvasBorder));
        }
        private void CanvasBorder_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                EndPan();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Leaving the border ends a pan; with mouse capture held by the border, that mostly
        /// happens once capture is released.
        /// </summary>
        private void CanvasBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            EndPan();
        }
        private void BeginPan(Point position)
        {
            // Re-entry is ignored, so a second press cannot overwrite the saved start point
            // mid-pan.
            if (canvasBorder == null || isPanning)
            {
                return;
            }
            isPanning = true;
            panStartPoint = position;
            panStartTranslation = new Vector(panTranslate.X, panTranslate.Y);
            // Capture keeps move and up events coming to the border even when the pointer goes
            // outside it.
            canvasBorder.CaptureMouse();
            SetPanCursor(true);
        }
        private void UpdatePan(Point position)
        {
            if (!isPanning)
            {
                return;
            }
            // Offset from the press point, not from the last move; for example, starting at pan
            // (10,0) and dragging 30 px right gives pan (40,0).
            Vector delta = position - panStartPoint;
            panTranslate.X = panStartTranslation.X + delta.X;
            panTranslate.Y = panStartTranslation.Y + delta.Y;
        }
        private void EndPan()
        {
            if (!isPanning)
            {
                return;
            }
            isPanning = false;
            canvasBorder?.ReleaseMouseCapture();
            SetPanCursor(false);
        }
        private void SetPanCursor(bool active)
        {
            if (active)
            {
                // Guards against saving the pan cursor itself as the one to restore.
                if (cursorOverridden)
                {
                    return;
                }
                // Saves any override already set by other code, so ending a pan puts that back
                // instead of clearing it.
                savedCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.ScrollAll;
                cursorOverridden = true;
                return;
            }
            if (!cursorOverridden)
            {
                return;
            }
            Mouse.OverrideCursor = savedCursor;
            savedCursor = null;
            cursorOverridden = false;
        }
        private void BrushSizeSlider_ValueChanged(object sender
        , RoutedPropertyChangedEventArgs<double> e)
        {
            if (maskCanvas?.DefaultDrawingAttributes == null)
            {
                return;
            }
            // The slider value becomes the base size; the zoomed preview width is worked out from
            // it in ApplyBrushScale.
            baseBrushSize = e.NewValue;
            LocalLogger.Write(StringTable.bgg(-533151681), string.Format(StringTable.bgg(-533100826)
            , e.OldValue, baseBrushSize), SilverUtil.Logging.LogLevel.Debug);
            ApplyBrushScale(StringTable.bgg(-533100875));
        }
        private void ApplyBrushScale(string reason)
        {
            // The reason text is only for the debug log; every call site passes a fixed label.
            DrawingAttributes attributes = maskCanvas?.DefaultDrawingAttributes;
            if (attributes == null)
            {
                LogBrushState(reason, false);
                return;
            }
            string label = string.IsNullOrWhiteSpace(reason)
            ? StringTable.bgg(-533100885) : reason;
            // Preview width grows with zoom, so on screen it keeps its size relative to the image;
            // for example a base of 24 at zoom 2 gives 48.
            double width = baseBrushSize * zoom;
            attributes.Width = width;
            attributes.Height = width;
            LocalLogger.Write(StringTable.bgg(-533151681), string.Format(StringTable.bgg(-533100907)
            , label, baseBrushSize, width, zoom), SilverUtil.Logging.LogLevel.Debug);
            // Resets any tip transform, so Width and Height alone set the preview size.
            attributes.StylusTipTransform = Matrix.Identity;
            // Passes the zoom to the mask canvas along with the new width.
            maskCanvas?.UpdatePreviewScale(zoom);
            LogBrushState(reason, true);
        }
        private void LogBrushState(string reason, bool applied)
        {
            string label = string.IsNullOrWhiteSpace(reason)
            ? StringTable.bgg(-533100885) : reason;
            // Logs a short "not applied" entry when the canvas or its attributes are missing.
            if (!applied || maskCanvas?.DefaultDrawingAttributes == null)
            {
                LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533100707) + label
                + StringTable.bgg(-533100751), SilverUtil.Logging.LogLevel.Debug);
                return;
            }
            DrawingAttributes attributes = maskCanvas.DefaultDrawingAttributes;
            double width = baseBrushSize * zoom;
            Matrix matrix = attributes.StylusTipTransform;
            LocalLogger.Write(StringTable.bgg(-533151681), string.Format(StringTable.bgg(-533100772)
            , label, zoom, baseBrushSize, width, matrix.M11), SilverUtil.Logging.LogLevel.Debug);
        }
        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (maskCanvas == null)
            {
                return;
            }
            // Opacity is set on the whole canvas, so it changes how existing strokes look and does
            // not touch their stored colours.
            maskCanvas.Opacity = e.NewValue;
        }
        private void BrushColor_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton button)
            {
                // The colour text comes from the radio button's Tag; a missing or non-string Tag
                // gives null, which ApplyBrushColor ignores.
                string color = button.Tag as string;
                ApplyBrushColor(color);
            }
        }
        private void BackgroundColor_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton button)
            {
                string color = button.Tag as string;
                ApplyBackgroundColor(color);
            }
        }
        private void MaskCanvas_StrokeCollected(object sender
        , System.Windows.Controls.InkCanvasStrokeCollectedEventArgs e)
        {
            // A null stroke is ignored, so it never reaches the undo stack.
            if (e?.Stroke == null)
            {
                return;
            }
            DrawingAttributes attributes = e.Stroke.DrawingAttributes;
            // Used only for the log entry below.
            double scaledSize = baseBrushSize * zoom;
            if (attributes != null)
            {
                // The stored stroke is reset to the unscaled base size, whatever zoom it was drawn
                // at. For example, at base 24 and zoom 2 the preview is 48 wide but the kept
                // stroke is 24.
                attributes.Width = baseBrushSize;
                attributes.Height = baseBrushSize;
            }
            double width = attributes?.Width ?? baseBrushSize;
            double height = attributes?.Height ?? baseBrushSize;
            LocalLogger.Write(StringTable.bgg(-533151681), string.Format(StringTable.bgg(-533100622)
            , width, height, scaledSize, baseBrushSize, zoom), SilverUtil.Logging.LogLevel.Debug);
            // Each new stroke becomes the next undo step, and any redone strokes are dropped, as
            // in a normal linear undo.
            undoStrokes.Push(e.Stroke);
            redoStrokeStack.Clear();
            UpdateUndoRedoButtons();
        }
        /// <summary>
        /// The colour a text names; null for a text that is no colour (a looked-up colour the
        /// converter refuses), which the view goes on without.
        /// </summary>
        private static object ConvertColor(string colorText)
        {
            try
            {
                return ColorConverter.ConvertFromString(colorText);
            }
            catch (FormatException)
            {
                return null;
            }
        }
        /// <summary>
        /// Recolours existing strokes too, so the whole mask always shows a single colour.
        /// A text that is no colour changes nothing.
        /// </summary>
        private void ApplyBrushColor(string colorText)
        {
            if (maskCanvas?.DefaultDrawingAttributes == null || string.IsNullOrWhiteSpace(colorText))
            {
                return;
            }
            object converted = ConvertColor(colorText);
            if (!(converted is DrawingColor))
            {
                return;
            }
            var color = (DrawingColor)converted;
            maskCanvas.DefaultDrawingAttributes.Color = color;
            brushColor = colorText;
            if (maskCanvas.Strokes != null && maskCanvas.Strokes.Count > 0)
            {
                foreach (Stroke stroke in maskCanvas.Strokes)
                {
                    if (stroke?.DrawingAttributes != null)
                    {
                        stroke.DrawingAttributes.Color = color;
                    }
                }
            }
        }
        private void ApplyBackgroundColor(string colorText)
        {
            if (string.IsNullOrWhiteSpace(colorText))
            {
                return;
            }
            object converted = ConvertColor(colorText);
            if (converted is DrawingColor)
            {
                var color = (DrawingColor)converted;
                backgroundBrush.Color = color;
                if (canvasBorder != null)
                {
                    canvasBorder.Background = backgroundBrush;
                }
                if (clipGrid != null)
                {
                    clipGrid.Background = Brushes.Transparent;
                }
                backgroundColor = colorText;
            }
        }
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ClearStrokes();
        }
        private void SaveMaskButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is saved without strokes; an info box is shown instead of an empty file.
            if (maskCanvas.Strokes.Count == 0)
            {
                MessageBox.Show(StringTable.bgg(-533096339), StringTable.bgg(-533136222),
                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new SaveFileDialog();
            dialog.Title = StringTable.bgg(-533096370);
            dialog.SetFilterOrNone(StringTable.bgg(-533096385));
            // Suggests a name built from the current image's name.
            dialog.FileName = BuildMaskFileName();
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // Write errors are shown to the user and not logged; the dialog closes either way.
            try
            {
                SaveMaskToFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.bgg(-533096440) + ex.Message,
                StringTable.bgg(-533115160), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private async void EraseButton_Click(object sender, RoutedEventArgs e)
        {
            // A second click while a request runs only shows a message, and the running request is
            // left alone.
            if (isBusy)
            {
                MessageBox.Show(StringTable.bgg(-533102059), StringTable.bgg(-533136222),
                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // Everything after this runs inside try, so the finally always clears busy state
                // even if building the request throws.
                SetBusy(true);
                string request = BuildEraseRequest();
                // BuildEraseRequest renders the mask on the UI thread; only RunEraseRequest goes
                // to the worker thread.
                string path = await Task.Run(() => RunEraseRequest(request));
                // An empty path ends the request without changing the image, strokes or history.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // The snapshot is the state before the result, taken after the request
                    // succeeded, so a failed request leaves history unchanged.
                    EditSnapshot before = CaptureSnapshot();
                    if (before != null)
                    {
                        undoSnapshots.Push(before);
                        redoSnapshots.Clear();
                        UpdateUndoRedoButtons();
                    }
                    // preserveViewport keeps the user's zoom and pan on the result. If the load
                    // fails, the path still becomes pending below.
                    if (!LoadImage(path, true))
                    {
                        LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101836)
                        , SilverUtil.Logging.LogLevel.Warn);
                    }
                    // Strokes are cleared after the snapshot is taken, so undo brings back the
                    // mask that made this result.
                    ClearStrokes();
                    pendingResultPath = path;
                    UpdateImportButton();
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101890)
                + ex.Message, SilverUtil.Logging.LogLevel.Warn);
                MessageBox.Show(StringTable.bgg(-533101925) + ex.Message,
                StringTable.bgg(-533115160), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure. With a pending result it deletes the temp mask
                // and keeps the result and history images; with none it deletes every tracked
                // file.
                CleanupTempFiles(!string.IsNullOrWhiteSpace(pendingResultPath));
                SetBusy(false);
            }
        }
        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks the file again, since the path may have become stale after undo or outside
            // deletion.
            if (string.IsNullOrWhiteSpace(pendingResultPath) || !File.Exists(pendingResultPath))
            {
                MessageBox.Show(StringTable.bgg(-533096223), StringTable.bgg(-533136222),
                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Setting imported makes unload keep the pending file; cleanup here already deletes
            // everything else not in history.
            imported = true;
            CleanupTempFiles(true);
            ImportRequested?.Invoke(this, new ImportRequestedEventArgs(true, pendingResultPath));
        }
        private string BuildMaskFileName()
        {
            string baseName = StringTable.bgg(-533197158);
            if (!string.IsNullOrWhiteSpace(currentImagePath))
            {
                // A name with no extension or a blank name falls back to the fixed base name.
                baseName = Path.GetFileNameWithoutExtension(currentImagePath);
                if (string.IsNullOrWhiteSpace(baseName))
                {
                    baseName = StringTable.bgg(-533197158);
                }
            }
            // Invariant culture keeps the file name the same under any locale.
            return string.Format(CultureInfo.InvariantCulture, StringTable.bgg(-533096244)
            , baseName);
        }
        private void SaveMaskToFile(string fileName)
        {
            // Forces layout so ActualWidth and ActualHeight match the current image size before
            // rendering.
            maskCanvas.UpdateLayout();
            // Saved at canvas size, not image pixel size, with the brush's own colours and
            // transparency, unlike the thresholded mask sent in requests.
            int width = (int)Math.Max(1, maskCanvas.ActualWidth);
            int height = (int)Math.Max(1, maskCanvas.ActualHeight);
            double dpi = 96.0;
            var target = new RenderTargetBitmap(width, height, dpi, dpi
            , System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(maskCanvas);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            // FileMode.Create overwrites an existing file, as SaveFileDialog has already
            // confirmed.
            using (FileStream stream = File.Open(fileName, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(stream);
            }
        }
        private string BuildEraseRequest()
        {
            // Both checks throw, and EraseButton_Click catches and shows these errors, so the
            // request never starts.
            BitmapSource source = sourceImage?.Source as BitmapSource;
            if (source == null)
            {
                throw new InvalidOperationException(StringTable.bgg(-533101572));
            }
            if (maskCanvas?.Strokes == null || maskCanvas.Strokes.Count == 0)
            {
                throw new InvalidOperationException(StringTable.bgg(-533101601));
            }
            // The image is re-encoded from the shown bitmap rather than read from disk, so it
            // works for web sources as well.
            byte[] imageBytes = EncodePng(source);
            byte[] maskBytes = RenderMaskPng(source);
            // The mask is also written to a temp file for the log; it is tracked so the finally in
            // the click handler deletes it.
            string maskPath = SaveMaskTempFile(maskBytes);
            if (!string.IsNullOrWhiteSpace(maskPath))
            {
                LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533096287) + maskPath
                , SilverUtil.Logging.LogLevel.Info);
                TrackTempFile(maskPath);
            }
            // The body has three fields: both PNGs as base64 and one fixed text value.
            string json = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                [StringTable.bgg(-533177876)] = Convert.ToBase64String(imageBytes),
                [StringTable.bgg(-533197158)] = Convert.ToBase64String(maskBytes),
                [StringTable.bgg(-533197177)] = StringTable.bgg(-533173543)
            });
            LocalLogger.Write(StringTable.bgg(-533151681), string.Format(StringTable.bgg(-533096319),
            imageBytes.Length, maskBytes.Length, json.Length), SilverUtil.Logging.LogLevel.Info);
            return json;
        }
        private static string SaveMaskTempFile(byte[] data)
        {
            // Empty data, and any write failure, return null; the caller then skips logging and
            // tracking.
            if (data == null || data.Length == 0)
            {
                return null;
            }
            try
            {
                string folder = Path.Combine(Path.GetTempPath(), StringTable.bgg(-533182532)
                , StringTable.bgg(-533096117));
                Directory.CreateDirectory(folder);
                // A new Guid in each name keeps calls within the same timestamp from overwriting
                // one another.
                string fileName = string.Format(StringTable.bgg(-533096136), DateTime.Now
                , Guid.NewGuid());
                string path = Path.Combine(folder, fileName);
                File.WriteAllBytes(path, data);
                return path;
            }
            catch (Exception ex)
            {
                LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533096181) + ex.Message
                , SilverUtil.Logging.LogLevel.Warn);
                return null;
            }
        }
        /// <summary>
        /// Encodes any BitmapSource to PNG bytes in memory; BitmapFrame.Create wraps it without
        /// changing its pixels.
        /// </summary>
        private static byte[] EncodePng(BitmapSource source)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
        private byte[] RenderMaskPng(BitmapSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(StringTable.bgg(-533095957));
            }
            // Layout is updated first so the VisualBrush below captures the current strokes at the
            // current canvas size.
            maskCanvas.UpdateLayout();
            // The mask is rendered at the source's pixel size, so it matches the encoded image
            // pixel for pixel whatever the zoom or the on-screen size.
            int width = Math.Max(1, source.PixelWidth);
            int height = Math.Max(1, source.PixelHeight);
            double dpi = 96.0;
            // Stretch.Fill maps the canvas bounds onto the full pixel rectangle, scaling strokes
            // from screen units to image pixels.
            var visualBrush = new VisualBrush(maskCanvas);
            visualBrush.Stretch = Stretch.Fill;
            visualBrush.AlignmentX = AlignmentX.Left;
            visualBrush.AlignmentY = AlignmentY.Top;
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // A transparent base fill makes the drawing cover the full rectangle even where
                // the brush leaves gaps.
                context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
                context.DrawRectangle(visualBrush, null, new Rect(0, 0, width, height));
            }
            var target = new RenderTargetBitmap(width, height, dpi, dpi
            , System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(visual);
            var bitmap = new WriteableBitmap(target);
            // With Pbgra32 this is 4 bytes per pixel; the loop below steps by 4, so it relies on
            // that format.
            int bytesPerPixel = (bitmap.Format.BitsPerPixel + 7) / 8;
            int stride = bitmap.PixelWidth * bytesPerPixel;
            byte[] pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            // Thresholds on alpha alone: any coverage, however faint, becomes opaque white and the
            // rest opaque black. For example, an edge pixel with alpha 3 turns white, which makes
            // soft brush edges solid.
            for (int index = 0; index < pixels.Length; index += 4)
            {
                byte value = pixels[index + 3] > 0 ? (byte)255 : (byte)0;
                pixels[index] = value;
                pixels[index + 1] = value;
                pixels[index + 2] = value;
                // Alpha is forced to 255, so the Gray8 conversion below sees only pure black and
                // white.
                pixels[index + 3] = 255;
            }
            bitmap.WritePixels(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight), pixels
            , stride, 0);
            // Gray8 gives a single-channel PNG in which painted pixels are 255 and the rest 0.
            var gray = new FormatConvertedBitmap();
            gray.BeginInit();
            gray.Source = bitmap;
            gray.DestinationFormat = System.Windows.Media.PixelFormats.Gray8;
            gray.EndInit();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(gray));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }
        private void UpdateLocalEraseTooltip()
        {
            if (localEraseButton == null)
            {
                return;
            }
            // The tooltip is worked out once, at construction, and is not refreshed later.
            LocalInferenceSupport support = OsSupport.GetLocalInferenceSupport();
            localEraseButton.ToolTip = support == LocalInferenceSupport.Supported
            ? StringTable.bgg(-533095711)
             : StringTable.bgg(-533187111) + LocalModuleText.UnsupportedReason(support);
        }
        private async void LocalEraseButton_Click(object sender, RoutedEventArgs e)
        {
            if (isBusy)
            {
                MessageBox.Show(StringTable.bgg(-533102059), StringTable.bgg(-533136222),
                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                SetBusy(true);
                var source = sourceImage?.Source as BitmapSource;
                if (source == null)
                {
                    throw new InvalidOperationException(StringTable.bgg(-533101572));
                }
                if (maskCanvas?.Strokes == null || maskCanvas.Strokes.Count == 0)
                {
                    throw new InvalidOperationException(StringTable.bgg(-533101601));
                }
                // A missing service host or module service is allowed here; the gate below sees
                // that as the module not being available.
                IModuleService moduleService = AttachBridge.Services?.Module;
                // The OS check comes first, so an unsupported OS is reported even when the module
                // is missing.
                LocalModuleGate gate = LocalModuleGatePolicy.Decide(
                    () => OsSupport.GetLocalInferenceSupport()
                    == LocalInferenceSupport.Supported,
                    () => moduleService != null && moduleService.IsModuleAvailable(EraseModuleName));
                if (gate == LocalModuleGate.OsUnsupported)
                {
                    LocalInferenceSupport why = OsSupport.GetLocalInferenceSupport();
                    LocalLogger.Write(StringTable.bgg(-533151681), string.Format(
                    StringTable.bgg(-533101636), why, OsSupport.GetRealOsVersion()),
                    SilverUtil.Logging.LogLevel.Info);
                    MessageBox.Show(LocalModuleText.UnsupportedToast(why
                    , StringTable.bgg(-533187111), StringTable.bgg(-533101457)),
                    StringTable.bgg(-533136222), MessageBoxButton.OK,
                    MessageBoxImage.Information);
                    return;
                }
                if (gate == LocalModuleGate.ModuleMissing)
                {
                    // With no module service, install cannot be offered, so only a message is
                    // shown.
                    if (moduleService == null)
                    {
                        LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101476)
                        , SilverUtil.Logging.LogLevel.Warn);
                        MessageBox.Show(StringTable.bgg(-533101333), StringTable.bgg(-533136222),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101374)
                    , SilverUtil.Logging.LogLevel.Info);
                    // Offers install in a native dialog that takes the parent window handle; this
                    // handler returns at once and the erase is not retried.
                    CallbackDialog.ShowCallbackDialog(
                    new WindowInteropHelper(Window.GetWindow(this)).Handle,
                    StringTable.bgg(-533187111), () => StartModuleInstall(moduleService));
                    return;
                }
                // Same check as with no module service: without the local erase function, only a
                // message is shown.
                Func<byte[], byte[], byte[]> eraseLocal = AttachBridge.Services
                ?.EraseLocal;
                if (eraseLocal == null)
                {
                    LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101399)
                    , SilverUtil.Logging.LogLevel.Warn);
                    MessageBox.Show(StringTable.bgg(-533101333), StringTable.bgg(-533136222),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                byte[] imageBytes = EncodePng(source);
                byte[] maskBytes = RenderMaskPng(source);
                LocalLogger.Write(StringTable.bgg(-533151681), string.Format(
                StringTable.bgg(-533101246), imageBytes.Length, maskBytes.Length),
                SilverUtil.Logging.LogLevel.Info);
                // The local erase runs on a worker thread so the UI stays responsive; both PNGs
                // are built first on the UI thread.
                byte[] result = await Task.Run(() => eraseLocal(imageBytes, maskBytes));
                // An empty result is an error and goes to the catch below, leaving history and
                // image unchanged.
                if (result == null || result.Length == 0)
                {
                    throw new InvalidOperationException(StringTable.bgg(-533101069));
                }
                // The returned path is loaded as the new image and becomes the pending result.
                string path = DownloadHelper.SaveToTempFile(result, StringTable.bgg(-533181684)
                , StringTable.bgg(-533151681));
                // Tracked so that a later cleanup, or unloading without import, deletes this
                // result once it is neither pending nor in the undo or redo history.
                TrackTempFile(path);
                // From here it follows the remote erase path: snapshot, load with the viewport
                // kept, clear strokes, mark pending.
                EditSnapshot before = CaptureSnapshot();
                if (before != null)
                {
                    undoSnapshots.Push(before);
                    redoSnapshots.Clear();
                    UpdateUndoRedoButtons();
                }
                if (!LoadImage(path, true))
                {
                    LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101096)
                    , SilverUtil.Logging.LogLevel.Warn);
                }
                ClearStrokes();
                pendingResultPath = path;
                UpdateImportButton();
            }
            catch (Exception ex)
            {
                LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101147)
                + ex.Message, SilverUtil.Logging.LogLevel.Warn);
                MessageBox.Show(StringTable.bgg(-533101147) + ex.Message,
                StringTable.bgg(-533115160), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                CleanupTempFiles(!string.IsNullOrWhiteSpace(pendingResultPath));
                SetBusy(false);
            }
        }
        private async void InpaintButton_Click(object sender, RoutedEventArgs e)
        {
            if (isBusy)
            {
                MessageBox.Show(StringTable.bgg(-533101944), StringTable.bgg(-533136222),
                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                SetBusy(true);
                // BuildInpaintRequest throws when there is no image, no stroke or no prompt; the
                // catch below shows the message.
                string request = BuildInpaintRequest();
                // Only the remote call goes to the worker thread; result handling below matches
                // EraseButton_Click.
                string path = await Task.Run(() => RunInpaintRequest(request));
                if (!string.IsNullOrWhiteSpace(path))
                {
                    EditSnapshot before = CaptureSnapshot();
                    if (before != null)
                    {
                        undoSnapshots.Push(before);
                        redoSnapshots.Clear();
                        UpdateUndoRedoButtons();
                    }
                    if (!LoadImage(path, true))
                    {
                        LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101713)
                        , SilverUtil.Logging.LogLevel.Warn);
                    }
                    ClearStrokes();
                    pendingResultPath = path;
                    UpdateImportButton();
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533101780)
                + ex.Message, SilverUtil.Logging.LogLevel.Warn);
                MessageBox.Show(StringTable.bgg(-533101809) + ex.Message,
                StringTable.bgg(-533115160), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Deletes the mask temp file from BuildInpaintRequest; result and history images
                // are kept if a result is pending.
                CleanupTempFiles(!string.IsNullOrWhiteSpace(pendingResultPath));
                SetBusy(false);
            }
        }
        private string BuildInpaintRequest()
        {
            BitmapSource source = sourceImage?.Source as BitmapSource;
            if (source == null)
            {
                throw new InvalidOperationException(StringTable.bgg(-533101572));
            }
            if (maskCanvas?.Strokes == null || maskCanvas.Strokes.Count == 0)
            {
                throw new InvalidOperationException(StringTable.bgg(-533095744));
            }
            // The prompt is trimmed, so text made only of spaces counts as missing.
            string prompt = promptTextBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(prompt))
            {
                throw new InvalidOperationException(StringTable.bgg(-533095771));
            }
            byte[] imageBytes = EncodePng(source);
            byte[] maskBytes = RenderMaskPng(source);
            string maskPath = SaveMaskTempFile(maskBytes);
            if (!string.IsNullOrWhiteSpace(maskPath))
            {
                LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533095778) + maskPath
                , SilverUtil.Logging.LogLevel.Info);
                TrackTempFile(maskPath);
            }
            // Besides the prompt, the body holds a fixed number, the image and mask as a two-item
            // base64 list (image first), and a true flag.
            string json = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                [StringTable.bgg(-533198249)] = prompt,
                [StringTable.bgg(-533196888)] = 101,
                [StringTable.bgg(-533180058)] = new List<string>()
                {
                    Convert.ToBase64String(imageBytes),
                    Convert.ToBase64String(maskBytes)
                },
                [StringTable.bgg(-533180084)] = true
            });
            LocalLogger.Write(StringTable.bgg(-533151681), string.Format(StringTable.bgg(-533095578)
            , imageBytes.Length, maskBytes.Length, json.Length), SilverUtil.Logging.LogLevel.Info);
            return json;
        }
        private void RefreshLayout()
        {
            // Does nothing before the named parts exist; otherwise it forces a synchronous layout
            // pass.
            if (maskCanvas == null || zoomGrid == null)
            {
                return;
            }
            zoomGrid.UpdateLayout();
            maskCanvas.UpdateLayout();
        }
        private void ScheduleRedraw()
        {
            // The canvas is captured now, so the queued callback draws the same instance.
            MaskInkCanvas canvas = maskCanvas;
            if (canvas == null || redrawQueued)
            {
                return;
            }
            // The flag is cleared inside the callback, so requests made after it runs queue a new
            // one.
            redrawQueued = true;
            // Background priority lets input and layout run first, so a burst of wheel events ends
            // in one redraw.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
            delegate
            {
                redrawQueued = false;
                RefreshLayout();
                canvas.InvalidateVisual();
            }));
        }
        private static double Clamp(double value, double min, double max)
        {
            // Not symmetric in the range: with min greater than max, values below min give min.
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }
        private void UndoCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Shares one path with the button, so the key gesture and the button behave the same.
            UndoButton_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        private void RedoCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            RedoButton_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        private void UndoCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Checks the same stacks as UpdateUndoRedoButtons, so the command and the button
            // agree.
            e.CanExecute = undoStrokes.Count > 0 || undoSnapshots.Count > 0;
        }
        private void RedoCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = redoStrokeStack.Count > 0 || redoSnapshots.Count > 0;
        }
        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            // Stroke undo comes first; only once every painted stroke is undone does undo step
            // back through results.
            if (UndoStroke())
            {
                return;
            }
            UndoSnapshot();
        }
        private void RedoButton_Click(object sender, RoutedEventArgs e)
        {
            if (RedoStroke())
            {
                return;
            }
            RedoSnapshot();
        }
        private bool UndoStroke()
        {
            // A false return tells the caller to fall back to snapshot undo.
            if (maskCanvas == null || undoStrokes.Count == 0)
            {
                return false;
            }
            Stroke stroke = undoStrokes.Pop();
            // Removing the exact Stroke object works because the undo stack holds the same
            // references as the canvas.
            maskCanvas.Strokes.Remove(stroke);
            redoStrokeStack.Push(stroke);
            UpdateUndoRedoButtons();
            return true;
        }
        private bool RedoStroke()
        {
            if (maskCanvas == null || redoStrokeStack.Count == 0)
            {
                return false;
            }
            Stroke stroke = redoStrokeStack.Pop();
            maskCanvas.Strokes.Add(stroke);
            undoStrokes.Push(stroke);
            UpdateUndoRedoButtons();
            return true;
        }
        private bool UndoSnapshot()
        {
            if (undoSnapshots.Count == 0)
            {
                return false;
            }
            // The state being left is saved for redo before the older one is restored.
            EditSnapshot current = CaptureSnapshot();
            if (current != null)
            {
                redoSnapshots.Push(current);
            }
            EditSnapshot snapshot = undoSnapshots.Pop();
            RestoreSnapshot(snapshot);
            // After the pop, a non-empty stack means the restored image is itself a result and
            // stays importable. For example, after two erases, one undo makes the first result
            // pending, and a second undo restores the original with nothing pending.
            pendingResultPath = undoSnapshots.Count > 0 ? snapshot.imagePath : null;
            UpdateImportButton();
            UpdateUndoRedoButtons();
            return true;
        }
        private bool RedoSnapshot()
        {
            if (redoSnapshots.Count == 0)
            {
                return false;
            }
            EditSnapshot current = CaptureSnapshot();
            if (current != null)
            {
                undoSnapshots.Push(current);
            }
            EditSnapshot snapshot = redoSnapshots.Pop();
            RestoreSnapshot(snapshot);
            // Any redone step is a result, so its image always becomes pending.
            pendingResultPath = snapshot.imagePath;
            UpdateImportButton();
            UpdateUndoRedoButtons();
            return true;
        }
        private void RestoreSnapshot(EditSnapshot snapshot)
        {
            // A snapshot with no path is skipped, so a null entry changes nothing.
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.imagePath))
            {
                return;
            }
            // The stored viewport is passed as an override so it wins over preserveViewport, which
            // is false here.
            LoadImage(snapshot.imagePath, false, new ViewportState
            {
                Scale = snapshot.scale,
                Translation = snapshot.translation
            });
            RestoreStrokes(snapshot);
        }
        private EditSnapshot CaptureSnapshot()
        {
            if (string.IsNullOrWhiteSpace(currentImagePath))
            {
                return null;
            }
            // Returns null with no image path; callers then skip pushing, so history is never
            // given an empty step.
            return new EditSnapshot
            {
                imagePath = currentImagePath,
                strokes = CloneStrokes(maskCanvas?.Strokes),
                redoStrokes = CloneStrokes(redoStrokeStack),
                scale = zoom,
                translation = new Vector(panTranslate.X, panTranslate.Y)
            };
        }
        private void RestoreStrokes(EditSnapshot snapshot)
        {
            if (maskCanvas == null)
            {
                return;
            }
            // The stroke undo stack is rebuilt from the restored strokes in order, so the last
            // stroke is the first to undo.
            maskCanvas.Strokes.Clear();
            undoStrokes.Clear();
            if (snapshot.strokes != null)
            {
                // Clones again, so the snapshot stays unchanged and can be restored again.
                foreach (Stroke stroke in snapshot.strokes)
                {
                    Stroke clone = stroke.Clone();
                    maskCanvas.Strokes.Add(clone);
                    undoStrokes.Push(clone);
                }
            }
            redoStrokeStack.Clear();
            if (snapshot.redoStrokes != null)
            {
                // Enumerating a stack goes from top to bottom, so the saved list begins at the
                // top. Pushing from the end restores the order: a list [A, B] pushes B, then A,
                // leaving A on top.
                for (int index = snapshot.redoStrokes.Count - 1; index >= 0; index--)
                {
                    redoStrokeStack.Push(snapshot.redoStrokes[index].Clone());
                }
            }
            UpdateUndoRedoButtons();
        }
        private static List<Stroke> CloneStrokes(IEnumerable<Stroke> strokes)
        {
            // A null input gives an empty list, not null; null entries are skipped.
            var clones = new List<Stroke>();
            if (strokes == null)
            {
                return clones;
            }
            foreach (Stroke stroke in strokes)
            {
                if (stroke != null)
                {
                    clones.Add(stroke.Clone());
                }
            }
            return clones;
        }
        private void ClearStrokes()
        {
            if (maskCanvas == null)
            {
                return;
            }
            // Clears the canvas and both stroke stacks, so the next undo goes to the snapshot
            // history.
            maskCanvas.Strokes.Clear();
            undoStrokes.Clear();
            redoStrokeStack.Clear();
            UpdateUndoRedoButtons();
        }
        private void UpdateImportButton()
        {
            if (importButton == null)
            {
                return;
            }
            // Same rule as HasPendingResult; SetBusy also checks busy state.
            importButton.IsEnabled = !string.IsNullOrWhiteSpace(pendingResultPath) && File.Exists(pendingResultPath);
        }
        private void TrackTempFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            // Adding a path twice is harmless because tempFiles is a set.
            tempFiles.Add(path);
        }
        /// <summary>
        /// Deletes every tracked temp file except, when keepResult is set, the pending result and
        /// the files the undo and redo history still show. Kept files stay tracked, so a later
        /// call with keepResult false removes them.
        /// </summary>
        private void CleanupTempFiles(bool keepResult)
        {
            if (tempFiles.Count == 0)
            {
                return;
            }
            // keptPath is null when keepResult is false, so the test below matches nothing and
            // every tracked file is deleted.
            string keptPath = keepResult ? pendingResultPath : null;
            // Iterates over a copy, because removing from a HashSet while enumerating it would
            // throw.
            foreach (string path in new List<string>(tempFiles))
            {
                // Blank entries are dropped without a delete attempt.
                if (string.IsNullOrWhiteSpace(path))
                {
                    tempFiles.Remove(path);
                    continue;
                }
                if (keepResult && ((!string.IsNullOrWhiteSpace(keptPath)
                && string.Equals(path, keptPath, StringComparison.OrdinalIgnoreCase))
                || IsSnapshotPath(path)))
                {
                    continue;
                }
                // Removed from tracking even when the delete fails; DeleteTempFile logs the
                // failure and does not throw.
                DeleteTempFile(path);
                tempFiles.Remove(path);
            }
        }
        private bool IsSnapshotPath(string path)
        {
            // Matches either stack, case-insensitively, so a path with any result still in history
            // survives.
            return undoSnapshots.Concat(redoSnapshots).Any(snapshot => snapshot != null
                && string.Equals(snapshot.imagePath, path, StringComparison.OrdinalIgnoreCase));
        }
        private void DeleteTempFile(string path)
        {
            try
            {
                // A file already gone counts as done; nothing is logged.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533095418) + path
                    , SilverUtil.Logging.LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Write(StringTable.bgg(-533151681), StringTable.bgg(-533095195) + path
                + StringTable.bgg(-533144190) + ex.Message,
                SilverUtil.Logging.LogLevel.Warn);
            }
        }
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself, so cleanup runs on the first unload only. The history
            // ends with the view, so its files are not kept past this point.
            undoSnapshots.Clear();
            redoSnapshots.Clear();
            // The history was just cleared, so with imported set only the pending result survives;
            // otherwise every tracked file is deleted.
            CleanupTempFiles(imported);
            Unloaded -= OnUnloaded;
        }
        private void UpdateUndoRedoButtons()
        {
            if (undoButton != null)
            {
                undoButton.IsEnabled = undoStrokes.Count > 0 || undoSnapshots.Count > 0;
            }
            if (redoButton != null)
            {
                redoButton.IsEnabled = redoStrokeStack.Count > 0 || redoSnapshots.Count > 0;
            }
            // Asks WPF to re-query CanExecute, so the Undo and Redo key commands match the
            // buttons.
            CommandManager.InvalidateRequerySuggested();
        }
        private void SetBusy(bool busy)
        {
            // Set first, so the click handlers see the busy state before any UI change.
            isBusy = busy;
            if (canvasBorder != null)
            {
                // Disables hit testing on the canvas so painting and panning stop while a request
                // runs.
                canvasBorder.IsHitTestVisible = !busy;
            }
            if (eraseButton != null)
            {
                eraseButton.IsEnabled = !busy;
            }
            if (inpaintButton != null)
            {
                inpaintButton.IsEnabled = !busy;
            }
            if (importButton != null)
            {
                // Re-enables import on the way out only if a result file exists.
                importButton.IsEnabled = !busy && HasPendingResult;
            }
            if (busyOverlay != null)
            {
                busyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                busyOverlay.IsHitTestVisible = busy;
                var storyboard = busyOverlay.Resources[StringTable.bgg(-533095222)] as Storyboard;
                if (storyboard != null)
                {
                    if (busy)
                    {
                        // The storyboard is started as controllable, which is required for the
                        // Stop call below to take effect.
                        storyboard.Begin(busyOverlay, true);
                    }
                    else
                    {
                        storyboard.Stop(busyOverlay);
                    }
                }
            }
        }
        private void EraseModeButton_Click(object sender, RoutedEventArgs e)
        {
            SetMode(EraseMode.Erase);
        }
        private void InpaintModeButton_Click(object sender, RoutedEventArgs e)
        {
            SetMode(EraseMode.Inpaint);
        }
        private void SetMode(EraseMode mode, bool force = false)
        {
            // force lets the first call apply the look even when the mode is unchanged.
            if (!force && currentMode == mode)
            {
                return;
            }
            currentMode = mode;
            // New brushes are made on every switch; the active button gets the lighter of the two
            // fixed colours.
            SolidColorBrush activeBrush = new SolidColorBrush(DrawingColor.FromRgb(30, 41, 59));
            SolidColorBrush inactiveBrush = new SolidColorBrush(DrawingColor.FromRgb(15, 23, 42));
            // Each named part is checked for null, so a template that lacks one still switches the
            // others.
            if (eraseModeButton != null)
            {
                eraseModeButton.Background = mode == EraseMode.Erase ? activeBrush : inactiveBrush;
            }
            if (inpaintModeButton != null)
            {
                inpaintModeButton.Background = mode == EraseMode.Inpaint ? activeBrush : inactiveBrush;
            }
            if (eraseOptionsPanel != null)
            {
                eraseOptionsPanel.Visibility = mode == EraseMode.Erase ? Visibility.Visible : Visibility.Collapsed;
            }
            if (inpaintOptionsPanel != null)
            {
                inpaintOptionsPanel.Visibility = mode == EraseMode.Inpaint ? Visibility.Visible : Visibility.Collapsed;
            }
            if (eraseButton != null)
            {
                eraseButton.Visibility = mode == EraseMode.Erase ? Visibility.Visible : Visibility.Collapsed;
            }
            if (inpaintButton != null)
            {
                inpaintButton.Visibility = mode == EraseMode.Inpaint ? Visibility.Visible : Visibility.Collapsed;
            }
            if (localEraseButton != null)
            {
                // The local erase button is shown only in erase mode, next to the remote erase
                // button.
                localEraseButton.Visibility = mode == EraseMode.Erase ? Visibility.Visible : Visibility.Collapsed;
            }
            // The hint texts change only when both text blocks exist.
            if (hintTitleText != null && hintBodyText != null)
            {
                if (mode == EraseMode.Erase)
                {
                    hintTitleText.Text = StringTable.bgg(-533095256);
                    hintBodyText.Text = StringTable.bgg(-533095271);
                }
                else
                {
                    hintTitleText.Text = StringTable.bgg(-533200629);
                    hintBodyText.Text = StringTable.bgg(-533095074);
                }
            }
        }
    }
}
