/*
 * Holds the ordered list of mask shapes and routes every edit through a command object on a
 * CommandStack, so each edit can be undone and redone. Public edits validate their input and drop
 * no-op requests before calling Run. Run hands the command and the live list to the history and
 * then raises Changed. Undo and Redo raise Changed only when the stack actually moved, Shapes
 * exposes the live list read-only, and GetBounds unions the bounds of all shapes.
 */
using System;
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 蒙版形状表 —— 单一事实源（source of truth）。
    ///
    /// 本地渲染与抠图导出都从这里取形状。
    ///
    /// 每次变更触发 <see cref="Changed"/>，供抠图策略器判定蒙版是否已变化、须重建抠图底图。
    /// </summary>
    public sealed class MaskDocument
    {
        private readonly List<MaskShape> shapes = new List<MaskShape>();
        private readonly CommandStack<List<MaskShape>> history = new CommandStack<List<MaskShape>>();

        /// <summary>内容或顺位变化后触发（正好是"需重建抠图底图"的节拍）。</summary>
        public event EventHandler Changed;

        public IReadOnlyList<MaskShape> Shapes { get { return shapes; } }
        public int Count { get { return shapes.Count; } }
        public bool IsEmpty { get { return shapes.Count == 0; } }

        public bool CanUndo { get { return history.CanUndo; } }
        public bool CanRedo { get { return history.CanRedo; } }

        // ── 编辑 ───────────────────────────────────

        public void Add(MaskShape shape)
        {
            // A null shape or a shape with no points is silently ignored, with no history entry
            // and no Changed.
            if (!IsValid(shape)) return;
            Run(new AddShapeCommand(shape));
        }

        /// <summary>一次性加入一批（画布单位）。</summary>
        public void AddMany(IList<MaskShape> shapes)
        {
            if (shapes == null) return;

            var valid = new List<MaskShape>();
            for (int i = 0; i < shapes.Count; i++)
                if (IsValid(shapes[i])) valid.Add(shapes[i]);

            if (valid.Count == 0) return;

            // A single valid shape is recorded as an ordinary add, the same as Add. Two or more
            // share one AddManyCommand, so a single undo removes the whole batch.
            if (valid.Count == 1)
            {
                Run(new AddShapeCommand(valid[0]));
                return;
            }

            Run(new AddManyCommand(valid));
        }

        /// <summary>删除单个形状。不在集合内时无动作（防止误判 Changed）。</summary>
        public bool Delete(MaskShape shape)
        {
            if (shape == null) return false;

            // IndexOf finds the position recorded for undo. A shape not in the list returns false
            // with no history entry and no Changed.
            int index = shapes.IndexOf(shape);
            if (index < 0) return false;

            Run(new RemoveShapeCommand(index, shape));
            return true;
        }

        /// <summary>
        /// 整体平移一笔。dx/dy 单位：画布单位（原图像素）。
        /// 不在集合内或零位移时无动作、不触发 Changed。
        /// </summary>
        public bool Move(MaskShape shape, double dx, double dy)
        {
            if (shape == null || shapes.IndexOf(shape) < 0) return false;
            // A movement under 1e-9 on both axes counts as zero.
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return false;

            Run(new MoveCommand(shape, dx, dy));
            return true;
        }

        public void Clear()
        {
            if (shapes.Count == 0) return;
            // A copy of the list is passed so the snapshot stays intact after the live list is
            // cleared.
            Run(new ClearCommand(new List<MaskShape>(shapes)));
        }

        // ── 撤销 / 重做 ─────────────────────────────

        public bool Undo()
        {
            // A failed undo, such as one with an empty history, returns false without raising
            // Changed.
            if (!history.Undo(shapes)) return false;
            Raise();
            return true;
        }

        public bool Redo()
        {
            if (!history.Redo(shapes)) return false;
            Raise();
            return true;
        }

        /// <summary>
        /// 丢弃撤销 / 重做历史。
        /// </summary>
        public void DiscardHistory()
        {
            // The shapes are left as they are, so Changed is not raised.
            history.Discard();
        }

        // ── 查询 ───────────────────────────────────

        /// <summary>
        /// 全部形状的并集包围盒（画布单位）。没有形状或都无范围时返回 <c>default(MaskRect)</c>。
        /// </summary>
        public MaskRect GetBounds()
        {
            if (shapes.Count == 0) return default(MaskRect);

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var s in shapes)
            {
                var b = s.GetBounds();
                // Shapes with empty bounds are left out of the union.
                if (b.IsEmpty) continue;
                if (b.X < minX) minX = b.X;
                if (b.Y < minY) minY = b.Y;
                if (b.Right > maxX) maxX = b.Right;
                if (b.Bottom > maxY) maxY = b.Bottom;
            }

            // If every shape had empty bounds, the minimums stay at double.MaxValue above the
            // maximums, and the default rectangle is returned.
            if (minX > maxX || minY > maxY) return default(MaskRect);
            return new MaskRect { X = minX, Y = minY, Width = maxX - minX, Height = maxY - minY };
        }

        // ── 内部 ───────────────────────────────────

        private void Run(IEditCommand<List<MaskShape>> command)
        {
            history.Push(command, shapes);
            Raise();
        }

        private void Raise()
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a call on null.
            var handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private static bool IsValid(MaskShape shape)
        {
            return shape != null && shape.Points != null && shape.Points.Count > 0;
        }

        // 命令定义放最后：操作的是画布的数据，与画布的绘制无关。

        private sealed class AddShapeCommand : IEditCommand<List<MaskShape>>
        {
            private readonly MaskShape shape;

            public AddShapeCommand(MaskShape shape) { this.shape = shape; }

            public void Apply(List<MaskShape> target) { target.Add(shape); }
            /// <summary>
            /// List.Remove takes out only the first matching entry.
            /// </summary>
            public void Revert(List<MaskShape> target) { target.Remove(shape); }
        }

        /// <summary>一批形状只记一条历史。</summary>
        private sealed class AddManyCommand : IEditCommand<List<MaskShape>>
        {
            private readonly List<MaskShape> batch;

            public AddManyCommand(List<MaskShape> batch) { this.batch = batch; }

            public void Apply(List<MaskShape> target) { target.AddRange(batch); }
            public void Revert(List<MaskShape> target)
            {
                // Removal runs from the last batch item back to the first.
                for (int i = batch.Count - 1; i >= 0; i--)
                    target.Remove(batch[i]);
            }
        }

        /// <summary>删的是形状本身，撤销时按原下标原样塞回去。</summary>
        private sealed class RemoveShapeCommand : IEditCommand<List<MaskShape>>
        {
            private readonly int index;
            private readonly MaskShape shape;

            public RemoveShapeCommand(int index, MaskShape shape)
            {
                this.index = index;
                this.shape = shape;
            }

            /// <summary>
            /// Apply removes by value. Revert puts the shape back at the stored index clamped to
            /// the current count, so it lands at the end if the list has since become shorter.
            /// </summary>
            public void Apply(List<MaskShape> target) { target.Remove(shape); }

            public void Revert(List<MaskShape> target)
            {
                int at = index;
                if (at < 0) at = 0;
                if (at > target.Count) at = target.Count;
                target.Insert(at, shape);
            }
        }

        private sealed class MoveCommand : IEditCommand<List<MaskShape>>
        {
            private readonly MaskShape shape;
            private readonly double dx;
            private readonly double dy;

            public MoveCommand(MaskShape shape, double dx, double dy)
            {
                this.shape = shape;
                this.dx = dx;
                this.dy = dy;
            }

            /// <summary>
            /// Offset changes the shape in place; the list and its order are not touched.
            /// </summary>
            public void Apply(List<MaskShape> target) { shape.Offset(dx, dy); }
            public void Revert(List<MaskShape> target) { shape.Offset(-dx, -dy); }
        }

        private sealed class ClearCommand : IEditCommand<List<MaskShape>>
        {
            private readonly List<MaskShape> previous;

            public ClearCommand(List<MaskShape> previous) { this.previous = previous; }

            public void Apply(List<MaskShape> target) { target.Clear(); }
            /// <summary>
            /// Revert appends the saved shapes after any shapes already in the list rather than
            /// replacing them.
            /// </summary>
            public void Revert(List<MaskShape> target) { target.AddRange(previous); }
        }
    }
}
