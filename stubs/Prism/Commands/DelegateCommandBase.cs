// Stand-in for Prism's Prism.Commands.DelegateCommandBase: the ICommand plumbing shared by DelegateCommand
// and DelegateCommand<T>.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext synchronizationContext;

        protected DelegateCommandBase()
        {
            this.synchronizationContext = SynchronizationContext.Current;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>Raises CanExecuteChanged on the thread that created the command.</summary>
        public void RaiseCanExecuteChanged()
        {
            EventHandler handler = this.CanExecuteChanged;
            if (handler == null)
            {
                return;
            }
            if (this.synchronizationContext != null && this.synchronizationContext != SynchronizationContext.Current)
            {
                this.synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            }
            else
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Re-evaluates CanExecute whenever the property named by the expression (for example
        /// <c>() => IsBusy</c>) reports a change on the object that owns it.
        /// </summary>
        protected void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
        {
            if (!(propertyExpression.Body is MemberExpression member))
            {
                throw new ArgumentException("The expression must name a property.", nameof(propertyExpression));
            }
            // The owner is read once, so for () => A.B a later replacement of A is not followed,
            // unlike Prism, which re-subscribes along the chain.
            object owner = member.Expression == null ? null : Expression.Lambda(member.Expression).Compile().DynamicInvoke();
            if (owner is INotifyPropertyChanged notifier)
            {
                string name = member.Member.Name;
                notifier.PropertyChanged += (sender, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                    {
                        this.RaiseCanExecuteChanged();
                    }
                };
            }
        }

        protected abstract bool CanExecute(object parameter);

        protected abstract void Execute(object parameter);

        bool ICommand.CanExecute(object parameter) => this.CanExecute(parameter);

        void ICommand.Execute(object parameter) => this.Execute(parameter);
    }
}
