/*
 * Backs the setup window: it holds every choice the user makes across the setup panes and the data
 * returned by the cloud service, then packs them into a NewInstallConfiguration through
 * CreateConfiguration. For new-install flows the constructor builds its own cloud client and
 * passes this instance in as that client's OAuth credential store, so credentials and user data
 * flow back into the private fields here; other flows reuse the application-wide client. The three
 * navigation buttons are rebound per pane through SetSkip, SetPrevious and SetNext, whose commands
 * read the ButtonEnabled delegate properties each time WPF asks whether they can execute. The
 * async cloud wrappers only move synchronous client calls onto the thread pool with Task.Run.
 * CreateConfiguration reads whatever the panes and authentication steps have stored by the time it
 * is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NLog;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Windows.CodebookCloud;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows.Setup
{
    /// <summary>
    /// Implements IOAuthCredentialStore so that a client built in the constructor keeps its tokens
    /// and user in this object instead of a persisted store.
    /// </summary>
    public class SetupWindowViewModel : ViewModelBase, IOAuthCredentialStore
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IApplicationContext application;
        private readonly DisplayFlow displayFlow;

        /// <summary>
        /// Fixed at construction by the display flow; every cloud call in this class goes through
        /// this one client.
        /// </summary>
        public readonly ICodebookCloudClient client;
        /// <summary>
        /// Null until SetCodebookCloudCredentials runs; GetCodebookCloudCredentials replaces null
        /// with UnAuthenticated, but CreateConfiguration copies the raw field.
        /// </summary>
        private OAuthCredentials credentials;
        private User user;

        /// <summary>
        /// Pushed into ProductListing by the FilteredProducts getter; the constructor starts it at
        /// Year.
        /// </summary>
        private PriceInterval preferredPriceInterval;
        private bool subscriptionStatusPanelVisible;
        private bool masterPasswordAcquiredFromSyncKeyImportVisible;
        private string publicPricingDisclaimer;
        private string webCamStatusMessage;
        private string qrCodeScanStatus;
        private string successTitleMessage;

        /// <summary>
        /// Raw key bytes; GeneratedSyncKey and ImportedSyncKey record where they came from.
        /// </summary>
        private byte[] syncKey;
        private string codebookCloudLoginErrorMessage;
        private bool generatedSyncKey;
        private bool importedSyncKey;
        private bool generateCodebookCloudPassword;
        private string decodeSyncKeyError;
        private InvitationOfferResponse invitationOfferResponse;
        private string invitationCode;
        private InvitationCard invitation;

        private string emailAddress;
        private string codebookCloudAuthorizationId;
        private string codebookCloudPassword;
        private string firstName;
        private string lastName;
        private string title;


        private Visibility skipVisibility;
        private string skipContent;
        private ICommand skipCommand;
        private Visibility previousVisibility;
        private string previousContent;
        private ICommand previousCommand;
        private Visibility nextVisibility;
        private string nextContent;
        private ICommand nextCommand;
        private bool enableStats;
        private bool displayNotificationWhenApplicationLocks;
        private LabelSortType selectedLabelSortType;
        private ObservableCollection<LabelSortOption> labelSortOptions;
        private bool autoTimeoutEnabled;
        private ObservableCollection<AutoTimeoutOption> autoTimeoutOptions;
        private int selectedTimeoutPeriod;
        private string masterPassword;
        private List<string> masterPasswordWarnings;
        /// <summary>
        /// Enabled delegates read by the navigation commands' CanExecute; a null delegate counts as
        /// disabled because the commands fall back to false.
        /// </summary>
        private Func<bool> skipButtonEnabled;
        private Func<bool> previousButtonEnabled;
        private Func<bool> nextButtonEnabled;
        private bool skipButtonFocus;
        private bool previousButtonFocus;
        private bool nextButtonFocus;

        private bool createdCodebookCloudAccount;
        private ProductListing productListing;
        /// <summary>
        /// Only holds the last list returned by the FilteredProducts getter; it is recomputed on
        /// every read.
        /// </summary>
        private IList<Product> filteredProducts;
        private Product selectedProduct;
        private string busyMessage;
        private string subscriptionDescription;
        private Visibility comboBoxVisibility;
        private string selectedWebCamName;
        private IEnumerable webCamNames;


        public event EventHandler<string> SelectedWebCamNameChanged;

        public SetupWindowViewModel(IApplicationContext application, DisplayFlow displayFlow)
            : base(application)
        {
            this.application = application;
            this.displayFlow = displayFlow;

            // NewInstall and NewInstallWithInvitationCode get a fresh client whose OAuthClient and
            // credential store are both this view model; every other flow takes the shared
            // ICodebookCloudClient service.
            client = this.displayFlow == DisplayFlow.NewInstall ||
                     this.displayFlow == DisplayFlow.NewInstallWithInvitationCode
                ? new CodebookCloudClient(application, new OAuthClient(application, this), this)
                : application.GetApplicationService<ICodebookCloudClient>();

            AutoTimeoutEnabled = true;
            AutoTimeoutOptions = AutoTimeoutOption.DefaultAutoTimeoutOptions;
            // Preselects the second entry of the default timeout list, so that list needs at least
            // two options.
            SelectedTimeoutPeriod = AutoTimeoutOptions[1].Value;

            LabelSortOptions = LabelSortOption.DefaultLabelSortOptions;
            // The first label sort option is the default selection.
            SelectedLabelSortType = LabelSortOptions[0].Value;
            DisplayNotificationWhenApplicationLocks = true;
            EnableStats = true;

            HelloLoginOptions = HelloLoginOption.DefaultHelloLoginOptions;
            HelloPasswordReminderPeriods = HelloPasswordReminderPeriod.DefaultHelloPasswordReminderPeriods;
            PreferredPriceInterval = PriceInterval.Year;

            // Hello defaults are set only when Hello is available; otherwise unlock stays false,
            // the option keeps its default enum value and the reminder period stays 0.
            if (application.WindowsHelloService.IsHelloAvailable)
            {
                EnableWindowsHelloUnlock = true;
                // Assigning UnlockOnly here does not reach the StoreCredential branch in the
                // setter, which runs only for FirstLoginAndUnlock.
                SelectedWindowsHelloOption = HelloLoginType.UnlockOnly;
                // Third entry of the default reminder period list.
                SelectedHelloPasswordReminderPeriod = HelloPasswordReminderPeriods[2].Value;
            }
        }


        public PriceInterval PreferredPriceInterval
        {
            get => preferredPriceInterval;
            set
            {
                preferredPriceInterval = value;
                OnPropertyChanged(this, "PreferredPriceInterval");
                // FilteredProducts depends on this interval because its getter writes it into the
                // listing, so the view must re-read it.
                OnPropertyChanged(this, "FilteredProducts");
            }
        }

        public bool SubscriptionStatusPanelVisible
        {
            get => subscriptionStatusPanelVisible;
            set
            {
                subscriptionStatusPanelVisible = value;
                OnPropertyChanged(this, "SubscriptionStatusPanelVisible");
            }
        }

        /// <summary>
        /// Collapses the grid row to zero height when the sync-key password message is hidden and
        /// sizes it to content when shown.
        /// </summary>
        public GridLength MasterPasswordRowHeight
        {
            get
            {
                return !MasterPasswordAcquiredFromSyncKeyImportVisible
                    ? new GridLength(0)
                    : GridLength.Auto;
            }
        }

        public bool MasterPasswordAcquiredFromSyncKeyImportVisible
        {
            get => masterPasswordAcquiredFromSyncKeyImportVisible;
            set
            {
                masterPasswordAcquiredFromSyncKeyImportVisible = value;
                OnPropertyChanged(this, "MasterPasswordAcquiredFromSyncKeyImportVisible");
                // Raised here because MasterPasswordRowHeight has no field of its own and derives
                // from this flag.
                OnPropertyChanged(this, "MasterPasswordRowHeight");
            }
        }

        public string PublicPricingDisclaimer
        {
            get => publicPricingDisclaimer;
            set
            {
                publicPricingDisclaimer = value;
                OnPropertyChanged(this, "PublicPricingDisclaimer");
            }
        }

        public string WebCamStatusMessage
        {
            get => webCamStatusMessage;
            set
            {
                webCamStatusMessage = value;
                OnPropertyChanged(this, "WebCamStatusMessage");
            }
        }

        public string QRCodeScanStatus
        {
            get => qrCodeScanStatus;
            set
            {
                qrCodeScanStatus = value;
                OnPropertyChanged(this, "QRCodeScanStatus");
            }
        }

        public string SuccessTitleMessage
        {
            get => successTitleMessage;
            set
            {
                successTitleMessage = value;
                OnPropertyChanged(this, "SuccessTitleMessage");
            }
        }

        public byte[] SyncKey
        {
            get => syncKey;
            set
            {
                syncKey = value;
                OnPropertyChanged(this, "SyncKey");
            }
        }

        public string CodebookCloudLoginErrorMessage
        {
            get => codebookCloudLoginErrorMessage;
            set
            {
                codebookCloudLoginErrorMessage = value;
                OnPropertyChanged(this, "CodebookCloudLoginErrorMessage");
            }
        }

        public bool GeneratedSyncKey
        {
            get => generatedSyncKey;
            set
            {
                generatedSyncKey = value;
                OnPropertyChanged(this, "GeneratedSyncKey");
            }
        }

        public bool ImportedSyncKey
        {
            get => importedSyncKey;
            set
            {
                importedSyncKey = value;
                OnPropertyChanged(this, "ImportedSyncKey");
            }
        }

        public bool GenerateCodebookCloudPassword
        {
            get => generateCodebookCloudPassword;
            set
            {
                generateCodebookCloudPassword = value;
                OnPropertyChanged(this, "GenerateCodebookCloudPassword");
            }
        }

        public string DecodeSyncKeyError
        {
            get => decodeSyncKeyError;
            set
            {
                decodeSyncKeyError = value;
                OnPropertyChanged(this, "DecodeSyncKeyError");
            }
        }

        public InvitationOfferResponse InvitationOfferResponse
        {
            get => invitationOfferResponse;
            set
            {
                invitationOfferResponse = value;
                OnPropertyChanged(this, "InvitationOfferResponse");
            }
        }

        public string InvitationCode
        {
            get => invitationCode;
            set
            {
                invitationCode = value;
                OnPropertyChanged(this, "InvitationCode");
            }
        }

        /// <summary>
        /// Stores the card and the response, then keeps the card's code only when the response is
        /// Accept; any other response sets InvitationCode to an empty string.
        /// </summary>
        public void SetInvitationResponseData(InvitationCard invitationCard, InvitationOfferResponse response)
        {
            Invitation = invitationCard;
            InvitationOfferResponse = response;
            // Reads the invitation field that the Invitation setter above has just assigned, so
            // the order of these two lines matters.
            InvitationCode = response == InvitationOfferResponse.Accept ? invitation.Code : string.Empty;
        }

        public InvitationCard Invitation
        {
            get => invitation;
            set
            {
                invitation = value;
                OnPropertyChanged(this, "Invitation");
            }
        }

        public string EmailAddress
        {
            get
            {
                return !string.IsNullOrEmpty(emailAddress) ? emailAddress.ToLower().Trim() : string.Empty;
            }
            set
            {
                emailAddress = value;
                OnPropertyChanged(this, "EmailAddress");
            }
        }

        public string CodebookCloudAuthorizationId
        {
            get => codebookCloudAuthorizationId;
            set
            {
                codebookCloudAuthorizationId = value;
                OnPropertyChanged(this, "CodebookCloudAuthorizationId");
            }
        }

        public string CodebookCloudPassword
        {
            get => codebookCloudPassword;
            set
            {
                codebookCloudPassword = value;
                OnPropertyChanged(this, "CodebookCloudPassword");
            }
        }

        public string FirstName
        {
            get => firstName;
            set
            {
                firstName = value;
                OnPropertyChanged(this, "FirstName");
            }
        }

        public string LastName
        {
            get => lastName;
            set
            {
                lastName = value;
                OnPropertyChanged(this, "LastName");
            }
        }

        public string Title
        {
            get => title;
            set
            {
                title = value;
                OnPropertyChanged(this, "Title");
            }
        }

        public Visibility SkipVisibility
        {
            get => skipVisibility;
            set
            {
                skipVisibility = value;
                OnPropertyChanged(this, "SkipVisibility");
            }
        }

        public string SkipContent
        {
            get => skipContent;
            set
            {
                skipContent = value;
                OnPropertyChanged(this, "SkipContent");
            }
        }

        public ICommand SkipCommand
        {
            get => skipCommand;
            set
            {
                skipCommand = value;
                OnPropertyChanged(this, "SkipCommand");
            }
        }

        public Visibility PreviousVisibility
        {
            get => previousVisibility;
            set
            {
                previousVisibility = value;
                OnPropertyChanged(this, "PreviousVisibility");
            }
        }

        public string PreviousContent
        {
            get => previousContent;
            set
            {
                previousContent = value;
                OnPropertyChanged(this, "PreviousContent");
            }
        }

        public ICommand PreviousCommand
        {
            get => previousCommand;
            set
            {
                previousCommand = value;
                OnPropertyChanged(this, "PreviousCommand");
            }
        }

        public Visibility NextVisibility
        {
            get { return nextVisibility; }
            set
            {
                nextVisibility = value;
                OnPropertyChanged(this, "NextVisibility");
            }
        }

        public string NextContent
        {
            get { return nextContent; }
            set
            {
                nextContent = value;
                OnPropertyChanged(this, "NextContent");
            }
        }

        public ICommand NextCommand
        {
            get { return nextCommand; }
            set
            {
                nextCommand = value;
                OnPropertyChanged(this, "NextCommand");
            }
        }

        /// <summary>
        /// Checks the normalized EmailAddress against ApplicationRegex.EmailAddressRegex, compiling
        /// a new Regex on every call.
        /// </summary>
        public bool IsEmailAddressValid()
        {
            try
            {
                // IgnorePatternWhitespace makes the regex engine skip unescaped whitespace in the
                // pattern, and IgnoreCase ignores letter case.
                const RegexOptions options = RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase;
                var regex = new Regex(ApplicationRegex.EmailAddressRegex, options);

                // Success means the pattern matched somewhere in the string; a full-string check
                // depends on the pattern's own anchors.
                return regex.Match(EmailAddress).Success;
            }
            catch
            {
                // Any exception from building or running the regex is reported as an invalid
                // address.
                return false;
            }
        }

        public bool EnableStats
        {
            get { return enableStats; }

            set
            {
                enableStats = value;
                OnPropertyChanged(this, "EnableStats");
            }
        }

        public bool DisplayNotificationWhenApplicationLocks
        {
            get { return displayNotificationWhenApplicationLocks; }
            set
            {
                displayNotificationWhenApplicationLocks = value;
                OnPropertyChanged(this, "DisplayNotificationWhenApplicationLocks");
            }
        }

        public LabelSortType SelectedLabelSortType
        {
            get { return selectedLabelSortType; }
            set
            {
                selectedLabelSortType = value;
                OnPropertyChanged(this, "SelectedLabelSortType");
            }
        }

        public ObservableCollection<LabelSortOption> LabelSortOptions
        {
            get { return labelSortOptions; }
            set
            {
                labelSortOptions = value;
                OnPropertyChanged(this, "LabelSortOptions");
            }
        }

        public bool AutoTimeoutEnabled
        {
            get { return autoTimeoutEnabled; }
            set
            {
                autoTimeoutEnabled = value;
                OnPropertyChanged(this, "AutoTimeoutEnabled");
            }
        }

        public ObservableCollection<AutoTimeoutOption> AutoTimeoutOptions
        {
            get { return autoTimeoutOptions; }
            set
            {
                autoTimeoutOptions = value;
                OnPropertyChanged(this, "AutoTimeoutOptions");
            }
        }

        public int SelectedTimeoutPeriod
        {
            get { return selectedTimeoutPeriod; }

            set
            {
                selectedTimeoutPeriod = value;
                OnPropertyChanged(this, "SelectedTimeoutPeriod");
            }
        }

        public string MasterPassword
        {
            get { return masterPassword; }
            set
            {
                masterPassword = value;
                OnPropertyChanged(this, "MasterPassword");
            }
        }

        public List<string> MasterPasswordWarnings
        {
            get { return masterPasswordWarnings; }
            set
            {
                masterPasswordWarnings = value;
                OnPropertyChanged(this, "MasterPasswordWarnings");
            }
        }

        /// <summary>
        /// Runs the synchronous AccountExists call on a thread pool thread so the UI thread is not
        /// blocked; failures surface through the returned task.
        /// </summary>
        public Task<Response<AccountExistsResponse>> CodebookCloudAccountExistsAsync(string email)
        {
            return Task.Run(() => client.AccountExists(email));
        }

        /// <summary>
        /// Only requires a non-empty password; no length or strength rule is applied here.
        /// </summary>
        public bool CodebookCloudPasswordIsValid()
        {
            return !string.IsNullOrEmpty(CodebookCloudPassword);
        }

        /// <summary>
        /// Rebinds the Skip button: content, visibility, enabled delegate and a new RelayCommand
        /// are replaced on each call; a null onClick makes the click do nothing, and a null enabled
        /// keeps the button disabled.
        /// </summary>
        public void SetSkip(Visibility visibility, string content = null, Func<bool> enabled = null, Action onClick = null)
        {
            SkipContent = content;
            SkipVisibility = visibility;
            SkipButtonEnabled = enabled;
            // CanExecute reads the SkipButtonEnabled property when it is evaluated rather than
            // capturing the enabled argument, so a later SetNavigationButtonState also controls
            // this command.
            SkipCommand = new RelayCommand(x => onClick?.Invoke(), x => SkipButtonEnabled?.Invoke() ?? false);
        }

        /// <summary>
        /// Same pattern as SetSkip, applied to the Previous button.
        /// </summary>
        public void SetPrevious(Visibility visibility, string content = null, Func<bool> enabled = null, Action onClick = null)
        {
            PreviousContent = content;
            PreviousVisibility = visibility;
            PreviousButtonEnabled = enabled;
            PreviousCommand = new RelayCommand(x => onClick?.Invoke(), x => PreviousButtonEnabled?.Invoke() ?? false);
        }

        /// <summary>
        /// Same pattern as SetSkip for the Next button, except the caption has no default and must
        /// be passed.
        /// </summary>
        public void SetNext(Visibility visibility, string content, Func<bool> enabled = null, Action onClick = null)
        {
            NextContent = content;
            NextVisibility = visibility;
            NextButtonEnabled = enabled;
            NextCommand = new RelayCommand(x => onClick?.Invoke(), x => NextButtonEnabled?.Invoke() ?? false);
        }

        /// <summary>
        /// Replacing this delegate raises a change notification, but the button only re-checks
        /// CanExecute when WPF requeries commands, which SetNavigationButtonState forces.
        /// </summary>
        public Func<bool> SkipButtonEnabled
        {
            get { return skipButtonEnabled; }
            set
            {
                skipButtonEnabled = value;
                OnPropertyChanged(this, "SkipButtonEnabled");
            }
        }

        public Func<bool> PreviousButtonEnabled
        {
            get { return previousButtonEnabled; }
            set
            {
                previousButtonEnabled = value;
                OnPropertyChanged(this, "PreviousButtonEnabled");
            }
        }

        public Func<bool> NextButtonEnabled
        {
            get { return nextButtonEnabled; }
            set
            {
                nextButtonEnabled = value;
                OnPropertyChanged(this, "NextButtonEnabled");
            }
        }

        public bool SkipButtonFocus
        {
            get { return skipButtonFocus; }
            set
            {
                skipButtonFocus = value;
                OnPropertyChanged(this, "SkipButtonFocus");
            }
        }

        public bool PreviousButtonFocus
        {
            get { return previousButtonFocus; }
            set
            {
                previousButtonFocus = value;
                OnPropertyChanged(this, "PreviousButtonFocus");
            }
        }

        public bool NextButtonFocus
        {
            get { return nextButtonFocus; }
            set
            {
                nextButtonFocus = value;
                OnPropertyChanged(this, "NextButtonFocus");
            }
        }


        #region Create Account Pane

        /// <summary>
        /// Plain auto-property with no change notification; it is copied as-is into the
        /// configuration.
        /// </summary>
        public bool CredentialsRestoredFromAuthorizationId { get; set; }

        #endregion 

        #region IOAuthCredentialStore Implementation

        /// <summary>
        /// Called by the cloud client when it needs tokens; returns UnAuthenticated rather than
        /// null before any login.
        /// </summary>
        public OAuthCredentials GetCodebookCloudCredentials()
        {
            return credentials ?? OAuthCredentials.UnAuthenticated;
        }

        /// <summary>
        /// Called by the cloud client after authentication; the credentials are always kept in
        /// memory.
        /// </summary>
        public void SetCodebookCloudCredentials(OAuthCredentials oauthCredentials)
        {
            credentials = oauthCredentials;

            // Only the CreateAccount and SelectSubscription flows persist credentials to user
            // preferences right away; in the new-install flows they stay in memory until
            // CreateConfiguration copies them.
            if (displayFlow == DisplayFlow.CreateAccount || displayFlow == DisplayFlow.SelectSubscription)
            {
                application.GetApplicationService<UserPreferences>().SetCodebookCloudCredentials(credentials);
            }
        }

        /// <summary>
        /// Returns null until SetCodebookCloudUser has been called.
        /// </summary>
        public User GetCodebookCloudUser()
        {
            return user;
        }

        public void SetCodebookCloudUser(User codebookCloudUser)
        {
            user = codebookCloudUser;
        }
        #endregion


        /// <summary>
        /// Takes a snapshot of the current pane choices; calling it before authentication leaves
        /// the cloud credentials and user null.
        /// </summary>
        public NewInstallConfiguration CreateConfiguration()
        {
            // Sample data is added only when no sync key was imported, and the master password is
            // stored with Hello only when the selected option is FirstLoginAndUnlock.
            var configuration = new NewInstallConfiguration
            {
                MasterPassword = MasterPassword,
                CodebookCloudCredentials = credentials,
                CodebookCloudUser = user,
                CodebookCloudEmailAddress = EmailAddress,
                CodebookCloudPassword = CodebookCloudPassword,
                SyncKey = SyncKey,
                GeneratedSyncKey = GeneratedSyncKey,
                AutoTimeoutEnabled = AutoTimeoutEnabled,
                SelectedTimeoutPeriod = SelectedTimeoutPeriod,
                SelectedLabelSortType = SelectedLabelSortType,
                DisplayNotificationWhenApplicationLocks = DisplayNotificationWhenApplicationLocks,
                EnableAnonymousStatistics = EnableStats,
                CredentialsRestoredFromAuthorizationId = CredentialsRestoredFromAuthorizationId,
                IncludeSampleDataOnSetup = !ImportedSyncKey,
                CreatedCodebookCloudAccount = CreatedCodebookCloudAccount,
                EnableWindowsHelloUnlock = EnableWindowsHelloUnlock,
                EnableStoreMasterPasswordWithHello = SelectedWindowsHelloOption == HelloLoginType.FirstLoginAndUnlock,
                HelloPasswordReminderPeriod = SelectedHelloPasswordReminderPeriod
            };

            return configuration;
        }


        #region Subscription Pane

        public bool CreatedCodebookCloudAccount
        {
            get { return createdCodebookCloudAccount; }
            set
            {
                createdCodebookCloudAccount = value;
                OnPropertyChanged(this, "CreatedCodebookCloudAccount");
            }
        }

        /// <summary>
        /// Setting a listing refreshes the three properties that are computed from it.
        /// </summary>
        public ProductListing ProductListing
        {
            get => productListing;
            set
            {
                productListing = value;
                OnPropertyChanged(this, "ProductListing");
                OnPropertyChanged(this, "LoyaltyDiscountDescription");
                OnPropertyChanged(this, "PromotionOfferAvailable");
                OnPropertyChanged(this, "FilteredProducts");
            }
        }

        /// <summary>
        /// Returns null with no listing; otherwise it writes PreferredPriceInterval into the
        /// listing on every read and returns the listing's FilteredProducts for that interval.
        /// </summary>
        public IList<Product> FilteredProducts
        {
            get
            {
                if (ProductListing == null)
                {
                    return null;
                }

                ProductListing.PreferredPriceInterval = PreferredPriceInterval;
                filteredProducts = ProductListing?.FilteredProducts;
                return filteredProducts;
            }
            // The assigned value is ignored; a set only raises a change notification so bindings
            // re-read the getter.
            set => OnPropertyChanged(this, "FilteredProducts");
        }

        /// <summary>
        /// True when the current listing has a promotion offer; false with no listing.
        /// </summary>
        public bool PromotionOfferAvailable
        {
            get { return ProductListing?.PromotionOffer != null; }
        }

        /// <summary>
        /// Empty when there is no listing or no free trial; with a free trial it prefers the
        /// promotion's duration text over the fixed 30-day trial text.
        /// </summary>
        public string LoyaltyDiscountDescription
        {
            get
            {
                if (ProductListing == null || !ProductListing.IsFreeTrialAvailable)
                {
                    return string.Empty;
                }

                if (ProductListing.IsFreeTrialAvailable)
                {
                    if (ProductListing.PromotionOffer != null)
                    {
                        // Fills the template with the offer's duration length and its displayable
                        // period, for example a length of 3 and a monthly period.
                        return string.Format(Resources.FreeForDurationPeriodTemplate,
                            ProductListing.PromotionOffer.DurationLength,
                            ProductListing.PromotionOffer.DisplayableDurationPeriod);
                    }
                    else
                    {
                        return Resources.Includes30DayFreeTrial;
                    }
                }

                return string.Empty;
            }
        }

        public Product SelectedProduct
        {
            get { return selectedProduct; }

            set
            {
                selectedProduct = value;
                OnPropertyChanged(this, "SelectedProduct");
            }
        }

        public string BusyMessage
        {
            get { return busyMessage; }

            set
            {
                busyMessage = value;
                OnPropertyChanged(this, "BusyMessage");
            }
        }

        public string SubscriptionDescription
        {
            get { return subscriptionDescription; }

            set
            {
                subscriptionDescription = value;
                OnPropertyChanged(this, "SubscriptionDescription");
            }
        }


        public Visibility ComboBoxVisibility
        {
            get { return comboBoxVisibility; }
            set
            {
                comboBoxVisibility = value;
                OnPropertyChanged(this, "ComboBoxVisibility");
                // Forces WPF to re-query CanExecute on all commands, since button enablement may
                // depend on which controls are shown.
                CommandManager.InvalidateRequerySuggested();
            }
        }
        #endregion


        #region WebCam Select Pane

        /// <summary>
        /// Every assignment, even of the same name, raises the property notification and then
        /// SelectedWebCamNameChanged with the new name, and then asks WPF to re-query commands.
        /// </summary>
        public string SelectedWebCamName
        {
            get { return selectedWebCamName; }
            set
            {
                selectedWebCamName = value;
                OnPropertyChanged(this, "SelectedWebCamName");
                SelectedWebCamNameChanged?.Invoke(this, value);
                CommandManager.InvalidateRequerySuggested();
            }
        }


        /// <summary>
        /// Replacing the camera list asks WPF to re-query CanExecute on all commands.
        /// </summary>
        public IEnumerable WebCamNames
        {
            get { return webCamNames; }

            set
            {
                webCamNames = value;
                OnPropertyChanged(this, "WebCamNames");
                CommandManager.InvalidateRequerySuggested();
            }
        }


        #endregion

        #region Windows Hello

        private bool _enableWindowsHelloUnlock;
        private HelloLoginType _selectedWindowsHelloOption;
        private ObservableCollection<HelloLoginOption> _helloLoginOptions;
        private ObservableCollection<HelloPasswordReminderPeriod> _helloPasswordReminderPeriods;
        /// <summary>
        /// Backing field for SelectedHelloPasswordReminderPeriod; the constructor sets it only when
        /// Hello is available.
        /// </summary>
        private int _selectedHelloHelloPasswordReminderPeriod;

        /// <summary>
        /// Switching unlock off also forces the option back to UnlockOnly, so CreateConfiguration
        /// then reports EnableStoreMasterPasswordWithHello as false.
        /// </summary>
        public bool EnableWindowsHelloUnlock
        {
            get => _enableWindowsHelloUnlock;
            set
            {
                _enableWindowsHelloUnlock = value;

                if (!value)
                {
                    SelectedWindowsHelloOption = HelloLoginType.UnlockOnly;
                }

                OnPropertyChanged(this, nameof(EnableWindowsHelloUnlock));
            }
        }

        /// <summary>
        /// Reads availability from the running App's Hello service on every get, not from the
        /// injected application context.
        /// </summary>
        public Visibility EnableWindowsHelloAuthVisibility
        {
            get
            {
                return !((App) Application.Current).WindowsHelloService.IsHelloAvailable
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        /// <summary>
        /// Calls StoreCredential with the current MasterPassword only when the value changes to
        /// FirstLoginAndUnlock, so the master password must already be set; choosing the same
        /// option again stores nothing, and switching away calls nothing on the service here.
        /// </summary>
        public HelloLoginType SelectedWindowsHelloOption
        {
            get => _selectedWindowsHelloOption;
            set
            {
                if (value == HelloLoginType.FirstLoginAndUnlock && value != _selectedWindowsHelloOption)
                {
                    ((App) Application.Current).WindowsHelloService.StoreCredential(MasterPassword);
                }

                _selectedWindowsHelloOption = value;
                OnPropertyChanged(this, nameof(SelectedWindowsHelloOption));
            }
        }

        public ObservableCollection<HelloLoginOption> HelloLoginOptions
        {
            get => _helloLoginOptions;
            set
            {
                _helloLoginOptions = value;
                OnPropertyChanged(this, nameof(HelloLoginOptions));
            }
        }

        public ObservableCollection<HelloPasswordReminderPeriod> HelloPasswordReminderPeriods
        {
            get => _helloPasswordReminderPeriods;
            set
            {
                _helloPasswordReminderPeriods = value;
                OnPropertyChanged(this, "HelloPasswordReminderPeriods");
            }
        }

        public int SelectedHelloPasswordReminderPeriod
        {
            get => _selectedHelloHelloPasswordReminderPeriod;
            set
            {
                _selectedHelloHelloPasswordReminderPeriod = value;
                OnPropertyChanged(this, "SelectedHelloPasswordReminderPeriod");
            }
        }

        #endregion Windows Hello
        
        #region Web

        /// <summary>
        /// Synchronous call that sets CreatedCodebookCloudAccount from the result of each attempt:
        /// true only when the status is Success and the value is true, so a later failed attempt
        /// clears it.
        /// </summary>
        public Response<bool> CreateCodebookCloudAccount(string ccEmail, string ccPassword,
            string firstName, string lastName, string invitationCode)
        {
            var response = client.CreateAccount(ccEmail, ccPassword, firstName, lastName, invitationCode);
            CreatedCodebookCloudAccount = response.Status == ResponseStatus.Success && response.Value;
            return response;
        }

        /// <summary>
        /// Synchronous pass-through; any tokens obtained come back through
        /// SetCodebookCloudCredentials when this view model is the client's store.
        /// </summary>
        public OAuthAuthenticationResult CodebookCloudAuthenticateWithLoginCredentials(string ccEmail, string ccPassword)
        {
            return client.AuthenticateWithLoginCredentials(ccEmail, ccPassword);
        }

        /// <summary>
        /// Same as the login-credentials path but uses a stored authorization id instead of email
        /// and password.
        /// </summary>
        public OAuthAuthenticationResult CodebookCloudAuthenticateWithAuthenticationId(string authenticationId)
        {
            return client.AuthenticateWithAuthorizationId(authenticationId);
        }

        /// <summary>
        /// Casts the client to IMessageService; an explicit cast throws InvalidCastException if the
        /// client does not implement it.
        /// </summary>
        public Response<User> RequestCodebookCloudUser()
        {
            return ((IMessageService) client).GetUser();
        }
        
        /// <summary>
        /// Thread-pool wrapper for the listing the client returns, which GetPublicProductsAsync
        /// fetches through a separate call.
        /// </summary>
        public Task<Response<ProductListing>> GetProductListingAsync()
        {
            return Task.Run(() => client.GetProductListing());
        }

        public Task<Response<ProductListing>> GetPublicProductsAsync()
        {
            return Task.Run(() => client.GetPublicProducts());
        }

        /// <summary>
        /// Note the argument order: the client takes the redirect URL first, then the product's
        /// Identifier and the promotion id; a null product faults the returned task.
        /// </summary>
        public Task<Response<string>> GetPurchaseUrlAsync(Product product, string redirectUrl, string promotionId)
        {
            return Task.Run(() => client.RequestPurchaseUrl(redirectUrl, product.Identifier, promotionId));
        }

        /// <summary>
        /// Async wrapper; GetSubscriptionStatus below makes the same call on the calling thread.
        /// </summary>
        public Task<Response<SubscriptionStatus>> GetSubscriptionStatusAsync()
        {
            return Task.Run(() => client.GetSubscriptionStatus());
        }

        public Response<SubscriptionStatus> GetSubscriptionStatus()
        {
            return client.GetSubscriptionStatus();
        }

        
        /// <summary>
        /// Returns the client's own authentication state, which can differ from whether credentials
        /// are set in this store when the shared client is in use.
        /// </summary>
        public bool GetCodebookCloudAuthenticationStatus()
        {
            return client.Authenticated();
        }

        /// <summary>
        /// Replaces all three enabled delegates with the same constant and forces a requery, so
        /// SetNavigationButtonState(false) disables Skip, Previous and Next together during a busy
        /// operation.
        /// </summary>
        public void SetNavigationButtonState(bool enabled)
        {
            // The lambdas capture the enabled argument, so the state stays fixed until this method
            // runs again or a SetSkip, SetPrevious or SetNext call installs a new delegate.
            SkipButtonEnabled = () => enabled;
            PreviousButtonEnabled = () => enabled;
            NextButtonEnabled = () => enabled;
            // Needed because the existing RelayCommands are not replaced here; WPF re-evaluates
            // their CanExecute only when commands are requeried.
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion
    }
}
