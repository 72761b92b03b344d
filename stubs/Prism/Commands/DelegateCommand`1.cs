// Stand-in for Prism's Prism.Commands.DelegateCommand<T>: an ICommand whose action takes the command parameter.
using System;
using System.Linq.Expressions;

namespace Prism.Commands
{
    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> executeMethod;
        private readonly Func<T, bool> canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, _ => true)
        {
        }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            // This stub accepts a value-type T. Prism throws InvalidCastException unless T is a
            // reference type or Nullable.
            this.executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            this.canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter)
        {
            this.executeMethod(parameter);
        }

        public bool CanExecute(T parameter)
        {
            return this.canExecuteMethod(parameter);
        }

        public DelegateCommand<T> ObservesProperty<TP>(Expression<Func<TP>> propertyExpression)
        {
            this.ObservesPropertyInternal(propertyExpression);
            return this;
        }

        protected override bool CanExecute(object parameter) => this.CanExecute(Convert(parameter));

        protected override void Execute(object parameter) => this.Execute(Convert(parameter));

        // A null parameter (a button with no CommandParameter) reads as default(T).
        private static T Convert(object parameter) => parameter == null ? default(T) : (T)parameter;
    }
}
