/*
 * Shows two images, one per slot, stacked in one viewport and compared through a draggable
 * vertical divider that sets the left and right clip rectangles. Files come from the browse
 * dialog, drag and drop, a reload, or the public LoadFileAsync. Each file is decoded on a worker
 * thread, possibly downscaled, and applied only if no newer load, clear or Cleanup has touched
 * that slot in the meantime. Both images share one scale-then-translate transform, so wheel zoom,
 * panning, Fit and ActualSize keep them aligned. Files loaded as temporary are tracked and deleted
 * when they are replaced or cleared, or on Cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LordaFen.Common;
using Microsoft.Win32;
using SilverUtil.Logging;

namespace LordaFen.Views
{
    /// <summary>
    /// 两张图的对比视图:左右各一槽位,共享同一套缩放/拖动,中间竖线可拖动滑动。
    /// 每张图的详细信息(路径/尺寸/降采样)放在 tooltip。
    /// </summary>
    public partial class ImageCompareView : UserControl
    {
        /// <summary>
        /// One group is assigned to both images, so any zoom or pan always moves them together.
        /// </summary>
        private readonly TransformGroup transformGroup = new TransformGroup();
        private readonly ScaleTransform scaleTransform = new ScaleTransform(1, 1);
        private readonly TranslateTransform translateTransform = new TranslateTransform(0, 0);
        /// <summary>
        /// Paths of temporary files this view must delete. The comparison ignores case, so two
        /// spellings of one Windows path count as a single entry.
        /// </summary>
        private readonly HashSet<string> tempFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-slot load counters, indexed 0 for left and 1 for right. Every load, clear and
        /// Cleanup bumps a counter, and a finishing load drops its result unless the counter still
        /// equals the value it took at the start.
        /// </summary>
        private readonly int[] loadVersions = new int[2];
        /// <summary>
        /// Per-slot label text that overrides the empty-slot prompt, such as an error message. A
        /// successful load or a clear resets it to null.
        /// </summary>
        private readonly string[] slotMessages = new string[2];
        private double scale = 1.0;
        /// <summary>
        /// Set after a load or clear and consumed by TryFitPending. It lets a fit requested before
        /// layout has produced a viewport size run on the next SizeChanged.
        /// </summary>
        private bool fitPending;
        private LoadedImage leftImage;
        private LoadedImage rightImage;
        /// <summary>
        /// Size of the shared content box that RebuildContent computes from both slots' pixel
        /// sizes. Fit uses it, and each image is fitted into it.
        /// </summary>
        private double contentWidth;
        private double contentHeight;
        /// <summary>
        /// Pan offset in viewport units. It is applied after the scale, so it is not multiplied by
        /// the zoom.
        /// </summary>
        private Vector offset;
        private bool isCleanedUp;
        /// <summary>
        /// Divider position as a fraction of the viewport width, kept in 0..1. Storing a ratio lets
        /// the divider keep its relative place when the viewport is resized.
        /// </summary>
        private double dividerRatio = 0.5;
        private PointerMode pointerMode = PointerMode.None;
        private MouseButton pointerButton = MouseButton.Left;
        private Point dragStart;
        private Vector dragStartOffset;

        public ImageCompareView()
        {
            InitializeComponent();
            // Scale is added before translate. The group applies its children in order, so the
            // translation acts on the already-scaled image.
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(translateTransform);
            LeftPicture.RenderTransform = transformGroup;
            RightPicture.RenderTransform = transformGroup;
            // Fills in the empty-slot labels and the hint before any image is loaded.
            UpdateSlotInfo();
            UpdateHint();
        }

        /// <summary>
        /// Extensions accepted by drag and drop, compared case-insensitively in GetDroppedFiles.
        /// The browse dialog uses its own filter string instead.
        /// </summary>
        private static readonly string[] SupportedExtensions = new string[]
        {
            StringTable.bgg(-533181684), StringTable.bgg(-533178277), StringTable.bgg(-533159862), StringTable.bgg(-533173652),
            StringTable.bgg(-533173657), StringTable.bgg(-533097729), StringTable.bgg(-533097756), StringTable.bgg(-533173874)
        };

        /// <summary>
        /// Public entry point. Files loaded this way are never marked temporary, so the view will
        /// not delete them.
        /// </summary>
        public Task<bool> LoadFileAsync(int slot, string path)
        {
            return LoadFileInternalAsync(slot, path, false);
        }

        public void SetDividerRatio(double ratio)
        {
            // NaN would pass straight through Math.Min and Math.Max, so it is rejected here
            // instead of being stored.
            if (double.IsNaN(ratio))
            {
                return;
            }

            // Clamps the ratio. For example, 1.3 becomes 1.0 and -0.2 becomes 0.0.
            dividerRatio = Math.Max(0.0, Math.Min(1.0, ratio));
            UpdateDivider();
        }

        public void Cleanup()
        {
            // Bumping both counters makes any decode still running discard its result. The
            // isCleanedUp flag also stops a load that finishes later from installing its image.
            isCleanedUp = true;
            loadVersions[0]++;
            loadVersions[1]++;
            LeftPicture.Source = null;
            RightPicture.Source = null;
            leftImage = null;
            rightImage = null;
            // Iterates over a copy because DeleteTempFile removes each path from tempFiles, and
            // changing a HashSet while enumerating it throws.
            foreach (string path in new List<string>(tempFiles))
            {
                DeleteTempFile(path);
            }

            tempFiles.Clear();
        }

        public void Fit()
        {
            double width = ViewportGrid.ActualWidth;
            double height = ViewportGrid.ActualHeight;
            // Before layout, or while the view is hidden, the viewport has no size. Fitting then
            // would produce a meaningless scale, so the call does nothing.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Asks the geometry helper for a scale that relates the content box to the viewport,
            // with 0.94 as the last argument. The offset is reset so the content is not left
            // panned.
            scale = LordaFen.Utils.ImageCompareGeometry.FitScale(contentWidth, contentHeight, 0, 0, width, height, 0.94);
            offset = new Vector(0, 0);
            ApplyTransform();
        }

        public void ActualSize()
        {
            // Shows the content at 100 percent, with the pan reset.
            scale = 1;
            offset = new Vector(0, 0);
            ApplyTransform();
        }

        private void OnFitClick(object sender, RoutedEventArgs e)
        {
            Fit();
        }

        private void OnActualSizeClick(object sender, RoutedEventArgs e)
        {
            ActualSize();
        }

        private void TryFitPending()
        {
            // Does nothing unless a load or clear has asked for a fit. The same flag stops every
            // later resize from refitting and undoing the user's zoom.
            if (!fitPending)
            {
                return;
            }

            if (ViewportGrid.ActualWidth <= 0 || ViewportGrid.ActualHeight <= 0)
            {
                return;
            }

            // The flag is cleared before fitting, so the fit happens only once per request.
            fitPending = false;
            Fit();
        }

        private void ApplyTransform()
        {
            // Every path that changes the scale goes through this clamp, so the scale transform,
            // zoom text and scaling mode all see the same bounded value.
            scale = LordaFen.Utils.ImageCompareGeometry.ClampScale(scale);
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
            translateTransform.X = offset.X;
            translateTransform.Y = offset.Y;
            // At 200 percent or more, nearest-neighbour scaling shows individual pixels sharply.
            // Below that, high-quality filtering smooths the image.
            BitmapScalingMode scalingMode = scale >= 2 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality;
            RenderOptions.SetBitmapScalingMode(LeftPicture, scalingMode);
            RenderOptions.SetBitmapScalingMode(RightPicture, scalingMode);
            // Zoom text is the rounded percentage. For example, a scale of 1.234 shows "123%" and
            // 0.905 shows "91%".
            ZoomText.Text = ((int)Math.Round(scale * 100)).ToString() + "%";
        }

        private void OnInteractionSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A resize moves the divider's pixel position and the centring of both images. It may
            // also complete a pending fit.
            UpdateDivider();
            TryFitPending();
        }

        private void UpdateDivider()
        {
            double width = ViewportGrid.ActualWidth;
            double height = ViewportGrid.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            UpdateImagePositions();
            // The divider is shown only when both slots hold an image. With a single image, the
            // clip rectangles come from the same helper, which is told which slots are filled.
            bool divided = leftImage != null && rightImage != null;
            double x = LordaFen.Utils.ImageCompareGeometry.DividerX(dividerRatio, width);
            LordaFen.Utils.ImageCompareGeometry.ClipAroundDivider(leftImage != null, rightImage != null, x, width, out var leftWidth, out var rightStart, out var rightWidth);
            LeftClipRect.Rect = new Rect(0, 0, leftWidth, height);
            RightClipRect.Rect = new Rect(rightStart, 0, rightWidth, height);
            DividerGrid.Visibility = divided ? Visibility.Visible : Visibility.Collapsed;
            // The line, shadow and grip are placed by their left margins, offset by 2, 1 and 18
            // units from the divider x.
            DividerLine.Margin = new Thickness(x - 2, 0, 0, 0);
            DividerShadow.Margin = new Thickness(x - 1, 0, 0, 0);
            DividerGrip.Margin = new Thickness(x - 18, 0, 0, 0);
            LeftBadge.Visibility = leftImage != null ? Visibility.Visible : Visibility.Collapsed;
            RightBadge.Visibility = rightImage != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateImagePositions()
        {
            double width = ViewportGrid.ActualWidth;
            double height = ViewportGrid.ActualHeight;
            PositionImage(LeftPicture, leftImage, width, height);
            PositionImage(RightPicture, rightImage, width, height);
        }

        private static void PositionImage(Image image, LoadedImage slot, double boxWidth, double boxHeight)
        {
            // An empty slot, or a slot without a computed display size, is pinned to the top-left
            // corner of the canvas.
            if (slot == null || slot.DisplayWidth <= 0 || slot.DisplayHeight <= 0)
            {
                Canvas.SetLeft(image, 0);
                Canvas.SetTop(image, 0);
                return;
            }

            // Otherwise the image is placed by the helper's offsets for its display size inside
            // the viewport on each axis.
            Canvas.SetLeft(image, LordaFen.Utils.ImageCompareGeometry.CenterOffset(boxWidth, slot.DisplayWidth));
            Canvas.SetTop(image, LordaFen.Utils.ImageCompareGeometry.CenterOffset(boxHeight, slot.DisplayHeight));
        }

        private bool IsNearDivider(double x)
        {
            // Divider hit-testing only applies when the divider is visible, which requires both
            // images.
            if (leftImage == null || rightImage == null)
            {
                return false;
            }

            double dividerX = LordaFen.Utils.ImageCompareGeometry.DividerX(dividerRatio, ViewportGrid.ActualWidth);
            // The grab zone reaches 9 units on either side of the divider line.
            return Math.Abs(x - dividerX) <= 9;
        }

        private void MoveDivider(double x)
        {
            // Converts the pointer's x back into a ratio of the current width, so the divider
            // follows the mouse.
            dividerRatio = LordaFen.Utils.ImageCompareGeometry.DividerRatio(x, ViewportGrid.ActualWidth);
            UpdateDivider();
        }

        private void OnInteractionMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With no image loaded, clicks are ignored and no capture is taken.
            if (leftImage == null && rightImage == null)
            {
                return;
            }

            // A left double-click ends any drag still in progress and refits the view.
            if (e.ClickCount == 2)
            {
                EndPointer(true);
                Fit();
                e.Handled = true;
                return;
            }

            Point point = e.GetPosition(ViewportGrid);
            // A press close to the divider drags the divider. Anywhere else it starts a pan.
            if (IsNearDivider(point.X))
            {
                pointerMode = PointerMode.DividerDrag;
                pointerButton = MouseButton.Left;
                // Captures the mouse so the drag keeps receiving moves and the release even when
                // the pointer leaves the control.
                InteractionBorder.CaptureMouse();
                InteractionBorder.Cursor = Cursors.SizeWE;
                MoveDivider(point.X);
                e.Handled = true;
                return;
            }

            BeginPan(point, MouseButton.Left);
            e.Handled = true;
        }

        private void OnInteractionMouseDown(object sender, MouseButtonEventArgs e)
        {
            // This handler serves only middle-button panning. Left-button input arrives through
            // OnInteractionMouseLeftButtonDown.
            if (e.ChangedButton != MouseButton.Middle)
            {
                return;
            }

            if (leftImage == null && rightImage == null)
            {
                return;
            }

            BeginPan(e.GetPosition(ViewportGrid), MouseButton.Middle);
            e.Handled = true;
        }

        private void OnInteractionMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Handles only the release of the button that started a pan. Divider drags are ended
            // by the left-button-up handler or by the pressed-state check on mouse move.
            if (e.ChangedButton != pointerButton || pointerMode != PointerMode.Dragging)
            {
                return;
            }

            EndPointer(true);
            e.Handled = true;
        }

        private void BeginPan(Point point, MouseButton button)
        {
            pointerMode = PointerMode.Dragging;
            pointerButton = button;
            dragStart = point;
            // Remembers where the pan started and the offset at that moment. Each move then sets
            // the offset absolutely from this start instead of adding up small deltas.
            dragStartOffset = offset;
            InteractionBorder.CaptureMouse();
            // Uses the shared pan cursor when one exists, otherwise the standard four-way scroll
            // cursor.
            InteractionBorder.Cursor = LordaFen.Utils.PanCursor.Current ?? Cursors.ScrollAll;
        }

        private void OnInteractionMouseMove(object sender, MouseEventArgs e)
        {
            Point point = e.GetPosition(ViewportGrid);
            if (pointerMode == PointerMode.None)
            {
                // With no drag active, the cursor only shows whether a press here would grab the
                // divider.
                InteractionBorder.Cursor = IsNearDivider(point.X) ? Cursors.SizeWE : Cursors.Arrow;
                return;
            }

            // If the tracked button was released without its up event arriving, the drag ends here
            // instead of sticking.
            if (!IsButtonPressed(e, pointerButton))
            {
                EndPointer(true);
                return;
            }

            if (pointerMode == PointerMode.DividerDrag)
            {
                MoveDivider(point.X);
            }
            else
            {
                // The new offset is the start offset plus the total pointer travel. For example, a
                // start offset of (10, 0) and a move from (100, 50) to (130, 40) gives (40, -10).
                offset = new Vector(dragStartOffset.X + (point.X - dragStart.X), dragStartOffset.Y + (point.Y - dragStart.Y));
                ApplyTransform();
            }

            e.Handled = true;
        }

        private void OnInteractionMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (pointerMode == PointerMode.None)
            {
                return;
            }

            EndPointer(true);
            e.Handled = true;
        }

        private void OnInteractionLostMouseCapture(object sender, MouseEventArgs e)
        {
            // Capture is already gone at this point, so the pointer state is reset without calling
            // ReleaseMouseCapture again.
            EndPointer(false);
        }

        private static bool IsButtonPressed(MouseEventArgs e, MouseButton button)
        {
            switch (button)
            {
                case MouseButton.Left:
                    return e.LeftButton == MouseButtonState.Pressed;
                case MouseButton.Middle:
                    return e.MiddleButton == MouseButtonState.Pressed;
                case MouseButton.Right:
                    return e.RightButton == MouseButtonState.Pressed;
                // Buttons other than the three listed never count as pressed, so a drag tracked
                // with one of them would end on the first move.
                default:
                    return false;
            }
        }

        private void EndPointer(bool releaseCapture)
        {
            pointerMode = PointerMode.None;
            InteractionBorder.Cursor = Cursors.Arrow;
            // Releasing capture raises LostMouseCapture, which calls back here with false. Because
            // pointerMode is already None, that second call only resets the cursor.
            if (releaseCapture && InteractionBorder.IsMouseCaptured)
            {
                InteractionBorder.ReleaseMouseCapture();
            }
        }

        public void ZoomAt(double targetScale, Point pivot)
        {
            double width = ViewportGrid.ActualWidth;
            double height = ViewportGrid.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // Clamped first, so a wheel step against the zoom limit becomes a no-op instead of
            // shifting the offset.
            targetScale = LordaFen.Utils.ImageCompareGeometry.ClampScale(targetScale);
            if (Math.Abs(targetScale - scale) < 0.0001)
            {
                return;
            }

            // The pivot is given relative to the viewport centre. The helper returns the
            // translation that goes with the new scale, computed from the old scale and offset.
            LordaFen.Utils.ImageCompareGeometry.ZoomTranslation(scale, targetScale, pivot.X - width / 2.0, pivot.Y - height / 2.0, offset.X, offset.Y, out var tx, out var ty);
            offset = new Vector(tx, ty);
            scale = targetScale;
            ApplyTransform();
        }

        private void OnInteractionPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (leftImage == null && rightImage == null)
            {
                return;
            }

            // Each wheel notch multiplies the scale by 1.1 when scrolling up or 0.9 when scrolling
            // down. For example, 1.0 becomes 1.1 and then 1.21, or 1.0 becomes 0.9. The zoom
            // pivots on the pointer.
            ZoomAt(scale * (e.Delta > 0 ? 1.1 : 0.9), e.GetPosition(ViewportGrid));
            e.Handled = true;
        }

        /// <summary>
        /// async void is required for an event handler. BrowseFileAsync does its own error handling
        /// through LoadFileInternalAsync.
        /// </summary>
        private async void OnBrowseLeftClick(object sender, RoutedEventArgs e)
        {
            await BrowseFileAsync(0);
        }

        private async void OnBrowseRightClick(object sender, RoutedEventArgs e)
        {
            await BrowseFileAsync(1);
        }

        private async void OnReloadLeftClick(object sender, RoutedEventArgs e)
        {
            await ReloadSlotAsync(0);
        }

        private async void OnReloadRightClick(object sender, RoutedEventArgs e)
        {
            await ReloadSlotAsync(1);
        }

        /// <summary>Reads the slot's file again (a changed file shows its new content).</summary>
        private async Task ReloadSlotAsync(int slot)
        {
            LoadedImage current = slot == 0 ? leftImage : rightImage;
            if (current == null)
            {
                return;
            }

            // The reload replaces this same file, so it must not be deleted as the previous
            // temporary image; the new load takes over its temporary mark.
            bool temporary = current.IsTemporary;
            current.IsTemporary = false;
            await LoadFileInternalAsync(slot, current.FilePath, temporary);
        }

        private void OnClearLeftClick(object sender, RoutedEventArgs e)
        {
            ClearSlot(0);
        }

        private void OnClearRightClick(object sender, RoutedEventArgs e)
        {
            ClearSlot(1);
        }

        private async Task BrowseFileAsync(int slot)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = slot == 0 ? "选择图一" : "选择图二",
                Filter = "CDR / CDRX / PDF / TIF / PNG / JPEG / BMP / GIF|*.cdr;*.cdrx;*.pdf;*.tif;*.tiff;*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool, so only an explicit true counts as a chosen
            // file.
            if (dialog.ShowDialog() == true)
            {
                await LoadFileInternalAsync(slot, dialog.FileName, false);
            }
        }

        /// <summary>
        /// The deleteOnFailure flag also marks the file as temporary. Such a file is deleted if
        /// decoding fails or the result is discarded, and otherwise it is tracked in tempFiles.
        /// </summary>
        private async Task<bool> LoadFileInternalAsync(int slot, string filePath, bool deleteOnFailure)
        {
            // Only slots 0 and 1 exist, and any other value would index past the two-element
            // arrays.
            if (slot != 0 && slot != 1)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                SetSlotError(slot, StringTable.bgg(-533142056));
                return false;
            }

            // Takes this load's version token. Any later load, clear or Cleanup of the slot raises
            // the counter, which invalidates the token.
            int version = ++loadVersions[slot];
            SetSlotBusy(slot, true);
            try
            {
                DecodedImage decoded;
                try
                {
                    // Decodes off the UI thread. Freezing the bitmap in DecodeImage is what makes
                    // it usable back on the UI thread.
                    decoded = await Task.Run(() => DecodeImage(filePath));
                }
                catch (Exception ex)
                {
                    if (deleteOnFailure)
                    {
                        DeleteTempFile(filePath);
                    }

                    // The error is shown only if this is still the latest load, so a stale failure
                    // does not overwrite a newer result.
                    if (version == loadVersions[slot])
                    {
                        SetSlotError(slot, StringTable.bgg(-533098032));
                        LocalLogger.Warn("ImageCompareView", StringTable.bgg(-533098049) + filePath + ",原因:" + ex.Message);
                    }

                    return false;
                }

                // Checked after the await: a Cleanup, or a newer load or clear of this slot, means
                // the decoded image is dropped.
                if (isCleanedUp || version != loadVersions[slot])
                {
                    if (deleteOnFailure)
                    {
                        DeleteTempFile(filePath);
                    }

                    return false;
                }

                LoadedImage previous = slot == 0 ? leftImage : rightImage;
                // A temporary file is deleted only once its replacement has decoded successfully.
                // A failed load therefore leaves the previous image and its file in place.
                if (previous != null && previous.IsTemporary)
                {
                    DeleteTempFile(previous.FilePath);
                }

                LoadedImage loaded = new LoadedImage
                {
                    FilePath = filePath,
                    Bitmap = decoded.Bitmap,
                    PixelWidth = decoded.PixelWidth,
                    PixelHeight = decoded.PixelHeight,
                    IsTemporary = deleteOnFailure,
                    IsDownscaled = decoded.IsDownscaled
                };
                if (deleteOnFailure)
                {
                    tempFiles.Add(filePath);
                }

                if (slot == 0)
                {
                    leftImage = loaded;
                }
                else
                {
                    rightImage = loaded;
                }

                slotMessages[slot] = null;
                // Order matters. The content box and display sizes are rebuilt first, because
                // UpdateDivider positions the images from those display sizes.
                RebuildContent();
                UpdateHint();
                UpdateDivider();
                // Requests a fit that runs now if the viewport has a size, or on the next
                // SizeChanged otherwise.
                fitPending = true;
                TryFitPending();
                return true;
            }
            finally
            {
                // Only the latest load re-enables the buttons. A superseded load leaves the busy
                // state to the load that replaced it.
                if (version == loadVersions[slot])
                {
                    SetSlotBusy(slot, false);
                }
            }
        }

        private void ClearSlot(int slot)
        {
            // Raising the counter makes any load still decoding for this slot discard its result.
            loadVersions[slot]++;
            LoadedImage old = slot == 0 ? leftImage : rightImage;
            if (old != null && old.IsTemporary)
            {
                DeleteTempFile(old.FilePath);
            }

            if (slot == 0)
            {
                leftImage = null;
            }
            else
            {
                rightImage = null;
            }

            slotMessages[slot] = null;
            RebuildContent();
            UpdateHint();
            // When both slots are empty, the view returns to 100 percent with no pan. With one
            // image left, the remaining image is refitted to the smaller content box.
            if (leftImage == null && rightImage == null)
            {
                fitPending = false;
                scale = 1;
                offset = new Vector(0, 0);
                ApplyTransform();
            }
            else
            {
                fitPending = true;
                TryFitPending();
            }

            UpdateDivider();
        }

        private void RebuildContent()
        {
            // Missing slots count as 0 by 0 pixels, so the content box is derived from the loaded
            // images only.
            LordaFen.Utils.ImageCompareGeometry.ContentBox(leftImage != null ? leftImage.PixelWidth : 0, leftImage != null ? leftImage.PixelHeight : 0, rightImage != null ? rightImage.PixelWidth : 0, rightImage != null ? rightImage.PixelHeight : 0, out contentWidth, out contentHeight);
            ApplySlotImage(LeftPicture, leftImage);
            ApplySlotImage(RightPicture, rightImage);
            UpdateSlotInfo();
        }

        private void ApplySlotImage(Image image, LoadedImage slot)
        {
            if (slot == null)
            {
                image.Source = null;
                // Setting NaN restores automatic sizing for an empty image.
                image.Width = double.NaN;
                image.Height = double.NaN;
                return;
            }

            image.Source = slot.Bitmap;
            LordaFen.Utils.ImageCompareGeometry.FitIntoBox(slot.PixelWidth, slot.PixelHeight, contentWidth, contentHeight, out double width, out double height);
            // If the helper gives no usable size, the image falls back to its own pixel size.
            if (width <= 0 || height <= 0)
            {
                width = slot.PixelWidth;
                height = slot.PixelHeight;
            }

            // Stored on the slot, because PositionImage centres the image by these sizes and the
            // tooltip reports them.
            slot.DisplayWidth = width;
            slot.DisplayHeight = height;
            image.Width = width;
            image.Height = height;
        }

        private static DecodedImage DecodeImage(string path)
        {
            int pixelWidth = 0;
            int pixelHeight = 0;
            // The size is read from the file header before decoding, so a large image can be
            // decoded directly at a reduced width.
            ReservedMarker2.TryReadImageSize(path, out pixelWidth, out pixelHeight);
            // The decode scale is computed from the pixel size with limits of 8192 and 24000000. A
            // value below 1.0 means the image is downscaled.
            double decodeScale = LordaFen.Utils.ImageCompareGeometry.DecodeScale(pixelWidth, pixelHeight, 8192, 24000000L);
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the bitmap does not keep the file
            // open afterwards and temporary files can be deleted.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Only the width is set, so WPF keeps the aspect ratio. For example, a width of 10000
            // with a scale of 0.8192 decodes at 8192 pixels. When the size could not be read,
            // pixelWidth stays 0 and the full size is decoded.
            if (decodeScale < 1.0 && pixelWidth > 0)
            {
                bitmap.DecodePixelWidth = Math.Max(1, (int)Math.Round(pixelWidth * decodeScale));
            }

            bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            bitmap.EndInit();
            // A frozen bitmap can cross from the worker thread to the UI thread.
            bitmap.Freeze();
            return new DecodedImage
            {
                Bitmap = bitmap,
                PixelWidth = bitmap.PixelWidth,
                PixelHeight = bitmap.PixelHeight,
                IsDownscaled = decodeScale < 1.0,
            };
        }

        private void SetSlotBusy(int slot, bool busy)
        {
            Button browseButton = slot == 0 ? BrowseLeftButton : BrowseRightButton;
            Button reloadButton = slot == 0 ? ReloadLeftButton : ReloadRightButton;
            Button clearButton = slot == 0 ? ClearLeftButton : ClearRightButton;
            // Disables the slot's buttons while it decodes, so the user cannot start a second load
            // or clear from them.
            browseButton.IsEnabled = !busy;
            reloadButton.IsEnabled = !busy;
            clearButton.IsEnabled = !busy;
            if (busy)
            {
                (slot == 0 ? LeftLabel : RightLabel).Text = "解析 CDR/PDF 矢量中,渲染看缩略图…";
                return;
            }

            // When the slot is no longer busy, the label and tooltip are rebuilt from the slot's
            // current state.
            UpdateSlotInfo(slot);
        }

        private void UpdateSlotInfo()
        {
            UpdateSlotInfo(0);
            UpdateSlotInfo(1);
        }

        private void UpdateSlotInfo(int slot)
        {
            LoadedImage slotImage = slot == 0 ? leftImage : rightImage;
            TextBlock nameText = slot == 0 ? LeftLabel : RightLabel;
            Button browseButton = slot == 0 ? BrowseLeftButton : BrowseRightButton;
            Button clearButton = slot == 0 ? ClearLeftButton : ClearRightButton;
            string tooltip;
            if (slotImage == null)
            {
                // A stored message, such as an error, takes precedence over the default prompt for
                // an empty slot.
                nameText.Text = slotMessages[slot] ?? (slot == 0 ? "图一:未设置 — 拖文件到左侧,或「粘贴图一」" : "图二:未设置 — 拖文件到右侧,或「粘贴图二」");
                browseButton.ToolTip = slot == 0 ? "剪贴板里有 CDR/CDRX 文件路径或 PNG/JPEG/BMP 图片时,粘贴到图一" : "剪贴板里有 CDR/CDRX 文件路径或 PNG/JPEG/BMP 图片时,粘贴到图二";
                clearButton.Visibility = Visibility.Collapsed;
                return;
            }

            nameText.Text = (slot == 0 ? "图一:" : "图二:") + Path.GetFileName(slotImage.FilePath);
            tooltip = slotImage.FilePath + Environment.NewLine + slotImage.PixelWidth.ToString() + " × " + slotImage.PixelHeight.ToString() + " 像素";
            // The displayed size is added only when it differs from the pixel width by more than
            // half a unit. For example, a display width of 4000.3 for a 4000-pixel image adds no
            // line.
            if (slotImage.DisplayWidth > 0 && Math.Abs(slotImage.DisplayWidth - slotImage.PixelWidth) > 0.5)
            {
                tooltip = tooltip + Environment.NewLine + "当前显示:" + Math.Round(slotImage.DisplayWidth).ToString() + " × " + Math.Round(slotImage.DisplayHeight).ToString();
            }

            if (slotImage.IsDownscaled)
            {
                tooltip = tooltip + Environment.NewLine + "已降采样(长边上限 " + 8192.ToString() + " 像素提高加载速度)";
            }

            browseButton.ToolTip = tooltip;
            clearButton.Visibility = Visibility.Visible;
        }

        private void SetSlotError(int slot, string message)
        {
            // The label gets a fixed text, while the specific message passed in goes to the log.
            slotMessages[slot] = StringTable.bgg(-533097727);
            UpdateSlotInfo(slot);
            LocalLogger.Warn("ImageCompareView", message);
        }

        private void UpdateHint()
        {
            // The hint shows only while both slots are empty.
            HintText.Visibility = leftImage == null && rightImage == null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // A drag is accepted as a copy only when at least one file passes the extension and
            // existence filter.
            e.Effects = GetDroppedFiles(e.Data).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void OnDrop(object sender, DragEventArgs e)
        {
            string[] paths = GetDroppedFiles(e.Data);
            if (paths.Length > 0)
            {
                Point point = e.GetPosition(ViewportGrid);
                double dividerX = LordaFen.Utils.ImageCompareGeometry.DividerX(dividerRatio, ViewportGrid.ActualWidth);
                // The helper assigns target slots from which slots are filled, the file count and
                // which side of the divider the drop landed on.
                int[] slots = LordaFen.Utils.ImageCompareGeometry.AssignDropSlots(leftImage != null, rightImage != null, paths.Length, point.X < dividerX);
                // Files are loaded one after another, each awaited before the next. Paths beyond
                // the assigned slots are ignored.
                for (int i = 0; i < slots.Length && i < paths.Length; i++)
                {
                    await LoadFileInternalAsync(slots[i], paths[i], false);
                }

                e.Handled = true;
            }
        }

        private void DeleteTempFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // The path is dropped from tracking before the delete is attempted, so a failed delete
            // is logged once and not retried on Cleanup.
            tempFiles.Remove(path);
            try
            {
                ReservedMarker2.DeleteIfExists(path);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("ImageCompareView", "删除临时图片失败:" + path + ",原因:" + ex.Message);
            }
        }

        private static string[] GetDroppedFiles(System.Windows.IDataObject data)
        {
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop))
            {
                // Returns an empty array instead of null, so callers can test Length directly.
                return new string[0];
            }

            string[] files = data.GetData(DataFormats.FileDrop) as string[];
            if (files == null)
            {
                return new string[0];
            }

            // Keeps paths whose extension is in SupportedExtensions, compared case-insensitively,
            // and that exist on disk.
            return files.Where(path => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)).Where(path => File.Exists(path)).ToArray();
        }

        /// <summary>
        /// Per-slot state. The pixel sizes come from the decoded bitmap, the display sizes are set
        /// by ApplySlotImage, and IsTemporary decides whether this view deletes the file.
        /// </summary>
        private sealed class LoadedImage
        {
            public string FilePath;
            public BitmapSource Bitmap;
            public int PixelWidth;
            public int PixelHeight;
            public double DisplayWidth;
            public double DisplayHeight;
            public bool IsTemporary;
            public bool IsDownscaled;
        }

        /// <summary>
        /// Pointer state. Dragging pans the shared transform, DividerDrag moves the divider, and
        /// None means no button-held interaction is active.
        /// </summary>
        private enum PointerMode
        {
            None,
            Dragging,
            DividerDrag,
        }

        /// <summary>
        /// Result of the worker-thread decode, copied into a LoadedImage on the UI thread.
        /// </summary>
        private struct DecodedImage
        {
            public BitmapSource Bitmap;
            public int PixelWidth;
            public int PixelHeight;
            public bool IsDownscaled;
        }
    }
}
