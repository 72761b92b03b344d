/*
 * Removes a solid-colour background from a BGRA pixel buffer in place, writing only alpha. Cut
 * estimates the background colour as the per-channel median of a border strip and flood-fills from
 * the four image edges over pixels within the similarity distance of that colour. It then zeroes
 * alpha on that mask. The same mask can be extended by clearing enclosed background-coloured
 * blobs, and then serves as the base of a band in which alpha is graded by colour distance.
 * StorePlaceholderPolicy separately picks a placeholder message for the store product area from
 * login and load flags.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LordaFen.Bridge;

namespace LordaFen.Services
{
    /// <summary>
    /// 抠纯色背景：按边框像素的中位色估计背景色，从边缘 flood fill（由颜色容差控制）。
    /// </summary>
    public static class SolidBackgroundCutout
    {
        /// <summary>
        /// Per-call counts. HolePixels stays 0 unless eatEmptyHoles is set, and FeatheredPixels
        /// stays 0 when blend is at or below 0.0001.
        /// </summary>
        public struct CutResult
        {
            public int BackgroundPixels;
            public int FeatheredPixels;
            public int HolePixels;
        }

        /// <summary>默认羽化带半径。</summary>
        public const int DefaultFeatherBandRadius = 3;

        /// <summary>原地修改 <paramref name="bgra"/> 的 alpha。返回抠除统计。</summary>
        public static CutResult Cut(byte[] bgra, int width, int height, double similarity, double blend,
            int featherBandRadius = DefaultFeatherBandRadius, bool eatEmptyHoles = false)
        {
            // The buffer holds 4 bytes per pixel in B, G, R, A order, row-major with no row
            // padding; bytes past width*height*4 are ignored.
            if (bgra == null) throw new ArgumentNullException(nameof(bgra));
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (bgra.Length < width * height * 4) throw new ArgumentException("数据长度不足", nameof(bgra));

            // The estimate and the mask both come from the untouched colour channels. Only alpha
            // is written afterwards, so removed pixels keep their colour bytes.
            EstimateBg(bgra, width, height, out var bgB, out var bgG, out var bgR);
            var mask = FloodFillBg(bgra, width, height, bgB, bgG, bgR, similarity);

            var result = new CutResult();

            // 主背景 flood fill 抠除
            for (var i = 0; i < mask.Length; i++)
            {
                if (!mask[i]) continue;
                bgra[i * 4 + 3] = 0;
                result.BackgroundPixels += 1;
            }

            // 可选：清除被前景包围、与背景同色的内部空腔
            if (eatEmptyHoles)
            {
                // Hole removal must run before feathering because it adds the cleared blobs to
                // mask in place, so the feather band then also forms around those holes.
                result.HolePixels = EatInteriorBgLeftovers(bgra, width, height, mask, bgB, bgG, bgR, similarity);
            }

            // The threshold keeps FeatherContour from dividing by zero or by a tiny blend; with
            // blend 0 the edges stay hard.
            if (blend > 0.0001)
            {
                result.FeatheredPixels = FeatherContour(bgra, width, height, mask,
                    bgB, bgG, bgR, similarity, blend, featherBandRadius);
            }
            return result;
        }

        // 采四边边框像素（宽度为 min(w,h)*0.02，至少 2 px）各通道的中位数
        private static void EstimateBg(byte[] a, int w, int h, out double b, out double g, out double r)
        {
            // Example: a 500×300 image gives 300 × 0.02 = 6, a 6-pixel frame; 100×100 gives 2, the
            // floor. If the image is thinner than two borders, every pixel is sampled.
            int border = Math.Max(2, (int)(Math.Min(w, h) * 0.02));
            var hb = new int[256]; var hg = new int[256]; var hr = new int[256];
            long total = 0;
            for (int yy = 0; yy < h; yy++)
            {
                bool isEdgeRow = (yy < border) || (yy >= h - border);
                for (int xx = 0; xx < w; xx++)
                {
                    // For inner rows, setting xx to w - border - 1 lets the loop increment land on
                    // the first right-border column, so only the left and right strips are
                    // sampled.
                    if (!isEdgeRow && xx >= border && xx < w - border) { xx = w - border - 1; continue; }
                    int p = (yy * w + xx) * 4;
                    hb[a[p]]++; hg[a[p + 1]]++; hr[a[p + 2]]++;
                    total++;
                }
            }
            b = Mode(hb, total);
            g = Mode(hg, total);
            r = Mode(hr, total);
        }

        /// <summary>
        /// Returns the lowest value whose cumulative count exceeds half the samples, which is the
        /// per-channel median. Example: with 10 samples half is 5, so the value where the running
        /// count first reaches 6 is chosen.
        /// </summary>
        private static int Mode(int[] h, long total)
        {
            int m = 255; long acc = 0;
            long half = total / 2;
            for (int v = 0; v < 256; v++)
            {
                acc += h[v];
                if (acc > half) { m = v; break; }
            }
            return m;
        }

        /// <summary>
        /// Euclidean RGB distance scaled to 0..1. Pure black against pure white gives 1, and a
        /// 51-level change in one channel alone gives 51 / 441.7 ≈ 0.115. Alpha is ignored.
        /// </summary>
        private static double Diff(byte[] a, int p, double bb, double bg, double br)
        {
            double db = a[p] - bb, dg = a[p + 1] - bg, dr = a[p + 2] - br;
            return Math.Sqrt((dr * dr + dg * dg + db * db) / (255.0 * 255.0 * 3.0));
        }

        // 从四边开始 flood fill（与背景色距离不超过 sim 视为背景）
        private static bool[] FloodFillBg(byte[] a, int w, int h, double bb, double bg, double br, double sim)
        {
            // Scanline fill over 4-connected pixels, with the stack holding pixel indices rather
            // than byte offsets. A similarity of 0 accepts only the exact background colour, and 1
            // or more accepts every pixel.
            var mask = new bool[w * h];
            var visited = new Stack<int>();
            double thr = sim;

            // 四条边上的背景色像素入栈
            for (int xx = 0; xx < w; xx++)
            {
                // Corner pixels are pushed twice, once here and once in the left/right loop; the
                // mask check after popping discards the repeats.
                if (Diff(a, xx * 4, bb, bg, br) <= thr) visited.Push(xx);
                int pb = ((h - 1) * w + xx);
                if (Diff(a, pb * 4, bb, bg, br) <= thr) visited.Push(pb);
            }
            for (int yy = 0; yy < h; yy++)
            {
                int pl = yy * w * 4;
                if (Diff(a, pl, bb, bg, br) <= thr) visited.Push(yy * w);
                int pr = yy * w * 4 + (w - 1) * 4;
                if (Diff(a, pr, bb, bg, br) <= thr) visited.Push(yy * w + w - 1);
            }

            // 扫描线填充
            while (visited.Count > 0)
            {
                int idx = visited.Pop();
                // Seeds can be stale, because another span may have marked the pixel after it was
                // pushed.
                if (mask[idx]) continue;
                if (Diff(a, idx * 4, bb, bg, br) > thr) continue;

                // 水平延伸：沿当前行向左右扩展
                int y = idx / w, x = idx - y * w;
                int left = x;
                while (left > 0 && !mask[y * w + left - 1]
                    && Diff(a, (y * w + left - 1) * 4, bb, bg, br) <= thr) left--;
                int right = x;
                while (right < w - 1 && !mask[y * w + right + 1]
                    && Diff(a, (y * w + right + 1) * 4, bb, bg, br) <= thr) right++;

                // 标"确定背景"并向上下两行连通
                for (int cx = left; cx <= right; cx++) mask[y * w + cx] = true;
                // For each neighbouring row, only one seed is pushed per run of unmasked
                // background pixels under the span, which keeps the stack small; a new run starts
                // after any non-matching pixel.
                for (int s = -1; s <= 1; s += 2)
                {
                    int ny = y + s;
                    if (ny < 0 || ny >= h) continue;
                    int rb = ny * w;
                    bool running = false;
                    for (int cx = left; cx <= right; cx++)
                    {
                        bool em = !mask[rb + cx]
                            && Diff(a, (rb + cx) * 4, bb, bg, br) <= thr;
                        if (em && !running) { visited.Push(rb + cx); running = true; }
                        else if (!em) running = false;
                    }
                }
            }

            return mask;
        }

        /// <summary>
        /// 对背景 mask 做 N 次 4 邻膨胀。
        /// </summary>
        private static bool[] DilateMaskAlpha(bool[] mask, int w, int h, int iterations)
        {
            // Returns the same array, not a copy, when no iterations are requested; FeatherContour
            // always asks for at least one.
            if (iterations <= 0) return mask;
            var src = mask;
            for (int it = 0; it < iterations; it++)
            {
                // Reading from src while writing to next makes each iteration grow the mask by
                // exactly one pixel, so after N iterations the band covers pixels within Manhattan
                // distance N of the mask.
                var next = new bool[src.Length];
                Array.Copy(src, next, src.Length);
                for (int y = 0; y < h; y++)
                {
                    int rowBase = y * w;
                    for (int x = 0; x < w; x++)
                    {
                        int idx = rowBase + x;
                        if (src[idx]) continue;
                        bool nbrMasked =
                            (x > 0 && src[idx - 1]) ||
                            (x < w - 1 && src[idx + 1]) ||
                            (y > 0 && src[idx - w]) ||
                            (y < h - 1 && src[idx + w]);
                        if (nbrMasked) next[idx] = true;
                    }
                }
                src = next;
            }
            return src;
        }

        /// <summary>
        /// 羽化：在背景 mask 外扩 radius 像素的带内，按与背景色的距离超出容差的程度
        /// 设置渐变 alpha。返回羽化像素数。
        /// </summary>
        private static int FeatherContour(byte[] a, int w, int h, bool[] mask,
            double bgB, double bgG, double bgR, double sim, double blend, int radius)
        {
            var band = DilateMaskAlpha(mask, w, h, radius <= 0 ? 1 : radius);
            int feathered = 0;
            for (int i = 0; i < band.Length; i++)
            {
                // Only pixels added by the dilation are graded; mask pixels already at alpha 0 are
                // skipped.
                if (!band[i] || mask[i]) continue;
                double d = Diff(a, i * 4, bgB, bgG, bgR);
                // Band pixels whose colour is still within the similarity distance keep their
                // current alpha.
                if (d <= sim) continue;
                // Alpha ramps linearly from 0 at distance sim to 255 at sim + blend. Example: sim
                // 0.1, blend 0.2 and d 0.2 give 0.5 and alpha 128, while d 0.35 clamps to 255.
                // Whatever alpha the pixel had is overwritten.
                double al = (d - sim) / blend;
                if (al > 1.0) al = 1.0;
                a[i * 4 + 3] = (byte)(al * 255.0 + 0.5);
                feathered += 1;
            }
            return feathered;
        }

        /// <summary>
        /// 清除未被主 flood fill 覆盖、颜色接近背景且不少于 32 像素的连通团（内部封闭空腔）；
        /// 自身包围较多非本团像素的连通团保留。返回清除的像素数。
        /// </summary>
        private static int EatInteriorBgLeftovers(byte[] a, int w, int h, bool[] mask,
            double bgB, double bgG, double bgR, double sim)
        {
            double thr = sim;
            // Background-coloured pixels that the edge fill never reached because foreground cuts
            // them off from the borders.
            var unmaskedBg = new bool[w * h];
            for (int i = 0; i < w * h; i++)
            {
                if (mask[i]) continue;
                if (Diff(a, i * 4, bgB, bgG, bgR) <= thr)
                {
                    unmaskedBg[i] = true;
                }
            }

            var visited = new bool[w * h];
            var q = new Stack<int>();
            var q2 = new List<int>();
            bool[] labels = null;
            bool[] neighborVisited = null;
            int count = 0;
            int cxMin, cxMax, cyMin, cyMax;
            // Each unvisited candidate starts a 4-connected component, collected in q2 together
            // with its bounding box. Visited is set at push time, so no pixel enters the stack
            // twice.
            for (int i = 0; i < w * h; i++)
            {
                if (!unmaskedBg[i] || visited[i]) continue;

                q2.Clear();
                cxMin = w; cxMax = -1; cyMin = h; cyMax = -1;
                q.Push(i);
                visited[i] = true;
                while (q.Count > 0)
                {
                    int idx = q.Pop();
                    q2.Add(idx);
                    int yy = idx / w, xx = idx - yy * w;
                    if (xx < cxMin) cxMin = xx;
                    if (xx > cxMax) cxMax = xx;
                    if (yy < cyMin) cyMin = yy;
                    if (yy > cyMax) cyMax = yy;
                    if (xx > 0) { int n = idx - 1; if (unmaskedBg[n] && !visited[n]) { visited[n] = true; q.Push(n); } }
                    if (xx < w - 1) { int n = idx + 1; if (unmaskedBg[n] && !visited[n]) { visited[n] = true; q.Push(n); } }
                    if (yy > 0) { int n = idx - w; if (unmaskedBg[n] && !visited[n]) { visited[n] = true; q.Push(n); } }
                    if (yy < h - 1) { int n = idx + w; if (unmaskedBg[n] && !visited[n]) { visited[n] = true; q.Push(n); } }
                }

                // Components under 32 pixels are kept opaque.
                if (q2.Count < 32) continue;
                // A component that itself encloses more than 2% of its size in other pixels is
                // kept. labels and neighborVisited are scratch buffers reused across components
                // and only ever grown.
                if (HasBackgroundNeighbor(w, q2, cxMin, cyMin, cxMax, cyMax, ref labels, ref neighborVisited))
                {
                    continue;
                }

                for (int j = 0; j < q2.Count; j++)
                {
                    // Marking mask here also widens the base that the later feather band is
                    // dilated from.
                    mask[q2[j]] = true;
                    a[q2[j] * 4 + 3] = 0;
                    count += 1;
                }
            }
            return count;
        }

        /// <summary>
        /// 在连通团外接矩形（外扩 1 像素）内从边框做 4 邻 flood fill，统计被连通团包围、
        /// 从外部不可达的像素；其数量超过连通团像素数的 2% 时返回 true。
        /// </summary>
        private static bool HasBackgroundNeighbor(int w, List<int> region,
            int cxMin, int cyMin, int cxMax, int cyMax,
            ref bool[] labels, ref bool[] neighborVisited)
        {
            // The canvas is the bounding box padded by one pixel on every side, so the outer frame
            // is never part of the region and a fill from it can pass around the whole component.
            int pw = cxMax - cxMin + 3;
            int ph = cyMax - cyMin + 3;
            int canvasLen = pw * ph;
            if (labels == null || labels.Length < canvasLen)
            {
                labels = new bool[canvasLen];
                neighborVisited = new bool[canvasLen];
            }
            Array.Clear(labels, 0, canvasLen);
            Array.Clear(neighborVisited, 0, canvasLen);

            for (int i = 0; i < region.Count; i++)
            {
                int idx = region[i];
                int yy = idx / w;
                int xx = idx - yy * w;
                labels[(yy - cyMin + 1) * pw + (xx - cxMin + 1)] = true;
            }

            var neighborQueue = new Stack<int>();
            for (int px = 0; px < pw; px++)
            {
                if (!neighborVisited[px])
                {
                    neighborVisited[px] = true;
                    neighborQueue.Push(px);
                }
                int bottom = (ph - 1) * pw + px;
                if (!neighborVisited[bottom])
                {
                    neighborVisited[bottom] = true;
                    neighborQueue.Push(bottom);
                }
            }
            for (int py = 0; py < ph; py++)
            {
                int left = py * pw;
                if (!neighborVisited[left])
                {
                    neighborVisited[left] = true;
                    neighborQueue.Push(left);
                }
                int right = py * pw + pw - 1;
                if (!neighborVisited[right])
                {
                    neighborVisited[right] = true;
                    neighborQueue.Push(right);
                }
            }

            while (neighborQueue.Count > 0)
            {
                int idx = neighborQueue.Pop();
                int xx = idx % pw;
                int yy = idx / pw;
                if (xx > 0 && !labels[idx - 1] && !neighborVisited[idx - 1])
                {
                    neighborVisited[idx - 1] = true;
                    neighborQueue.Push(idx - 1);
                }
                if (xx < pw - 1 && !labels[idx + 1] && !neighborVisited[idx + 1])
                {
                    neighborVisited[idx + 1] = true;
                    neighborQueue.Push(idx + 1);
                }
                if (yy > 0 && !labels[idx - pw] && !neighborVisited[idx - pw])
                {
                    neighborVisited[idx - pw] = true;
                    neighborQueue.Push(idx - pw);
                }
                if (yy < ph - 1 && !labels[idx + pw] && !neighborVisited[idx + pw])
                {
                    neighborVisited[idx + pw] = true;
                    neighborQueue.Push(idx + pw);
                }
            }

            // Cells that are neither in the region nor reached from the frame are enclosed.
            // Example: a 10×10 one-pixel ring has 36 pixels and surrounds 64; since 64 > 0.72 the
            // result is true and the ring stays. A solid 6×6 blob encloses 0 and is cleared.
            int enclosed = 0;
            for (int i = 0; i < canvasLen; i++)
            {
                if (!labels[i] && !neighborVisited[i]) enclosed += 1;
            }
            return enclosed > region.Count * 0.02;
        }
    }

    /// <summary>
    /// 商城商品区占位文案策略。
    /// </summary>
    public static class StorePlaceholderPolicy
    {
        /// <summary>
        /// 返回商品摘要/商品详情区应展示的占位文案，依据登录状态、商店与选项的加载状态及失败情况决定。
        /// </summary>
        public static string Build(bool isLoggedIn, bool hasStore, bool isLoading, bool storeLoadFailed,
                                   bool loadFailed, bool hasOptions, bool product)
        {
            // Checks run from coarse to fine: login first, then store-level state, then
            // option-level state. At store level loading wins over a failure, but at option level
            // a failure wins over loading, and product picks product wording over store wording.
            if (!isLoggedIn) return "商店商品：登录后查看商店与定制项";
            if (isLoading && !hasStore) return "正在加载商品信息…";
            if (storeLoadFailed && !hasStore) return "商品信息加载失败，请稍后重试。";
            // With no store and neither loading nor a store failure, the login prompt text is
            // reused.
            if (!hasStore) return "商店商品：登录后查看商店与定制项";
            // store 摘要已展示但商品/选项接口异常：提示用户重试，不得当成空商店
            if (loadFailed && !hasOptions) return product ? "商品信息加载失败，请稍后重试。" : "商店信息加载失败，请稍后重试。";
            if (isLoading && !hasOptions) return "正在加载商品信息…";
            if (!hasOptions) return product ? "商品信息补充中…" : "商店佢普…";
            if (!product) return "商店已展示，商品信息加载中\u2026";
            return "商品选项已加载。";
        }
    }
}
