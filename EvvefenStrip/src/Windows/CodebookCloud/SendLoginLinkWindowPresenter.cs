/*
 * Opens the send-login-link window modally over the application's main window. Only when that
 * window ends with an explicit true result does it follow up with an informational dialog that
 * says the login-link email was sent. That dialog has one Dismiss button, with No and Details
 * collapsed.
 */
using System.Windows;
using Evvefen.Strip.Controls;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.Strip.Windows.CodebookCloud
{
    public class SendLoginLinkWindowPresenter
    {
        private readonly IApplicationContext applicationContext;

        public SendLoginLinkWindowPresenter(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
        }

        public void Show()
        {
            var window = new SendLoginLinkWindow(applicationContext) {
                Owner = applicationContext.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // ShowDialog returns a bool?. A null or false result, for example from cancelling or
            // closing the window, skips the confirmation entirely.
            var dialogAccepted = window.ShowDialog();

            if (dialogAccepted.HasValue && dialogAccepted.Value)
            {
                var messageBoxDialog = new MessageBoxDialog(Resources.CodebookCloudLoginLinkEmailSent, Resources.LoginLinkSentInstructions, Resources.ACodebookCloudLoginLinkEmailHasBeenSent, MessageBoxIcon.Information)
                {
                    Owner = applicationContext.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Details = { Visibility = Visibility.Collapsed },
                    No = { Visibility = Visibility.Collapsed },
                    Yes = { Content = Resources.Dismiss }
                };

                messageBoxDialog.ShowDialog();
            }
        }
    }
}
