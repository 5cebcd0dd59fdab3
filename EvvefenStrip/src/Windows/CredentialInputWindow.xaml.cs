/*
 * Code-behind for a password dialog that wires a view model holding the caller's validation
 * function as the data context. The model's PasswordValid argument becomes the dialog result, and
 * PasswordInvalid clears the box and shows an error. On load the password box gets focus, typing
 * clears the error, and the stored message appears. Cancel closes with false.
 */
using System;
using System.Windows;
using Evvefen.StripLib.Core;
using LibResources = Evvefen.StripLib.Properties.Resources;

namespace Evvefen.Strip.Windows
{

    public partial class CredentialInputWindow
    {

        public CredentialInputWindowViewModel Model { get; set; }

        /// <summary>
        /// Kept until the Loaded handler writes it to the screen, rather than being shown in the
        /// constructor.
        /// </summary>
        private readonly string displayMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="CredentialInputWindow" /> class.
        /// </summary>
        /// <param name="displayTitle">The display title.</param>
        /// <param name="displayMessage">The display message.</param>
        /// <param name="inputValidation">The input validation.</param>
        public CredentialInputWindow(IApplicationContext applicationContext, string displayTitle, string displayMessage, Func<string, bool> inputValidation)
        {
            InitializeComponent();
            DataContext = Model = new CredentialInputWindowViewModel(applicationContext, inputValidation);
            DisplayTitle.Text = displayTitle;

            // In WPF, setting DialogResult on a window opened with ShowDialog closes it and
            // returns that value.
            Model.PasswordValid += (s, a) => { DialogResult = a; };
            Model.PasswordInvalid += (s, a) => {
                TextboxPassword.Clear();
                ErrorMessage.Text = LibResources.InvalidPassword;
            };

            this.displayMessage = displayMessage;
        }

        private void AuthenticationGuardWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            TextboxPassword.Focus();
            TextboxPassword.PasswordChanged += (s, a) => ErrorMessage.Text = string.Empty;
            CredentialInputDisplayMessage.Text = displayMessage;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
