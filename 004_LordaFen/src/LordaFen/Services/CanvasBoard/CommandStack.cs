/*
 * Undo and redo history over a target of any type: commands are applied when pushed, moved to redo
 * when undone, and moved back when redone. Any new push clears redo. Forget can take a single
 * command out of either stack without applying or reverting it.
 */
namespace LordaFen.Services.CanvasBoard
{
    using System;
    using System.Collections.Generic;

    public sealed class CommandStack<TTarget>
    {
        private readonly Stack<IEditCommand<TTarget>> undoStack = new Stack<IEditCommand<TTarget>>();
        private readonly Stack<IEditCommand<TTarget>> redoStack = new Stack<IEditCommand<TTarget>>();

        public bool CanUndo
        {
            get { return this.undoStack.Count > 0; }
        }

        public bool CanRedo
        {
            get { return this.redoStack.Count > 0; }
        }

        public int UndoDepth
        {
            get { return this.undoStack.Count; }
        }

        public void Push(IEditCommand<TTarget> command, TTarget target)
        {
            if (command == null)
            {
                return;
            }
            // Apply runs before recording, so a command whose Apply throws is never recorded.
            command.Apply(target);
            this.undoStack.Push(command);
            // A new edit invalidates everything that could have been redone.
            this.redoStack.Clear();
        }

        public bool Undo(TTarget target)
        {
            if (this.undoStack.Count == 0)
            {
                return false;
            }
            IEditCommand<TTarget> cmd = this.undoStack.Pop();
            // The reverted command moves to redo, so Redo can apply it again to the same state.
            cmd.Revert(target);
            this.redoStack.Push(cmd);
            return true;
        }

        public bool Redo(TTarget target)
        {
            if (this.redoStack.Count == 0)
            {
                return false;
            }
            IEditCommand<TTarget> cmd = this.redoStack.Pop();
            cmd.Apply(target);
            this.undoStack.Push(cmd);
            return true;
        }

        public void Discard()
        {
            this.undoStack.Clear();
            this.redoStack.Clear();
        }

        public bool Forget(IEditCommand<TTarget> command)
        {
            if (command == null)
            {
                return false;
            }
            // Both stacks are searched; the result is true if the command was found in either one.
            bool removedFromUndo = CommandStack<TTarget>.RemoveFirst(this.undoStack, command);
            if (CommandStack<TTarget>.RemoveFirst(this.redoStack, command))
            {
                removedFromUndo = true;
            }
            return removedFromUndo;
        }

        private static bool RemoveFirst(Stack<IEditCommand<TTarget>> stack, IEditCommand<TTarget> match)
        {
            if (stack.Count == 0)
            {
                return false;
            }
            // Commands are popped into keep top first, skipping the first reference match, then
            // pushed back from the end of keep so the rest keep their order. Example: forgetting b
            // from a stack [c,b,a] (top first) gives keep [c,a], which is pushed as a then c,
            // leaving [c,a].
            List<IEditCommand<TTarget>> keep = new List<IEditCommand<TTarget>>(stack.Count);
            bool removed = false;
            while (stack.Count > 0)
            {
                IEditCommand<TTarget> top = stack.Pop();
                if (!removed && object.ReferenceEquals(top, match))
                {
                    removed = true;
                    continue;
                }
                keep.Add(top);
            }
            for (int i = keep.Count - 1; i >= 0; i--)
            {
                stack.Push(keep[i]);
            }
            return removed;
        }
    }
}
