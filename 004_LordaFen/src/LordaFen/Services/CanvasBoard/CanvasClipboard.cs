using System;
using System.Collections.Generic;
using System.IO;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// One captured set of images, with offsets relative to the captured selection's top-left and a
    /// Width/Height that cover the whole selection.
    /// </summary>
    public sealed class CanvasClipboard
    {
        public const string MarkerFormat = "LordaFen.CanvasClip";

        private readonly List<CanvasClipItem> items;
        private string token;
        private double width;
        private double height;
        /// <summary>
        /// One instance for the whole process. Assigning a new capture replaces the previous one
        /// and its token.
        /// </summary>
        private static CanvasClipboard current;

        /// <summary>Built only by <see cref="Capture"/>.</summary>
        private CanvasClipboard(List<CanvasClipItem> clipItems, double width, double height)
        {
            items = clipItems;
            Width = width;
            SetHeight(height);
            // Every instance gets a fresh Guid, so two captures of the same images still carry
            // different tokens.
            SetToken(CanvasObject.NewGuidText());
        }

        /// <summary>Names the clipboard's own contents; a new capture gets a new token.</summary>
        public string Token
        {
            get { return token; }
        }

        private void SetToken(string value)
        {
            token = value;
        }

        public IReadOnlyList<CanvasClipItem> Items { get { return items; } }

        public double Width
        {
            get { return width; }
            private set { width = value; }
        }

        public double Height
        {
            get { return height; }
        }

        private void SetHeight(double value)
        {
            height = value;
        }

        /// <summary>The process-wide clipboard contents.</summary>
        public static CanvasClipboard Current
        {
            get { return current; }
            set { current = value; }
        }

        /// <summary>
        /// Copies the selected images that have pixels and an existing source file; every other selected
        /// object is counted in <paramref name="skipped"/>. Offsets are relative to the selection's top-left.
        /// </summary>
        public static CanvasClipboard Capture(IReadOnlyList<CanvasObject> sceneInOrder,
            Func<CanvasObject, bool> isSelected, out int skipped)
        {
            skipped = 0;
            // Null inputs give no clipboard and leave skipped at 0.
            if (sceneInOrder == null || isSelected == null) return null;

            ImageObject image;
            var items = new List<CanvasClipItem>();
            // The extremes start at the opposite limits so the first captured image always sets
            // all four edges.
            double left = double.MaxValue, top = double.MaxValue;
            double right = double.MinValue, bottom = double.MinValue;

            foreach (var o in sceneInOrder)
            {
                // Items keep the order of sceneInOrder, which is the order PlanPaste places them
                // in.
                if (!isSelected(o)) continue;

                if (!CanvasToCdrPlan.IsImageWithPixels(o))
                {
                    skipped++;
                    continue;
                }
                image = (ImageObject)o;

                // A null, empty or unreachable path also makes File.Exists return false, so such
                // images are counted as skipped.
                if (!File.Exists(image.SourcePath))
                {
                    skipped++;
                    continue;
                }
                items.Add(new CanvasClipItem
                {
                    Name        = image.Name,
                    SourcePath  = image.SourcePath,
                    PixelWidth  = image.PixelWidth,
                    PixelHeight = image.PixelHeight,
                    DisplayWidth  = image.Width,
                    DisplayHeight = image.Height,
                    OffsetX = image.X,
                    OffsetY = image.Y,
                });
                if (image.X < left) left = image.X;
                if (image.Y < top) top = image.Y;
                if (image.X + image.Width > right) right = image.X + image.Width;
                if (image.Y + image.Height > bottom) bottom = image.Y + image.Height;
            }
            // When nothing qualifies the result is null, not an empty clipboard, and skipped holds
            // the selected count.
            if (items.Count == 0) return null;

            // Offsets are rebased only after every edge is known. Example: images at (100,50)
            // 20x30 and (140,60) 10x10 give left 100, top 50 and a 50x30 box, with offsets (0,0)
            // and (40,10).
            foreach (var it in items)
            {
                it.OffsetX -= left;
                it.OffsetY -= top;
            }
            return new CanvasClipboard(items, right - left, bottom - top);
        }
    }

    /// <summary>
    /// Three pure rules, isolated so they are testable without WPF or a window.
    /// </summary>
    public static class CanvasCopyPastePolicy
    {
        /// <summary>Repeated pastes step by this much instead of stacking on the same spot.</summary>
        public const double RepeatStep = 24;

        /// <summary>
        /// Own clip AND our own token on the system clipboard.
        /// </summary>
        public static bool ShouldPasteFromCanvas(bool hasCanvasClip, bool systemClipboardIsOurs)
        {
            // Both conditions are required. A canvas clip alone is not enough once the system
            // clipboard no longer holds our own token.
            return hasCanvasClip && systemClipboardIsOurs;
        }

        /// <summary>Successive pastes march diagonally: 0, 24, 48, ...</summary>
        public static CanvasPoint PasteOffsetFor(int repeatIndex)
        {
            // A zero or negative index pastes with no step.
            if (repeatIndex <= 0) return new CanvasPoint(0, 0);
            return new CanvasPoint(repeatIndex * RepeatStep, repeatIndex * RepeatStep);
        }

        /// <summary>
        /// Centers the clipboard's box on the viewport, then adds the repeat step. Example: a 50x30
        /// box, center (400,300) and index 2 give a base of (423,333).
        /// </summary>
        public static IReadOnlyList<CanvasClipPlacement> PlanPaste(CanvasClipboard clipboard,
            CanvasPoint viewportCenter, int repeatIndex)
        {
            var placements = new List<CanvasClipPlacement>();
            // A null or empty clipboard yields an empty list, never null.
            if (clipboard == null || clipboard.Items.Count == 0) return placements;

            var offset = PasteOffsetFor(repeatIndex);
            double baseX = viewportCenter.X - clipboard.Width / 2 + offset.X;
            double baseY = viewportCenter.Y - clipboard.Height / 2 + offset.Y;

            foreach (var item in clipboard.Items)
            {
                placements.Add(new CanvasClipPlacement
                {
                    Item = item,
                    X = baseX + item.OffsetX,
                    Y = baseY + item.OffsetY,
                });
            }
            return placements;
        }
    }

    /// <summary>
    /// Settles a proposed editing step into the next step plus the side effects.
    /// </summary>
    public static class CanvasEditFlow
    {
        /// <summary>
        /// Subject is carried over from prev and is never stamped here. Wrap may still close the
        /// operation if the active object has moved off it.
        /// </summary>
        public static CanvasEditPlan Settle(CanvasEditState prev, CanvasEditInputs now)
        {
            return Wrap(new CanvasEditState
            {
                Phase = EffectivePhase(now),
                Spec = now.Spec,
                Subject = prev.Subject,
            }, now);
        }

        /// <summary>
        /// Opens an operation. <c>Subject</c> is stamped here, in one place, from the active object.
        /// </summary>
        public static CanvasEditPlan OpenOperation(CanvasEditState prev, CanvasEditInputs now, OperationSpec spec)
        {
            return Wrap(new CanvasEditState
            {
                Phase = CanvasPhase.Drafting,
                Spec = spec,
                Subject = now.ActiveObject,
            }, now);
        }

        /// <summary>
        /// Escape cancels a running session first, otherwise ends an open operation, otherwise clears
        /// the selection.
        /// </summary>
        public static CanvasEditPlan Escape(CanvasEditState prev, CanvasEditInputs now)
        {
            // The priority is fixed: a session is cancelled first, then an open operation ends,
            // and only then is the selection cleared.
            if (now.HasSession)
            {
                var plan = Wrap(CanvasEditState.Initial, now);
                plan.Request = CanvasEditRequest.CancelSession;
                return plan;
            }
            if (now.Spec != null)
            {
                // Wrap never closes an Initial state because its Spec is null, so EndOperation has
                // to be set by hand.
                var plan = Wrap(CanvasEditState.Initial, now);
                plan.EndOperation = true;
                return plan;
            }
            var cleared = Wrap(CanvasEditState.Initial, now);
            cleared.Request = CanvasEditRequest.ClearSelection;
            return cleared;
        }

        /// <summary>
        /// An operation ENDS when the active object stops BEING its subject, not when a selection merely
        /// exists: the panel lives on the subject, so the subject has to be active.
        /// </summary>
        private static CanvasEditPlan Wrap(CanvasEditState state, CanvasEditInputs now)
        {
            bool closeOperation = false;
            // A null Subject never closes an operation, because there is nothing to compare
            // against.
            if (state.Spec != null && state.Subject != null && !ReferenceEquals(now.ActiveObject, state.Subject)
                && !now.HasSession)
            {
                // While a session runs, a selection change does not end the operation.
                closeOperation = true;
                // The state is reset before SettleCore so the panel and bar are computed as if no
                // operation were open.
                state = CanvasEditState.Initial;
            }
            CanvasEditPlan plan = SettleCore(state, now);
            // This is assigned after SettleCore because SettleCore always sets it to false.
            plan.EndOperation = closeOperation;
            return plan;
        }

        /// <summary>A locked, submitting or pending object cannot take an operation.</summary>
        public static bool IsOperable(CanvasObject active)
        {
            // A null active object is not operable.
            return active != null && active.IsInteractable;
        }

        private static CanvasEditPlan SettleCore(CanvasEditState state, CanvasEditInputs now)
        {
            return new CanvasEditPlan
            {
                State = state,
                BarVisible = OperationPanel.ShouldShowBar(
                    OperationPanel.HasOperableSelection(now.ActiveObjectUsable, now.SelectedCount),
                    now.ActivationEnabled, now.HasSession, state.Spec != null),
                PanelVisible = state.Spec != null && OperationPanel.ShouldShow(state.Spec,
                    now.HasSession, now.ActiveObject != null),
                EndOperation = false,
                Request = CanvasEditRequest.None,
            };
        }

        private static CanvasPhase EffectivePhase(CanvasEditInputs now)
        {
            // A submit in progress wins over drafting.
            if (now.IsSubmitting)
            {
                // This returns Submitting even when no Spec is open.
                return CanvasPhase.Submitting;
            }
            return now.Spec != null ? CanvasPhase.Drafting : CanvasPhase.Idle;
        }
    }

    public struct CanvasEditState
    {
        public CanvasPhase Phase;
        public OperationSpec Spec;
        /// <summary>The object the operation is about, captured at the moment it was opened.</summary>
        public CanvasObject Subject;

        public static CanvasEditState Initial
        {
            // Spec and Subject stay null, so Wrap never closes this state.
            get { return new CanvasEditState { Phase = CanvasPhase.Idle }; }
        }
    }

    /// <summary>
    /// Pure geometry for the board: corner resizing, normalization and union.
    /// </summary>
    public static class CanvasGeometry
    {
        public const double MinDisplaySize = 1;

        /// <summary>
        /// The original rectangle resized by dragging one corner to a new position.
        /// </summary>
        /// <remarks>
        /// The opposite corner stays put and the dragged corner follows the pointer. A drag past the
        /// anchor is normalized back into a well-formed rectangle, never smaller than the minimum size.
        /// </remarks>
        public static CanvasRect ResizeFromCorner(CanvasRect original, ResizeCorner corner,
            double dx, double dy)
        {
            double left = original.X, top = original.Y,
                   right = original.X + original.Width, bottom = original.Y + original.Height;

            // Any other corner value leaves the edges unchanged, but they are still normalized.
            switch (corner)
            {
                case ResizeCorner.TopLeft:     left  += dx; top    += dy; break;
                case ResizeCorner.TopRight:    right += dx; top    += dy; break;
                case ResizeCorner.BottomLeft:  left  += dx; bottom += dy; break;
                case ResizeCorner.BottomRight: right += dx; bottom += dy; break;
            }
            // Example: (10,10) 100x50 dragged BottomRight by dx -150 gives right -40, which
            // normalizes to x -40 and width 50.
            return Normalize(left, top, right, bottom);
        }

        public static CanvasRect Normalize(double left, double top, double right, double bottom)
        {
            double x = Math.Min(left, right), y = Math.Min(top, bottom);
            double w = Math.Abs(right - left), h = Math.Abs(bottom - top);
            // A clamped side keeps the lesser edge as its origin, so a collapsed rectangle grows
            // right and down from it. The result is never IsEmpty.
            if (w < MinDisplaySize) w = MinDisplaySize;
            if (h < MinDisplaySize) h = MinDisplaySize;
            return new CanvasRect(x, y, w, h);
        }

        /// <summary>Axis-aligned union.</summary>
        public static CanvasRect Union(IReadOnlyList<CanvasRect> rects)
        {
            // No rectangles gives default(CanvasRect), which is all zeros and counts as IsEmpty.
            if (rects == null || rects.Count == 0) return default(CanvasRect);
            double left = double.MaxValue, top = double.MaxValue,
                   right = double.MinValue, bottom = double.MinValue;
            for (int i = 0; i < rects.Count; i++)
            {
                var r = rects[i];
                if (r.X < left) left = r.X;
                if (r.Y < top) top = r.Y;
                if (r.Right > right) right = r.Right;
                if (r.Bottom > bottom) bottom = r.Bottom;
            }
            // Widths are floored at 0, so the result never has a negative size.
            return new CanvasRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }
    }
}
