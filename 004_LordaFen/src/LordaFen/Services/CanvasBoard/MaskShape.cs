/*
 * One step of a mask selection: its kind (pen polyline or rectangle), whether it adds or
 * subtracts, its brush width, and its points in image pixels. Factory methods create empty pens or
 * two-corner rectangles; MaskSession fills pen points after clipping. GetBounds feeds
 * MaskGeometry, which uses it to build rectangle geometry and limit coverage sampling, and Offset
 * moves every point by the same amount.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 【Edit 画板蒙版 · 选区笔画】。
    /// <para>
    /// 画板选区是一串带顺序的「笔画」，每笔既可能是「加」选，
    /// 也可能是「减」选（橡皮擦，把已涂区域擦掉）。
    /// 坐标统一为「图片原始像素」，左上角为原点，x 向右、y 向下。
    /// </para>
    /// </summary>
    public sealed class MaskShape
    {
        /// <summary>
        /// New shapes start as additive with an empty point list; Kind stays at the enum's default
        /// until set.
        /// </summary>
        public MaskShape()
        {
            Points = new List<MaskPoint>();
            Op = MaskShapeOp.Add;
        }

        [JsonProperty("kind")]
        public MaskShapeKind Kind { get; set; }

        [JsonProperty("op")]
        public MaskShapeOp Op { get; set; }

        /// <summary>画笔 / 橡皮擦笔宽（图片像素）。
        /// 钢笔描边时折线几何会被扩宽为这个粗细的描边路径。</summary>
        [JsonProperty("brushWidth")]
        public double BrushWidth { get; set; }

        /// <summary>笔画点集。
        /// 钢笔（Pen）：折线上的各点。
        /// 矩形（Rectangle）：两个对角端点。</summary>
        [JsonProperty("points")]
        public List<MaskPoint> Points { get; set; }

        /// <summary>新建一条钢笔笔画。</summary>
        public static MaskShape CreatePen(double brushWidth)
        {
            // The pen starts with no points; the caller appends them, as MaskSession.AddStroke
            // does.
            return new MaskShape
            {
                Kind = MaskShapeKind.Pen,
                BrushWidth = brushWidth
            };
        }

        /// <summary>新建一个矩形选区。</summary>
        public static MaskShape CreateRectangle(MaskPoint a, MaskPoint b)
        {
            // Rectangles keep BrushWidth 0, which GetBounds and Contains never read for this kind.
            MaskShape shape = new MaskShape { Kind = MaskShapeKind.Rectangle };
            shape.Points.Add(a);
            shape.Points.Add(b);
            return shape;
        }

        /// <summary>按增量平移整条笔画（图片像素坐标系下的偏移量）。</summary>
        public void Offset(double dx, double dy)
        {
            if (Points == null)
            {
                return;
            }
            for (int i = 0; i < Points.Count; i++)
            {
                // MaskPoint is a struct, so the element is replaced with a new value instead of
                // being changed in place.
                Points[i] = new MaskPoint(Points[i].X + dx, Points[i].Y + dy);
            }
        }

        /// <summary>取该笔画的外接矩形（图片像素坐标系，左上为原点）。
        /// 对折线按笔宽外扩一半，避免描边越出外接矩形。</summary>
        public MaskRect GetBounds()
        {
            if (Points == null || Points.Count == 0)
            {
                return default(MaskRect);
            }
            // Extreme sentinels are replaced by the first point, since at least one point exists
            // here.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            if (Kind == MaskShapeKind.Rectangle)
            {
                foreach (MaskPoint pt in Points)
                {
                    if (pt.X < minX) { minX = pt.X; }
                    if (pt.Y < minY) { minY = pt.Y; }
                    if (pt.X > maxX) { maxX = pt.X; }
                    if (pt.Y > maxY) { maxY = pt.Y; }
                }
            }
            else
            {
                // Pen points (10,10) and (30,20) with width 8 give X 6, Y 6, Width 28, Height 18.
                double half = BrushWidth / 2.0;
                foreach (MaskPoint pt in Points)
                {
                    if (pt.X - half < minX) { minX = pt.X - half; }
                    if (pt.Y - half < minY) { minY = pt.Y - half; }
                    if (pt.X + half > maxX) { maxX = pt.X + half; }
                    if (pt.Y + half > maxY) { maxY = pt.Y + half; }
                }
            }

            // A rectangle built from coincident corners has zero size here and counts as empty.
            return new MaskRect
            {
                X = minX,
                Y = minY,
                Width = maxX - minX,
                Height = maxY - minY
            };
        }
    }
}
