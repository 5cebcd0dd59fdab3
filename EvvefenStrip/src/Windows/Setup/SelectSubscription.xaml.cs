/*
 * A setup page that loads a subscription product listing, lets the user choose a billing interval,
 * and starts a purchase. On Loaded it shows a busy panel, wires the Next, Skip and Previous
 * buttons through the host window's SetupWindowViewModel, and fetches the listing on a background
 * task. Continue asks for a purchase URL, then starts a local HTTP listener and a status poller;
 * both can call HandleSubscriptionAcquired. Most work finishes on task continuations, so UI
 * changes go through applicationContext.RunOnUiThread.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NLog;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using StripResources = Evvefen.StripLib.Properties.Resources;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows.Setup
{
    public partial class SelectSubscription : System.Windows.Controls.Page
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IApplicationContext applicationContext;
        private readonly IPageHostWindow<Page> pageHostWindow;
        /// <summary>
        /// Decides whether the Skip button is offered: shown in the Setup flow, collapsed
        /// otherwise.
        /// </summary>
        private readonly DisplayFlow flow;

        private SetupWindowViewModel Model { get; set; }

        public SelectSubscription(IApplicationContext applicationContext, IPageHostWindow<Page> pageHostWindow, DisplayFlow flow)
        {
            this.applicationContext = applicationContext;
            this.pageHostWindow = pageHostWindow;
            this.flow = flow;
            // The view model comes from the host window through an `as` cast, so Model is null if
            // that DataContext is another type. The page binds to that same instance.
            this.DataContext = Model = pageHostWindow.Window.DataContext as SetupWindowViewModel;

            InitializeComponent();

            // The wiring and first fetch happen on Loaded, so they repeat each time WPF raises
            // Loaded for this page.
            Loaded += (s, a) =>
            {
                ShowBusyStatus(StripResources.RetrievingSubscriptions);

                // Next is always enabled. Its handler switches to the busy panel before the
                // request so the user sees progress.
                Model.SetNext(Visibility.Visible, StripResources.Continue, () => true, () =>
                {
                    ShowBusyStatus(StripResources.RequestingSubscription);

                    // offerId is null when there is no listing or no promotion offer.
                    string offerId = Model.ProductListing?.PromotionOffer?.Id;

                    // The same localhost address is passed to the purchase request and to the
                    // listener below, so both must change together.
                    Model.GetPurchaseUrlAsync(Model.SelectedProduct, "http://localhost:57420/completePurchase", offerId).ContinueWith(t =>
                    {
                        // The continuation runs off the UI thread, and t.Result rethrows as an
                        // AggregateException if the request task faulted.
                        var urlResponse = t.Result;
                        if (urlResponse.Status == ResponseStatus.Success)
                        {
                            var server = new LocalHTTPServerListener(applicationContext, "http://localhost:57420/completePurchase", urlResponse.Value, StripResources.CodebookSubscriptionAcquired, () =>
                            {
                                HandleSubscriptionAcquired(applicationContext, pageHostWindow);
                            });

                            // The loop stops only on a Success response with an active
                            // subscription. Failed or inactive responses keep it polling every
                            // 5000 ms with no limit.
                            Task.Run(() =>
                            {
                                // check status periodically in background thread
                                // if user completes purchase using in-app browser
                                // we will catch this condition
                                bool polling = true;
                                while (polling)
                                {
                                    var status = Model.GetSubscriptionStatus();
                                    if (status.Status == ResponseStatus.Success && status.Value.IsActive)
                                    {
                                        polling = false;
                                        HandleSubscriptionAcquired(this.applicationContext, this.pageHostWindow);
                                    }
                                    // The sleep also runs once after success, before the loop
                                    // exits.
                                    Thread.Sleep(5000);
                                }
                            }).FireAndForgetSafeAsync();

                            // The listener starts after the poller is launched, so both watch for
                            // completion at once.
                            server.Start();
                        }
                        else
                        {
                            logger.Info("Failed to retrieve purchase URL", urlResponse.Error);
                            // The error dialog is created on the UI thread because this
                            // continuation runs on a pool thread.
                            applicationContext.RunOnUiThread(() =>
                            {
                                var dialog = new ErrorDialog(StripResources.SubscriptionPurchaseFailure, StripResources.FailedToRetrievePurchaseURL, urlResponse.Error.Message)
                                {
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    Owner = pageHostWindow.Window
                                };
                                dialog.ShowDialog();
                            });
                        }
                    });
                });
                if (flow == DisplayFlow.Setup)
                {
                    Model.SetSkip(Visibility.Visible, StripResources.SetupSyncLater, () => true, () =>
                    {
                        var payLoadExtras = new PayloadExtra[]
                        {
                            new PayloadExtra() { Key = "step", Value="subscription"}
                        }.ToList();
                        Evvefen.StripLib.Stats.StatsService.RecordEvent(StatsEventPayloadAction.AbortSyncSetup, payLoadExtras);
                        // With an imported sync key and a master password "x", this goes to
                        // Confirm. With an imported key but an empty password, or no imported key,
                        // it goes to RemoteSync.
                        var page = Model.ImportedSyncKey && (!String.IsNullOrEmpty(Model.MasterPassword)) ? Page.Confirm : Page.RemoteSync;
                        pageHostWindow.NavigateToPage(page);
                    });
                }
                else
                {
                    Model.SetSkip(Visibility.Collapsed);
                }
                // The Previous button is relabelled Refresh and reloads the listing instead of
                // navigating back.
                Model.SetPrevious(Visibility.Visible, StripResources.Refresh, () => true, () =>
                {
                    FetchSubscriptions(applicationContext);
                });
                // The first fetch runs on the thread pool so the Loaded handler returns at once.
                new Task(() => FetchSubscriptions(applicationContext)).Start();
            };
        }

        /// <summary>
        /// Queued to the UI thread. It requests the subscription status synchronously and then
        /// navigates to the activation page.
        /// </summary>
        private void HandleSubscriptionAcquired(IApplicationContext applicationContext, IPageHostWindow<Page> pageHostWindow)
        {
            applicationContext.RunOnUiThread(() =>
            {
                logger.Info("Purchase complete, request subscription status");
                Model.GetSubscriptionStatus();
                pageHostWindow.NavigateToPage(Page.CodebookCloudActivated);
            });
        }

        /// <summary>
        /// On success it stores the listing, copies the view model's preferred interval into it,
        /// and reveals the product panel. On failure only an error dialog is shown.
        /// </summary>
        private void FetchSubscriptions(IApplicationContext applicationContext)
        {
            ShowBusyStatus(StripResources.RetrievingSubscriptions);

            Model.GetProductListingAsync().ContinueWith(t =>
            {
                var result = t.Result;
                if (result.Status == ResponseStatus.Success)
                {
                    Model.ProductListing = result.Value;
                    Model.ProductListing.PreferredPriceInterval = Model.PreferredPriceInterval;
                    SelectProductsByPriceInterval(Model.PreferredPriceInterval);
                }
                else
                {
                    applicationContext.RunOnUiThread(() =>
                    {
                        var dialog = new ErrorDialog(StripResources.SubscriptionFailure, StripResources.FailedToRetrieveSubscriptions, result.Error.Message)
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Owner = pageHostWindow.Window
                        };
                        dialog.ShowDialog();
                    });
                }
            });
        }

        /// <summary>
        /// Requires ProductListing to be set. It updates the listing's interval and then leaves the
        /// busy state.
        /// </summary>
        public void SelectProductsByPriceInterval(PriceInterval interval)
        {
            Model.ProductListing.PreferredPriceInterval = interval;
            ShowSubscriptions();
        }

        /// <summary>
        /// Hides the product panel and disables navigation while waiting. ShowSubscriptions
        /// reverses these steps but leaves BusyMessage as it is.
        /// </summary>
        public void ShowBusyStatus(string message)
        {
            applicationContext.RunOnUiThread(() =>
            {
                MainPanel.Visibility = Visibility.Collapsed;
                ProgressPanel.Visibility = Visibility.Visible;
                Model.BusyMessage = message;
                Model.SetNavigationButtonState(false);
            });
        }

        public void ShowSubscriptions()
        {
            applicationContext.RunOnUiThread(() =>
            {
                MainPanel.Visibility = Visibility.Visible;
                ProgressPanel.Visibility = Visibility.Collapsed;
                Model.SetNavigationButtonState(true);
            });
        }

        /// <summary>
        /// Marshalled so it can be called from background continuations.
        /// </summary>
        public void CloseWindow()
        {
            applicationContext.RunOnUiThread(() =>
            {
                pageHostWindow.Window.Close();
            });
        }

        /// <summary>
        /// These handlers set only the view model's preference. FetchSubscriptions copies that
        /// preference into each newly loaded listing.
        /// </summary>
        private void AnnualBilling_OnChecked(object sender, RoutedEventArgs e)
        {
            Model.PreferredPriceInterval = PriceInterval.Year;
        }

        private void MonthlyBilling_OnChecked(object sender, RoutedEventArgs e)
        {
            Model.PreferredPriceInterval = PriceInterval.Month;
        }
    }
}
