/*
 * Holds the state of one mask editing session: a MaskDocument of strokes, the current tool and
 * brush width, and the operation and target it belongs to. Raw strokes are clipped to the image
 * through MaskGeometry, and each piece is stored as a pen shape whose Op follows the tool;
 * rectangles always add. Tool and width changes, forwarded document changes and termination all
 * raise the one Changed event. After Cancel or Complete, IsActive is false, AddStroke,
 * AddRectangle, Undo and Redo do nothing, and neither Cancel nor Complete runs a second time.
 */
using System;
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>【Edit 画板蒙版 · 会话编排】。
    /// <para>职责：在「打开蒙版画板 → 绘制选区 → 完成/撤销」过程中，
    /// 统一管理：活动蒙版文档（历史栈 + 笔画集，含橡皮减法）、画笔大小、
    /// 绑定的操作项与目标对象。</para>
    /// <para>坐标以「图片原始像素」为基准，画布范围由传入的图片宽/高决定。</para>
    /// </summary>
    public sealed class MaskSession
    {
        /// <summary>
        /// Owned by the session; its Changed event is forwarded from the constructor.
        /// </summary>
        private readonly MaskDocument _document = new MaskDocument();
        private CanvasTool _tool = CanvasTool.Pen;
        /// <summary>
        /// The default of 24 lies inside the 2..200 range the setter enforces.
        /// </summary>
        private double _brushWidth = 24;

        public MaskSession(OperationSpec spec, CanvasObject target, double imageWidth, double imageHeight)
        {
            Spec = spec;
            Target = target;
            // Non-positive sizes become 1 so the canvas always has an interior; ClipPolylineToRect
            // would return nothing for a zero size.
            ImageWidth = imageWidth > 0 ? imageWidth : 1;
            ImageHeight = imageHeight > 0 ? imageHeight : 1;
            IsActive = true;

            // 文档变化统一向上层广播，便于画板窗口刷新选区视觉。
            _document.Changed += (sender, args) => OnChanged();
        }

        /// <summary>任一状态变化（文档变化 / 工具 / 笔宽 / 终结）时触发。</summary>
        public event EventHandler Changed;

        /// <summary>当前绑定的操作项。</summary>
        public OperationSpec Spec { get; private set; }

        /// <summary>当前绑定的目标对象。</summary>
        public CanvasObject Target { get; private set; }

        /// <summary>底层蒙版文档（笔画集 + 撤销/重做栈）。</summary>
        public MaskDocument Document => _document;

        /// <summary>图片原始像素宽。</summary>
        public double ImageWidth { get; private set; }

        /// <summary>图片原始像素高。</summary>
        public double ImageHeight { get; private set; }

        /// <summary>会话是否仍在进行（完成或取消后为 false）。</summary>
        public bool IsActive { get; private set; }

        /// <summary>当前活动工具（画笔 / 橡皮擦）。</summary>
        public CanvasTool Tool
        {
            get { return _tool; }
            set
            {
                // Clear is never stored as the active tool; the request is ignored without raising
                // Changed.
                if (value == CanvasTool.Clear)
                {
                    return;
                }
                if (_tool == value)
                {
                    return;
                }
                _tool = value;
                OnChanged();
            }
        }

        /// <summary>画笔/橡皮擦笔宽（图片像素，限制在 2~200）。</summary>
        public double BrushWidth
        {
            get { return _brushWidth; }
            set
            {
                double clamped = value;
                if (clamped < 2)
                {
                    clamped = 2;
                }
                if (clamped > 200)
                {
                    clamped = 200;
                }
                // The clamped value is compared, so setting 500 while already at 200 raises no
                // event.
                if (Math.Abs(_brushWidth - clamped) < 1e-9)
                {
                    return;
                }
                _brushWidth = clamped;
                OnChanged();
            }
        }

        /// <summary>是否已绘制过任意笔画。</summary>
        public bool HasMask => _document.IsEmpty == false;

        /// <summary>估算当前选区的蒙版覆盖比例（取值 0~1）。</summary>
        public double GetCoverageRatio(int sampleStep)
        {
            // Sizes are truncated to whole pixels for the sampling grid; a width of 99.7 samples
            // as 99.
            return MaskGeometry.GetCoverageRatio(_document.Shapes, (int)ImageWidth, (int)ImageHeight, sampleStep);
        }

        /// <summary>添加一条绘制轨迹（钢笔或橡皮）。
        /// <para>先按画布边界裁剪折线（见 <see cref="MaskGeometry.ClipPolylineToRect"/>），
        /// 越出画布形成的每一段（退出 / 重入）分别成笔。</para></summary>
        /// <returns>成功添加的笔画数。</returns>
        public int AddStroke(IReadOnlyList<MaskPoint> raw)
        {
            if (!IsActive || raw == null || raw.Count == 0)
            {
                return 0;
            }

            // Only the eraser subtracts; every other stored tool draws additively.
            MaskShapeOp op = _tool == CanvasTool.Eraser ? MaskShapeOp.Subtract : MaskShapeOp.Add;

            // 剪到画布矩形，越界段拆成独立子折线，每段各自成笔。
            List<List<MaskPoint>> segments = MaskGeometry.ClipPolylineToRect(raw, ImageWidth, ImageHeight);
            if (segments.Count == 0)
            {
                return 0;
            }

            var shapes = new List<MaskShape>(segments.Count);
            for (int s = 0; s < segments.Count; s++)
            {
                // Each piece captures the brush width at the moment it is added; later width
                // changes leave stored strokes unchanged.
                MaskShape shape = MaskShape.CreatePen(_brushWidth);
                shape.Op = op;
                shape.Points.AddRange(segments[s]);
                shapes.Add(shape);
            }
            // All pieces of one drag go to the document in a single call.
            _document.AddMany(shapes);
            return shapes.Count;
        }

        /// <summary>添加一个矩形「加选」（图片像素坐标，任意两个对角点）。</summary>
        public bool AddRectangle(MaskPoint a, MaskPoint b)
        {
            if (!IsActive)
            {
                return false;
            }
            // Corners are normalised and then clamped to the image, so any drag direction and any
            // overshoot give a valid in-image rectangle.
            double minX = Math.Min(a.X, b.X);
            double maxX = Math.Max(a.X, b.X);
            double minY = Math.Min(a.Y, b.Y);
            double maxY = Math.Max(a.Y, b.Y);
            if (minX < 0)
            {
                minX = 0;
            }
            if (minY < 0)
            {
                minY = 0;
            }
            if (maxX > ImageWidth)
            {
                maxX = ImageWidth;
            }
            if (maxY > ImageHeight)
            {
                maxY = ImageHeight;
            }
            // Dragging from (10,10) to (11,50) is only 1 pixel wide and is rejected with false.
            if (maxX - minX < 2 || maxY - minY < 2)
            {
                // 极小矩形（误触）直接丢弃，避免制造无意义笔画。
                return false;
            }
            MaskShape shape = MaskShape.CreateRectangle(new MaskPoint(minX, minY), new MaskPoint(maxX, maxY));
            shape.Op = MaskShapeOp.Add;
            _document.Add(shape);
            return true;
        }

        /// <summary>撤销最近一次绘制。</summary>
        public bool Undo()
        {
            // The short-circuit leaves the document untouched after the session ends.
            return IsActive && _document.Undo();
        }

        /// <summary>重做最近一次撤销。</summary>
        public bool Redo()
        {
            return IsActive && _document.Redo();
        }

        /// <summary>取消本次蒙版：清空笔画并结束会话。</summary>
        public void Cancel()
        {
            if (!IsActive)
            {
                return;
            }
            // Strokes are cleared first and the history dropped after, so the session ends with no
            // strokes and no history.
            _document.Clear();
            _document.DiscardHistory();
            Terminate();
        }

        /// <summary>完成本次蒙版：保留当前笔画，丢弃历史并结束会话。</summary>
        public void Complete()
        {
            if (!IsActive)
            {
                return;
            }
            // Unlike Cancel, the strokes are kept; only the history is dropped.
            _document.DiscardHistory();
            Terminate();
        }

        /// <summary>
        /// IsActive is set before the event fires, so listeners already see the finished state.
        /// </summary>
        private void Terminate()
        {
            IsActive = false;
            OnChanged();
        }

        private void OnChanged()
        {
            // The handler is copied to a local before the null check and the call.
            EventHandler h = Changed;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }
    }
}
