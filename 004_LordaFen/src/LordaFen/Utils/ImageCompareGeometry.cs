using System;

namespace LordaFen.Utils
{
    /// <summary>
    /// The arithmetic of the image compare view: fitting, zoom limits and pivot, the divider
    /// between the two images, decode size and which slot a dropped file goes to.
    /// </summary>
    public static class ImageCompareGeometry
    {
        public const double MinScale = 0.05;
        public const double MaxScale = 32d;

        /// <summary>
        /// The scale that fits the content into the viewport less its margins, times fill (0.94
        /// leaves a small border). Empty content or viewport gives 1.
        /// </summary>
        public static double FitScale(double contentWidth, double contentHeight, double marginX, double marginY, double viewWidth, double viewHeight, double fill)
        {
            double availableWidth = viewWidth - 2 * marginX;
            double availableHeight = viewHeight - 2 * marginY;
            if (contentWidth <= 0 || contentHeight <= 0 || availableWidth <= 0 || availableHeight <= 0)
            {
                return 1d;
            }
            return ClampScale(Math.Min(availableWidth / contentWidth, availableHeight / contentHeight) * fill);
        }

        public static double ClampScale(double scale)
        {
            if (double.IsNaN(scale))
            {
                return 1d;
            }
            return Math.Max(MinScale, Math.Min(MaxScale, scale));
        }

        /// <summary>Offset that centres an item of the given size in the box (negative when larger).</summary>
        public static double CenterOffset(double boxSize, double itemSize)
        {
            return (boxSize - itemSize) / 2d;
        }

        /// <summary>The divider's x for its ratio of the width, kept inside the width.</summary>
        public static double DividerX(double ratio, double width)
        {
            if (width <= 0)
            {
                return 0d;
            }
            return Math.Max(0d, Math.Min(width, ratio * width));
        }

        /// <summary>The ratio of x to the width, kept in 0..1; 0.5 when there is no width.</summary>
        public static double DividerRatio(double x, double width)
        {
            if (width <= 0)
            {
                return 0.5;
            }
            return Math.Max(0d, Math.Min(1d, x / width));
        }

        /// <summary>
        /// Clip widths of the two stacked images: with both, the left shows up to x and the right
        /// from x; a single image shows across the whole width; none shows nothing.
        /// </summary>
        public static void ClipAroundDivider(bool hasLeft, bool hasRight, double x, double width, out double leftWidth, out double rightStart, out double rightWidth)
        {
            if (hasLeft && hasRight)
            {
                leftWidth = x;
                rightStart = x;
                rightWidth = Math.Max(0d, width - x);
                return;
            }
            leftWidth = hasLeft ? width : 0d;
            rightStart = 0d;
            rightWidth = hasRight ? width : 0d;
        }

        /// <summary>
        /// The offset that keeps the content point under the pivot (relative to the viewport
        /// centre) in place when the scale changes.
        /// </summary>
        public static void ZoomTranslation(double oldScale, double newScale, double pivotX, double pivotY, double offsetX, double offsetY, out double translateX, out double translateY)
        {
            double ratio = oldScale > 0 ? newScale / oldScale : 1d;
            translateX = pivotX - (pivotX - offsetX) * ratio;
            translateY = pivotY - (pivotY - offsetY) * ratio;
        }

        /// <summary>The box both images are shown in: the larger width and the larger height.</summary>
        public static void ContentBox(int leftWidth, int leftHeight, int rightWidth, int rightHeight, out double contentWidth, out double contentHeight)
        {
            contentWidth = Math.Max(Math.Max(leftWidth, rightWidth), 0);
            contentHeight = Math.Max(Math.Max(leftHeight, rightHeight), 0);
        }

        /// <summary>The image's size scaled to fit the box with its aspect ratio; 0 x 0 when
        /// either is empty.</summary>
        public static void FitIntoBox(int pixelWidth, int pixelHeight, double boxWidth, double boxHeight, out double width, out double height)
        {
            width = 0d;
            height = 0d;
            if (pixelWidth <= 0 || pixelHeight <= 0 || boxWidth <= 0 || boxHeight <= 0)
            {
                return;
            }
            double scale = Math.Min(boxWidth / pixelWidth, boxHeight / pixelHeight);
            width = pixelWidth * scale;
            height = pixelHeight * scale;
        }

        /// <summary>
        /// Decode scale (at most 1) that keeps the long side within maxEdge and the pixel count
        /// within maxPixels; 1 when the size is unknown.
        /// </summary>
        public static double DecodeScale(int pixelWidth, int pixelHeight, int maxEdge, long maxPixels)
        {
            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                return 1d;
            }
            double byEdge = (double)maxEdge / Math.Max(pixelWidth, pixelHeight);
            double byPixels = Math.Sqrt((double)maxPixels / ((double)pixelWidth * pixelHeight));
            return Math.Min(1d, Math.Min(byEdge, byPixels));
        }

        /// <summary>
        /// Slots for dropped files, in order: two or more files fill left then right; a single
        /// file goes to the empty side when one side is empty, else to the side it was dropped on.
        /// </summary>
        public static int[] AssignDropSlots(bool hasLeft, bool hasRight, int fileCount, bool droppedOnLeft)
        {
            if (fileCount <= 0)
            {
                return new int[0];
            }
            if (fileCount >= 2)
            {
                return new[] { 0, 1 };
            }
            if (!hasLeft)
            {
                return new[] { hasRight || droppedOnLeft ? 0 : 1 };
            }
            if (!hasRight)
            {
                return new[] { 1 };
            }
            return new[] { droppedOnLeft ? 0 : 1 };
        }
    }
}
