/*
 * Converts mask strokes, given in image pixel coordinates, into frozen WPF geometries, and answers
 * questions about them without rendering anything. ToGeometry builds the raw shape.
 * ToFilledGeometry widens pen polylines into area outlines, and ToCombinedGeometry folds an
 * ordered stroke list into one region with Union and Exclude. ClipPolylineToRect trims incoming
 * strokes to the canvas with a Liang-Barsky helper and splits them where they leave and re-enter.
 * GetCoverageRatio samples a grid through Contains, a distance test that matches the widened
 * stroke without building geometry. The only shared state is a lazily created brush used for
 * widening.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 【Edit 画板蒙版 · 选区转 WPF 几何】。
    /// <para>
    /// 职责：把画板上的蒙版笔画（<see cref="MaskShape"/>，图片像素坐标系，左上为原点）
    /// 转成 WPF <see cref="Geometry"/>，并提供命中测试、折线裁剪与覆盖比例估算。
    /// </para>
    /// </summary>
    public static class MaskGeometry
    {
        /// <summary>
        /// Brush handed to the widening pen; only the pen's thickness, caps and join shape the
        /// widened outline, so this brush stays unset and is created once, frozen, and reused.
        /// </summary>
        private static Brush _transparentHitBrush;

        /// <summary>把单条蒙版形状转成 WPF 几何：矩形为矩形几何，
        /// 单点钢笔为以笔宽为直径的圆点，多点钢笔为不带填充的折线几何。</summary>
        public static Geometry ToGeometry(MaskShape shape)
        {
            // Every empty case returns Geometry.Empty itself, which ToFilledGeometry and
            // ToCombinedGeometry detect by reference comparison.
            if (shape == null || shape.Points == null || shape.Points.Count == 0)
            {
                return Geometry.Empty;
            }

            if (shape.Kind == MaskShapeKind.Rectangle)
            {
                // Bounds are the min/max of both corners, so corner order is irrelevant; zero
                // width or height yields an empty rectangle and no geometry.
                MaskRect r = shape.GetBounds();
                if (r.IsEmpty)
                {
                    return Geometry.Empty;
                }
                return new RectangleGeometry(new Rect(r.X, r.Y, r.Width, r.Height));
            }

            // 钢笔：单点退化为圆点；多点构建折线几何
            if (shape.Points.Count == 1)
            {
                MaskPoint only = shape.Points[0];
                // Width zero or negative falls back to 1, the same fallback as CreateStrokePen and
                // Contains; width 24 gives a dot of radius 12.
                double ar = (shape.BrushWidth > 0 ? shape.BrushWidth : 1) / 2.0;
                EllipseGeometry dot = new EllipseGeometry(new Point(only.X, only.Y), ar, ar);
                dot.Freeze();
                return dot;
            }

            StreamGeometry sg = new StreamGeometry();
            using (StreamGeometryContext ctx = sg.Open())
            {
                // The figure is open and unfilled, so it has no area of its own; it only covers
                // pixels once stroked with a pen or widened.
                ctx.BeginFigure(new Point(shape.Points[0].X, shape.Points[0].Y), false, false);
                for (int i = 1; i < shape.Points.Count; i++)
                {
                    ctx.LineTo(new Point(shape.Points[i].X, shape.Points[i].Y), true, false);
                }
            }
            sg.Freeze();
            return sg;
        }

        /// <summary>
        /// Fill means the geometry from ToGeometry is painted as an area; Stroke means it must be
        /// drawn with the pen from CreateStrokePen.
        /// </summary>
        public enum MaskRenderStyle
        {
            Fill,
            Stroke
        }

        /// <summary>
        /// Stroke is chosen exactly where ToGeometry returns an unfilled polyline: a pen shape with
        /// two or more points; null, rectangles and single dots are Fill.
        /// </summary>
        public static MaskRenderStyle GetRenderStyle(MaskShape shape)
        {
            if (shape == null)
            {
                return MaskRenderStyle.Fill;
            }
            if (shape.Kind == MaskShapeKind.Rectangle)
            {
                return MaskRenderStyle.Fill;
            }
            if (shape.Points == null || shape.Points.Count < 2)
            {
                return MaskRenderStyle.Fill;
            }
            return MaskRenderStyle.Stroke;
        }

        public static Pen CreateStrokePen(MaskShape shape, Brush brush)
        {
            // Same width fallback as ToGeometry and Contains, so stroke thickness, dot diameter
            // and hit-test diameter agree.
            double thickness = shape != null && shape.BrushWidth > 0 ? shape.BrushWidth : 1;
            // Round caps and joins make the outline the set of points within half the thickness of
            // the polyline, which is the region Contains tests.
            Pen pen = new Pen(brush, thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            pen.Freeze();
            return pen;
        }

        /// <summary>把单条蒙版转换为「可填充」的几何：
        /// 钢笔的折线几何（Stroke 类型，不带填充面）会按笔宽扩宽成等效的填充路径；
        /// 矩形与单点圆点保持原填充几何。扩宽失败时返回空几何。</summary>
        public static Geometry ToFilledGeometry(MaskShape shape)
        {
            Geometry raw = ToGeometry(shape);
            if (raw == null || raw == Geometry.Empty)
            {
                return Geometry.Empty;
            }
            // Rectangles and single dots already enclose area, so only Stroke polylines need
            // widening.
            if (GetRenderStyle(shape) != MaskRenderStyle.Stroke)
            {
                return raw;
            }
            try
            {
                if (_transparentHitBrush == null)
                {
                    SolidColorBrush brush = new SolidColorBrush();
                    brush.Freeze();
                    _transparentHitBrush = brush;
                }
                // A line from (0,0) to (100,0) with width 24 becomes a capsule reaching x -12..112
                // and y -12..12.
                return raw.GetWidenedPathGeometry(CreateStrokePen(shape, _transparentHitBrush));
            }
            catch
            {
                // A failed widening drops only this stroke; ToCombinedGeometry then skips it like
                // any empty shape.
                return Geometry.Empty;
            }
        }

        /// <summary>把笔画列表按顺序合并为一条复合几何。
        /// 取首个非空且非减选的几何作为初始选区；随后：加选 Union，减选 Exclude。
        /// 钢笔会先转成可填充几何，再参与 Combine。</summary>
        public static Geometry ToCombinedGeometry(IReadOnlyList<MaskShape> shapes)
        {
            if (shapes == null || shapes.Count == 0)
            {
                return Geometry.Empty;
            }

            // Stays null until the first usable additive stroke; until then there is nothing to
            // union into or exclude from.
            Geometry combined = null;
            for (int i = 0; i < shapes.Count; i++)
            {
                MaskShape shape = shapes[i];
                Geometry each = ToFilledGeometry(shape); // 已扩宽的钢笔路径 / 矩形
                // Empty or failed strokes are skipped before their Op is looked at, so they
                // neither start nor change the selection.
                if (each == null || each == Geometry.Empty)
                {
                    continue;
                }
                // For [Subtract, Add, Subtract], the first stroke is ignored, the Add starts the
                // region, and the last stroke is excluded from it.
                if (combined == null)
                {
                    // 首笔若是减选则忽略，避免空选区
                    if (shape.Op != MaskShapeOp.Subtract)
                    {
                        combined = each;
                    }
                    continue;
                }
                try
                {
                    // Order matters: Exclude removes only what earlier strokes added, and a later
                    // Add can cover an earlier erased area again.
                    combined = Geometry.Combine(combined, each,
                        shape.Op == MaskShapeOp.Subtract ? GeometryCombineMode.Exclude : GeometryCombineMode.Union,
                        null);
                }
                catch
                {
                    // 维持已组合结果
                }
            }
            // Every stroke was empty or a leading subtraction, so there is no selection.
            if (combined == null)
            {
                return Geometry.Empty;
            }
            try
            {
                // Freezing makes the result read-only and usable from other threads; if it cannot
                // be frozen, it is returned unfrozen.
                if (combined.CanFreeze)
                {
                    combined.Freeze();
                }
            }
            catch
            {
                // ignore
            }
            return combined;
        }

        /// <summary>把折线裁剪到画布矩形内，并在笔画走出画布边界处（退出 / 重入）拆开，
        /// 返回的每段子折线里所有点都在 [0,width]×[0,height] 内。
        /// <para>实现：Liang-Barsky 线段裁剪（含完全在外时删除的情形）+ 拆段合并。</para>
        /// </summary>
        public static List<List<MaskPoint>> ClipPolylineToRect(IReadOnlyList<MaskPoint> points, double width, double height)
        {
            var segments = new List<List<MaskPoint>>();
            if (points == null || points.Count == 0)
            {
                return segments;
            }
            // A canvas without positive width and height has no interior, so nothing survives
            // clipping.
            if (width <= 0 || height <= 0)
            {
                return segments;
            }

            // A lone point is kept only if it lies inside the closed rectangle; points on the edge
            // count as inside.
            if (points.Count == 1)
            {
                MaskPoint only = points[0];
                if (IsInside(only.X, only.Y, width, height))
                {
                    segments.Add(new List<MaskPoint> { only });
                }
                return segments;
            }

            // The run being built; it is null between runs, so the next surviving segment opens a
            // new one.
            List<MaskPoint> current = null;
            for (int i = 1; i < points.Count; i++)
            {
                // Locals are used because ClipSegment overwrites its ref arguments with the
                // clipped endpoints.
                double x1 = points[i - 1].X, y1 = points[i - 1].Y;
                double x2 = points[i].X, y2 = points[i].Y;

                if (!ClipSegment(ref x1, ref y1, ref x2, ref y2, width, height))
                {
                    // 这一整段完全在画布外，先收尾已有段，跳过本段。
                    FlushSegment(segments, ref current);
                    continue;
                }

                if (current == null)
                {
                    current = new List<MaskPoint>();
                    current.Add(new MaskPoint(x1, y1));
                }
                else
                {
                    // 当前段末尾与本段进入点未对齐（说明上一段被裁掉了）→ 断开重开
                    MaskPoint tail = current[current.Count - 1];
                    // With canvas 100x100 and points (50,50),(150,50),(50,60), the first segment
                    // ends at (100,50) and the second enters at (100,55), so two runs result.
                    // Adjacent inside segments rebuild the shared endpoint as x1 + 1*dx, which may
                    // differ by rounding, hence the tolerance.
                    if (Math.Abs(tail.X - x1) > 1e-6 || Math.Abs(tail.Y - y1) > 1e-6)
                    {
                        FlushSegment(segments, ref current);
                        current = new List<MaskPoint>();
                        current.Add(new MaskPoint(x1, y1));
                    }
                }

                current.Add(new MaskPoint(x2, y2));
            }

            // The last open run is not flushed inside the loop, so it is added here.
            FlushSegment(segments, ref current);
            return segments;
        }

        /// <summary>
        /// Moves the finished run into the result and clears the reference, so later points cannot
        /// be appended to it.
        /// </summary>
        private static void FlushSegment(List<List<MaskPoint>> segments, ref List<MaskPoint> current)
        {
            if (current == null)
            {
                return;
            }
            segments.Add(current);
            current = null;
        }

        private static bool IsInside(double x, double y, double w, double h)
        {
            return x >= 0 && x <= w && y >= 0 && y <= h;
        }

        /// <summary>Liang-Barsky 裁剪：把线段的两端投到矩形内（含边界）。完全在外返回 false。</summary>
        private static bool ClipSegment(ref double x1, ref double y1, ref double x2, ref double y2,
            double w, double h)
        {
            // The segment is P(t) = P1 + t*(P2 - P1) for t in [0,1]; the p/q pairs stand for the
            // left, right, top and bottom edges, and a point lies inside edge k when p[k]*t <=
            // q[k].
            double dx = x2 - x1;
            double dy = y2 - y1;
            double t0 = 0;
            double t1 = 1;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { x1, w - x1, y1, h - y1 };

            for (int i = 0; i < 4; i++)
            {
                // A zero p means the segment runs parallel to that edge, and a negative q then
                // puts all of it outside.
                if (Math.Abs(p[i]) < 1e-12)
                {
                    // 平行于该边界外侧
                    if (q[i] < 0)
                    {
                        return false;
                    }
                    continue;
                }
                // The t at which the segment crosses this edge's line.
                double tt = q[i] / p[i];
                // Negative p is an entering edge and can only raise t0; positive p is a leaving
                // edge and can only lower t1; once t0 would exceed t1, the segment misses the
                // rectangle.
                if (p[i] < 0)
                {
                    if (tt > t1)
                    {
                        return false;
                    }
                    if (tt > t0)
                    {
                        t0 = tt;
                    }
                }
                else
                {
                    if (tt < t0)
                    {
                        return false;
                    }
                    if (tt < t1)
                    {
                        t1 = tt;
                    }
                }
            }

            // (50,50)-(150,50) on a 100x100 canvas gives t0 = 0 and t1 = 0.5, so the result is
            // (50,50)-(100,50). Both ends are computed from the original x1,y1 before either is
            // overwritten.
            double nx1 = x1 + t0 * dx;
            double ny1 = y1 + t0 * dy;
            double nx2 = x1 + t1 * dx;
            double ny2 = y1 + t1 * dy;
            x1 = nx1;
            y1 = ny1;
            x2 = nx2;
            y2 = ny2;
            return true;
        }

        /// <summary>估算当前选区的蒙版覆盖比例（取值 0~1，按图片面积）。
        /// <para>实现：按 <paramref name="sampleStep"/> 像素步长在每条笔画的外接矩形内做栅格采样，
        /// 用 <see cref="Contains"/> 判定命中，按笔画顺序加选置位、减选清除，统计最终被覆盖的采样点占比。</para>
        /// </summary>
        /// <param name="shapes">蒙版笔画集合。</param>
        /// <param name="imageWidth">图片原始像素宽。</param>
        /// <param name="imageHeight">图片原始像素高。</param>
        /// <param name="sampleStep">采样步长（像素，默认 4）；越小越精确但采样点越多。</param>
        /// <returns>0~1 的覆盖比例；无选区或尺寸无效时返回 0。</returns>
        public static double GetCoverageRatio(IReadOnlyList<MaskShape> shapes, int imageWidth, int imageHeight, int sampleStep = 4)
        {
            if (shapes == null || shapes.Count == 0 || imageWidth <= 0 || imageHeight <= 0)
            {
                return 0;
            }
            if (sampleStep < 1)
            {
                sampleStep = 1;
            }

            // Ceiling division: width 10 with step 4 gives 3 columns, sampling x = 0, 4, 8.
            int cols = (imageWidth + sampleStep - 1) / sampleStep;
            int rows = (imageHeight + sampleStep - 1) / sampleStep;
            long sampled = (long)cols * (long)rows;
            if (sampled <= 0)
            {
                return 0;
            }

            // One flag per sample point; every flag starts uncovered, and strokes set or clear
            // them in list order.
            bool[] coverage = new bool[cols * rows];
            foreach (MaskShape shape in shapes)
            {
                if (shape == null || shape.Points == null || shape.Points.Count == 0)
                {
                    continue;
                }

                // Bounds limit the scan to the stroke's area; for pens they already include half
                // the brush width.
                MaskRect bounds = shape.GetBounds();
                if (bounds.IsEmpty)
                {
                    continue;
                }

                // Floor and Ceiling widen the range to whole sample columns, and the result is
                // clamped to the grid. With bounds X 10..30 and step 4, columns 2..8 (x 8..32) are
                // scanned, and Contains rejects the samples outside the shape.
                int minCol = ClampIndex((int)Math.Floor(bounds.X / sampleStep), 0, cols - 1);
                int maxCol = ClampIndex((int)Math.Ceiling(bounds.Right / sampleStep), 0, cols - 1);
                int minRow = ClampIndex((int)Math.Floor(bounds.Y / sampleStep), 0, rows - 1);
                int maxRow = ClampIndex((int)Math.Ceiling(bounds.Bottom / sampleStep), 0, rows - 1);

                bool subtract = shape.Op == MaskShapeOp.Subtract;
                for (int row = minRow; row <= maxRow; row++)
                {
                    // Each sample sits at the top-left corner of its cell, (col*step, row*step).
                    double py = row * sampleStep;
                    int offset = row * cols;
                    for (int col = minCol; col <= maxCol; col++)
                    {
                        // An added stroke skips points already covered, and a subtracting
                        // stroke skips points not covered, so the containment test is skipped.
                        if (coverage[offset + col] != subtract)
                        {
                            continue;
                        }
                        // A hit sets the flag for an add and clears it for a subtract, so a later
                        // stroke decides the final state of a sample.
                        if (Contains(shape, col * sampleStep, py))
                        {
                            coverage[offset + col] = !subtract;
                        }
                    }
                }
            }

            long covered = 0;
            for (int i = 0; i < coverage.Length; i++)
            {
                if (coverage[i])
                {
                    covered++;
                }
            }
            // The denominator is the whole grid, not the image pixel count; 4 covered samples out
            // of a 3x3 grid gives about 0.444.
            return covered / (double)sampled;
        }

        /// <summary>判断单点是否落在单条蒙版形状内部：矩形走外接矩形包含；
        /// 钢笔按笔宽为半径做点到折线段的距离判定（等价于扩宽折线的命中）。</summary>
        public static bool Contains(MaskShape shape, double x, double y)
        {
            // Same empty rules as ToGeometry, so nothing is hit where no geometry would be drawn.
            if (shape == null || shape.Points == null || shape.Points.Count == 0)
            {
                return false;
            }

            if (shape.Kind == MaskShapeKind.Rectangle)
            {
                // Edges are inclusive, so a point exactly on Right or Bottom is inside.
                MaskRect rect = shape.GetBounds();
                return !rect.IsEmpty
                    && x >= rect.X && x <= rect.Right
                    && y >= rect.Y && y <= rect.Bottom;
            }

            // Squared radius lets the distance checks avoid square roots; the width fallback
            // matches CreateStrokePen.
            double radius = (shape.BrushWidth > 0 ? shape.BrushWidth : 1) / 2.0;
            double radiusSquared = radius * radius;

            if (shape.Points.Count == 1)
            {
                MaskPoint only = shape.Points[0];
                double ox = x - only.X;
                double oy = y - only.Y;
                return ox * ox + oy * oy <= radiusSquared;
            }

            // Inside means within the radius of any segment, which is the round-capped widened
            // stroke; the loop returns at the first hit.
            for (int i = 1; i < shape.Points.Count; i++)
            {
                double dist = DistanceToSegmentSquared(x, y, shape.Points[i - 1], shape.Points[i]);
                if (dist <= radiusSquared)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Projects P onto line AB, clamps the projection to the segment, and returns the squared
        /// distance to that closest point.
        /// </summary>
        private static double DistanceToSegmentSquared(double px, double py, MaskPoint a, MaskPoint b)
        {
            double abx = b.X - a.X;
            double aby = b.Y - a.Y;
            double apx = px - a.X;
            double apy = py - a.Y;
            double lengthSquared = abx * abx + aby * aby;
            // A repeated point makes a zero-length segment, with no direction to project onto, so
            // the distance to A is used.
            if (lengthSquared <= 1e-9)
            {
                double dx0 = px - a.X;
                double dy0 = py - a.Y;
                return dx0 * dx0 + dy0 * dy0;
            }
            // For a = (0,0), b = (10,0) and p = (15,3), t = 1.5 is clamped to 1, the closest point
            // is (10,0), and the result is 25 + 9 = 34.
            double t = (apx * abx + apy * aby) / lengthSquared;
            if (t < 0)
            {
                t = 0;
            }
            else if (t > 1)
            {
                t = 1;
            }
            double cx = a.X + t * abx;
            double cy = a.Y + t * aby;
            double dx = px - cx;
            double dy = py - cy;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Clamps to the inclusive range [min, max].
        /// </summary>
        private static int ClampIndex(int value, int min, int max)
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
    }
}
