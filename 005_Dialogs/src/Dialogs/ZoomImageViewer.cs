/*
 * Shows an image inside a clipped border and lets the user zoom with the mouse wheel around the
 * cursor, pan by dragging with the middle button, and reset with a left double-click. The image
 * carries a scale-then-translate transform group. The wheel handler changes Zoom and shifts the
 * translation so the point under the cursor stays put, while panning rewrites the translation from
 * the drag start; both paths end in ClampTranslation, which bounds the offset. ResetZoom returns
 * to scale 1 and offset 0 and runs on load, on a new image source, on a double-click, and on a
 * resize while the fit flag is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dialogs
{
    public sealed class ZoomImageViewer : UserControl
    {
        private readonly Border viewport;
        private readonly Image image;
        private readonly ScaleTransform scaleTransform;
        private readonly TranslateTransform translateTransform;
        private readonly TextBlock zoomLabel;
        /// <summary>
        /// Cursor position in viewport coordinates and the translation at the moment middle-button
        /// panning began; each move is applied relative to both.
        /// </summary>
        private Point panStartMouse;
        private Point panStartOffset;
        private bool isPanning;
        /// <summary>
        /// Chooses the label text and decides whether a resize resets the view or only re-clamps
        /// the offset.
        /// </summary>
        private bool isAtFitZoom = true;
        /// <summary>
        /// Compared against Zoom after each wheel step to set the fit flag; ResetZoom sets it back
        /// to 1.
        /// </summary>
        private double fitZoom = 1d;

        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(
            ResourceStrings.fqv(-1226138359), typeof(ImageSource), typeof(ZoomImageViewer),
            new PropertyMetadata(null, (d, e) => ((ZoomImageViewer)d).OnImageSourceChanged()));

        public static readonly DependencyProperty OverlayBackgroundProperty = DependencyProperty.Register(
            ResourceStrings.fqv(-1226098038), typeof(Brush), typeof(ZoomImageViewer),
            new PropertyMetadata(Brushes.White, (d, e) => ((ZoomImageViewer)d).OnOverlayBackgroundChanged()));

        /// <summary>
        /// Setting Zoom refreshes the label at once; callers that also change isAtFitZoom call
        /// UpdateZoomLabel again afterwards so the text matches the new flag.
        /// </summary>
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
            ResourceStrings.fqv(-1226097998), typeof(double), typeof(ZoomImageViewer),
            new PropertyMetadata(1d, (d, e) => ((ZoomImageViewer)d).UpdateZoomLabel()));

        public ZoomImageViewer()
        {
            scaleTransform = new ScaleTransform(1d, 1d);
            translateTransform = new TranslateTransform(0d, 0d);

            // Scale is added before translate, so an image point p lands at p*Zoom + offset
            // (origin 0,0); the wheel anchor math depends on this order.
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(translateTransform);

            image = new Image
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                RenderTransform = transformGroup,
                RenderTransformOrigin = new Point(0d, 0d),
                IsHitTestVisible = false
            };

            viewport = new Border
            {
                ClipToBounds = true,
                Background = Brushes.White,
                Child = image
            };
            // Marking the tunnelling wheel event handled stops the bubbling MouseWheel, so
            // ancestors do not also scroll.
            viewport.PreviewMouseWheel += OnPreviewMouseWheel;
            viewport.MouseDown += OnMouseDown;
            viewport.MouseUp += OnMouseUp;
            viewport.MouseMove += OnMouseMove;
            viewport.MouseLeave += OnMouseLeave;
            viewport.SizeChanged += OnSizeChanged;

            zoomLabel = new TextBlock
            {
                FontSize = 11d,
                Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
                Background = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)),
                Padding = new Thickness(6d, 2d, 6d, 2d),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0d, 0d, 4d, 4d),
                Text = ResourceStrings.fqv(-1226098023)
            };

            var root = new Grid();
            root.Children.Add(viewport);
            root.Children.Add(zoomLabel);
            Content = root;

            Loaded += OnLoaded;
        }

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        public Brush OverlayBackground
        {
            get { return (Brush)GetValue(OverlayBackgroundProperty); }
            set { SetValue(OverlayBackgroundProperty, value); }
        }

        /// <summary>
        /// The setter is private; Zoom changes only through wheel input and ResetZoom.
        /// </summary>
        public double Zoom
        {
            get { return (double)GetValue(ZoomProperty); }
            private set { SetValue(ZoomProperty, value); }
        }

        /// <summary>
        /// A new source is always shown at scale 1 with no offset.
        /// </summary>
        private void OnImageSourceChanged()
        {
            image.Source = ImageSource;
            isAtFitZoom = true;
            ResetZoom();
        }

        private void OnOverlayBackgroundChanged()
        {
            viewport.Background = OverlayBackground;
        }

        private void UpdateZoomLabel()
        {
            // At fit zoom the fixed resource text is shown; otherwise the format string gets the
            // zoom as a percentage, e.g. 1.3225 becomes 132.25.
            zoomLabel.Text = isAtFitZoom
                ? ResourceStrings.fqv(-1226098023)
                : string.Format(ResourceStrings.fqv(-1226139683), Zoom * 100d);
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Falls back to the viewport size when the image has no layout size yet.
            var width = image.ActualWidth;
            var height = image.ActualHeight;
            if (width <= 0d)
                width = viewport.ActualWidth;
            if (height <= 0d)
                height = viewport.ActualHeight;

            // A cursor outside the image's local bounds falls back to the image centre as the zoom
            // anchor.
            var anchor = e.GetPosition(image);
            if (anchor.X < 0d || anchor.X > width || anchor.Y < 0d || anchor.Y > height)
                anchor = new Point(width / 2d, height / 2d);

            // Each event multiplies or divides by 1.15 whatever the size of Delta, clamped to
            // 0.5..8; at 8, zooming in again gives 8, and the change below 0.001 ends the handler.
            var factor = e.Delta > 0 ? 1.15 : 1d / 1.15;
            var newZoom = Math.Max(0.5, Math.Min(8d, Zoom * factor));
            if (Math.Abs(newZoom - Zoom) < 0.001)
                return;

            var oldZoom = Zoom;
            var oldX = translateTransform.X;
            var oldY = translateTransform.Y;

            Zoom = newZoom;
            scaleTransform.ScaleX = Zoom;
            scaleTransform.ScaleY = Zoom;

            // Keeps the anchor fixed on screen: new offset = old + anchor*(old zoom - new zoom).
            // E.g. anchor X 100, zoom 1 to 1.15, offset 0 becomes -15, and 100*1.15 - 15 = 100.
            translateTransform.X = oldX + anchor.X * (oldZoom - newZoom);
            translateTransform.Y = oldY + anchor.Y * (oldZoom - newZoom);

            // The 0.01 tolerance absorbs rounding when equal in and out steps of 1.15 return near
            // the fit level.
            isAtFitZoom = Math.Abs(Zoom - fitZoom) < 0.01;
            UpdateZoomLabel();
            ClampTranslation();
            e.Handled = true;
        }

        /// <summary>
        /// Also ends any pan in progress, releasing capture and the application-wide cursor
        /// override, so a reset during a drag leaves no stuck state.
        /// </summary>
        public void ResetZoom()
        {
            isPanning = false;
            viewport.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            fitZoom = 1d;
            Zoom = 1d;
            scaleTransform.ScaleX = 1d;
            scaleTransform.ScaleY = 1d;
            translateTransform.X = 0d;
            translateTransform.Y = 0d;
            isAtFitZoom = true;
            UpdateZoomLabel();
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left double-click resets and a middle press starts a pan; other buttons are left
            // unhandled.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                ResetZoom();
                e.Handled = true;
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                isPanning = true;
                panStartMouse = e.GetPosition(viewport);
                panStartOffset = new Point(translateTransform.X, translateTransform.Y);
                // Capture keeps move and up events arriving at the viewport; Mouse.OverrideCursor
                // is global, so each path that ends a pan clears it.
                viewport.CaptureMouse();
                Mouse.OverrideCursor = Cursors.ScrollAll;
                e.Handled = true;
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only a middle-button release ends a pan.
            if (e.ChangedButton != MouseButton.Middle)
                return;

            isPanning = false;
            viewport.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            e.Handled = true;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!isPanning)
                return;

            var position = e.GetPosition(viewport);
            // The offset is the start offset plus the total drag distance, not a per-move
            // increment, so clamping on one move does not skew later ones.
            translateTransform.X = panStartOffset.X + (position.X - panStartMouse.X);
            translateTransform.Y = panStartOffset.Y + (position.Y - panStartMouse.Y);
            ClampTranslation();
        }

        /// <summary>
        /// Leaving the viewport during a pan ends it the same way a middle release does.
        /// </summary>
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (!isPanning)
                return;

            isPanning = false;
            viewport.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
        }

        private void ClampTranslation()
        {
            // Without a source the offset is not clamped.
            if (image.Source == null) return;

            var width = image.ActualWidth;
            var height = image.ActualHeight;
            if (double.IsNaN(width) || width <= 0d)
                width = viewport.ActualWidth;
            if (double.IsNaN(height) || height <= 0d)
                height = viewport.ActualHeight;

            var scaledWidth = width * Zoom;
            var scaledHeight = height * Zoom;
            var viewportWidth = viewport.ActualWidth;
            var viewportHeight = viewport.ActualHeight;
            // Each axis is bounded by 1.5 times the larger of scaled image and viewport, e.g.
            // image 400 wide at zoom 2 in a 600 viewport gives max(800,600)*1.5 = 1200, so X stays
            // in -1200..1200.
            var limitX = Math.Max(scaledWidth, viewportWidth) * 1.5;
            var limitY = Math.Max(scaledHeight, viewportHeight) * 1.5;

            translateTransform.X = Math.Max(-limitX, Math.Min(limitX, translateTransform.X));
            translateTransform.Y = Math.Max(-limitY, Math.Min(limitY, translateTransform.Y));
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // At fit the view restarts from scale 1; otherwise the current offset is re-clamped
            // against the new size.
            if (isAtFitZoom)
                ResetZoom();
            else
                ClampTranslation();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Starts from the same state ResetZoom produces.
            ResetZoom();
        }
    }
}
