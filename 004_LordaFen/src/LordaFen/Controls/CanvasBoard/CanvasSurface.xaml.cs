/*
 * Implements a pan-and-zoom canvas control that shows the objects of a CanvasScene and lets the
 * user select, move and mask them. A canvas point maps to the viewport as canvas × zoom + (tx,
 * ty). ApplyTransform pushes that mapping into the render transforms and rebuilds the content
 * layer only when a signature of the visible objects changes. Selection, hover, marquee and
 * mask-rectangle outlines are drawn in viewport space by RefreshOverlayGeometry after every
 * viewport, selection or drag change. The mouse handlers run a single press state machine held in
 * maskPressState, and an active MaskSession routes pen strokes and rectangle drags to the session
 * instead of to selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using LordaFen.Common;
using LordaFen.Services.CanvasBoard;
using LordaFen.Utils;
using SilverUtil.Logging;

namespace LordaFen.Controls.CanvasBoard
{
    public partial class CanvasSurface
    {
        /// <summary>
        /// States of the one press state machine kept in maskPressState. RubberBand is only a
        /// pending press on empty space; it turns into RubberBandActive once the pointer moves past
        /// DragThreshold, and a release before that counts as a click.
        /// </summary>
        private enum DragMode
        {
            None,
            RubberBand,
            Pan,
            ObjectDrag,
            RectDrag,
            RubberBandActive
        }

        /// <summary>
        /// Zoom limits enforced by SetViewport, ZoomAt and FitToContent through Clamp. At the
        /// limit, a further zoom step becomes a no-op.
        /// </summary>
        private const double MinZoom = 0.02;
        private const double MaxZoom = 20.0;
        /// <summary>
        /// Extra band around the viewport, in screen pixels, in which objects are still realized.
        /// MarginInCanvasUnits converts it using the current zoom. Both the rebuild and the
        /// signature use it, so they agree on which objects count as visible.
        /// </summary>
        private const double ContentRealizeMarginPx = 240.0;
        /// <summary>
        /// Viewport pixels the pointer must move on either axis, strictly more than this value,
        /// before a press becomes a drag. Each axis is tested on its own, so a move of 3 px right
        /// and 3 px down is still a click.
        /// </summary>
        private const double DragThreshold = 3.0;

        /// <summary>
        /// Realized element for each object Id from the last content rebuild. Objects outside the
        /// realize band have no entry, so a drag preview only moves elements that are actually on
        /// screen.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> objectElements = new Dictionary<string, FrameworkElement>(StringComparer.Ordinal);
        /// <summary>
        /// Blur effects created for busy images during the current rebuild, kept so that zoom
        /// changes can rescale their radius. The list is cleared at the start of every rebuild.
        /// </summary>
        private readonly List<BlurEffect> fadingBlurEffects = new List<BlurEffect>();
        /// <summary>
        /// Decoded bitmaps keyed as "path|decodeWidth", ignoring case. The same file decoded at
        /// different width buckets is cached separately. InvalidateBitmap drops every width bucket
        /// of one path.
        /// </summary>
        private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> bitmapCache = new Dictionary<string, System.Windows.Media.Imaging.BitmapSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Current scale factor. A viewport point is (canvasX × zoom + tx, canvasY × zoom + ty).
        /// </summary>
        private double zoom = 1.0;
        /// <summary>
        /// Hash saved by the last RebuildContentLayer. ApplyTransform recomputes it and rebuilds
        /// only when the value differs.
        /// </summary>
        private long worldSignature;
        private double tx;
        private double ty;
        /// <summary>
        /// Press point and translation saved when a pan starts. Each pan move recomputes the offset
        /// from these values, so small errors do not add up over many move events.
        /// </summary>
        private Point panStartScreen;
        private double panOriginalX;
        private double panOriginalY;
        /// <summary>
        /// Object under the cursor while no button is held. It is outlined only when nothing is
        /// selected and no drag preview exists.
        /// </summary>
        private CanvasObject hoverObject;
        private CanvasPoint rubberOrigin;
        private CanvasPoint rubberEnd;
        /// <summary>
        /// Object that was already selected when pressed. If the press ends without movement, it
        /// becomes the only selected object.
        /// </summary>
        private CanvasObject clickedSelectedObject;
        /// <summary>
        /// Becomes true once the pointer passes DragThreshold during an object press, and stays
        /// true until the press ends.
        /// </summary>
        private bool isObjectDragging;
        private MaskSession maskSession;
        private CanvasPoint maskDragStart;
        private CanvasPoint maskDragEnd;
        /// <summary>
        /// Current DragMode for every pointer interaction, including plain selection and panning,
        /// not only masking.
        /// </summary>
        private DragMode maskPressState;
        /// <summary>
        /// Viewport point of the last left press. The threshold checks for rubber band and object
        /// drag measure from here.
        /// </summary>
        private Point pressScreenPoint;
        private CanvasPoint dragStartPoint;
        /// <summary>
        /// Backing field for Backdrop. ApplyBackdrop reads it to choose the border brush.
        /// </summary>
        private CanvasBackdropKind _backdrop;
        private double topOverlayInset;
        /// <summary>
        /// Initial mask fill colour, read from StringTable. Later values pass through
        /// CanvasBoardOptions.NormalizeMaskColor in the MaskColorHex setter.
        /// </summary>
        private string _maskColorHex = StringTable.bgg(-533174919);

        private readonly List<CanvasObject> selectedObjects = new List<CanvasObject>();
        private readonly List<CanvasObject> dragObjects = new List<CanvasObject>();
        /// <summary>
        /// Start and preview bounds of each dragged object, keyed by Id. While dragPreviewBounds
        /// has entries, GetBoundsForOverlay returns the preview and hover outlines are suppressed.
        /// The model is changed only on commit.
        /// </summary>
        private readonly Dictionary<string, CanvasRect> dragStartBounds = new Dictionary<string, CanvasRect>(StringComparer.Ordinal);
        private readonly Dictionary<string, CanvasRect> dragPreviewBounds = new Dictionary<string, CanvasRect>(StringComparer.Ordinal);
        /// <summary>
        /// Pool of outline rectangles for multi-selection. It grows to the largest selection seen
        /// and is never shrunk; extra rectangles are collapsed.
        /// </summary>
        private readonly List<Rectangle> overlaySelectionRects = new List<Rectangle>();
        /// <summary>
        /// Scratch list reused by GetSelectionBoundsForOverlay and RefreshMultiSelectionGeometry to
        /// avoid allocating on every refresh.
        /// </summary>
        private readonly List<CanvasRect> selectionBoundsTmp = new List<CanvasRect>();
        /// <summary>
        /// User's choice for mask preview visibility. AttachMaskLayer reapplies it after each
        /// rebuild recreates the layer.
        /// </summary>
        private bool maskPreviewVisible = true;
        /// <summary>
        /// Image-on-screen scale last applied to the ink brush. The initial -1 makes the first
        /// ApplyTransform during a session refresh the brush.
        /// </summary>
        private double lastMaskShapeWidthOnCanvas = -1.0;

        /// <summary>
        /// The scene is created and subscribed before ApplyTransform, because ApplyTransform
        /// computes the world signature by enumerating Scene.Objects.
        /// </summary>
        public CanvasSurface()
        {
            InitializeComponent();
            IsActivationEnabled = true;
            Scene = new CanvasScene();
            Scene.Changed += OnSceneChanged;
            maskInk.StrokeCollected += OnMaskStrokeCollected;
            ApplyBackdrop();
            ApplyTransform();
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Assigning the current value does nothing; any other value repaints the border
        /// background.
        /// </summary>
        public CanvasBackdropKind Backdrop
        {
            get { return _backdrop; }
            set
            {
                if (_backdrop == value)
                {
                    return;
                }
                _backdrop = value;
                ApplyBackdrop();
            }
        }

        /// <summary>
        /// Solid uses the parsed hex colour and Checkerboard uses the shared tiled brush. Any other
        /// fill, or a Solid option whose hex fails to parse, falls back to the App.BrushControlBg
        /// resource reference, which follows theme changes.
        /// </summary>
        private void ApplyBackdrop()
        {
            var option = CanvasBoardOptions.Find(_backdrop);
            Color color;
            switch (option.Fill)
            {
                case CanvasBackdropFill.Solid:
                    if (TryParseColor(option.Hex, out color))
                    {
                        canvasBorder.Background = new SolidColorBrush(color);
                        return;
                    }
                    break;
                case CanvasBackdropFill.Checkerboard:
                    canvasBorder.Background = GetCheckerboardBrush();
                    return;
            }
            canvasBorder.SetResourceReference(Border.BackgroundProperty, "App.BrushControlBg");
        }

        /// <summary>
        /// Returns false, with the colour left Transparent, for null or empty input and for any
        /// exception thrown by ColorConverter.
        /// </summary>
        private static bool TryParseColor(string hex, out Color color)
        {
            color = Colors.Transparent;
            if (string.IsNullOrEmpty(hex))
            {
                return false;
            }
            try
            {
                color = (Color)ColorConverter.ConvertFromString(hex);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 棋盘底纹：透明感背景的可见占位。
        private static Brush cachedCheckerboardBrush;

        /// <summary>
        /// Builds the checkerboard once and reuses it for every instance. The 16×16 tile has a
        /// light base with dark 8×8 squares at top-left and bottom-right. Absolute viewport units
        /// keep the cells 8 units wide whatever the border size, and freezing the brush lets it be
        /// shared.
        /// </summary>
        private static Brush GetCheckerboardBrush()
        {
            if (cachedCheckerboardBrush != null)
            {
                return cachedCheckerboardBrush;
            }
            Color a;
            // The fallback colours apply only if the literal fails to parse.
            if (!TryParseColor("#FFFFFFFF", out a))
            {
                a = Colors.White;
            }
            Color b;
            if (!TryParseColor("#FFE2E4E8", out b))
            {
                b = Colors.LightGray;
            }
            var cell = 8.0;
            var light = new SolidColorBrush(a);
            var dark = new SolidColorBrush(b);
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(light, null, new RectangleGeometry(new Rect(0, 0, cell * 2, cell * 2))));
            group.Children.Add(new GeometryDrawing(dark, null, new RectangleGeometry(new Rect(0, 0, cell, cell))));
            group.Children.Add(new GeometryDrawing(dark, null, new RectangleGeometry(new Rect(cell, cell, cell, cell))));
            var brush = new DrawingBrush(group);
            brush.TileMode = TileMode.Tile;
            brush.Viewport = new Rect(0, 0, cell * 2, cell * 2);
            brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.Freeze();
            cachedCheckerboardBrush = brush;
            return cachedCheckerboardBrush;
        }

        public CanvasScene Scene { get; private set; }

        public event EventHandler SceneChanged;
        public event EventHandler SelectionChanged;

        /// <summary>
        /// When false, a left press on the canvas pans instead of selecting. Mask sessions turn
        /// this off and EndMaskSession turns it back on.
        /// </summary>
        public bool IsActivationEnabled { get; set; }

        /// <summary>
        /// Changes under half a unit are ignored to avoid redundant refreshes. The value is
        /// subtracted from the info badge's top position in RefreshOverlayGeometry.
        /// </summary>
        public double TopOverlayInset
        {
            get { return topOverlayInset; }
            set
            {
                if (Math.Abs(topOverlayInset - value) < 0.5)
                {
                    return;
                }
                topOverlayInset = value;
                RefreshOverlay();
            }
        }

        public double Zoom { get { return zoom; } }

        public void GetViewport(out double zoom, out double tx, out double ty)
        {
            zoom = this.zoom;
            tx = this.tx;
            ty = this.ty;
        }

        /// <summary>
        /// Zoom is clamped but the translation is taken as given, with no anchor correction, so a
        /// clamped zoom keeps the caller's tx and ty.
        /// </summary>
        public void SetViewport(double zoom, double tx, double ty)
        {
            this.zoom = Clamp(zoom, MinZoom, MaxZoom);
            this.tx = tx;
            this.ty = ty;
            ApplyTransform();
            RefreshOverlay();
        }

        public MaskSession Session { get { return maskSession; } }

        public bool IsMaskSessionActive { get { return maskSession != null; } }

        public event EventHandler MaskSessionChanged;

        /// <summary>
        /// Returns false if a session is already running, an argument is null, the target is not an
        /// ImageObject, or the target is not interactable. On success, the target becomes the only
        /// selection and activation is disabled.
        /// </summary>
        public bool BeginMaskSession(OperationSpec spec, CanvasObject target)
        {
            if (maskSession != null)
            {
                return false;
            }
            if (spec == null || target == null)
            {
                return false;
            }
            var image = target as ImageObject;
            if (image == null)
            {
                return false;
            }
            if (!target.IsInteractable)
            {
                return false;
            }
            maskPreviewVisible = true;
            maskSession = new MaskSession(spec, target, image.PixelWidth, image.PixelHeight);
            maskSession.Changed += OnMaskSessionChanged;
            ActiveObject = target;
            IsActivationEnabled = false;
            // The mask layer is attached only inside a content rebuild, when the target is
            // realized, so the rebuild is needed to show it.
            RebuildWorld();
            RefreshOverlay();
            RaiseMaskSessionChanged();
            return true;
        }

        public void EndMaskSession()
        {
            if (maskSession == null)
            {
                return;
            }
            // The handler is detached before the field is cleared, so a later Changed event from
            // the old session cannot reach this control.
            maskSession.Changed -= OnMaskSessionChanged;
            maskSession = null;
            maskInk.Strokes.Clear();
            maskLayerGrid.Visibility = Visibility.Collapsed;
            maskPath.Data = null;
            maskPressState = DragMode.None;
            canvasBorder.ReleaseMouseCapture();
            Cursor = null;
            IsActivationEnabled = true;
            // The rebuild clears objectLayer, which takes the mask grid out of the tree together
            // with the object visuals.
            RebuildWorld();
            RefreshOverlay();
            RaiseMaskSessionChanged();
        }

        /// <summary>
        /// Ends any mask session first so it tears down against the old scene. It then clears drag,
        /// marquee, hover and selection state and empties the bitmap cache before resetting the
        /// scene, and finally restores zoom 1 with no translation.
        /// </summary>
        public void ResetForNewDocument()
        {
            EndMaskSession();
            maskPressState = DragMode.None;
            dragObjects.Clear();
            dragStartBounds.Clear();
            dragPreviewBounds.Clear();
            clickedSelectedObject = null;
            isObjectDragging = false;
            rubberOrigin = new CanvasPoint(0, 0);
            rubberEnd = new CanvasPoint(0, 0);
            maskDragStart = new CanvasPoint(0, 0);
            maskDragEnd = new CanvasPoint(0, 0);
            HideRubberOverlay();
            if (canvasBorder.IsMouseCaptured)
            {
                canvasBorder.ReleaseMouseCapture();
            }
            Cursor = null;
            hoverObject = null;
            ActiveObject = null;
            // Dropped so that decodes of files from the previous document are not reused.
            bitmapCache.Clear();
            Scene.Reset();
            zoom = 1.0;
            tx = 0;
            ty = 0;
            ApplyTransform();
            RefreshOverlay();
        }

        /// <summary>
        /// Returns false when no session is running, otherwise whatever the session's Undo reports.
        /// </summary>
        public bool UndoMask()
        {
            return maskSession != null && maskSession.Undo();
        }

        public bool RedoMask()
        {
            return maskSession != null && maskSession.Redo();
        }

        /// <summary>
        /// Session edits update the brush preview, redraw the committed mask geometry and notify
        /// listeners, in that order.
        /// </summary>
        private void OnMaskSessionChanged(object sender, EventArgs e)
        {
            RefreshMaskOverlay();
            RenderMaskLayer();
            RaiseMaskSessionChanged();
        }

        /// <summary>
        /// A full rebuild is used because AttachMaskLayer decides ink visibility and editing mode
        /// from the session's Tool.
        /// </summary>
        public void RefreshMaskTools()
        {
            if (maskSession == null)
            {
                return;
            }
            RebuildWorld();
            RefreshMaskOverlay();
        }

        /// <summary>
        /// 重算 ink 线宽和预览
        /// </summary>
        public void RefreshMaskBrush()
        {
            if (maskSession == null)
            {
                return;
            }
            RefreshMaskOverlay();
        }

        private void RaiseMaskSessionChanged()
        {
            var handler = MaskSessionChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Exposes the live list, so callers see later selection changes without calling again.
        /// </summary>
        public IReadOnlyList<CanvasObject> SelectedObjects { get { return selectedObjects; } }

        public bool IsSelected(CanvasObject obj)
        {
            return obj != null && selectedObjects.Contains(obj);
        }

        /// <summary>
        /// Non-null only when exactly one object is selected. The setter replaces the whole
        /// selection, and null clears it.
        /// </summary>
        public CanvasObject ActiveObject
        {
            get
            {
                if (selectedObjects.Count != 1)
                {
                    return null;
                }
                return selectedObjects[0];
            }
            set
            {
                SetSelection(value == null ? (IReadOnlyList<CanvasObject>)null : new[] { value });
            }
        }

        public void SelectObjects(IReadOnlyList<CanvasObject> objs)
        {
            SetSelection(objs);
        }

        /// <summary>
        /// Compares by reference and by position, so the same objects in a different order count as
        /// a change and raise SelectionChanged.
        /// </summary>
        private bool SequenceEqual(List<CanvasObject> a, List<CanvasObject> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (var i = 0; i < a.Count; i += 1)
            {
                if (!ReferenceEquals(a[i], b[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the new selection by dropping nulls, objects not in the scene and repeats,
        /// keeping the first occurrence. For example, [A, null, A, B] with B missing from the scene
        /// gives [A]. If the result matches the current list, no refresh or event happens.
        /// </summary>
        private void SetSelection(IReadOnlyList<CanvasObject> objs)
        {
            var next = new List<CanvasObject>();
            if (objs != null)
            {
                foreach (var obj in objs)
                {
                    if (obj != null && Scene.Contains(obj) && !next.Contains(obj))
                    {
                        next.Add(obj);
                    }
                }
            }
            if (SequenceEqual(next, selectedObjects))
            {
                return;
            }
            selectedObjects.Clear();
            selectedObjects.AddRange(next);
            RefreshOverlay();
            RaiseSelectionChanged();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift indices that are still to be visited. It does
        /// not redraw; OnSceneChanged rebuilds right after calling it.
        /// </summary>
        private void FilterSelectionToScene()
        {
            var changed = false;
            for (var i = selectedObjects.Count - 1; i >= 0; i -= 1)
            {
                if (!Scene.Contains(selectedObjects[i]))
                {
                    selectedObjects.RemoveAt(i);
                    changed = true;
                }
            }
            if (changed)
            {
                RaiseSelectionChanged();
            }
        }

        private void RaiseSelectionChanged()
        {
            var handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Inverse of CanvasToViewport. A zoom at or below 1e-9 is treated as 1 to avoid dividing
        /// by zero. With zoom 2 and tx 100, viewport x 300 maps to canvas x 100.
        /// </summary>
        public CanvasPoint ViewportToCanvas(Point viewportPoint)
        {
            var z = zoom > 1e-9 ? zoom : 1.0;
            return new CanvasPoint((viewportPoint.X - tx) / z, (viewportPoint.Y - ty) / z);
        }

        public Point CanvasToViewport(CanvasPoint canvasPoint)
        {
            return new Point(canvasPoint.X * zoom + tx, canvasPoint.Y * zoom + ty);
        }

        /// <summary>
        /// 当前视口在画布坐标系中的可见范围
        /// </summary>
        public CanvasRect GetViewportCanvasRect()
        {
            var a = ViewportToCanvas(new Point(0, 0));
            var b = ViewportToCanvas(new Point(ActualWidth, ActualHeight));
            return new CanvasRect(a.X, a.Y, b.X - a.X, b.Y - a.Y);
        }

        /// <summary>
        /// During a drag this returns the preview rectangle, so overlays follow the pointer before
        /// the model moves. A null object gives an empty rectangle.
        /// </summary>
        public CanvasRect GetBoundsForOverlay(CanvasObject obj)
        {
            if (obj == null)
            {
                return new CanvasRect();
            }
            CanvasRect preview;
            if (dragPreviewBounds.TryGetValue(obj.Id, out preview))
            {
                return preview;
            }
            return obj.Bounds;
        }

        /// <summary>
        /// Union of each selected object's overlay bounds. It reuses the shared scratch list, so
        /// its contents change after each call.
        /// </summary>
        public CanvasRect GetSelectionBoundsForOverlay()
        {
            if (selectedObjects.Count == 0)
            {
                return new CanvasRect();
            }
            selectionBoundsTmp.Clear();
            for (var i = 0; i < selectedObjects.Count; i += 1)
            {
                selectionBoundsTmp.Add(GetBoundsForOverlay(selectedObjects[i]));
            }
            return CanvasGeometry.Union(selectionBoundsTmp);
        }

        /// <summary>
        /// Uses the current pointer position relative to canvasBorder, the same element that the
        /// mouse handlers read positions from.
        /// </summary>
        public CanvasObject HitTestMouse()
        {
            return HitTest(Mouse.GetPosition(canvasBorder));
        }

        public CanvasObject HitTest(Point viewportPoint)
        {
            var point = ViewportToCanvas(viewportPoint);
            return Scene.HitTest(point.X, point.Y);
        }

        public void ClearActive()
        {
            // Ends an active marquee first so its overlay and mouse capture do not outlive the
            // cleared selection.
            CancelRubberBandIfStale();
            clickedSelectedObject = null;
            SetSelection(null);
        }

        /// <summary>
        /// 围绕视口中心缩放（按钮缩放不需要跟随鼠标锚定）
        /// </summary>
        public void ZoomBy(double factor)
        {
            // The centre of the control is used as the anchor.
            ZoomAt(factor, new Point(ActualWidth / 2.0, ActualHeight / 2.0));
        }

        /// <summary>
        /// 以视口中的 anchor 点为锚定缩放，锚定点在画布坐标系中保持不动（缩放到光标处）
        /// </summary>
        public void ZoomAt(double factor, Point anchor)
        {
            // Zero or negative factors are ignored.
            if (factor <= 0.0)
            {
                return;
            }
            // The clamped target is compared to the current zoom, so zooming further past a limit
            // returns early without raising events.
            var next = Clamp(zoom * factor, MinZoom, MaxZoom);
            if (Math.Abs(next - zoom) < 1e-6)
            {
                return;
            }
            // Keeps the canvas point under the anchor fixed. Going from zoom 1 to 2 with tx 0 and
            // anchor x 100: before is 100, after at the new zoom is 50, so tx becomes 0 + (50 −
            // 100) × 2 = −100, and 100 × 2 − 100 maps back to 100.
            var beforeScroll = ViewportToCanvas(anchor);
            zoom = next;
            ApplyTransform();
            var afterScroll = ViewportToCanvas(anchor);
            tx += (afterScroll.X - beforeScroll.X) * zoom;
            ty += (afterScroll.Y - beforeScroll.Y) * zoom;
            ApplyTransform();
            RefreshOverlay();
        }

        /// <summary>
        /// 滚轮 delta 对缩放倍率的贡献：每 120 向上滚 1.1 倍、向下滚 1/1.1
        /// </summary>
        public static double ZoomFactorFor(int delta)
        {
            // One wheel notch of 120 gives 1.1, and −240 gives 1/1.21 ≈ 0.826. Fractional deltas
            // give fractional powers, so smaller wheel steps still zoom smoothly.
            return Math.Pow(1.1, delta / 120.0);
        }

        /// <summary>
        /// 将目标对象中心平移到视口中心（不改变缩放）
        /// </summary>
        public void CenterOn(CanvasObject obj)
        {
            if (obj == null)
            {
                return;
            }
            // Uses the model bounds, not a drag preview. The canvas-space gap between the viewport
            // centre and the object centre is scaled by zoom to get the translation change.
            var bounds = obj.Bounds;
            var targetCenter = ViewportToCanvas(new Point(ActualWidth / 2.0, ActualHeight / 2.0));
            tx += (targetCenter.X - bounds.CenterX) * zoom;
            ty += (targetCenter.Y - bounds.CenterY) * zoom;
            ApplyTransform();
            RefreshOverlay();
        }

        /// <summary>
        /// 缩放平移以适配全部内容（内容留 5% 边距）
        /// </summary>
        public void FitToContent()
        {
            var bounds = Scene.GetContentBounds();
            // An empty scene or a control that has not been laid out yet resets to zoom 1 at the
            // origin.
            if (bounds.IsEmpty || ActualWidth <= 1 || ActualHeight <= 1)
            {
                zoom = 1.0;
                tx = 0;
                ty = 0;
            }
            else
            {
                // Fits 90% of each dimension, which leaves 5% on each side. For a 1000×800 control
                // and 2000×400 content, min(0.45, 1.8) gives zoom 0.45; tx and ty then centre the
                // content's midpoint.
                var fitZoom = Math.Min((ActualWidth * 0.9) / bounds.Width, (ActualHeight * 0.9) / bounds.Height);
                zoom = Clamp(fitZoom, MinZoom, MaxZoom);
                tx = ActualWidth / 2.0 - bounds.CenterX * zoom;
                ty = ActualHeight / 2.0 - bounds.CenterY * zoom;
            }
            ApplyTransform();
            RefreshOverlay();
        }

        /// <summary>
        /// Overlap test on model bounds with inclusive edges, so a touching edge counts as visible.
        /// The realize margin is not applied here. Returns false if either rectangle is empty.
        /// </summary>
        public bool IsObjectInViewport(CanvasObject obj)
        {
            if (obj == null)
            {
                return false;
            }
            var viewport = GetViewportCanvasRect();
            var bounds = obj.Bounds;
            if (bounds.IsEmpty || viewport.IsEmpty)
            {
                return false;
            }
            return bounds.X <= viewport.Right && bounds.Right >= viewport.X && bounds.Y <= viewport.Bottom && bounds.Bottom >= viewport.Y;
        }

        /// <summary>
        /// Hidden objects are skipped. The loop stops at the first visible object found on screen.
        /// </summary>
        public bool AnyObjectInViewport()
        {
            foreach (var obj in Scene.Objects)
            {
                if (obj.IsVisible && IsObjectInViewport(obj))
                {
                    return true;
                }
            }
            return false;
        }

        public event EventHandler ViewportChanged;
        public event EventHandler ActiveBoundsChanged;

        /// <summary>
        /// Cheap moves, such as panning within the realize band, only update transforms. A rebuild
        /// happens when the set of visible objects or their decode width buckets changes. Blur
        /// radii and, during a session, the ink brush are rescaled. ViewportChanged is raised on
        /// every call, even when nothing changed.
        /// </summary>
        private void ApplyTransform()
        {
            zoomTransform.ScaleX = zoom;
            zoomTransform.ScaleY = zoom;
            panTransform.X = tx;
            panTransform.Y = ty;
            if (ComputeWorldSignature() != worldSignature)
            {
                RebuildWorld();
            }
            RefreshBlurEffects();
            if (maskSession != null && Math.Abs(GetCurrentImageScaleOnScreen() - lastMaskShapeWidthOnCanvas) > 0.000001)
            {
                RefreshMaskOverlay();
            }
            var handler = ViewportChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void RebuildWorld()
        {
            RebuildContentLayer();
            RefreshOverlay();
        }

        /// <summary>
        /// Throws away every realized element and recreates those inside the viewport plus margin.
        /// Clearing objectLayer also detaches the mask grid, which AttachMaskLayer re-adds for the
        /// session target. The signature is stored last so it matches the state just built.
        /// </summary>
        private void RebuildContentLayer()
        {
            fadingBlurEffects.Clear();
            objectLayer.Children.Clear();
            objectElements.Clear();
            var viewport = GetViewportCanvasRect();
            var margin = CanvasViewportMath.MarginInCanvasUnits(zoom, ContentRealizeMarginPx);
            foreach (var obj in Scene.Objects)
            {
                if (!obj.IsVisible || !CanvasViewportMath.IntersectsViewport(obj.Bounds, viewport, margin))
                {
                    continue;
                }
                var visual = CreateObjectVisual(obj);
                if (visual == null)
                {
                    continue;
                }
                // Visuals are placed at model coordinates. Drag previews move them later through
                // ApplyElementBounds.
                Canvas.SetLeft(visual, obj.X);
                Canvas.SetTop(visual, obj.Y);
                objectLayer.Children.Add(visual);
                objectElements[obj.Id] = visual;
                if (maskSession != null && obj == maskSession.Target)
                {
                    AttachMaskLayer(obj);
                }
            }
            worldSignature = ComputeWorldSignature();
        }

        /// <summary>
        /// Folds the Id and decode width bucket of each realized object, in scene order, into a
        /// 17/31 polynomial hash. Zooming across a bucket boundary or moving an object into or out
        /// of the realize band changes the hash. Moving an already visible object does not, so
        /// edits rely on OnSceneChanged to rebuild.
        /// </summary>
        private long ComputeWorldSignature()
        {
            var hash = 17L;
            var viewport = GetViewportCanvasRect();
            var margin = CanvasViewportMath.MarginInCanvasUnits(zoom, ContentRealizeMarginPx);
            var screenScale = GetDeviceScaleFactor();
            foreach (var obj in Scene.Objects)
            {
                if (!obj.IsVisible || !CanvasViewportMath.IntersectsViewport(obj.Bounds, viewport, margin))
                {
                    continue;
                }
                hash = hash * 31 + obj.Id.GetHashCode();
                hash = hash * 31 + CanvasViewportMath.DecodeWidthBucket(obj.Width * zoom * screenScale, 0);
            }
            return hash;
        }

        /// <summary>
        /// Sizes the mask grid and ink canvas in image pixels and scales them by ImageScaleX and
        /// ImageScaleY, so strokes and shapes are recorded in image pixel coordinates. Ink editing
        /// is enabled only for Pen and Eraser; other tools clear leftover strokes and disable ink.
        /// </summary>
        private void AttachMaskLayer(CanvasObject obj)
        {
            var image = obj as ImageObject;
            if (image == null)
            {
                return;
            }
            var inkTool = maskSession.Tool == CanvasTool.Pen || maskSession.Tool == CanvasTool.Eraser;
            maskLayerGrid.Width = image.PixelWidth;
            maskLayerGrid.Height = image.PixelHeight;
            maskLayerGrid.RenderTransformOrigin = new Point(0, 0);
            maskLayerGrid.RenderTransform = new ScaleTransform(image.ImageScaleX, image.ImageScaleY);
            maskInk.Width = image.PixelWidth;
            maskInk.Height = image.PixelHeight;
            maskInk.Visibility = inkTool ? Visibility.Visible : Visibility.Collapsed;
            if (inkTool)
            {
                maskInk.EditingMode = InkCanvasEditingMode.Ink;
            }
            else
            {
                maskInk.EditingMode = InkCanvasEditingMode.None;
                maskInk.Strokes.Clear();
            }
            maskCanvas.Opacity = 0.75;
            maskInk.Opacity = 0.75;
            Canvas.SetLeft(maskLayerGrid, obj.X);
            Canvas.SetTop(maskLayerGrid, obj.Y);
            // A WPF element can have only one parent panel, so the grid is detached from wherever
            // it was before being added to the new layer.
            var parent = maskLayerGrid.Parent as Panel;
            if (parent != null)
            {
                parent.Children.Remove(maskLayerGrid);
            }
            objectLayer.Children.Add(maskLayerGrid);
            // Applies the remembered preview choice rather than always showing the layer.
            maskLayerGrid.Visibility = maskPreviewVisible ? Visibility.Visible : Visibility.Collapsed;
            RefreshMaskOverlay();
            RenderMaskLayer();
        }

        /// <summary>
        /// The brush tip is BrushWidth × (ImageScaleX × zoom). With BrushWidth 20, ImageScaleX 0.5
        /// and zoom 2, the tip is 20 wide. The scale is recorded so ApplyTransform skips this
        /// method until the on-screen scale changes again.
        /// </summary>
        private void RefreshMaskOverlay()
        {
            if (maskSession == null)
            {
                return;
            }
            var ink = maskInk.DefaultDrawingAttributes;
            if (ink == null)
            {
                return;
            }
            var scaleOnScreen = GetCurrentImageScaleOnScreen();
            ink.Width = maskSession.BrushWidth * scaleOnScreen;
            ink.Height = maskSession.BrushWidth * scaleOnScreen;
            ink.FitToCurve = true;
            ink.IgnorePressure = true;
            ink.IsHighlighter = true;
            ink.StylusTip = StylusTip.Ellipse;
            ink.StylusTipTransform = Matrix.Identity;
            var mask = maskInk as MaskInkCanvas;
            if (mask != null)
            {
                mask.UpdatePreviewScale(scaleOnScreen);
            }
            lastMaskShapeWidthOnCanvas = scaleOnScreen;
            ApplyMaskToolSettings(ink);
        }

        /// <summary>
        /// The Eraser ink uses a separate StringTable colour; other tools use the mask colour. The
        /// rectangle preview always uses the mask colour at 0.75 fill opacity. A parse failure is
        /// logged and leaves the previous brushes in place. The cursor is a crosshair only for the
        /// Rectangle tool.
        /// </summary>
        private void ApplyMaskToolSettings(DrawingAttributes ink)
        {
            var hex = maskSession.Tool == CanvasTool.Eraser ? StringTable.bgg(-533174982) : _maskColorHex;
            try
            {
                ink.Color = (Color)ColorConverter.ConvertFromString(hex);
                if (maskRectangleBox != null)
                {
                    var color = (Color)ColorConverter.ConvertFromString(_maskColorHex);
                    var fill = new SolidColorBrush(color);
                    fill.Opacity = 0.75;
                    maskRectangleBox.Fill = fill;
                    maskRectangleBox.Stroke = new SolidColorBrush(color);
                }
            }
            catch (Exception ex)
            {
                // ColorConverter 解析失败会让遮罩预览绘制无色无声, 必须留下日志
                LocalLogger.Warn("CanvasSurface", string.Format("颜色解析失败 hex={0}: {1}", hex, ex.Message), string.Empty, 0);
            }
            Cursor = maskSession.Tool == CanvasTool.Rectangle ? Cursors.Cross : null;
        }

        /// <summary>
        /// Returns ImageScaleX × zoom. Falls back to 1 when there is no session, the target is not
        /// an image, or the product is at or below 1e-6.
        /// </summary>
        private double GetCurrentImageScaleOnScreen()
        {
            var image = maskSession == null ? null : maskSession.Target as ImageObject;
            if (image == null)
            {
                return 1.0;
            }
            var scale = image.ImageScaleX * zoom;
            return scale > 1e-6 ? scale : 1.0;
        }

        /// <summary>
        /// 遮罩渲染色
        /// </summary>
        public string MaskColorHex
        {
            get { return _maskColorHex; }
            set
            {
                // Normalized before the comparison, and the comparison ignores case, so a change
                // only in letter case neither stores anything nor triggers a redraw.
                var normalized = CanvasBoardOptions.NormalizeMaskColor(value);
                if (string.Equals(normalized, _maskColorHex, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                _maskColorHex = normalized;
                if (maskSession != null)
                {
                    RefreshMaskOverlay();
                    RenderMaskLayer();
                }
            }
        }

        /// <summary>
        /// Redraws the committed mask as one combined geometry from the session's shapes. A fill
        /// colour that fails to parse is ignored silently and the previous fill stays.
        /// </summary>
        public void RenderMaskLayer()
        {
            if (maskPath == null)
            {
                return;
            }
            if (maskSession == null)
            {
                maskPath.Data = null;
                return;
            }
            try
            {
                maskPath.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_maskColorHex));
            }
            catch
            {
            }
            maskPath.Data = MaskGeometry.ToCombinedGeometry(maskSession.Document.Shapes);
            // 工作层尺寸和遮罩自然尺寸保持一致，实际显示靠外层 scale transform
            maskCanvas.Width = maskSession.ImageWidth;
            maskCanvas.Height = maskSession.ImageHeight;
        }

        /// <summary>
        /// Copies the stroke's points, which are in the ink canvas's image-pixel space, into
        /// MaskPoints and passes them to the session. Pressure is dropped. The live ink is cleared
        /// so the stroke appears only through maskPath once the session reports the change.
        /// </summary>
        private void OnMaskStrokeCollected(object sender, System.Windows.Controls.InkCanvasStrokeCollectedEventArgs e)
        {
            var stroke = e == null ? null : e.Stroke;
            if (stroke == null || maskSession == null)
            {
                return;
            }
            var points = new List<MaskPoint>(stroke.StylusPoints.Count);
            var stylus = stroke.StylusPoints;
            for (var i = 0; i < stylus.Count; i += 1)
            {
                points.Add(new MaskPoint(stylus[i].X, stylus[i].Y));
            }
            maskInk.Strokes.Clear();
            maskSession.AddStroke(points);
        }

        /// <summary>
        /// Each object gets a Grid sized to it and tagged with it; non-image objects get only this
        /// empty grid. Images get a decoded picture or, when no bitmap is available, a dashed
        /// placeholder. Busy images also get a blur and a backdrop veil on top.
        /// </summary>
        private FrameworkElement CreateObjectVisual(CanvasObject obj)
        {
            var root = new Grid() { Width = obj.Width, Height = obj.Height, Tag = obj };
            var image = obj as ImageObject;
            if (image == null)
            {
                return root;
            }

            // Asks for a decode width matching on-screen device pixels. Width 400 at zoom 0.5 on a
            // 1.5 scale display requests 300 before bucketing.
            var source = LoadBitmap(image, image.Width * zoom * GetDeviceScaleFactor());
            if (source != null)
            {
                var picture = new Image() { Source = source, Stretch = Stretch.Fill };
                RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);
                if (image.IsBusy)
                {
                    var blur = new BlurEffect() { KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance };
                    fadingBlurEffects.Add(blur);
                    picture.Effect = blur;
                    // Clipping keeps the blur from spreading past the object's bounds.
                    root.ClipToBounds = true;
                }
                root.Children.Add(picture);
            }
            else
            {
                var placeholder = new Rectangle() { Width = obj.Width, Height = obj.Height, RadiusX = 4, RadiusY = 4, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 5, 3 } };
                placeholder.SetResourceReference(Shape.StrokeProperty, "App.BrushAccent");
                placeholder.SetResourceReference(Shape.FillProperty, "App.BrushAccentFaint");
                root.Children.Add(placeholder);
            }

            if (image.IsBusy)
            {
                var veil = new Border() { Width = obj.Width, Height = obj.Height };
                veil.SetResourceReference(Border.BackgroundProperty, "App.BrushBackdrop");
                root.Children.Add(veil);
            }

            return root;
        }

        /// <summary>
        /// Returns the horizontal device scale, for example 1.5 at 144 DPI. Returns 1 when the
        /// control is not connected to a presentation source or the lookup throws.
        /// </summary>
        private double GetDeviceScaleFactor()
        {
            try
            {
                var source = PresentationSource.FromVisual(this);
                if (source != null && source.CompositionTarget != null)
                {
                    var matrix = source.CompositionTarget.TransformToDevice;
                    return matrix.M11;
                }
            }
            catch
            {
            }
            return 1.0;
        }

        /// <summary>
        /// The trailing "|" keeps a path from matching a longer path that shares its prefix. Keys
        /// are collected first because removing entries while enumerating a Dictionary throws.
        /// Matching uses the same path string as SourcePath, ignoring case.
        /// </summary>
        public void InvalidateBitmap(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            var prefix = path + "|";
            var stale = new List<string>();
            foreach (var key in bitmapCache.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    stale.Add(key);
                }
            }
            foreach (var key in stale)
            {
                bitmapCache.Remove(key);
            }
        }

        /// <summary>
        /// Returns null for a blank or missing path, which makes CreateObjectVisual draw a
        /// placeholder. OnLoad reads the whole file and releases it, IgnoreImageCache forces a real
        /// re-read of a rewritten file, and freezing lets the result be shared. Failed decodes are
        /// logged and not cached, so the next rebuild tries again.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource LoadBitmap(ImageObject image, double pixelWidth)
        {
            var path = image == null ? null : image.SourcePath;
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return null;
            }
            var decodePixelWidth = CanvasViewportMath.DecodeWidthBucket(pixelWidth, image.PixelWidth);
            var cacheKey = path + "|" + decodePixelWidth;
            System.Windows.Media.Imaging.BitmapSource cached;
            if (bitmapCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }
            try
            {
                var decoded = new System.Windows.Media.Imaging.BitmapImage();
                decoded.BeginInit();
                // A bucket of zero or less leaves the decode at full size.
                if (decodePixelWidth > 0)
                {
                    decoded.DecodePixelWidth = decodePixelWidth;
                }
                decoded.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                decoded.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                decoded.UriSource = new Uri(System.IO.Path.GetFullPath(path), UriKind.Absolute);
                decoded.EndInit();
                decoded.Freeze();
                // 图层文件被就地改写后相应路径要用 InvalidateBitmap 驱逐，否则旧解码会一直被复用
                bitmapCache[cacheKey] = decoded;
                return decoded;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CanvasSurface", string.Format("解码图片失败 path={0}: {1}", path, ex.Message), string.Empty, 0);
                return null;
            }
        }

        public void RefreshOverlay()
        {
            RefreshOverlayGeometry();
        }

        private void RaiseSceneChanged()
        {
            var handler = SceneChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The spinner and marquee are refreshed first in every case. A mask session hides
        /// selection UI and shows only the rectangle preview. Two or more selected objects get
        /// per-object outlines. Otherwise the single selection or the hover object gets one box.
        /// With nothing selected, a hover uses multiSelectionBox without handles or badge.
        /// </summary>
        private void RefreshOverlayGeometry()
        {
            RefreshLoadingSpinner();
            RefreshRubberBandOverlay();
            if (maskSession != null)
            {
                HideOverlaySelectionShapes();
                HideMultiSelectionOutlines();
                RefreshShapeContextBar();
                return;
            }
            if (selectedObjects.Count > 1)
            {
                HideOverlaySelectionShapes();
                RefreshMultiSelectionGeometry();
                return;
            }
            HideMultiSelectionOutlines();
            CanvasObject outline = null;
            if (selectedObjects.Count == 1)
            {
                outline = selectedObjects[0];
            }
            else if (hoverObject != null && dragPreviewBounds.Count == 0)
            {
                outline = hoverObject;
            }
            if (outline == null)
            {
                HideOverlaySelectionShapes();
                return;
            }
            var bounds = GetBoundsForOverlay(outline);
            Rectangle moveHandleTarget;
            double width;
            double height;
            double labelTop;
            var topLeft = CanvasToViewport(new CanvasPoint(bounds.X, bounds.Y));
            // Keeps at least one pixel so tiny or zero-sized objects still show an outline.
            width = Math.Max(1, bounds.Width * zoom);
            height = Math.Max(1, bounds.Height * zoom);
            var singleSelection = selectedObjects.Count == 1;
            moveHandleTarget = singleSelection ? singleSelectionBox : multiSelectionBox;
            ((UIElement)(singleSelection ? multiSelectionBox : singleSelectionBox)).Visibility = Visibility.Collapsed;
            Canvas.SetLeft(moveHandleTarget, topLeft.X);
            Canvas.SetTop(moveHandleTarget, topLeft.Y);
            moveHandleTarget.Width = width;
            moveHandleTarget.Height = height;
            moveHandleTarget.Visibility = Visibility.Visible;
            if (!singleSelection)
            {
                HideSelectionCornerHandles();
                HideOverlayBounds();
                return;
            }
            ShowCornerHandle(handleTopLeft, topLeft.X, topLeft.Y);
            ShowCornerHandle(handleTopRight, topLeft.X + width, topLeft.Y);
            ShowCornerHandle(handleBottomLeft, topLeft.X, topLeft.Y + height);
            ShowCornerHandle(handleBottomRight, topLeft.X + width, topLeft.Y + height);

            var image = outline as ImageObject;
            // Images without pixels keep their handles but get no size badge.
            if (image != null && !image.HasPixels)
            {
                HideOverlayBounds();
                return;
            }

            // Shows the name and the canvas-space size rounded to whole numbers, for example
            // "Photo   1920 × 1080".
            infoText.Text = string.Format(CultureInfo.InvariantCulture, "{0}   {1:F0} × {2:F0}", outline.Name, bounds.Width, bounds.Height);
            // Measured with unlimited space so DesiredSize holds the badge height before it is
            // positioned.
            infoBadge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var bubbleHeight = infoBadge.DesiredSize.Height;
            Canvas.SetLeft(infoBadge, topLeft.X);
            // Places the badge above the box. If that would put it above y = 2, it moves 4 px
            // inside the box's top edge. With top 30, badge height 20 and inset 10: 30 − 20 − 4 −
            // 10 = −4, so the badge goes to 34.
            labelTop = topLeft.Y - bubbleHeight - 4.0 - topOverlayInset;
            if (labelTop < 2.0)
            {
                labelTop = topLeft.Y + 4.0;
            }
            Canvas.SetTop(infoBadge, labelTop);
            infoBadge.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shifts the handle 4 px left and up from the given corner point.
        /// </summary>
        private static void ShowCornerHandle(FrameworkElement handle, double left, double top)
        {
            Canvas.SetLeft(handle, left - 4.0);
            Canvas.SetTop(handle, top - 4.0);
            handle.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Centres the spinner on the first visible busy object in scene order; other busy objects
        /// get no spinner.
        /// </summary>
        private void RefreshLoadingSpinner()
        {
            if (busySpinner == null)
            {
                return;
            }
            var busy = FindBusyObject();
            if (busy == null)
            {
                busySpinner.Visibility = Visibility.Collapsed;
                return;
            }
            var bounds = GetBoundsForOverlay(busy);
            var center = CanvasToViewport(new CanvasPoint(bounds.CenterX, bounds.CenterY));
            Canvas.SetLeft(busySpinner, center.X - busySpinner.Width / 2.0);
            Canvas.SetTop(busySpinner, center.Y - busySpinner.Height / 2.0);
            busySpinner.Visibility = Visibility.Visible;
        }

        private CanvasObject FindBusyObject()
        {
            foreach (var obj in Scene.Objects)
            {
                if (obj.IsVisible && obj.IsBusy)
                {
                    return obj;
                }
            }
            return null;
        }

        /// <summary>
        /// The choice is stored even without a session, so the next AttachMaskLayer applies it.
        /// </summary>
        public void SetMaskLayerVisible(bool visible)
        {
            maskPreviewVisible = visible;
            if (maskLayerGrid == null)
            {
                return;
            }
            maskLayerGrid.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void HideOverlaySelectionShapes()
        {
            multiSelectionBox.Visibility = Visibility.Collapsed;
            singleSelectionBox.Visibility = Visibility.Collapsed;
            HideSelectionCornerHandles();
            HideOverlayBounds();
            HideShapeContextBar();
        }

        /// <summary>
        /// Grows the outline pool as needed, places one outline per selected object, collapses
        /// unused ones, and draws the union box with the four corner handles on it.
        /// </summary>
        private void RefreshMultiSelectionGeometry()
        {
            if (selectionLayer == null)
            {
                return;
            }
            while (overlaySelectionRects.Count < selectedObjects.Count)
            {
                var rect = new Rectangle();
                rect.StrokeThickness = 1.0;
                rect.Fill = null;
                rect.IsHitTestVisible = false;
                rect.SetResourceReference(Shape.StrokeProperty, "App.BrushAccent");
                selectionLayer.Children.Add(rect);
                overlaySelectionRects.Add(rect);
            }
            selectionBoundsTmp.Clear();
            for (var i = 0; i < overlaySelectionRects.Count; i += 1)
            {
                var rect = overlaySelectionRects[i];
                if (i >= selectedObjects.Count)
                {
                    rect.Visibility = Visibility.Collapsed;
                    continue;
                }
                var bounds = GetBoundsForOverlay(selectedObjects[i]);
                selectionBoundsTmp.Add(bounds);
                var p0 = CanvasToViewport(new CanvasPoint(bounds.X, bounds.Y));
                var p1 = CanvasToViewport(new CanvasPoint(bounds.Right, bounds.Bottom));
                ApplyOverlayRect(rect, p0.X, p0.Y, Math.Max(1, p1.X - p0.X), Math.Max(1, p1.Y - p0.Y));
            }
            var union = CanvasGeometry.Union(selectionBoundsTmp);
            var q0 = CanvasToViewport(new CanvasPoint(union.X, union.Y));
            var q1 = CanvasToViewport(new CanvasPoint(union.Right, union.Bottom));
            ApplyOverlayRect(selectionUnionBox, q0.X, q0.Y, Math.Max(1, q1.X - q0.X), Math.Max(1, q1.Y - q0.Y));
            ShowCornerHandle(handleTopLeft, q0.X, q0.Y);
            ShowCornerHandle(handleTopRight, q1.X, q0.Y);
            ShowCornerHandle(handleBottomLeft, q0.X, q1.Y);
            ShowCornerHandle(handleBottomRight, q1.X, q1.Y);
        }

        private static void ApplyOverlayRect(FrameworkElement element, double left, double top, double width, double height)
        {
            if (element == null)
            {
                return;
            }
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            element.Width = width;
            element.Height = height;
            element.Visibility = Visibility.Visible;
        }

        private void HideSelectionCornerHandles()
        {
            handleTopLeft.Visibility = Visibility.Collapsed;
            handleTopRight.Visibility = Visibility.Collapsed;
            handleBottomLeft.Visibility = Visibility.Collapsed;
            handleBottomRight.Visibility = Visibility.Collapsed;
        }

        private void HideMultiSelectionOutlines()
        {
            for (var i = 0; i < overlaySelectionRects.Count; i += 1)
            {
                overlaySelectionRects[i].Visibility = Visibility.Collapsed;
            }
            HideMultiSelectionFrame();
            HideSelectionCornerHandles();
        }

        private void HideMultiSelectionFrame()
        {
            if (selectionUnionBox != null)
            {
                selectionUnionBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shown only during a RectDrag in a session. The drag corners are ordered and clipped to
        /// the target's bounds. With a target of (0,0,100,100) and a drag from (80,50) to
        /// (150,−20), the preview covers 80..100 by 0..50. It is hidden if clipping leaves no area.
        /// </summary>
        private void RefreshShapeContextBar()
        {
            if (maskRectangleBox == null)
            {
                return;
            }
            var session = maskSession;
            if (maskPressState != DragMode.RectDrag || session == null || session.Target == null)
            {
                HideShapeContextBar();
                return;
            }
            var left = Math.Min(maskDragStart.X, maskDragEnd.X);
            var top = Math.Min(maskDragStart.Y, maskDragEnd.Y);
            var right = Math.Max(maskDragStart.X, maskDragEnd.X);
            var bottom = Math.Max(maskDragStart.Y, maskDragEnd.Y);
            var bounds = session.Target.Bounds;
            if (left < bounds.X) left = bounds.X;
            if (top < bounds.Y) top = bounds.Y;
            if (right > bounds.Right) right = bounds.Right;
            if (bottom > bounds.Bottom) bottom = bounds.Bottom;
            if (right <= left || bottom <= top)
            {
                HideShapeContextBar();
                return;
            }
            var p0 = CanvasToViewport(new CanvasPoint(left, top));
            var p1 = CanvasToViewport(new CanvasPoint(right, bottom));
            Canvas.SetLeft(maskRectangleBox, p0.X);
            Canvas.SetTop(maskRectangleBox, p0.Y);
            maskRectangleBox.Width = Math.Max(0.0, p1.X - p0.X);
            maskRectangleBox.Height = Math.Max(0.0, p1.Y - p0.Y);
            maskRectangleBox.Visibility = Visibility.Visible;
        }

        private void HideShapeContextBar()
        {
            if (maskRectangleBox != null)
            {
                maskRectangleBox.Visibility = Visibility.Collapsed;
            }
        }

        private void HideOverlayBounds()
        {
            infoBadge.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only a marquee past the threshold is drawn. The corners are normalized so dragging up or
        /// left still gives a positive size.
        /// </summary>
        private void RefreshRubberBandOverlay()
        {
            if (marqueeOutline == null)
            {
                return;
            }
            if (maskPressState != DragMode.RubberBandActive)
            {
                HideRubberOverlay();
                return;
            }
            var band = CanvasGeometry.Normalize(rubberOrigin.X, rubberOrigin.Y, rubberEnd.X, rubberEnd.Y);
            var p0 = CanvasToViewport(new CanvasPoint(band.X, band.Y));
            var p1 = CanvasToViewport(new CanvasPoint(band.Right, band.Bottom));
            var width = Math.Max(0.0, p1.X - p0.X);
            var height = Math.Max(0.0, p1.Y - p0.Y);
            ApplyOverlayRect(marqueeFill, p0.X, p0.Y, width, height);
            ApplyOverlayRect(marqueeOutline, p0.X, p0.Y, width, height);
        }

        /// <summary>
        /// Zooms around the cursor and marks the event handled so ancestors do not scroll as well.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var anchor = e.GetPosition(canvasBorder);
            ZoomAt(ZoomFactorFor(e.Delta), anchor);
            e.Handled = true;
        }

        /// <summary>
        /// A middle press always pans, even in a mask session. A left press during a session is
        /// handled only for the Rectangle tool, and other tools are left unhandled. Outside a
        /// session, an object press starts a drag and an empty press starts a pending marquee.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                BeginMiddlePan(e.GetPosition(canvasBorder));
                e.Handled = true;
                return;
            }
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            var viewportMouse = e.GetPosition(canvasBorder);
            if (maskSession != null)
            {
                if (maskSession.Tool == CanvasTool.Rectangle)
                {
                    BeginMaskDragging(viewportMouse);
                    e.Handled = true;
                }
                return;
            }

            if (!IsActivationEnabled)
            {
                BeginMiddlePan(viewportMouse);
                e.Handled = true;
                return;
            }

            var obj = HitTest(viewportMouse);
            if (obj != null)
            {
                var wasSelected = IsSelected(obj);
                // Pressing an already selected object keeps a multi-selection so all of it can be
                // dragged; the object is remembered so a plain click can isolate it.
                clickedSelectedObject = wasSelected ? obj : null;
                if (!wasSelected)
                {
                    ActiveObject = obj;
                }
                BeginObjectDrag(viewportMouse);
                e.Handled = true;
                return;
            }
            maskPressState = DragMode.RubberBand;
            pressScreenPoint = viewportMouse;
            // Capture keeps move and up events coming to this control when the pointer leaves it
            // during the press.
            canvasBorder.CaptureMouse();
            e.Handled = true;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            var viewportMouse = e.GetPosition(canvasBorder);

            switch (maskPressState)
            {
                case DragMode.Pan:
                    // The translation is the saved origin plus the total pointer offset, not an
                    // increment per event.
                    tx = panOriginalX + (viewportMouse.X - panStartScreen.X);
                    ty = panOriginalY + (viewportMouse.Y - panStartScreen.Y);
                    ApplyTransform();
                    RefreshOverlay();
                    return;
                case DragMode.RubberBand:
                    if (Math.Abs(viewportMouse.X - pressScreenPoint.X) > DragThreshold || Math.Abs(viewportMouse.Y - pressScreenPoint.Y) > DragThreshold)
                    {
                        // The marquee starts from the original press point, not the current one,
                        // so the few pixels moved before the threshold are still inside the band.
                        BeginRubberBand(pressScreenPoint);
                        rubberEnd = ViewportToCanvas(viewportMouse);
                        RefreshRubberBandOverlay();
                    }
                    return;
                case DragMode.RubberBandActive:
                    rubberEnd = ViewportToCanvas(viewportMouse);
                    RefreshRubberBandOverlay();
                    return;
                case DragMode.ObjectDrag:
                    UpdateObjectDrag(viewportMouse);
                    return;
                case DragMode.RectDrag:
                    maskDragEnd = ViewportToCanvas(viewportMouse);
                    RefreshShapeContextBar();
                    return;
            }

            // 光标悬浮只在 None 态推断
            if (maskSession != null)
            {
                return;
            }

            // Hover is updated only while no press is in progress and no mask session is running,
            // and the overlay is redrawn only when the hovered object changes.
            var obj = HitTest(viewportMouse);
            if (!ReferenceEquals(hoverObject, obj))
            {
                hoverObject = obj;
                RefreshOverlay();
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle && e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // A pending marquee released before the threshold counts as a click on empty space and
            // clears the selection.
            if (maskPressState == DragMode.RubberBand)
            {
                maskPressState = DragMode.None;
                canvasBorder.ReleaseMouseCapture();
                ActiveObject = null;
                return;
            }

            switch (maskPressState)
            {
                case DragMode.Pan:
                    FinishMiddlePan();
                    break;
                case DragMode.RubberBandActive:
                    CompleteRubberSelection();
                    break;
                case DragMode.RectDrag:
                    FinishMaskPress();
                    break;
                // Covers ObjectDrag and None. With None, no objects are being dragged, so the
                // commit only releases capture and resets the cursor.
                default:
                    CommitObjectDrag();
                    break;
            }
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Only a pan is ended when the pointer leaves; other press states keep going.
            if (maskPressState == DragMode.Pan)
            {
                FinishMiddlePan();
            }
            if (hoverObject != null)
            {
                hoverObject = null;
                RefreshOverlay();
            }
        }

        /// <summary>
        /// Takes a snapshot of the selection and of each object's start bounds. It does nothing
        /// when the selection is empty, for example when the hit object was rejected by
        /// SetSelection.
        /// </summary>
        private void BeginObjectDrag(Point viewportPoint)
        {
            if (selectedObjects.Count == 0)
            {
                return;
            }
            maskPressState = DragMode.ObjectDrag;
            pressScreenPoint = viewportPoint;
            dragStartPoint = ViewportToCanvas(viewportPoint);
            isObjectDragging = false;
            dragObjects.Clear();
            dragStartBounds.Clear();
            dragPreviewBounds.Clear();
            for (var i = 0; i < selectedObjects.Count; i += 1)
            {
                var obj = selectedObjects[i];
                dragObjects.Add(obj);
                dragStartBounds[obj.Id] = obj.Bounds;
            }
            canvasBorder.CaptureMouse();
        }

        /// <summary>
        /// Stays inactive until the threshold is first passed. From then on, the same canvas delta
        /// is applied to every start rectangle. A press at (10,10) now at (25,5) gives dx 15 and dy
        /// −5. Only realized elements move on screen, and the model waits for the commit.
        /// </summary>
        private void UpdateObjectDrag(Point viewportPoint)
        {
            if (dragObjects.Count == 0)
            {
                return;
            }
            if (!isObjectDragging && Math.Abs(viewportPoint.X - pressScreenPoint.X) <= DragThreshold && Math.Abs(viewportPoint.Y - pressScreenPoint.Y) <= DragThreshold)
            {
                return;
            }
            isObjectDragging = true;
            var current = ViewportToCanvas(viewportPoint);
            var dx = current.X - dragStartPoint.X;
            var dy = current.Y - dragStartPoint.Y;
            dragPreviewBounds.Clear();
            foreach (var obj in dragObjects)
            {
                CanvasRect start;
                if (!dragStartBounds.TryGetValue(obj.Id, out start))
                {
                    start = obj.Bounds;
                }
                var preview = new CanvasRect(start.X + dx, start.Y + dy, start.Width, start.Height);
                dragPreviewBounds[obj.Id] = preview;
                FrameworkElement element;
                if (objectElements.TryGetValue(obj.Id, out element))
                {
                    ApplyElementBounds(element, preview);
                }
            }
            RefreshOverlay();
            var handler = ActiveBoundsChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private static void ApplyElementBounds(FrameworkElement element, CanvasRect bounds)
        {
            if (element == null)
            {
                return;
            }
            Canvas.SetLeft(element, bounds.X);
            Canvas.SetTop(element, bounds.Y);
            element.Width = bounds.Width;
            element.Height = bounds.Height;
        }

        /// <summary>
        /// Reads the drag outcome before resetting state. The delta comes from the first dragged
        /// object's preview minus its start. A press on a selected object that never moved makes
        /// that object the only selection, so clicking B in [A, B] leaves [B]. Otherwise every
        /// dragged object moves by the shared delta.
        /// </summary>
        private void CommitObjectDrag()
        {
            var draggedObjects = new List<CanvasObject>(dragObjects);
            var primaryDragged = clickedSelectedObject;
            var wasDragging = maskPressState == DragMode.ObjectDrag;
            var movedInDrag = isObjectDragging;
            double dx = 0.0;
            double dy = 0.0;
            CanvasRect primaryPreview;
            CanvasRect primaryStart;
            if (draggedObjects.Count > 0 && dragPreviewBounds.TryGetValue(draggedObjects[0].Id, out primaryPreview) && dragStartBounds.TryGetValue(draggedObjects[0].Id, out primaryStart))
            {
                dx = primaryPreview.X - primaryStart.X;
                dy = primaryPreview.Y - primaryStart.Y;
            }

            maskPressState = DragMode.None;
            dragObjects.Clear();
            dragStartBounds.Clear();
            dragPreviewBounds.Clear();
            clickedSelectedObject = null;
            isObjectDragging = false;
            canvasBorder.ReleaseMouseCapture();
            Cursor = null;

            if (wasDragging && !movedInDrag)
            {
                if (primaryDragged != null)
                {
                    ActiveObject = primaryDragged;
                }
                return;
            }

            if (draggedObjects.Count == 0)
            {
                return;
            }

            Scene.MoveMany(draggedObjects, dx, dy);
        }

        /// <summary>
        /// Saves the press point and the current translation for the absolute offset used in
        /// OnMouseMove. PanCursor.Current is used when set, and ScrollAll otherwise.
        /// </summary>
        private void BeginMiddlePan(Point viewportPoint)
        {
            maskPressState = DragMode.Pan;
            panStartScreen = viewportPoint;
            panOriginalX = tx;
            panOriginalY = ty;
            canvasBorder.CaptureMouse();
            Cursor = PanCursor.Current ?? Cursors.ScrollAll;
        }

        private void FinishMiddlePan()
        {
            maskPressState = DragMode.None;
            canvasBorder.ReleaseMouseCapture();
            Cursor = null;
        }

        /// <summary>
        /// The marquee starts with zero size at the press point, converted to canvas space so later
        /// zoom or pan keeps it fixed to the content.
        /// </summary>
        private void BeginRubberBand(Point viewportPoint)
        {
            maskPressState = DragMode.RubberBandActive;
            rubberOrigin = ViewportToCanvas(viewportPoint);
            rubberEnd = rubberOrigin;
            canvasBorder.CaptureMouse();
            RefreshRubberBandOverlay();
        }

        /// <summary>
        /// Replaces the selection with whatever the scene reports inside the normalized band; an
        /// empty band result clears the selection.
        /// </summary>
        private void CompleteRubberSelection()
        {
            var origin = rubberOrigin;
            var end = rubberEnd;
            EndRubberBand();
            var band = CanvasGeometry.Normalize(origin.X, origin.Y, end.X, end.Y);
            SetSelection(Scene.HitTestRect(band));
        }

        private void EndRubberBand()
        {
            maskPressState = DragMode.None;
            canvasBorder.ReleaseMouseCapture();
            HideRubberOverlay();
        }

        /// <summary>
        /// Ends the marquee only when one is active; every other press state is left untouched.
        /// </summary>
        private void CancelRubberBandIfStale()
        {
            if (maskPressState != DragMode.RubberBandActive)
            {
                return;
            }
            EndRubberBand();
        }

        /// <summary>
        /// Resets the press state before touching the session. Both corners go to the session as
        /// dragged, converted through the target's CanvasToImage; only the on-screen preview is
        /// clipped to the target.
        /// </summary>
        private void FinishMaskPress()
        {
            var start = maskDragStart;
            var end = maskDragEnd;
            maskPressState = DragMode.None;
            canvasBorder.ReleaseMouseCapture();
            HideShapeContextBar();

            var session = maskSession;
            if (session == null)
            {
                return;
            }
            var outline = session.Target as ImageObject;
            if (outline == null)
            {
                return;
            }
            session.AddRectangle(outline.CanvasToImage(start.X, start.Y), outline.CanvasToImage(end.X, end.Y));
        }

        /// <summary>
        /// The preview rectangle starts with zero size at the press point and grows in OnMouseMove.
        /// </summary>
        private void BeginMaskDragging(Point viewportPoint)
        {
            if (maskSession == null)
            {
                return;
            }

            maskPressState = DragMode.RectDrag;
            maskDragStart = ViewportToCanvas(viewportPoint);
            maskDragEnd = maskDragStart;
            canvasBorder.CaptureMouse();
            RefreshShapeContextBar();
        }

        private void HideRubberOverlay()
        {
            if (marqueeFill != null)
            {
                marqueeFill.Visibility = Visibility.Collapsed;
            }
            if (marqueeOutline != null)
            {
                marqueeOutline.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The radius is 12 divided by zoom, with zoom at or below 1e-9 treated as 1. Zoom 0.5
        /// gives 24 and zoom 2 gives 6.
        /// </summary>
        private void RefreshBlurEffects()
        {
            if (fadingBlurEffects.Count == 0)
            {
                return;
            }
            var scale = zoom > 1e-9 ? zoom : 1.0;
            var radius = 12.0 / scale;
            for (var i = 0; i < fadingBlurEffects.Count; i += 1)
            {
                if (fadingBlurEffects[i] != null)
                {
                    fadingBlurEffects[i].Radius = radius;
                }
            }
        }

        private static double Clamp(double value, double min, double max)
        {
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

        /// <summary>
        /// Drops deleted objects from the selection before rebuilding, so the rebuilt overlay only
        /// outlines objects still in the scene; listeners are told afterwards.
        /// </summary>
        private void OnSceneChanged(object sender, EventArgs e)
        {
            FilterSelectionToScene();
            RebuildWorld();
            RaiseSceneChanged();
        }

        /// <summary>
        /// A new size changes the visible canvas rectangle, so the signature check in
        /// ApplyTransform may trigger a rebuild.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyTransform();
        }
    }
}
