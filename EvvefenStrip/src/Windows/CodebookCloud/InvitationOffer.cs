/*
 * Shows modal dialogs about a Codebook Cloud invitation. They run through the application
 * context's RunOnUiThread, and each is owned by and centred on the window given at construction.
 * Display asks whether to join the sender's account and returns the choice as an
 * InvitationOfferResponse. DisplayError shows an error message with a single dismiss button.
 */
using System.Windows;
using Evvefen.Strip.Controls;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.Strip.Windows.CodebookCloud
{
    public class InvitationOffer
    {
        private readonly IApplicationContext application;
        private readonly Window owner;

        public InvitationOffer(IApplicationContext application, Window owner)
        {
            this.application = application;
            this.owner = owner;
        }

        /// <summary>
        /// The response starts as Decline, and only the Yes handler changes it to Accept. So
        /// closing the dialog any way other than Yes, including the window's own close button,
        /// returns Decline. The closure assigns the result, so the value returned here is the click
        /// only once the UI-thread delegate has finished.
        /// </summary>
        public InvitationOfferResponse Display(InvitationCard invitationCard)
        {
            InvitationOfferResponse response = InvitationOfferResponse.Decline;

            application.RunOnUiThread(() =>
            {
                string messageBodyTemplate = Resources.InvitationPromptQuestionTemplate;

                // The template receives the sender's name as argument {0} and the sender's email
                // as {1}.
                string message = string.Format(messageBodyTemplate, invitationCard.SenderName, invitationCard.SenderEmail);
                
                var messageBox = new MessageBoxDialog(Resources.CodebookCloudInvitation, message, Resources.CodebookCloudInvitation, MessageBoxIcon.Question)
                {
                    Owner = owner,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Yes = { Content = Resources.JoinAccount },
                    No = { Content = Resources.DeclineInvitation },
                };

                messageBox.Yes.Click += (s, e) =>
                {
                    response = InvitationOfferResponse.Accept;
                    messageBox.Close();
                };

                messageBox.No.Click += (s, e) =>
                {
                    response = InvitationOfferResponse.Decline;
                    messageBox.Close();
                };

                // Details is hidden, which leaves only the Join and Decline buttons on the prompt.
                messageBox.Details.Visibility = Visibility.Hidden;
                messageBox.ShowDialog();
            });

            return response;
        }

        /// <summary>
        /// Yes becomes the only visible button, labelled Dismiss. No click handler is attached, so
        /// whatever the dialog's own Yes behaviour is decides how it closes.
        /// </summary>
        public void DisplayError(Error error)
        {
            application.RunOnUiThread(() =>
            {
                var messageBox = new MessageBoxDialog(Resources.CodebookCloudInvitationError, error.Message, Resources.CodebookCloudInvitationError, MessageBoxIcon.Error)
                {
                    Yes = { Content = Resources.Dismiss },
                    No = { Visibility = Visibility.Hidden },
                    Details = { Visibility = Visibility.Hidden },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = owner,
                };

                messageBox.ShowDialog();
            });
        }
    }
}
