using System;
using System.Windows.Input;

namespace Evvefen.Strip.Commands
{
    /// <summary>
    /// Wraps another command and raises Executed (with the command parameter) after each
    /// execution, so a caller can add work such as recording a statistic without changing the
    /// shared command.
    /// </summary>
    public class ProxyCommand : ICommand
    {
        private readonly ICommand inner;

        public ProxyCommand(ICommand inner)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public event EventHandler<object> Executed;

        public event EventHandler CanExecuteChanged
        {
            add => inner.CanExecuteChanged += value;
            remove => inner.CanExecuteChanged -= value;
        }

        public bool CanExecute(object parameter) => inner.CanExecute(parameter);

        public void Execute(object parameter)
        {
            inner.Execute(parameter);
            Executed?.Invoke(this, parameter);
        }
    }
}
