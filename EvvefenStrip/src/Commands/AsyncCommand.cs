using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Evvefen.Strip.Commands
{
    /// <summary>
    /// Runs a task-returning delegate. While the task runs the command reports itself disabled,
    /// so a second click cannot start the work twice.
    /// </summary>
    public class AsyncCommand : IAsyncCommand
    {
        private readonly Func<Task> execute;
        private readonly Func<bool> canExecute;
        private bool running;

        public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => !running && (canExecute == null || canExecute());

        public async Task ExecuteAsync()
        {
            running = true;
            try
            {
                await execute();
            }
            finally
            {
                running = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// ICommand entry point for bindings; faults of the task are observed by the awaiting
        /// ExecuteAsync and rethrown on the calling (UI) context.
        /// </summary>
        public async void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                await ExecuteAsync();
            }
        }
    }
}
