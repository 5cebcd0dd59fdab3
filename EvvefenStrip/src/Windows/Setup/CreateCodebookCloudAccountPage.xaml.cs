/*
 * Drives the setup page that creates a Codebook Cloud account and signs in to it. It shares the
 * setup window's SetupWindowViewModel as its data context. On construction it may fetch public
 * products to build a pricing line. When the page loads, it wires the password and keyboard
 * handlers and registers the Skip, Previous and Next actions on the model. Next runs
 * CreateCodebookCloudAccount on a worker thread, which blocks on each service call in turn:
 * existence check, create, authenticate, fetch user, then sync-key handling. Every visual change
 * is marshalled through RunOnUiThread, and the shared processing flag gates the commands while
 * work is in flight.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Windows.CodebookCloud;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Services;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using Control = System.Windows.Controls.Control;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.Windows.Shapes.Path;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TabControl = System.Windows.Controls.TabControl;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;
using Visibility = System.Windows.Visibility;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows.Setup
{
    public partial class CreateCodebookCloudAccountPage : System.Windows.Controls.Page
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set in the constructor to Random, and passwordLength to 20; both feed every call
        /// HandleGenerateCodebookCloudPassword makes to PasswordService.
        /// </summary>
        private readonly PasswordFormatType passwordFormatType;
        private readonly int passwordLength;
        private readonly IApplicationContext applicationContext;
        private readonly IPageHostWindow<Windows.Setup.Page> pageHostWindow;
        /// <summary>
        /// Written only inside RunOnUiThread callbacks and read by the Next and Previous CanExecute
        /// delegates. It stays true from SetBusyDisplay until ResetDisplay or DisplayError clears
        /// it, so a second account request cannot start meanwhile.
        /// </summary>
        private bool processing;
        /// <summary>
        /// Picks the behaviour: the default value shows the Previous button, and
        /// DisplayFlow.CreateAccount adds the existence and invitation check and persists
        /// credentials and the sync key.
        /// </summary>
        private readonly DisplayFlow flow;

        private SetupWindowViewModel Model { get; set; }

        public CreateCodebookCloudAccountPage(IApplicationContext applicationContext, IPageHostWindow<Windows.Setup.Page> pageHostWindow, DisplayFlow flow)
        {
            this.InitializeComponent();
            this.applicationContext = applicationContext;
            this.pageHostWindow = pageHostWindow;
            this.flow = flow;
            this.passwordFormatType = PasswordFormatType.Random;
            this.passwordLength = 20;

            // The page relies on the host window's DataContext being a SetupWindowViewModel; if it
            // is not, Model is null and the next line throws.
            this.DataContext = this.Model = pageHostWindow.Window.DataContext as SetupWindowViewModel;
            Model.PublicPricingDisclaimer = Evvefen.StripLib.Properties.Resources.RetrievingPricingInformationForCodebookCloud;
            
            // Pricing is fetched only while no invitation has been answered; an accepted
            // invitation replaces the disclaimer in the Loaded handler instead.
            if(Model.InvitationOfferResponse == default(InvitationOfferResponse))
            {
                Model.GetPublicProductsAsync().ContinueWith(t =>
                {
                    var productListingResponse = t.Result;

                    if(productListingResponse.Status == ResponseStatus.Success)
                    {
                        try
                        {
                            // Takes the product with the lowest YearlyPrice and divides its Price
                            // by 12. For example, a Price of 120 gives 10. With no products,
                            // FirstOrDefault yields null and the resulting exception lands in the
                            // catch below, which shows the "unable" text.
                            var mostExpensiveMonthlyPrice = (double)productListingResponse.Value.Products
                                .OrderBy(x => x.YearlyPrice).FirstOrDefault().Price / 12d;
                            var format = CultureInfo.CurrentCulture;
                            var iso = CultureInfo.CurrentUICulture;
                            // Works on a clone so the culture's shared NumberFormatInfo is not
                            // changed. Whole amounts drop their decimals: 10 prints with zero
                            // digits, while 8.333 keeps the culture's usual count.
                            var tempFormat = (NumberFormatInfo)format.NumberFormat.Clone();
                            {
                                tempFormat.CurrencyDecimalDigits =
                                    mostExpensiveMonthlyPrice % 1 == 0 ? 0 : tempFormat.CurrencyDecimalDigits;
                            }
                            // A neutral UI culture has no region, so RegionInfo cannot be built
                            // from it; its currency symbol is used instead of an ISO code.
                            var currencyCode = iso.IsNeutralCulture
                                ? iso.NumberFormat.CurrencySymbol
                                : new RegionInfo(iso.ToString()).ISOCurrencySymbol;

                            // Template arguments are, in order, the current culture's symbol, the
                            // formatted monthly amount and the currency code.
                            var pricingDisclaimer = string.Format(
                                format,
                                Evvefen.StripLib.Properties.Resources.CodebookCloudPublicPricingDisclaimerTemplate,
                                format.NumberFormat.CurrencySymbol,
                                mostExpensiveMonthlyPrice.ToString("C", tempFormat),
                                currencyCode);

                            logger.Debug(pricingDisclaimer);
                            Model.PublicPricingDisclaimer = pricingDisclaimer;
                        }
                        catch(Exception e)
                        {
                            logger.Info(e, "Failed to retrieve public Codebook Cloud pricing");
                            Model.PublicPricingDisclaimer = Evvefen.StripLib.Properties.Resources.UnableToRetrieveCodebookCloudPricing;
                        }
                    }
                    else
                    {
                        Model.PublicPricingDisclaimer = Evvefen.StripLib.Properties.Resources.UnableToRetrieveCodebookCloudPricing;
                    }
                });
            }

            // Handlers are attached in Loaded rather than the constructor because they use named
            // controls and register the model's navigation buttons for this page.
            this.Loaded += (sender, args) =>
            {
                // With an accepted invitation, the asterisk is cleared and the disclaimer names
                // the inviting sender instead of showing pricing.
                if(!string.IsNullOrEmpty(Model.InvitationCode) && Model.InvitationOfferResponse == InvitationOfferResponse.Accept)
                {
                    Asterisk.Text = string.Empty;
                    Model.PublicPricingDisclaimer = string.Format(Evvefen.StripLib.Properties.Resources.InvitationPromptStatementShortTemplate, Model.Invitation.SenderName);
                }
                ResetDisplay();
                this.CodebookCloudPassword.GotFocus += (s, a) => CodebookCloudPassword.ApplyPasswordBoxRevealModeFix();

                if(string.IsNullOrEmpty(Model.EmailAddress))
                {
                    CodebookCloudEmailAddress.Focus();
                }
                else
                {
                    FirstName.Focus();
                }
                
                // Both handlers are attached before IsChecked is set to true. If the box starts
                // unchecked, that assignment raises Checked and fills in a generated password.
                this.GenerateCodebookCloudPassword.Unchecked += HandleGenerateCodebookCloudPassword;
                this.GenerateCodebookCloudPassword.Checked += HandleGenerateCodebookCloudPassword;
                GenerateCodebookCloudPassword.IsChecked = true;

                // Return in the email or password box behaves like pressing Next, subject to the
                // same CanExecute rules.
                CodebookCloudEmailAddress.KeyUp += (s, e) =>
                {
                    if(e.Key == Key.Return)
                    {
                        if(Model.NextCommand.CanExecute(null))
                        {
                            Model.NextCommand.Execute(null);
                        }
                    }
                };

                CodebookCloudPassword.KeyUp += (s, e) =>
                                               {
                                                   if (e.Key == Key.Return)
                                                   {
                                                       if (Model.NextCommand.CanExecute(null))
                                                       {
                                                           Model.NextCommand.Execute(null);
                                                       }
                                                   }
                                               };

                // Skip is always enabled. It records an AbortSyncSetup stats event tagged
                // step=account and jumps to SetupMasterPassword.
                Model.SetSkip(Visibility.Visible, Evvefen.StripLib.Properties.Resources.SetupSyncLater, () => true, () =>
                {
                    var properties = new List<PayloadExtra>
                                     {
                                         new PayloadExtra
                                         {
                                             Key = "step",
                                             Value = "account"
                                         }
                                     };
                    StatsService.RecordEvent(StatsEventPayloadAction.AbortSyncSetup, properties);
                    pageHostWindow.NavigateToPage(Windows.Setup.Page.SetupMasterPassword);
                });

                // Previous is shown only for the default flow, and is disabled while a request is
                // processing; any other flow hides it and gives no handlers.
                if(this.flow == default(DisplayFlow))
                {
                    Model.SetPrevious(Visibility.Visible, Evvefen.StripLib.Properties.Resources.Previous, () => !processing, pageHostWindow.GoToPreviousPage);
                }
                else
                {
                    Model.SetPrevious(Visibility.Collapsed, string.Empty, null, null);
                }
                // The CanExecute delegate copies the PasswordBox into the model on every
                // evaluation, because PasswordBox.Password is not bound. The terms check counts a
                // null IsChecked as not agreed.
                Model.SetNext(Visibility.Visible, Evvefen.StripLib.Properties.Resources.CreateAccount, () =>
                {
                    if (processing)
                    {
                        return false;
                    }
                    Model.CodebookCloudPassword = CodebookCloudPassword.Password;
                    if (Model.IsEmailAddressValid() && Model.CodebookCloudPasswordIsValid() &&
                        !string.IsNullOrEmpty(Model.FirstName) && !string.IsNullOrEmpty(Model.LastName) &&
                        (AgreeToTermsAndConditions.IsChecked is bool checkedAgreement && checkedAgreement))
                    {
                        return true;
                    }
                    return false;
                }, () =>
                {
                    // The account work blocks on network calls, so it runs on a pool thread;
                    // SetBusyDisplay marshals its own UI changes back.
                    Task.Run(() =>
                    {
                        SetBusyDisplay();
                        CreateCodebookCloudAccount(Model.EmailAddress, Model.CodebookCloudPassword, Model.FirstName, Model.LastName);
                    });
                });
            };
        }

        /// <summary>
        /// Handles both Checked and Unchecked. A null IsChecked counts as unchecked.
        /// </summary>
        private void HandleGenerateCodebookCloudPassword(object sender, RoutedEventArgs args)
        {
            Model.GenerateCodebookCloudPassword = this.GenerateCodebookCloudPassword.IsChecked ?? false;
            if (Model.GenerateCodebookCloudPassword)
            {
                // Requests a password of passwordLength characters in passwordFormatType format.
                // If the result has no value, the box and model keep whatever password they held.
                var result = new PasswordService().Generate(passwordFormatType, passwordLength, true, string.Empty);
                if (result.HasValue())
                {
                    Model.CodebookCloudPassword = CodebookCloudPassword.Password = result.Value;
                }
            }
            else
            {
                // Clearing the box and focusing it hands password entry to the user.
                Model.CodebookCloudPassword = CodebookCloudPassword.Password = string.Empty;
                CodebookCloudPassword.Focus();
            }
        }

        /// <summary>
        /// Sets processing, shows the progress bar and clears any old error.
        /// InvalidateRequerySuggested makes WPF re-evaluate CanExecute, so Next and Previous
        /// disable at once.
        /// </summary>
        private void SetBusyDisplay()
        {
            this.applicationContext.RunOnUiThread(() =>
            {
                processing = true;
                HeaderSeparator.Visibility = Visibility.Hidden;
                ProgressBar.Visibility = Visibility.Visible;
                ErrorMessage.Text = string.Empty;
                ErrorGlyph.Visibility = Visibility.Hidden;
                CommandManager.InvalidateRequerySuggested();
            });
        }

        /// <summary>
        /// Returns the page to its idle state and clears processing; this is the layout the Loaded
        /// handler starts from.
        /// </summary>
        private void ResetDisplay()
        {
            this.applicationContext.RunOnUiThread(() =>
            {
                HeaderSeparator.Visibility = Visibility.Visible;
                ProgressBar.Visibility = Visibility.Collapsed;
                ErrorView.Visibility = Visibility.Collapsed;
                ErrorGlyph.Visibility = Visibility.Collapsed;
                ErrorMessage.Text = string.Empty;
                processing = false;
                CommandManager.InvalidateRequerySuggested();
            });
        }

        /// <summary>
        /// Sets the same elements as ResetDisplay but makes the error view and glyph visible with
        /// the given message.
        /// </summary>
        private void DisplayError(string message)
        {
            this.applicationContext.RunOnUiThread(() =>
            {
                HeaderSeparator.Visibility = Visibility.Visible;
                ProgressBar.Visibility = Visibility.Collapsed;
                ErrorView.Visibility = Visibility.Visible;
                ErrorGlyph.Visibility = Visibility.Visible;
                ErrorMessage.Text = message;
                processing = false;
                CommandManager.InvalidateRequerySuggested();
            });
        }

        /// <summary>
        /// Runs on the worker thread started by Next and blocks on each service call in sequence.
        /// It finishes either by navigating forward or by showing an error.
        /// </summary>
        private void CreateCodebookCloudAccount(string emailAddress, string password, 
            string firstName, string lastName)
        {
            // Only the CreateAccount flow checks whether the address is known. An invitation
            // attached to that address is offered only if none has been answered yet, and the
            // answer is stored on the model before the account is created.
            if (this.flow == DisplayFlow.CreateAccount)
            {
                var accountExistsTask = Model.CodebookCloudAccountExistsAsync(emailAddress);
                // Blocks this worker thread with no timeout until the existence check completes.
                accountExistsTask.Wait(Timeout.InfiniteTimeSpan);
                var accountExistsResponse = accountExistsTask.Result;
                
                if(accountExistsResponse.Status == ResponseStatus.Success)
                {
                    if((Model.InvitationOfferResponse == default(InvitationOfferResponse)) 
                       && (accountExistsResponse.Value.Invitation != null))
                    {
                        var invitationPrompt = new InvitationOffer(this.applicationContext, this.pageHostWindow.Window);
                        var invitationOfferResponse = invitationPrompt.Display(accountExistsResponse.Value.Invitation);

                        Model.SetInvitationResponseData(accountExistsResponse.Value.Invitation, invitationOfferResponse);
                    }
                }
            }
            // Success requires both a Success status and a true Value; any other combination falls
            // to the error branch.
            var response = Model.CreateCodebookCloudAccount(emailAddress, password, firstName, lastName, Model.InvitationCode);
            if(response.Status == ResponseStatus.Success && response.Value)
            {
                var authResult = Model.CodebookCloudAuthenticateWithLoginCredentials(emailAddress, password);
                if(authResult.Status == AuthenticationStatus.Authenticated)
                {
                    // Retrieve the user's ID
                    var userResponse = Model.RequestCodebookCloudUser();
                    // A failed user lookup is ignored, and the flow continues without setting the
                    // user.
                    if(userResponse.Status == ResponseStatus.Success)
                    {
                        Model.SetCodebookCloudUser(userResponse.Value);
                    }

                    // A new key is generated unless a local database exists and already holds one.
                    // When the database exists, the sync service type is also switched to Codebook
                    // Cloud.
                    var syncKey = new SyncKey();
                    var generateSyncKey = true;
                    if(applicationContext.DatabaseExists)
                    {
                        applicationContext.RegistryPreferences.SetSyncServiceType(SyncServiceType.CodebookCloud);
                        var repo = new SyncKeyRepository(applicationContext.Connection.DatabaseConnection);
                        generateSyncKey = !repo.GetSyncKeyExists();
                    }

                    if (generateSyncKey)
                    {
                        syncKey.GenerateNewKey();
                        Model.SyncKey = syncKey.RawValue;
                        Model.GeneratedSyncKey = true;
                    }

                    // When we are shown CreateCodebookCloudAccountPage from ExistingSetup, we are not create 
                    // a new account, we are just logging in and we don't want to store the sync key after
                    // we log in here nor do we want to store the CBC account credentials until the user clicks
                    // save on the ExistingSetup page.
                    if (this.flow == DisplayFlow.CreateAccount)
                    {
                        ((ICodebookCloud)applicationContext).StoreCodebookCloudAccountInDatabase(emailAddress, password);
                        if (generateSyncKey)
                        {
                            new SyncKeyRepository(applicationContext.Connection.DatabaseConnection).Save(syncKey.RawValue);
                            applicationContext.SyncKeyValue = syncKey.RawValue;
                        }
                    }
                    // With no invitation code, the user goes on to choose a subscription. With a
                    // code, the subscription status is requested before the activation page is
                    // shown.
                    this.applicationContext.RunOnUiThread(() =>
                    {
                        if (string.IsNullOrEmpty(Model.InvitationCode))
                        {
                            pageHostWindow.NavigateToPage(Windows.Setup.Page.SelectSubscription);
                        }
                        else
                        {
                            Model.GetSubscriptionStatus();
                            pageHostWindow.NavigateToPage(Windows.Setup.Page.CodebookCloudActivated);
                        }
                    });
                }
                else
                {
                    this.applicationContext.RunOnUiThread(() =>
                    {
                        // ResetDisplay and DisplayError set the same visibility values except the
                        // error view and glyph. With these calls running in order, the error state
                        // is what remains.
                        ResetDisplay();
                        DisplayError(authResult.Error.Message);
                        logger.Error(authResult.Error.Message);
                    });
                }
            }
            else
            {
                this.applicationContext.RunOnUiThread(() =>
                {
                    ResetDisplay();
                    DisplayError(response.Error.Message);
                    logger.Error(response.Error.Message);
                });
            }
        }

        /// <summary>
        /// Only Hyperlink senders are handled. The link's CommandParameter is passed to the shared
        /// HyperlinkCommand.
        /// </summary>
        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Hyperlink hyperlink)
            {
                DefaultCommands.HyperlinkCommand.Execute(hyperlink.CommandParameter);
            }
        }
    }
}
