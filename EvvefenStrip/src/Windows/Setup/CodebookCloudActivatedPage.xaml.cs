/*
 * Shows the setup page reached once the cloud service is activated, then reports the user's
 * subscription status and sets the wizard's navigation buttons to match. The Loaded handler binds
 * the host window's SetupWindowViewModel, prepares the panels and starts FetchSubscriptionStatus
 * on a background task. FetchSubscriptionStatus checks authentication, queries the subscription
 * and marshals every visual change through RunOnUiThread. It re-invokes itself after a failure, up
 * to MAX_AUTO_RETRIES times, and again whenever the Refresh button is pressed. The retries field
 * and the bound Model are shared across these calls.
 */
using ModernWpf;
using Newtonsoft.Json;
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Evvefen.Strip.Core;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using StripLibResources = Evvefen.StripLib.Properties.Resources;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows.Setup
{
    public partial class CodebookCloudActivatedPage : System.Windows.Controls.Page
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IApplicationContext applicationContext;
        private readonly DisplayFlow flow;
        /// <summary>
        /// Counts automatic retries after failed status requests; it is reset only when the page
        /// loads, so Refresh presses and retries share one budget per load.
        /// </summary>
        private int retries = 0;
        private readonly int MAX_AUTO_RETRIES = 5;
        readonly TimeSpan retryDelay = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Assigned in the Loaded handler from the host window's DataContext; stays null if that
        /// context is not a SetupWindowViewModel.
        /// </summary>
        private SetupWindowViewModel Model { get; set; }


        public CodebookCloudActivatedPage(IApplicationContext applicationContext, IPageHostWindow<Page> pageHostWindow, DisplayFlow flow)
        {
            this.applicationContext = applicationContext;
            this.flow = flow;
            InitializeComponent();

            Loaded += (s, e) =>
            {
                retries = 0;
                // If the host window's DataContext is another type, Model is null and the whole
                // handler does nothing, so no status fetch starts.
                this.DataContext = Model = (pageHostWindow.Window.DataContext as SetupWindowViewModel);

                if (Model != null)
                {
                    SetTitle();
                    UnavailableGrid.Visibility = Visibility.Hidden;
                    CheckmarkGrid.Visibility = Visibility.Hidden;

                    if (flow == DisplayFlow.NewInstall || flow == DisplayFlow.NewInstallWithInvitationCode)
                    {
                        SyncKeyPanel.Visibility = Visibility.Visible;
                        SyncKeyAvailableText.Text = Model.GeneratedSyncKey ? $"{StripLibResources.SyncKeyWasGeneratedForYourAccount}." : $"{StripLibResources.SyncKeyWasImportedForYourAccount}.";
                        // The notice is shown only when a sync key was imported and a non-empty
                        // master password came with it.
                        Model.MasterPasswordAcquiredFromSyncKeyImportVisible = Model.ImportedSyncKey && !string.IsNullOrEmpty(Model.MasterPassword) ? true : false;
                    }
                    else
                    {
                        SyncKeyPanel.Visibility = Visibility.Hidden;
                    }

                    // Hides all three navigation buttons until the fetch below decides which ones
                    // to show.
                    SetBusyStatus(true);

                    // The fetch runs off the UI thread because the authentication check and the
                    // status request may block.
                    Task.Run(() =>
                    {
                        FetchSubscriptionStatus(applicationContext, pageHostWindow, flow);
                    });
                }
            };
        }


        /// <summary>
        /// Each call hides both result grids, decides authentication, and then either configures
        /// navigation for an unauthenticated new install or requests the subscription status and
        /// updates the page from the response.
        /// </summary>
        private void FetchSubscriptionStatus(IApplicationContext applicationContext, IPageHostWindow<Page> pageHostWindow, DisplayFlow flow)
        {
            applicationContext.RunOnUiThread( () =>
            {
                CheckmarkGrid.Visibility = Visibility.Hidden;
                UnavailableGrid.Visibility = Visibility.Hidden;
            });

            // Short-circuit evaluation means GetCodebookCloudAuthenticationStatus is called only
            // when neither earlier flag is set.
            var authenticated = Model.CreatedCodebookCloudAccount 
                || Model.CredentialsRestoredFromAuthorizationId 
                || Model.GetCodebookCloudAuthenticationStatus();

            applicationContext.RunOnUiThread(() =>
            {
                Model.SubscriptionStatusPanelVisible = authenticated ? true : false;

                if (authenticated)
                {
                    SetBusyStatus(true);
                    SubscriptionDescriptionViewbox.Visibility = Visibility.Visible;
                    Model.SuccessTitleMessage = StripLibResources.CodebookCloudHasBeenActivatedBang;
                    Model.SubscriptionDescription = StripLibResources.RetrievingSubscriptionStatusEllipsis;
                    SubscriptionChoosePanel.Visibility = Visibility.Hidden;
                    UnavailableGrid.Visibility = Visibility.Hidden;
                    CheckmarkGrid.Visibility = Visibility.Visible;
                    // Removing the storyboard, seeking to zero and beginning it as controllable
                    // replays the checkmark animation from its start on every fetch, rather than
                    // leaving it at its end state.
                    var resource = this.TryFindResource("SyncKeyCheckmark") as  System.Windows.Media.Animation.BeginStoryboard;
                    if (resource != null)
                    {
                        resource.Storyboard.Remove(this);
                        resource.Storyboard.Seek(TimeSpan.Zero);
                        resource.Storyboard.Begin(this, true);
                    }
                } 
                else
                {
                    // SetBusyStatus(false) only swaps the progress bar and separator; the buttons
                    // stay hidden unless a new-install flow sets them below.
                    SetBusyStatus(false);
                    SubscriptionDescriptionViewbox.Visibility = Visibility.Hidden;

                    if (flow == DisplayFlow.NewInstall || flow == DisplayFlow.NewInstallWithInvitationCode)
                    {
                        Model.SetSkip(Visibility.Collapsed);
                        Model.SetPrevious(Visibility.Visible, StripLibResources.Previous, () => { return true; }, () => { pageHostWindow.GoToPreviousPage(); });
                        Model.SetNext(Visibility.Visible, StripLibResources.Next, () => { return true; }, () => {
                            // Goes to the Success page when an imported sync key brought a
                            // non-empty master password, otherwise to Backup.
                            var page = Model.ImportedSyncKey && !string.IsNullOrEmpty(Model.MasterPassword) ? Page.Success : Page.Backup;
                            pageHostWindow.NavigateToPage(page); 
                        });
                        Model.NextButtonFocus = true;
                    }
                }
            });

            // No subscription request is made without authentication; the UI work queued above is
            // all this call does.
            if (!authenticated)
            {
                return;
            }

            Model.GetSubscriptionStatusAsync().ContinueWith(t =>
            {
                applicationContext.RunOnUiThread(() =>
                {
                    // Runs when the status request completes, whether it succeeded or failed.
                    SetBusyStatus(false);
                    var response = t.Result;

                    if (response.Status == ResponseStatus.Success)
                    {
                        var status = response.Value;
                        // The fetched status is stored on the application context so code outside
                        // this page can read it.
                        applicationContext.CurrentSubscriptionStatus = status;

                        // When an invitation code is present, the description names the inviting
                        // account's sender instead of the subscription status.
                        if (string.IsNullOrEmpty(Model.InvitationCode))
                        {
                            Model.SubscriptionDescription = status.DisplayStatusDescription;
                        }
                        else
                        {
                            var subscriptionDescription = $"{string.Format(StripLibResources.YouHaveJoinedTheAccountOfTemplate, Model.Invitation.SenderName)}";
                            Model.SubscriptionDescription = subscriptionDescription;
                        }

                        if (flow == DisplayFlow.NewInstall || flow == DisplayFlow.NewInstallWithInvitationCode)
                        {
                            SubscriptionPanel.Visibility = Visibility.Hidden;
                            Model.SetSkip(Visibility.Collapsed);
                            Model.SetPrevious(Visibility.Visible, StripLibResources.Previous, () => { return true; }, () => { pageHostWindow.GoToPreviousPage(); });
                            Model.SetNext(Visibility.Visible, StripLibResources.Next, () => { return true; }, () => {
                                var page = Model.ImportedSyncKey && !string.IsNullOrEmpty(Model.MasterPassword) ? Page.Success : Page.Backup;
                                pageHostWindow.NavigateToPage(page); 
                            });
                            Model.NextButtonFocus = true;
                        }

                        // These checks are independent: an unknown status, or an inactive status
                        // for an account owner, asks for a subscription; an active status shows
                        // the checkmark and Close. A known, inactive status for a non-owner
                        // matches neither branch, so only Refresh is set up.
                        if (flow == DisplayFlow.CreateAccount || flow == DisplayFlow.SelectSubscription)
                        {
                            SyncKeyPanel.Visibility = Visibility.Hidden;

                            if (status.IsUnknown() || (!status.IsActive && status.IsAccountOwner))
                            {
                                SetTitle(needsActiveSubscription: true);
                                CheckmarkGrid.Visibility = Visibility.Hidden;
                                UnavailableGrid.Visibility = Visibility.Visible;
                                SubscriptionChoosePanel.Visibility = Visibility.Visible;
                                Model.SetPrevious(Visibility.Collapsed);
                                Model.SetNext(Visibility.Visible, StripLibResources.ChooseSubscription, () => { return true; }, () => { pageHostWindow.NavigateToPage(Page.SelectSubscription); });
                            }

                            if (status.IsActive)
                            {
                                SetTitle();
                                CheckmarkGrid.Visibility = Visibility.Visible;
                                UnavailableGrid.Visibility = Visibility.Hidden;
                                SubscriptionChoosePanel.Visibility = Visibility.Collapsed;
                                var resource = this.TryFindResource("SyncKeyCheckmark") as  System.Windows.Media.Animation.BeginStoryboard;
                                if (resource != null)
                                {
                                    resource.Storyboard.Remove(this);
                                    resource.Storyboard.Seek(TimeSpan.Zero);
                                    resource.Storyboard.Begin(this, true);
                                }
                                Model.SetPrevious(Visibility.Collapsed);
                                Model.SetNext(Visibility.Visible, StripLibResources.Close, () => { return true; }, () => { pageHostWindow.Close(); });
                            }

                            // Refresh calls FetchSubscriptionStatus again; the call comes from the
                            // UI thread here rather than from a background task.
                            Model.SetSkip(Visibility.Visible, StripLibResources.Refresh, () => { return true; }, () => { FetchSubscriptionStatus(applicationContext, pageHostWindow, flow); });
                        }
                    }
                    else
                    {
                        logger.Error(response.Error.Message);

                        // With MAX_AUTO_RETRIES of 5 and a 3-second delay, one load makes at most
                        // six requests, spaced at least 15 seconds in total, before the error is
                        // shown.
                        if (retries < MAX_AUTO_RETRIES)
                        {
                            retries++;
                            applicationContext.RunOnUiThread(() =>
                            {
                                SetBusyStatus(true);
                                Model.SubscriptionDescription = StripLibResources.FailedToDetermineSubscriptionStatusRetryingEllipsis;
                            });
                            // The retry is scheduled on the thread pool after the delay, so the UI
                            // thread is not held while waiting.
                            Task.Delay(retryDelay).ContinueWith(task =>
                            {
                                FetchSubscriptionStatus(applicationContext, pageHostWindow, flow);
                            });
                        }
                        else
                        {
                            // Once retries are used up, the last error message replaces the
                            // description and nothing is scheduled again.
                            Model.SubscriptionDescription = response.Error.Message;
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Passing needsActiveSubscription overrides the title; otherwise the title depends on
        /// whether the user is authenticated.
        /// </summary>
        private void SetTitle(bool needsActiveSubscription = false)
        {
            if (needsActiveSubscription)
            {
                Model.Title = StripLibResources.CodebookCloudRequiresAnActiveSubscription;
            }
            else
            {
                // Uses the same short-circuit authentication test as FetchSubscriptionStatus, so
                // the title reads ready when authenticated and imported otherwise.
                Model.Title = Model.CreatedCodebookCloudAccount || Model.CredentialsRestoredFromAuthorizationId || Model.GetCodebookCloudAuthenticationStatus() ? StripLibResources.CodebookCloudIsReady : StripLibResources.SyncKeySuccessfullyImported;
            }
        }

        /// <summary>
        /// Safe to call from any thread because all work is queued to the UI thread; calls run in
        /// the order they are queued.
        /// </summary>
        private void SetBusyStatus(bool busy)
        {
            applicationContext.RunOnUiThread(() =>
            {
                ProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
                HeaderSeparator.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;

                // Busy hides Previous, Skip and Next, but clearing busy never shows them again;
                // the later SetPrevious, SetSkip and SetNext calls restore them.
                if (busy)
                {
                    Model.PreviousVisibility = Visibility.Hidden;
                    Model.SkipVisibility = Visibility.Hidden;
                    Model.NextVisibility = Visibility.Hidden;
                }
            }); 
        }
    }
}
