/*
 * Runs the first setup page, which collects an email address and asks the Codebook Cloud service
 * whether an account exists for it. If the account exists, the user is sent towards scanning a
 * sync key. If there is a pending invitation, InvitationOffer shows it and the answer is stored
 * before the sign-up page opens. If neither, sign-up opens directly. A failed lookup is logged and
 * shown in an error dialog. Enter in the email box runs Next: its handler is attached on Loaded
 * and detached when the host navigates away. Skip records an abort statistic and jumps to
 * master-password setup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using Evvefen.Strip.Core;
using Evvefen.Strip.Windows.CodebookCloud;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using StatsService = Evvefen.StripLib.Stats.StatsService;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows.Setup
{
    public partial class WelcomePage : System.Windows.Controls.Page
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IApplicationContext applicationContext;
        private readonly IPageHostWindow<Page> pageHostWindow;
        private SetupWindowViewModel Model { get; set; }

        public WelcomePage(IApplicationContext applicationContext, IPageHostWindow<Page> pageHostWindow)
        {
            InitializeComponent();
            DataContext = Model = pageHostWindow.Window.DataContext as SetupWindowViewModel;
            this.applicationContext = applicationContext;
            this.pageHostWindow = pageHostWindow;

            ScanSyncKey.Click += (s,e) => pageHostWindow.NavigateToPage(Page.ScanSyncKey);

            // Detaching here pairs with the attach in Loaded, so repeated visits do not stack
            // Enter handlers on the email box.
            pageHostWindow.NavigationLeaving += (s, p) =>
            {
                this.EmailAddress.KeyUp -= EmailAddressHandler;
            };

            Loaded += (sender, args) =>
            {
                ShowBusyStatus(false);

                this.EmailAddress.KeyUp += EmailAddressHandler;

                this.EmailAddress.Focus();
                Model.SetPrevious(Visibility.Collapsed, String.Empty);
                Model.SetSkip(Visibility.Visible, Evvefen.StripLib.Properties.Resources.SetupSyncLater, () => true, () =>
                {
                    var payloads = new System.Collections.Generic.List<PayloadExtra>
                    {
                        new PayloadExtra { Key = "step", Value = "intro" }
                    };

                    StatsService.RecordEvent(StatsEventPayloadAction.AbortSyncSetup, payloads);

                    pageHostWindow.NavigateToPage(Page.SetupMasterPassword);
                });

                // Next is enabled only while the view model judges the typed address valid.
                Model.SetNext(Visibility.Visible, Evvefen.StripLib.Properties.Resources.Continue, () => Model.IsEmailAddressValid(), () =>
                {
                    ShowBusyStatus(true);

                    // The continuation runs off the UI thread, so the result is handled inside
                    // RunOnUiThread. That marshalling also clears the busy indicator.
                    Model.CodebookCloudAccountExistsAsync(Model.EmailAddress).ContinueWith(t =>
                    {
                        var response = t.Result;
                        
                        applicationContext.RunOnUiThread(() =>
                        {
                            ShowBusyStatus(false);

                            if(response.Status == ResponseStatus.Success)
                            {
                                var accountExistResponse = response.Value;

                                // Exists is tested first, so when an account already exists, any
                                // invitation in the response is ignored.
                                if(accountExistResponse.Exists)
                                {
                                    DisplayAccountExistsMessage();
                                }
                                else if (accountExistResponse.Invitation != null)
                                {
                                    var invitationOffer = new InvitationOffer(applicationContext, pageHostWindow.Window);
                                    // The answer is Accept only if the user clicked Join.
                                    // Declining or closing the prompt both give Decline, and
                                    // either way the answer is stored and sign-up follows.
                                    var offerResponse = invitationOffer.Display(accountExistResponse.Invitation);

                                    Model.SetInvitationResponseData(accountExistResponse.Invitation, offerResponse);

                                    pageHostWindow.NavigateToPage(Page.SignUpForCodebookCloud);
                                }
                                else
                                {
                                    pageHostWindow.NavigateToPage(Page.SignUpForCodebookCloud);
                                }
                            }
                            else
                            {
                                logger.Error(response.Error.ToString);
                                DisplayErrorMessage(response.Error.Message);
                            }
                        });
                    });
                });
            };
        }

        /// <summary>
        /// Shows an error dialog with a fixed title and a single OK button that closes it. No and
        /// Details are hidden.
        /// </summary>
        void DisplayErrorMessage(string message)
        {
            var error = new MessageBoxDialog("Codebook Cloud Error", message, "Codebook Cloud Error", MessageBoxIcon.Error)
            {
                Owner = pageHostWindow.Window,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            error.Yes.Content = Evvefen.StripLib.Properties.Resources.OK;
            error.Yes.Click += (s, e) =>
            {
                error.Close();
            };

            error.No.Visibility = Visibility.Hidden;
            error.Details.Visibility = Visibility.Hidden;
            
            error.ShowDialog();
        }

        /// <summary>
        /// Runs Next only when its CanExecute passes, so Enter with an invalid address does
        /// nothing.
        /// </summary>
        void EmailAddressHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (Model.NextCommand.CanExecute(null)) {
                    Model.NextCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Offers three ways out. Yes, drawn with the page's SyncKeyContentTemplate, goes to the
        /// scan page. No, labelled Setup Later, goes to master-password setup. Details, relabelled
        /// as Cancel, just closes the dialog and leaves the user on this page.
        /// </summary>
        void DisplayAccountExistsMessage()
        {
            var scanSyncKeyMessage = new MessageBoxDialog("Sync Key Needed", "Scan the Sync Key to setup Codebook Cloud with this account.",
                "Sync Key Needed", MessageBoxIcon.Information);

            scanSyncKeyMessage.Owner = pageHostWindow.Window;
            scanSyncKeyMessage.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The resource is cast with as, so the Yes button gets no template if the entry is not
            // a DataTemplate.
            var template = this.Resources["SyncKeyContentTemplate"];
            scanSyncKeyMessage.Yes.ContentTemplate = template as DataTemplate;
            scanSyncKeyMessage.Yes.Click += (s, e) =>
            {
                scanSyncKeyMessage.Close();
                pageHostWindow.NavigateToPage(Page.ScanSyncKey);
            };

            scanSyncKeyMessage.No.Content = Evvefen.StripLib.Properties.Resources.SetupLater;
            scanSyncKeyMessage.No.Click += (s, e) =>
            {
                scanSyncKeyMessage.Close();

                pageHostWindow.NavigateToPage(Page.SetupMasterPassword);
            };

            scanSyncKeyMessage.Details.Content = Evvefen.StripLib.Properties.Resources.ButtonCancel;
            scanSyncKeyMessage.Details.Click += (s, e) =>
            {
                scanSyncKeyMessage.Close();
            };

            scanSyncKeyMessage.ShowDialog();
        }

        /// <summary>
        /// Swaps the header separator for the progress bar while busy, and back again when not.
        /// Going through RunOnUiThread lets it be called from any thread.
        /// </summary>
        void ShowBusyStatus(bool busy)
        {
            applicationContext.RunOnUiThread(() =>
            {
                if (busy)
                {
                    HeaderSeparator.Visibility = Visibility.Collapsed;
                    ProgressBar.Visibility = Visibility.Visible;
                }
                else
                {
                    HeaderSeparator.Visibility = Visibility.Visible;
                    ProgressBar.Visibility = Visibility.Collapsed;
                }
            });
        }

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link through the shell's default handler. Marking the event handled keeps
            // the hosting navigation from also acting on it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
