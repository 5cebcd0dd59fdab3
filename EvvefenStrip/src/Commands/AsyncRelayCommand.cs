using System;
using System.ComponentModel;
using System.Windows.Input;

namespace Evvefen.Strip.Commands
{
    /// <summary>
    /// Runs its work on a BackgroundWorker. onStart runs on the caller's thread first and may
    /// refuse to start (for example when the user cancels a file dialog). doWork receives the
    /// command parameter as e.Argument and may set e.Result; onCompleted receives that result,
    /// onError the exception, both on the thread that started the command.
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<bool> onStart;
        private readonly Action<DoWorkEventArgs> doWork;
        private readonly Func<bool> canExecute;
        private readonly Action<object> onCompleted;
        private readonly Action<Exception> onError;
        private bool running;

        public AsyncRelayCommand(Func<bool> onStart, Action<DoWorkEventArgs> doWork, Func<bool> canExecute = null,
            Action<object> onCompleted = null, Action<Exception> onError = null)
        {
            this.onStart = onStart;
            this.doWork = doWork ?? throw new ArgumentNullException(nameof(doWork));
            this.canExecute = canExecute;
            this.onCompleted = onCompleted;
            this.onError = onError;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => !running && (canExecute == null || canExecute());

        public void Execute(object parameter)
        {
            if (!CanExecute(parameter) || (onStart != null && !onStart()))
            {
                return;
            }

            running = true;
            var worker = new BackgroundWorker();
            worker.DoWork += (s, e) => doWork(e);
            worker.RunWorkerCompleted += (s, e) =>
            {
                running = false;
                CommandManager.InvalidateRequerySuggested();
                if (e.Error != null)
                {
                    onError?.Invoke(e.Error);
                }
                else
                {
                    onCompleted?.Invoke(e.Result);
                }
            };
            worker.RunWorkerAsync(parameter);
        }
    }
}
