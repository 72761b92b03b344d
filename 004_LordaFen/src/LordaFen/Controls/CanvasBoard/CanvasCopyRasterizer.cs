/*
 * Builds one bitmap from a list of clip items by drawing each item's image file at its rounded
 * offset and display size, so the items keep their relative layout. Render gets the layout from
 * PlanRects, takes the canvas extent from the rectangles' right and bottom edges, asks PlanScale
 * for a shrink factor, loads each file through LoadBitmap and draws it into a DrawingVisual that
 * is then rendered to a RenderTargetBitmap. Files that fail to load go into the caller's missing
 * list, and a null result means nothing was produced. FlattenOntoOpaque is a separate step that
 * puts a bitmap, such as Render's output, onto the shared frozen white brush.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LordaFen.Common;
using LordaFen.Services.CanvasBoard;
using SilverUtil.Logging;

namespace LordaFen.Controls.CanvasBoard
{
    /// <summary>
    /// 画板元素复制：把元素按相对位置栅格化为一张位图，以便粘贴到外部程序。
    /// 输入是 <see cref="CanvasClipItem"/> 列表。
    /// </summary>
    public static class CanvasCopyRasterizer
    {
        /// <summary>长边像素上限：避免超大画布拷贝吃光显存 / 内存。</summary>
        public const int MaxDimension = 16384;

        /// <summary>面积上限（像素数）。</summary>
        public const long MaxPixels = 16000000L;

        /// <summary>压平到不透明背景用的白色画刷，冻结以便跨线程取用。</summary>
        private static readonly Brush OpaqueWhiteBrush = CreateOpaqueWhiteBrush();

        /// <summary>
        /// 按元素偏移与显示尺寸计算各元素在输出位图中的整数矩形。
        /// </summary>
        /// <param name="items">待栅格化的项集合。</param>
        /// <returns>与 items 同序的整数矩形：起点 = round(OffsetX/Y)，尺寸 = max(1, round(DisplayWidth/Height))。</returns>
        public static IReadOnlyList<Int32Rect> PlanRects(IReadOnlyList<CanvasClipItem> items)
        {
            // 按输入顺序映射每个元素的输出矩形，方便与源位图逐一对应绘制。
            var result = new List<Int32Rect>();
            // A null list gives an empty list rather than an exception.
            if (items == null)
            {
                return result;
            }

            foreach (var item in items)
            {
                // 起点取偏移的四舍五入整数。
                var x = (int)Math.Round(item.OffsetX);
                // Math.Round uses round-half-to-even by default, so an offset of 2.5 becomes 2 and
                // 3.5 becomes 4.
                var y = (int)Math.Round(item.OffsetY);
                // 尺寸取显示宽高的整数化，至少 1，避免零尺寸矩形破坏后续绘制与缩放计算。
                var width = Math.Max(1, (int)Math.Round(item.DisplayWidth));
                // A display height of 0.4 rounds to 0, and Math.Max lifts it to 1.
                var height = Math.Max(1, (int)Math.Round(item.DisplayHeight));
                result.Add(new Int32Rect(x, y, width, height));
            }

            return result;
        }

        /// <summary>按像素数与单方向尺寸上限计算缩小比例；等比缩放保证不拉伸，比例不大于 1。</summary>
        public static double PlanScale(int width, int height)
        {
            // A non-positive size means no scaling.
            if (width <= 0 || height <= 0)
            {
                return 1d;
            }

            var scale = 1d;
            var pixels = (double)width * height;
            if (pixels > MaxPixels)
            {
                // The square root shrinks both axes by the same factor so the area lands on the
                // cap: 8000×4000 is 32,000,000 pixels, giving sqrt(0.5) ≈ 0.7071 and about
                // 5657×2828.
                scale = Math.Min(scale, Math.Sqrt(MaxPixels / pixels));
            }

            if (width > MaxDimension)
            {
                // 20000×100 is only 2,000,000 pixels, under the area cap, but the width cap gives
                // 16384 / 20000 = 0.8192.
                scale = Math.Min(scale, MaxDimension / (double)width);
            }

            if (height > MaxDimension)
            {
                scale = Math.Min(scale, MaxDimension / (double)height);
            }

            // Each check can only lower the value, so the result meets every limit at once.
            return scale;
        }

        /// <summary>
        /// 按 <see cref="PlanRects"/> 把全部项目绘制到一张位图上返回；缺失文件记入
        /// <paramref name="missing"/>，返回 null 表示被跳过（画布为空、全部缺失或渲染失败）。
        /// </summary>
        public static BitmapSource Render(
            IReadOnlyList<CanvasClipItem> items,
            IList<string> missing,
            out double scale)
        {
            scale = 1d;
            if (items == null || items.Count == 0)
            {
                return null;
            }

            // 输出画布尺寸取所有矩形的右下边界，至少 1×1。
            var rects = PlanRects(items);
            // The extent is measured from the origin (0,0), not from the smallest offset.
            var width = 1;
            var height = 1;
            for (var i = 0; i < rects.Count; i++)
            {
                var rect = rects[i];
                if (rect.X + rect.Width > width)
                {
                    width = rect.X + rect.Width;
                }

                if (rect.Y + rect.Height > height)
                {
                    height = rect.Y + rect.Height;
                }
            }

            // The factor is worked out here but applied only after all drawing is done, to the
            // whole visual.
            scale = PlanScale(width, height);

            var painted = 0;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                for (var i = 0; i < items.Count; i++)
                {
                    // Indexing by i keeps each loaded image paired with its rectangle from
                    // PlanRects.
                    var source = LoadBitmap(items[i].SourcePath);
                    if (source == null)
                    {
                        if (missing != null)
                        {
                            // The path is recorded as given, including a null or empty path.
                            missing.Add(items[i].SourcePath);
                        }

                        continue;
                    }

                    var rect = rects[i];
                    dc.DrawImage(source, new Rect(rect.X, rect.Y, rect.Width, rect.Height));
                    painted++;
                }
            }

            if (painted == 0)
            {
                return null;
            }

            // 超限时用 Transform 整体缩小，visual 内的矩形保持原始 1:1 布局。
            if (scale < 1d)
            {
                // The transform scales about the origin, so the layout shrinks toward the top-left
                // and fits the output size computed below.
                visual.Transform = new ScaleTransform(scale, scale);
            }

            // With the example above, 8000 × 0.7071 = 5656.8 rounds to 5657.
            var outputWidth = Math.Max(1, (int)Math.Round(width * scale));
            var outputHeight = Math.Max(1, (int)Math.Round(height * scale));
            try
            {
                // At 96 DPI one device-independent unit is one pixel, and Pbgra32 keeps the gaps
                // between items transparent.
                var target = new RenderTargetBitmap(outputWidth, outputHeight, 96d, 96d, PixelFormats.Pbgra32);
                target.Render(visual);
                return target;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CanvasCopyRasterizer", "位图渲染失败，回退原生 1:1：" + outputWidth + "x" + outputHeight + "：" + ex.Message);
                // On failure the out scale goes back to 1 and the caller gets null.
                scale = 1d;
                return null;
            }
        }

        /// <summary>
        /// 把一张位图压平到不透明白底，宽高不变，结果冻结供剪贴板线程取用。
        /// </summary>
        /// <param name="source">栅格化结果（可含透明）。</param>
        /// <returns>不透明结果；source 为 null 或渲染失败时返回 null。</returns>
        public static BitmapSource FlattenOntoOpaque(BitmapSource source)
        {
            if (source == null)
            {
                return null;
            }

            // Both sides are kept at least 1 for RenderTargetBitmap.
            var width = Math.Max(1, source.PixelWidth);
            var height = Math.Max(1, source.PixelHeight);
            try
            {
                var drawing = new DrawingVisual();
                using (var dc = drawing.RenderOpen())
                {
                    // White is painted first and the image over it, so transparent pixels come out
                    // white.
                    dc.DrawRectangle(OpaqueWhiteBrush, null, new Rect(0, 0, width, height));
                    dc.DrawImage(source, new Rect(0, 0, width, height));
                }

                var target = new RenderTargetBitmap(
                    width, height, 96d, 96d, PixelFormats.Pbgra32);
                target.Render(drawing);
                // Freezing lets another thread read the result.
                target.Freeze();
                return target;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CanvasCopyRasterizer", "压平白底失败（回退原 Alpha）：" + ex.Message);
                return null;
            }
        }

        private static Brush CreateOpaqueWhiteBrush()
        {
            var brush = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
            brush.Freeze();
            return brush;
        }

        /// <summary>加载本地位图；已删除或损坏文件返回 null，由调用方跳过并记入缺失列表。</summary>
        private static BitmapSource LoadBitmap(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return null;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file at EndInit, so the file is not held open afterward;
                // IgnoreImageCache makes each call read from disk instead of reusing a cached
                // copy.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // A relative path makes the Uri constructor throw; the catch below turns that,
                // like a missing or corrupt file, into null.
                image.UriSource = new Uri(filePath, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }
}
