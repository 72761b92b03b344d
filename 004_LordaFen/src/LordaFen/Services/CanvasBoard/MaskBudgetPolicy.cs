/*
 * Checks whether a painted grayscale mask would make the cutout area too large. Check scans the
 * mask for painted pixels, rejects an almost empty mask, counts connected regions, pads the
 * painted bounds with CropBox, and compares the padded crop with the 2048-side and 1,560,000-pixel
 * limits. The overrun argument chooses whether exceeding those limits rejects or only hints.
 * Decide wraps Check and turns its severity into a proceed, hint or reject action.
 */
using System;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 抠图蒙版预算检查 —— 纯数据类。
    /// </summary>
    public static class MaskBudgetPolicy
    {
        /// <summary>灰度阈值：≥此值视为已涂。</summary>
        public const byte PaintedThreshold = 128;

        /// <summary>超大建议文案（无门禁，仅提示）。</summary>
        public const string OverrunHintMessage =
            "蒙版范围较大，抠图结果会被缩小 —— 紧贴目标涂能拿到更高的分辨率。";

        /// <summary>
        /// 在已涂像素 bbox Crop 阶段外扩比例。
        /// bbox 长边 <c>D</c> 上下左右各空 <c>0.25×D</c>。
        /// </summary>
        public const double LocalCropPad = 0.25;

        /// <summary>最少已涂像素数，也是计入连通域的最小像素数（更小的视为噪点）。</summary>
        public const int MinRegionPixels = 16;

        /// <summary>
        /// 落笔 / 拉笔完成后判定是否放行。
        ///
        /// 蒙版不限制渲染时直接放行；否则把 <see cref="Check"/> 的判定映射为拦截 / 提示 / 放行。
        /// </summary>
        public static MaskGateResult Decide(bool maskDoesNotLimitRender, MaskOverrunHandling overrun,
                                            int imageWidth, int imageHeight, byte[] gray8)
        {
            var result = new MaskGateResult { Action = MaskGateAction.Proceed };
            // Returning here means the mask is not scanned at all when it does not limit
            // rendering.
            if (maskDoesNotLimitRender) return result;

            var report = Check(imageWidth, imageHeight, gray8, overrun);
            // Reject is tested first. A near-empty mask is rejected even when the caller asked for
            // hints, because Check sets that severity regardless of overrun.
            if (report.Rejected)
            {
                result.Action = MaskGateAction.Reject;
                result.Message = report.Message;
                return result;
            }

            if (report.IsHint)
            {
                result.Action = MaskGateAction.Hint;
                result.Message = report.Message;
            }

            // Without a reject or a hint, the result keeps Proceed and a null message.
            return result;
        }

        /// <summary>
        /// 检查一张灰度蒙版（<c>gray8</c> 布局 = 图像像素，<c>Gray8</c> 每像素一 byte，≥ 128 视为已涂）
        /// 是否会把抠图范围撑超。
        /// </summary>
        public static MaskBudgetReport Check(int imageWidth, int imageHeight, byte[] gray8,
                                             MaskOverrunHandling overrun = MaskOverrunHandling.Reject)
        {
            var report = new MaskBudgetReport();
            // Bad sizes, a null mask, or a mask shorter than width times height return the
            // untouched report before any indexing. The long product avoids int overflow on large
            // images.
            if (imageWidth <= 0 || imageHeight <= 0 || gray8 == null ||
                gray8.LongLength < (long)imageWidth * imageHeight)
                return report;

            // 1) 已涂像素的 bbox
            int minX = imageWidth, minY = imageHeight, maxX = -1, maxY = -1;
            long painted = 0;
            // Minimums start past the far edge and maximums at -1, so the first painted pixel sets
            // all four. The index i walks the buffer in step with x and y, so gray8 is read as
            // rows with index y*width+x.
            for (int y = 0, i = 0; y < imageHeight; y++)
            {
                for (int x = 0; x < imageWidth; x++, i++)
                {
                    if (gray8[i] < PaintedThreshold) continue;

                    painted++;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }

            report.PaintedPixels = painted;
            // Fewer than 16 painted pixels is treated as empty and rejected whatever the overrun
            // setting, with the bounds and crop left at zero.
            if (painted < MinRegionPixels)
            {
                report.Severity = MaskBudgetSeverity.Reject;
                report.Message = "蒙版几乎为空 —— 涂过的范围太小，抠图会弄错目标。";
                return report;
            }

            report.BoundsX0 = minX;
            report.BoundsY0 = minY;
            // Right and bottom bounds are exclusive, so a single painted column at x 5 gives X0 5
            // and X1 6.
            report.BoundsX1 = maxX + 1;
            report.BoundsY1 = maxY + 1;
            report.Regions = CountRegions(gray8, imageWidth, imageHeight, MinRegionPixels);

            int cropX0, cropY0, cropX1, cropY1;
            CropBox(imageWidth, imageHeight, report.BoundsX0, report.BoundsY0,
                    report.BoundsX1, report.BoundsY1,
                    out cropX0, out cropY0, out cropX1, out cropY1);
            report.CropX0 = cropX0;
            report.CropY0 = cropY0;
            report.CropX1 = cropX1;
            report.CropY1 = cropY1;

            int cropWidth = report.CropWidth;
            int cropHeight = report.CropHeight;
            long cropArea = (long)cropWidth * cropHeight;

            // These literals match the ImageSizePlan limits. For example, a 1300 by 1300 crop has
            // sides within 2048 but an area of 1,690,000, so it counts as an overrun.
            if (Math.Max(cropWidth, cropHeight) <= 2048 && cropArea <= 1560000)
                return report;

            // 超过端点上限：由调用方决定硬拦或软提示
            if (overrun == MaskOverrunHandling.Hint)
            {
                report.Severity = MaskBudgetSeverity.Hint;
                // This text is the same as OverrunHintMessage.
                report.Message = "蒙版范围较大，抠图结果会被缩小 —— 紧贴目标涂能拿到更高的分辨率。";
            }
            else
            {
                report.Severity = MaskBudgetSeverity.Reject;
                // The rejection text depends on the region count from CountRegions.
                report.Message = BuildOverrunMessage(report);
            }

            return report;
        }

        /// <summary>
        /// 按外扩率从已涂 bbox 得到 Crop 实际区域（pad=<see cref="LocalCropPad"/>×max(BW,BH)）。
        /// </summary>
        public static void CropBox(int imageWidth, int imageHeight,
                                   int boundsX0, int boundsY0, int boundsX1, int boundsY1,
                                   out int cropX0, out int cropY0, out int cropX1, out int cropY1)
        {
            // The pad is a quarter of the longer painted side, floored, then applied to all four
            // sides and clamped to the image. For example, bounds x 100..300 and y 50..150 in a
            // 1000 by 1000 image give a pad of 50 and a crop of x 50..350, y 0..200.
            int dim = (int)Math.Floor(Math.Max(boundsX1 - boundsX0, boundsY1 - boundsY0) * LocalCropPad);
            cropX0 = Math.Max(0, boundsX0 - dim);
            cropY0 = Math.Max(0, boundsY0 - dim);
            cropX1 = Math.Min(imageWidth, boundsX1 + dim);
            cropY1 = Math.Min(imageHeight, boundsY1 + dim);
        }

        private static string BuildOverrunMessage(MaskBudgetReport r)
        {
            // Two or more regions of at least 16 pixels each select the disconnected-mask text;
            // smaller specks do not count.
            if (r.Regions >= 2)
                return "局部操作范围过大，且蒙版不连通 —— 抠图结果可能被系统缩小。请处理局部连通小范围。";

            return "局部操作范围过大，抠图结果会被缩小 —— 请紧贴目标区域涂抹。";
        }

        /// <summary>非递归泛洪的 8 邻域连通域计数，仅统计 ≥ minSize 的区域（过滤噪点）。</summary>
        private static int CountRegions(byte[] gray8, int w, int h, int minSize)
        {
            // Indexing up to w*h stays in range because Check already confirmed that gray8 holds
            // at least that many bytes.
            var visited = new byte[w * h];
            // 栈存像素下标
            var stack = new int[1024];
            int regions = 0;

            for (int start = 0; start < w * h; start++)
            {
                // Each unvisited painted pixel seeds a new flood, and pixels reached by earlier
                // floods are skipped, so each region is counted once.
                if (gray8[start] < PaintedThreshold || visited[start] != 0) continue;

                int top = 0;
                int size = 0;
                stack[top++] = start;
                // Pixels are marked visited when pushed, not when popped, so no pixel enters the
                // stack twice.
                visited[start] = 1;

                while (top > 0)
                {
                    // 出栈
                    int idx = stack[--top];
                    size++;
                    int x = idx % w, y = idx / w;

                    // 8 邻域
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= h) continue;
                        // The loops also reach the centre pixel at dx and dy of zero, but it is
                        // already visited and is skipped.
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= w) continue;
                            int ni = ny * w + nx;
                            if (gray8[ni] < PaintedThreshold || visited[ni] != 0) continue;

                            visited[ni] = 1;
                            // The stack doubles when full, so large regions are handled without
                            // recursion.
                            if (top == stack.Length)
                                Array.Resize(ref stack, stack.Length * 2);
                            stack[top++] = ni;
                        }
                    }
                }

                // Regions below minSize are still flooded and marked so their pixels are not
                // examined again, but they are not counted.
                if (size >= minSize)
                    regions++;
            }

            return regions;
        }
    }
}
