/*
 * Drives the setup step where the user signs in to the cloud sync account, sharing the setup
 * window's view model so the wizard's Skip, Previous and Next buttons act on this page. When the
 * page loads, it picks the initial focus, wires the Enter key in both fields, and installs the
 * three button actions. Next runs the login on a worker task. A busy display is shown first, and
 * afterwards the page is either reset and navigated onward or shown with an error. The processing
 * flag is shared between the busy/reset helpers and Next's can-execute check. It is only written
 * inside UI-thread callbacks.
 */
namespace Evvefen.Strip.Windows.Setup;

using Controls;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

using StripLib.Core;
using Evvefen.Strip.Core;

public partial class CodebookCloudLogin : System.Windows.Controls.Page, IComponentConnector
{
    private readonly IApplicationContext applicationContext;
    private readonly IPageHostWindow<Page> pageHostWindow;
    private SetupWindowViewModel Model { get; }
    /// <summary>
    /// True from SetBusyDisplay until ResetDisplay, and read by Next's can-execute so a second
    /// login cannot start while one is running.
    /// </summary>
    private bool processing;
    public CodebookCloudLogin(IApplicationContext applicationContext, IPageHostWindow<Page> pageHostWindow)
    {
        this.InitializeComponent();

        this.applicationContext = applicationContext;
        this.pageHostWindow = pageHostWindow;

        // The host window's DataContext must be a SetupWindowViewModel: otherwise the "as" cast
        // yields null and the Loaded handler's first Model access throws.
        this.DataContext = this.Model = pageHostWindow.Window.DataContext as SetupWindowViewModel;

        this.Loaded += (sender, args) =>
        {
            // An email already present in the model, for example from an earlier step, sends focus
            // straight to the password box.
            if (!String.IsNullOrEmpty(this.Model.EmailAddress))
            {
                this.CodebookCloudPassword.Focus();
            }
            else
            {
                this.CodebookCloudEmailAddress.Focus();                
            }

            // Enter in the email field submits when both fields are filled; otherwise it moves the
            // user on to the password box.
            this.CodebookCloudEmailAddress.KeyUp += (s, e) =>
            {
                if (e.Key != Key.Return) return;
                if (this.Model.NextCommand.CanExecute(null))
                    this.Model.NextCommand.Execute(null);
                else
                    this.CodebookCloudPassword.Focus();
            };

            this.CodebookCloudPassword.KeyUp += (s, e) =>
            {
                if (e.Key != Key.Return) return;
                if (this.Model.NextCommand.CanExecute(null))
                    this.Model.NextCommand.Execute(null);
            };

            this.Model.SetSkip(Visibility.Visible, StripLib.Properties.Resources.Previous, () => true, this.pageHostWindow.GoToPreviousPage);

            this.Model.SetPrevious(Visibility.Visible, StripLib.Properties.Resources.Skip, () => true, () => this.pageHostWindow.NavigateToPage(Page.SetupMasterPassword));

            this.Model.SetNext(Visibility.Visible, StripLib.Properties.Resources.LoginLoginButton,
                () =>
                {
                    // PasswordBox.Password is not a bindable property, so the can-execute check is
                    // where the password reaches the model; Execute relies on this having run
                    // first, which the Enter handlers guarantee by calling CanExecute before
                    // Execute.
                    this.Model.CodebookCloudPassword = this.CodebookCloudPassword.Password;

                    return (!processing && !String.IsNullOrEmpty(this.Model.EmailAddress) && !String.IsNullOrEmpty(this.Model.CodebookCloudPassword));
                },
                () =>
                {
                    // The authentication call blocks this worker thread rather than the UI;
                    // SetBusyDisplay and the result handling are marshalled back through
                    // RunOnUiThread.
                    Task.Run(() =>
                    {
                        this.SetBusyDisplay();

                        var result = this.Model.CodebookCloudAuthenticateWithLoginCredentials(this.Model.EmailAddress, this.Model.CodebookCloudPassword);

                        this.applicationContext.RunOnUiThread(() =>
                        {
                            // Resetting first hides the progress bar and clears processing for
                            // every outcome, so a failed login leaves Next usable again.
                            this.ResetDisplay();

                            // Any status other than Authenticated or UnAuthenticated leaves the page reset with no
                            // message.
                            switch (result.Status)
                            {
                                case StripLib.Sync.CodebookCloud.AuthenticationStatus.Authenticated:
                                    this.pageHostWindow.NavigateToPage(Page.CodebookCloudActivated); // navigation to "success" screen
                                    break;

                                case StripLib.Sync.CodebookCloud.AuthenticationStatus.UnAuthenticated:
                                    this.DisplayError(result);
                                    break;
                            }
                        });
                    });
                });

            // Puts the page into its idle state on each load and requeries commands so Next
            // reflects the prefilled fields.
            this.ResetDisplay();
        };
    }

    /// <summary>
    /// Shows the glyph together with the message carried by the failed result's Error.
    /// </summary>
    private void DisplayError(StripLib.Sync.CodebookCloud.OAuthAuthenticationResult result)
    {
        this.applicationContext.RunOnUiThread(() =>
        {
            ErrorGlyph.Visibility = Visibility.Visible;
            Model.CodebookCloudLoginErrorMessage = result.Error.Message;
        });
    }

    /// <summary>
    /// Clears any earlier error as a new attempt starts and sets processing so Next disables
    /// itself.
    /// </summary>
    private void SetBusyDisplay()
    {
        this.applicationContext.RunOnUiThread(() =>
        {
            processing = true;
            HeaderSeparator.Visibility = Visibility.Hidden;
            ProgressBar.Visibility = Visibility.Visible;

            this.Model.CodebookCloudLoginErrorMessage = string.Empty;
            ErrorGlyph.Visibility = Visibility.Hidden;

            // Makes WPF call the can-execute predicates again, so the Next button's enabled state
            // follows the new processing value.
            CommandManager.InvalidateRequerySuggested();
        });
    }

    private void ResetDisplay()
    {
        this.applicationContext.RunOnUiThread(() =>
        {
            processing = false;
            HeaderSeparator.Visibility = Visibility.Visible;
            ProgressBar.Visibility = Visibility.Hidden;
            ErrorGlyph.Visibility = Visibility.Hidden;

            CommandManager.InvalidateRequerySuggested();
        });
    }
}
