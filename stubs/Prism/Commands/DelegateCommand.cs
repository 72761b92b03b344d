// Stand-in for Prism's Prism.Commands.DelegateCommand: an ICommand over an action and an optional guard.
using System;
using System.Linq.Expressions;

namespace Prism.Commands
{
    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            this.canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute()
        {
            this.executeMethod();
        }

        public bool CanExecute()
        {
            return this.canExecuteMethod();
        }

        public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
        {
            this.ObservesPropertyInternal(propertyExpression);
            return this;
        }

        protected override bool CanExecute(object parameter) => this.CanExecute();

        protected override void Execute(object parameter) => this.Execute();
    }
}
