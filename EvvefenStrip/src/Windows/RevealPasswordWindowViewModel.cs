/*
 * Holds the password to show and a close command. The command only raises Close and leaves the
 * actual closing to subscribers, so it does nothing when none are attached.
 */
using System;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows
{
    public class RevealPasswordWindowViewModel : ViewModelBase
    {
        private string _password;
        private ICommand _closeCommand;

        public RevealPasswordWindowViewModel(IApplicationContext application, string password)
            : base(application)
        {
            Password = password;
        }

        /// <summary>
        /// Notifies bindings on every assignment, even when the value is unchanged.
        /// </summary>
        public string Password { get => _password; set { _password = value; OnPropertyChanged(this, "Password"); }}

        public event EventHandler Close;

        public ICommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(x =>
            {
                Close?.Invoke(this, EventArgs.Empty);
            }));
    }
}
