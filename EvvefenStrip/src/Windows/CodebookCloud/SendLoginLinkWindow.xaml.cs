/*
 * Runs the login-link request dialog: the user enters only an email address, and the send button
 * is enabled while that field holds text. Clicking the button or pressing Return passes the
 * address to the view model's RequestMagicLinkEmail. On success the window closes itself with
 * DialogResult true; on failure it stays open and shows the response's error. The closed flag, set
 * by the Closed event, lets the completion handler skip closing a window the user has already
 * shut.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud;
using ModernWpf.Controls;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows.CodebookCloud
{
    public partial class SendLoginLinkWindow : Window
    {
        readonly IApplicationContext applicationContext;

        /// <summary>
        /// This flag is set only by the Closed event and is read in the completion handler of
        /// AttemptLogin.
        /// </summary>
        bool closed;

        SendMagicLinkWindowViewModel Model { get; set; }

        public SendLoginLinkWindow (IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
            DataContext = Model = new SendMagicLinkWindowViewModel (applicationContext);

            InitializeComponent ();
            SendMagicLinkButton.Click += (s, a) => AttemptLogin ();
            Closed += (s, a) => closed = true;
            CodebookCloudEmailAddress.TextChanged += (s, a) => SetSignInState ();
            CodebookCloudEmailAddress.KeyDown += (s, a) => HandleKeyPress (a);

            // Focus is deferred to Input priority after Loaded, and the button's initial state is
            // set from whatever text the box holds at that point.
            Loaded += (s, a) => Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.Input, new Action (() => {
                CodebookCloudEmailAddress.Focus ();
                SetSignInState ();
            }));
        }

        void SetSignInState ()
        {
            SendMagicLinkButton.IsEnabled = !string.IsNullOrEmpty (CodebookCloudEmailAddress.Text);
        }

        void HandleKeyPress (KeyEventArgs a)
        {
            if (a.Key == Key.Return && SendMagicLinkButton.IsEnabled)
                AttemptLogin ();
        }

        void AttemptLogin ()
        {
            ShowBusyStatus (true);
            Model.RequestMagicLinkEmail (CodebookCloudEmailAddress.Text)                
                .ContinueWith (t => {
                    // The whole completion handler runs through RunOnUiThread because it changes
                    // DialogResult and the view model.
                    applicationContext.RunOnUiThread(() => {
                        ShowBusyStatus (false);
                        var r = t.Result;
                        if(r.Status == ResponseStatus.Success) {
                            // This check skips setting DialogResult on a window the user already
                            // closed while the request was pending.
                            if (!closed)
                                DialogResult = true;
                        } else {
                            // On failure the window stays open with the error shown, and
                            // ShowBusyStatus has already re-enabled the button for a retry.
                            Model.ErrorMessage = r.Error.Message;
                        }
                    });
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
                    SendMagicLinkButton.IsEnabled = false;
                }
                else
                {
                    HeaderSeparator.Visibility = System.Windows.Visibility.Visible;
                    ProgressBar.Visibility = System.Windows.Visibility.Hidden;
                    SendMagicLinkButton.IsEnabled = true;
                }
            });
        }
    }
}
