/*
 * Groups several commands so they are applied and undone as one history entry; a null list becomes
 * an empty one, making the command do nothing.
 */
namespace LordaFen.Services.CanvasBoard
{
    using System.Collections.Generic;

    public sealed class CompositeCommand<TTarget> : IEditCommand<TTarget>
    {
        private readonly List<IEditCommand<TTarget>> parts;

        public CompositeCommand(List<IEditCommand<TTarget>> parts)
        {
            this.parts = parts ?? new List<IEditCommand<TTarget>>();
        }

        public void Apply(TTarget target)
        {
            for (int i = 0; i < this.parts.Count; i++)
            {
                this.parts[i].Apply(target);
            }
        }

        public void Revert(TTarget target)
        {
            // Parts are reverted last to first, undoing each in the reverse of the order in which
            // they were applied.
            for (int i = this.parts.Count - 1; i >= 0; i--)
            {
                this.parts[i].Revert(target);
            }
        }
    }
}
