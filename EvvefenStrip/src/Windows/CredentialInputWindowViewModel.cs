/*
 * A view model whose command reads the password from a PasswordBox passed as the command
 * parameter, checks it with a caller-supplied validation function, and reports the outcome by
 * raising either PasswordValid or PasswordInvalid with the boolean result.
 */
namespace Evvefen.Strip.Windows
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Commands;
    using StripLib.Core;

    public class CredentialInputWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplied by the caller; its return value alone decides which of the two events is
        /// raised.
        /// </summary>
        private readonly Func<string, bool> inputValidation;
        private ICommand validatePasswordCommand = null;

        public CredentialInputWindowViewModel(IApplicationContext application, Func<string, bool> inputValidation)
            : base(application)
        {
            this.inputValidation = inputValidation;
        }

        public event EventArgHandler<bool> PasswordValid;
        public event EventArgHandler<bool> PasswordInvalid;

        public ICommand ValidatePasswordCommand
        {
            get
            {
                if (this.validatePasswordCommand == null)
                {
                    // The command is built on the first get and cached, so later reads return the
                    // same instance.
                    this.validatePasswordCommand = new RelayCommand(x =>
                     {
                         bool valid;

                         // Any other parameter type, including null, ends the execution without
                         // validating or raising an event.
                         if (!(x is PasswordBox))
                         {
                             return;
                         }

                         string password = ((PasswordBox)x).Password;

                         valid = this.inputValidation(password);

                         // Exactly one event is raised per execution, and its argument repeats the
                         // choice, so PasswordValid handlers always receive true and
                         // PasswordInvalid handlers false.
                         var eventHandler = valid ? this.PasswordValid : this.PasswordInvalid;

                         if (eventHandler != null)
                         {
                             eventHandler(this, valid);
                         }
                     });
                }

                return this.validatePasswordCommand;
            }
        }
    }
}
