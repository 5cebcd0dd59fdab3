/*
 * Runs the sign-in dialog for the cloud account: the user enters an email address and a password,
 * and the sign-in button is enabled only while both fields hold text. Signing in first checks on a
 * background task whether the account exists, then authenticates in that task's continuation. On
 * success it stores the sync service type, requests the subscription status, closes this dialog
 * and opens a modal setup window at the subscription step; otherwise it shows an error message.
 * Two links instead close the dialog and open the account-creation setup flow or the login-link
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NLog;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Windows.Setup;
using Evvefen.StripLib.Core;
using LibResources = Evvefen.StripLib.Properties.Resources;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using ModernWpf.Controls;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows.CodebookCloud
{
    public partial class NativeLoginWindow : Window
    {
        readonly static Logger logger = LogManager.GetCurrentClassLogger ();

        readonly IApplicationContext applicationContext;
        readonly ICodebookCloudClient client;

        NativeLoginWindowViewModel Model { get; set; }

        public NativeLoginWindow (IApplicationContext applicationContext, ICodebookCloudClient client)
        {
            this.applicationContext = applicationContext;
            this.client = client;
            // DataContext is set before InitializeComponent, so the XAML bindings find the view
            // model when the controls are built.
            DataContext = Model = new NativeLoginWindowViewModel (applicationContext);

            InitializeComponent ();
            // The button starts disabled, and SetSignInState re-evaluates it on every change to
            // either field.
            SignIn.IsEnabled = false;
            CodebookCloudEmailAddress.Focus ();
            LoginRequestMagicLink.Click += LoginRequestMagicLink_OnClick;
            CreateAccount.Click += CreateAccount_OnClick;

            CodebookCloudEmailAddress.TextChanged += (s, a) => SetSignInState ();
            CodebookCloudPassword.PasswordChanged += (s, a) => SetSignInState ();
            CodebookCloudEmailAddress.KeyDown += (s, a) => HandleKeyPress (a);
            CodebookCloudPassword.KeyDown += (s, a) => HandleKeyPress (a);
            SignIn.Click += (s, a) => AttemptLogin ();

            Loaded += (s, a) => 
            {
                // The reveal-mode fix is attached only after Loaded, and then runs again each time
                // the password box gains focus.
                CodebookCloudPassword.GotFocus += (sender, e) => CodebookCloudPassword.ApplyPasswordBoxRevealModeFix();
            };

            Loaded += (s, a) => 
            {
                // The Focus call above runs before the window is shown, so it is queued again at
                // Input priority once the window has loaded.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    CodebookCloudEmailAddress.Focus ();
                }));
            };
        }

        void SetSignInState ()
        {
            // Both fields must be non-empty; for example, email "a@b" with an empty password
            // leaves the button disabled.
            SignIn.IsEnabled = !string.IsNullOrEmpty (CodebookCloudEmailAddress.Text) && !string.IsNullOrEmpty (CodebookCloudPassword.Password);
        }

        void HandleKeyPress (KeyEventArgs a)
        {
            // Return in either box acts as a click, but only while the button is enabled, so empty
            // fields or a pending attempt start nothing.
            if (a.Key == Key.Return && SignIn.IsEnabled)
                AttemptLogin ();
        }

        void AttemptLogin ()
        {
            // Busy mode clears the previous error and disables the button, so a second attempt
            // cannot start while this one is pending.
            ShowBusyStatus (true);
            // The password is copied here, on the calling thread, because the continuation below
            // runs only after the background check ends.
            var password = CodebookCloudPassword.Password;
            CodebookCloudAccountExists(Model.EmailAddress)
                .ContinueWith (t => {
                    // Authentication is attempted only when the check itself succeeds and reports
                    // that the account exists.
                    if(t.Result.Status == ResponseStatus.Success && t.Result.Value.Exists) {
                        var authenticationResult = client.AuthenticateWithLoginCredentials(Model.EmailAddress, password);
                        if(authenticationResult.Status == AuthenticationStatus.Authenticated) {
                            // The sync service type is stored, and the subscription status
                            // requested, only after authentication succeeds.
                            applicationContext.RegistryPreferences.SetSyncServiceType(SyncServiceType.CodebookCloud);
                            client.GetSubscriptionStatus();
                        }

                        // Busy mode is cleared before either outcome is shown, which re-enables
                        // the button for another try.
                        ShowBusyStatus (false);
                        if (authenticationResult.Status == AuthenticationStatus.Authenticated)
                            DisplayCodebookCloudActivated ();
                        else
                            Model.ErrorMessage = authenticationResult.Error.Message;                
            
                    } else {
                        ShowBusyStatus (false);
                        // A check that succeeds but finds no account shows
                        // LibResources.BadCredentials. A failed check shows the response's own error.
                        Model.ErrorMessage = t.Result.Status == ResponseStatus.Success ? LibResources.BadCredentials : t.Result.Error.Message;
                    }
                });
        }

        void DismissDialog() 
        {
            // Setting DialogResult closes a window shown with ShowDialog; the change goes through
            // RunOnUiThread because the caller may be on another thread.
            applicationContext.RunOnUiThread(() => { DialogResult = true; });
        }

        void DisplayCodebookCloudActivated ()
        {            
            applicationContext.RunOnUiThread(() =>
            {
                // Setting DialogResult closes this dialog first; the setup window then opens
                // modally, owned by the main window.
                DialogResult = true;
                new SetupWindow(applicationContext, DisplayFlow.SelectSubscription) { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Application.Current.MainWindow }.ShowDialog();
            });
        }

        void ShowBusyStatus (bool busy)
        {
            applicationContext.RunOnUiThread(() =>
            {
                if(busy)
                {
                    HeaderSeparator.Visibility = System.Windows.Visibility.Hidden;
                    ProgressBar.Visibility = System.Windows.Visibility.Visible;
                    Model.ErrorMessage = string.Empty;
                    SignIn.IsEnabled = false;
                }
                else
                {
                    HeaderSeparator.Visibility = System.Windows.Visibility.Visible;
                    ProgressBar.Visibility = System.Windows.Visibility.Hidden;
                    SignIn.IsEnabled = true;
                }
            });
        }

        System.Threading.Tasks.Task<Response<AccountExistsResponse>> CodebookCloudAccountExists(string email) 
        {
            // The account check runs on the thread pool through Task.Run so that it does not block
            // the UI.
            return System.Threading.Tasks.Task.Run(() => client.AccountExists(email));
        }

        private void CreateAccount_OnClick(object sender, RoutedEventArgs e)
        {
            applicationContext.RunOnUiThread(() =>
            {
                // GetValueOrDefault treats an unset result as false; once the dialog has already
                // been closed with true, further clicks open nothing.
                if(DialogResult.GetValueOrDefault())
                    return;

                DialogResult = true;
                new SetupWindow(applicationContext, DisplayFlow.CreateAccount) 
                { 
                    Owner = Application.Current.MainWindow, 
                    WindowStartupLocation = WindowStartupLocation.CenterOwner 
                }.ShowDialog();
            });
            // Marking the event handled stops the click from routing any further.
            e.Handled = true;
        }

        private void LoginRequestMagicLink_OnClick(object sender, RoutedEventArgs e)
        {
            applicationContext.RunOnUiThread(() =>
            {
                if (DialogResult.GetValueOrDefault())
                    return;

                DialogResult = true;
                SendLoginLinkWindowPresenter sendLoginLinkWindowPresenter = new SendLoginLinkWindowPresenter(applicationContext);
                // The presenter is shown with Show rather than a modal call, after this dialog has
                // already been closed.
                sendLoginLinkWindowPresenter.Show();
            });
            e.Handled = true;
        }
    }
}
