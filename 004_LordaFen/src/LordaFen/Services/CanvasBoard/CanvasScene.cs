/*
 * Keeps the board's objects in one z-ordered list, where index 0 is the bottom and the last index
 * is the top, as HitTest and Reorder treat it. Most edits build a small command object and pass it
 * through Execute. Execute lets the CommandStack apply the command to the list and record it for
 * undo, then raises Changed. Batch edits wrap their per-object commands in one CompositeCommand,
 * so a single Undo reverts the whole batch. Provisional adds are recorded both in history and in a
 * side map, so they can later be withdrawn without leaving a redo entry. Restore and Reset change
 * the list outside history.
 */
namespace LordaFen.Services.CanvasBoard
{
    using System;
    using System.Collections.Generic;

    public sealed partial class CanvasScene
    {
        /// <summary>
        /// Z-ordered contents; this list is the target that every command is applied to and
        /// reverted on.
        /// </summary>
        private readonly List<CanvasObject> objects = new List<CanvasObject>();

        /// <summary>
        /// Undo and redo history of commands applied to objects; Push applies a command before
        /// recording it and clears redo.
        /// </summary>
        private readonly CommandStack<List<CanvasObject>> history = new CommandStack<List<CanvasObject>>();

        /// <summary>
        /// Maps each provisionally added object to the exact command instance pushed for it, so
        /// DropProvisional can revert that command and remove it from history by reference.
        /// </summary>
        private readonly Dictionary<CanvasObject, AddCommand> provisionalAdds =
            new Dictionary<CanvasObject, AddCommand>();

        /// <summary>
        /// Backing delegate for Changed, written only through the compare-exchange loops below.
        /// </summary>
        private EventHandler changedHandlers;

        /// <summary>
        /// Counter bumped by every Reset call, including calls that find nothing to clear.
        /// </summary>
        private int generation;

        public CanvasScene()
        {
        }

        public event EventHandler Changed
        {
            // Combines the handler into a new delegate and retries until the field still holds the
            // delegate that was read, so a concurrent add or remove between the read and the write
            // is not overwritten.
            add
            {
                EventHandler eventHandler = this.changedHandlers;
                EventHandler eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.changedHandlers, value2, eventHandler2);
                }
                while ((object)eventHandler != eventHandler2);
            }
            // Same retry loop as add, using Delegate.Remove; removing a handler that was never
            // subscribed leaves the field holding the same delegate.
            remove
            {
                EventHandler eventHandler = this.changedHandlers;
                EventHandler eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
                    eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.changedHandlers, value2, eventHandler2);
                }
                while ((object)eventHandler != eventHandler2);
            }
        }

        /// <summary>
        /// Exposes the live list, bottom first; it reflects later edits rather than being a
        /// snapshot.
        /// </summary>
        public IReadOnlyList<CanvasObject> Objects
        {
            get { return this.objects; }
        }

        public int Count
        {
            get { return this.objects.Count; }
        }

        public bool IsEmpty
        {
            get { return this.objects.Count == 0; }
        }

        public bool CanUndo
        {
            get { return this.history.CanUndo; }
        }

        public bool CanRedo
        {
            get { return this.history.CanRedo; }
        }

        /// <summary>
        /// Returns the first object whose Id matches exactly and case-sensitively; a null or empty
        /// id returns null without scanning.
        /// </summary>
        public CanvasObject Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            for (int i = 0; i < this.objects.Count; i++)
            {
                if (string.Equals(this.objects[i].Id, id, StringComparison.Ordinal))
                {
                    return this.objects[i];
                }
            }
            return null;
        }

        public CanvasObject HitTest(double canvasX, double canvasY)
        {
            // Walks from the top of the z-order down, so where objects overlap, the topmost
            // visible and selectable one wins.
            for (int i = this.objects.Count - 1; i >= 0; i--)
            {
                CanvasObject obj = this.objects[i];
                if (!obj.IsVisible || !obj.IsSelectable)
                {
                    continue;
                }
                if (obj.Bounds.Contains(canvasX, canvasY))
                {
                    return obj;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every visible, selectable object whose bounds intersect rect with no margin, in
        /// bottom-to-top order; an empty list means nothing was hit.
        /// </summary>
        public IReadOnlyList<CanvasObject> HitTestRect(CanvasRect rect)
        {
            List<CanvasObject> hits = new List<CanvasObject>();
            foreach (CanvasObject obj in this.objects)
            {
                if (!obj.IsVisible || !obj.IsSelectable)
                {
                    continue;
                }
                if (obj.Bounds.Intersects(rect, 0.0))
                {
                    hits.Add(obj);
                }
            }
            return hits;
        }

        public void Add(CanvasObject obj)
        {
            // A null object is ignored: nothing is recorded and Changed is not raised.
            if (obj == null)
            {
                return;
            }
            this.Execute(new AddCommand(obj));
        }

        public bool AddMany(IReadOnlyList<CanvasObject> objs)
        {
            if (objs == null || objs.Count == 0)
            {
                return false;
            }

            // The set catches repeated instances, so the same object passed twice is added once;
            // for example [a, null, a, b] yields two add commands.
            HashSet<CanvasObject> seen = new HashSet<CanvasObject>();
            List<IEditCommand<List<CanvasObject>>> parts = new List<IEditCommand<List<CanvasObject>>>(objs.Count);
            foreach (CanvasObject obj in objs)
            {
                if (obj == null || !seen.Add(obj))
                {
                    continue;
                }
                parts.Add(new AddCommand(obj));
            }
            if (parts.Count == 0)
            {
                return false;
            }
            // One survivor is recorded as a plain command; two or more are wrapped so that one
            // Undo removes them all together.
            if (parts.Count == 1)
            {
                this.Execute(parts[0]);
                return true;
            }
            this.Execute(new CompositeCommand<List<CanvasObject>>(parts));
            return true;
        }

        public void AddProvisional(CanvasObject obj)
        {
            if (obj == null)
            {
                return;
            }
            // Pushed to history like a normal add, so Undo also removes it; the map entry
            // additionally lets DropProvisional take it back. Adding the same object again
            // overwrites its map entry with the newer command.
            AddCommand command = new AddCommand(obj);
            this.history.Push(command, this.objects);
            this.provisionalAdds[obj] = command;
            this.RaiseChanged();
        }

        public bool DropProvisional(CanvasObject obj)
        {
            if (obj == null)
            {
                return false;
            }
            AddCommand command;
            if (!this.provisionalAdds.TryGetValue(obj, out command))
            {
                return false;
            }
            // The add is reverted before Forget because Forget only edits the stacks and never
            // touches the list; afterwards neither Undo nor Redo sees this add. Commands recorded
            // after it stay in history.
            this.provisionalAdds.Remove(obj);
            command.Revert(this.objects);
            this.history.Forget(command);
            this.RaiseChanged();
            return true;
        }

        public bool Contains(CanvasObject obj)
        {
            return obj != null && this.objects.Contains(obj);
        }

        public bool Delete(CanvasObject obj)
        {
            if (obj == null)
            {
                return false;
            }
            // The current index is captured so DeleteCommand.Revert can reinsert the object at its
            // original z position.
            int index = this.objects.IndexOf(obj);
            if (index < 0)
            {
                return false;
            }
            this.Execute(new DeleteCommand(index, obj));
            return true;
        }

        public bool DeleteMany(IReadOnlyList<CanvasObject> objs)
        {
            if (objs == null || objs.Count == 0)
            {
                return false;
            }

            // Pairs each object with its index as it stands before any removal.
            List<KeyValuePair<int, CanvasObject>> live = new List<KeyValuePair<int, CanvasObject>>();

            HashSet<CanvasObject> seen = new HashSet<CanvasObject>();
            foreach (CanvasObject obj in objs)
            {
                if (obj == null || !seen.Add(obj))
                {
                    continue;
                }
                int index = this.objects.IndexOf(obj);
                if (index < 0)
                {
                    continue;
                }
                live.Add(new KeyValuePair<int, CanvasObject>(index, obj));
            }
            if (live.Count == 0)
            {
                return false;
            }
            if (live.Count == 1)
            {
                // A single live object goes through Delete, which records a plain command rather
                // than a composite.
                return this.Delete(live[0].Value);
            }

            // Sorting by descending index makes the composite's reverse-order Revert reinsert from
            // the lowest index upward, so each object lands at its original position. Example:
            // deleting b (1) and d (3) from [a,b,c,d,e] leaves [a,c,e]; Revert inserts b at 1,
            // giving [a,b,c,e], then d at 3, giving [a,b,c,d,e]. Apply removes by reference, so
            // its order does not matter.
            live.Sort((a, b) => b.Key.CompareTo(a.Key));

            {
                List<IEditCommand<List<CanvasObject>>> parts = new List<IEditCommand<List<CanvasObject>>>(live.Count);
                foreach (KeyValuePair<int, CanvasObject> kv in live)
                {
                    parts.Add(new DeleteCommand(kv.Key, kv.Value));
                }

                this.Execute(new CompositeCommand<List<CanvasObject>>(parts));
                return true;
            }
        }

        public bool Move(CanvasObject obj, double dx, double dy)
        {
            // Objects not in the scene are rejected, so history never holds a move for an absent
            // object.
            if (obj == null || this.objects.IndexOf(obj) < 0)
            {
                return false;
            }
            // Deltas within 1e-9 of zero on both axes count as no movement and are not recorded.
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
            {
                return false;
            }
            this.Execute(new MoveCommand(obj, dx, dy));
            return true;
        }

        public bool MoveMany(IReadOnlyList<CanvasObject> objs, double dx, double dy)
        {
            if (objs == null || objs.Count == 0)
            {
                return false;
            }
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
            {
                return false;
            }
            HashSet<CanvasObject> seen = new HashSet<CanvasObject>();
            List<IEditCommand<List<CanvasObject>>> parts = new List<IEditCommand<List<CanvasObject>>>(objs.Count);
            foreach (CanvasObject obj in objs)
            {
                // Nulls, repeats and objects not in the scene are skipped; each survivor gets its
                // own command with the same delta.
                if (obj == null || !seen.Add(obj) || this.objects.IndexOf(obj) < 0)
                {
                    continue;
                }
                parts.Add(new MoveCommand(obj, dx, dy));
            }
            if (parts.Count == 0)
            {
                return false;
            }
            if (parts.Count == 1)
            {
                this.Execute(parts[0]);
                return true;
            }
            this.Execute(new CompositeCommand<List<CanvasObject>>(parts));
            return true;
        }

        /// <summary>
        /// Resizes in place, keeping the current X and Y.
        /// </summary>
        public bool Resize(CanvasObject obj, double width, double height)
        {
            if (obj == null)
            {
                return false;
            }
            return this.Resize(obj, obj.X, obj.Y, width, height);
        }

        public bool Resize(CanvasObject obj, double x, double y, double width, double height)
        {
            if (obj == null || this.objects.IndexOf(obj) < 0)
            {
                return false;
            }
            // Zero or negative sizes are rejected before any change is made.
            if (width <= 0.0 || height <= 0.0)
            {
                return false;
            }
            // When all four values match within 1e-9 the call is a no-op and nothing is recorded.
            if (Math.Abs(width - obj.Width) < 1e-9 &&
                Math.Abs(height - obj.Height) < 1e-9 &&
                Math.Abs(x - obj.X) < 1e-9 &&
                Math.Abs(y - obj.Y) < 1e-9)
            {
                return false;
            }
            // The current geometry is read here as the Revert values, so it must be captured
            // before Execute applies the new geometry.
            this.Execute(new ResizeCommand(obj, obj.X, obj.Y, obj.Width, obj.Height, x, y, width, height));
            return true;
        }

        public bool Reorder(CanvasObject obj, ReorderKind kind)
        {
            if (obj == null)
            {
                return false;
            }
            int from = this.objects.IndexOf(obj);
            if (from < 0)
            {
                return false;
            }
            // top is the last index; MoveToIndex clamps against the list after removal, so a
            // target of top puts the object at the end.
            int top = this.objects.Count - 1;
            int target;
            switch (kind)
            {
                case ReorderKind.ToTop:
                    target = top;
                    break;
                case ReorderKind.ToBottom:
                    target = 0;
                    break;
                // UpOne and DownOne stop at the ends. For example, with four objects, an object at
                // index 1 goes to 2 on UpOne, while one at index 3 stays put and the call returns
                // false.
                case ReorderKind.UpOne:
                    target = from < top ? from + 1 : from;
                    break;
                // The default branch serves DownOne and any other value.
                default:
                    target = from > 0 ? from - 1 : from;
                    break;
            }
            // The object is already at the requested position, so nothing is recorded.
            if (target == from)
            {
                return false;
            }
            this.Execute(new ReorderCommand(obj, from, target));
            return true;
        }

        public void DiscardHistory()
        {
            // Clears undo and redo only; the objects and the provisional map are left as they are.
            this.history.Discard();
        }

        public int Generation
        {
            get { return this.generation; }
        }

        private void SetGeneration(int value)
        {
            this.generation = value;
        }

        public void Reset()
        {
            int oldGeneration = this.Generation;
            // The generation advances before the early return, so even a Reset of an empty scene
            // with no history shows up through Generation.
            this.SetGeneration(oldGeneration + 1);
            // There is nothing to clear, so returning here skips Changed.
            if (this.objects.Count == 0 && !this.history.CanUndo && !this.history.CanRedo)
            {
                return;
            }
            // The list, history and provisional map are cleared together, so no remaining command
            // refers to a removed object.
            this.objects.Clear();
            this.history.Discard();
            this.provisionalAdds.Clear();
            this.RaiseChanged();
        }

        public void Restore(CanvasObject obj)
        {
            // An object whose Id is already present is ignored; one with a null or empty Id always
            // passes this check, since Find returns null for such an id.
            if (obj == null || this.Find(obj.Id) != null)
            {
                return;
            }
            // Appended on top with no history entry, so Undo cannot remove it.
            this.objects.Add(obj);
            this.RaiseChanged();
        }

        public bool Undo()
        {
            // Changed is raised only when a command was actually reverted.
            if (!this.history.Undo(this.objects))
            {
                return false;
            }
            this.RaiseChanged();
            return true;
        }

        public bool Redo()
        {
            // Any newly recorded edit empties the redo stack, so this returns false right after a
            // fresh edit.
            if (!this.history.Redo(this.objects))
            {
                return false;
            }
            this.RaiseChanged();
            return true;
        }

        public CanvasRect GetContentBounds()
        {
            // Starts from inverted extremes so that the first counted rectangle sets all four
            // values.
            bool any = false;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (CanvasObject obj in this.objects)
            {
                if (!obj.IsVisible)
                {
                    continue;
                }
                CanvasRect b = obj.Bounds;
                // Empty rectangles are skipped so they do not pull the union toward their
                // position.
                if (b.IsEmpty)
                {
                    continue;
                }
                any = true;
                if (b.X < minX) minX = b.X;
                if (b.Y < minY) minY = b.Y;
                if (b.Right > maxX) maxX = b.Right;
                if (b.Bottom > maxY) maxY = b.Bottom;
            }
            // With no visible, non-empty object the default rectangle is returned. Example: bounds
            // (0,0,10,10) and (20,5,10,10) give (0,0,30,15).
            if (!any)
            {
                return default(CanvasRect);
            }
            return new CanvasRect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Places a new rectangle to the right of the existing content with its top edge aligned,
        /// or at the origin when the content is empty. Example: content (0,0,30,15) with gap 10
        /// gives X 40, Y 0.
        /// </summary>
        public static CanvasRect PlaceRightOf(
            CanvasRect existingContent, double width, double height, double gap)
        {
            if (existingContent.IsEmpty)
            {
                return new CanvasRect(0.0, 0.0, width, height);
            }
            return new CanvasRect(
                existingContent.Right + gap, existingContent.Y, width, height);
        }

        /// <summary>
        /// Centers the rectangle on the point; for example, center (100,50) with size 40x20 gives
        /// (80,40,40,20).
        /// </summary>
        public static CanvasRect PlaceCenteredAt(
            CanvasPoint center, double width, double height)
        {
            return new CanvasRect(
                center.X - width / 2.0, center.Y - height / 2.0, width, height);
        }

        private void Execute(IEditCommand<List<CanvasObject>> command)
        {
            // Push applies the command to the list before recording it, so listeners see the
            // changed state.
            this.history.Push(command, this.objects);
            this.RaiseChanged();
        }

        private void RaiseChanged()
        {
            // Copying the field to a local means a concurrent unsubscribe cannot null it between
            // the check and the call; handlers run synchronously on the caller's thread.
            EventHandler handler = this.changedHandlers;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Stores both positions so Revert can move the object back to the index it had before
        /// Apply.
        /// </summary>
        private sealed class ReorderCommand : IEditCommand<List<CanvasObject>>
        {
            private readonly CanvasObject target;

            private readonly int fromIndex;

            private readonly int toIndex;

            public ReorderCommand(CanvasObject obj, int from, int to)
            {
                this.target = obj;
                this.fromIndex = from;
                this.toIndex = to;
            }

            public void Apply(List<CanvasObject> items)
            {
                CanvasScene.MoveToIndex(items, this.target, this.toIndex);
            }

            public void Revert(List<CanvasObject> items)
            {
                CanvasScene.MoveToIndex(items, this.target, this.fromIndex);
            }
        }

        /// <summary>
        /// Relative move: Apply offsets the object by the delta and Revert offsets it by the
        /// negated delta.
        /// </summary>
        private sealed class MoveCommand : IEditCommand<List<CanvasObject>>
        {
            private readonly CanvasObject target;
            private readonly double dx;
            private readonly double dy;

            public MoveCommand(CanvasObject obj, double dx, double dy)
            {
                this.target = obj;
                this.dx = dx;
                this.dy = dy;
            }

            public void Apply(List<CanvasObject> items)
            {
                this.target.Offset(this.dx, this.dy);
            }

            public void Revert(List<CanvasObject> items)
            {
                this.target.Offset(-this.dx, -this.dy);
            }
        }

        private sealed partial class ResizeCommand : IEditCommand<List<CanvasObject>>
        {
            /// <summary>
            /// Records both the old and the new absolute geometry, so Apply and Revert set values
            /// directly instead of adding deltas.
            /// </summary>
            private readonly CanvasObject target;

            private readonly double oldX;
            private readonly double oldY;
            private readonly double oldWidth;
            private readonly double oldHeight;

            private readonly double newX;
            private readonly double newY;
            private readonly double newWidth;
            private readonly double newHeight;

            public ResizeCommand(
                CanvasObject obj,
                double oldX,
                double oldY,
                double oldW,
                double oldH,
                double newX,
                double newY,
                double newW,
                double newH)
            {
                this.target = obj;
                this.oldX = oldX;
                this.oldY = oldY;
                this.oldWidth = oldW;
                this.oldHeight = oldH;
                this.newX = newX;
                this.newY = newY;
                this.newWidth = newW;
                this.newHeight = newH;
            }

            public void Apply(List<CanvasObject> items)
            {
                this.SetGeometry(this.newX, this.newY, this.newWidth, this.newHeight);
            }

            public void Revert(List<CanvasObject> items)
            {
                this.SetGeometry(this.oldX, this.oldY, this.oldWidth, this.oldHeight);
            }
        }

        /// <summary>
        /// Apply appends the object on top of the z-order; Revert removes the first entry equal to
        /// it.
        /// </summary>
        private sealed class AddCommand : IEditCommand<List<CanvasObject>>
        {
            private readonly CanvasObject target;

            public AddCommand(CanvasObject obj)
            {
                this.target = obj;
            }

            public void Apply(List<CanvasObject> items)
            {
                items.Add(this.target);
            }

            public void Revert(List<CanvasObject> items)
            {
                items.Remove(this.target);
            }
        }

        private sealed class DeleteCommand : IEditCommand<List<CanvasObject>>
        {
            /// <summary>
            /// The index the object had when deleted; Revert clamps it to the current list length
            /// in case the list has shrunk since.
            /// </summary>
            private readonly int index;

            private readonly CanvasObject target;

            public DeleteCommand(int index, CanvasObject obj)
            {
                this.index = index;
                this.target = obj;
            }

            public void Apply(List<CanvasObject> items)
            {
                items.Remove(this.target);
            }

            public void Revert(List<CanvasObject> items)
            {
                items.Insert(CanvasScene.Clamp(this.index, 0, items.Count), this.target);
            }
        }

        /// <summary>
        /// Moves the object to the given index of the z-order list; the index is clamped to the
        /// list. An object that is not in the list is left out.
        /// </summary>
        private static void MoveToIndex(List<CanvasObject> items, CanvasObject obj, int index)
        {
            // Returns silently when the object is absent, so reordering a removed object does
            // nothing.
            if (!items.Remove(obj))
            {
                return;
            }
            // Clamping uses the count after removal; for example, with 4 items, index 3 equals the
            // new count and inserts at the end.
            items.Insert(CanvasScene.Clamp(index, 0, items.Count), obj);
        }

        private sealed partial class ResizeCommand
        {
            /// <summary>Sets the target's absolute geometry.</summary>
            private void SetGeometry(double x, double y, double width, double height)
            {
                this.target.X = x;
                this.target.Y = y;
                this.target.Width = width;
                this.target.Height = height;
            }
        }

        /// <summary>
        /// min is tested first, so the result is min whenever min exceeds max.
        /// </summary>
        private static int Clamp(int value, int min, int max)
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
