/*
 * Backs a WPF window for sharing with contacts. It loads the user's key pair and the active,
 * pending and trusted contact public keys from the message coordinator, and exposes them through a
 * grouped and sorted collection view. It also offers commands to share with, add, approve, reject,
 * trust, untrust, remove and inspect contacts. The approve, reject, trust, untrust and remove
 * commands run their coordinator call on a background task, then marshal back to the UI thread to
 * call Reset, which reloads the keys and rebinds the view, and raise GeneralErrorOccurred when the
 * call reports failure. Confirmations come from public Func fields set by the caller, and view
 * actions such as magnifying the fingerprint or showing contact details are requested through
 * events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using NLog;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows.CodebookCloud.DeadDrop
{
    /// <summary>
    /// Commands are created lazily on first access and cached in their fields, so bindings and
    /// GetMenuItems always get the same instance back.
    /// </summary>
    public class ShareWithWindowViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Class-wide NLog logger, used when GetMenuItems receives a null key.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IMessageCoordinator messageCoordinator;

        private readonly ICodebookCloudClient codebookCloudClient;

        private IApplicationContext application;

        private Visibility activityIndicatorVisibility;

        /// <summary>
        /// The user's own key pair as loaded by Reset; Fingerprint is computed from it on each
        /// read.
        /// </summary>
        private Maybe<KeyPair> keyPair;

        private string fingerprint;

        /// <summary>
        /// Contact id the view asks to open; Reset looks it up after every reload and requests that
        /// contact's details.
        /// </summary>
        private string contactIdToView;

        private ICommand magnifyFingerprintCommand;

        private readonly ICommand shareCommand;

        private ICommand shareWithWrapperCommand;

        private string addContactEmailAddress;

        private ICommand sendAddContactCommand;

        private string addContactResultMessage;

        private IList<PublicKey> publicKeys;

        /// <summary>
        /// Created once by Reset and then reused, so grouping, sorting and view state survive
        /// refreshes.
        /// </summary>
        private CollectionViewSource publicKeyViewSource;

        private string searchText;

        private ICommand approvePendingContactCommand;

        private ICommand rejectApprovedContactCommand;

        private ICommand trustContactCommand;

        private ICommand unTrustContactCommand;

        private ICommand removeApprovedContactCommand;

        private ICommand viewContactDetailsCommand;

        #endregion

        #region Constructors


        /// <summary>
        /// shareCommand performs the actual share and is invoked only through ShareWithCommand,
        /// after the pending-contact checks there.
        /// </summary>
        public ShareWithWindowViewModel(
            IApplicationContext application,
            IMessageCoordinator messageCoordinator,
            ICodebookCloudClient codebookCloudClient,
            ICommand shareCommand) : base(application)
        {
            this.application = application;
            this.messageCoordinator = messageCoordinator;
            this.codebookCloudClient = codebookCloudClient;
            this.shareCommand = shareCommand;

            ActivityIndicatorVisibility = Visibility.Hidden;
            // The subscription is guarded, so with a null coordinator the indicator is driven only
            // by the commands below.
            if (messageCoordinator != null)
            {
                this.messageCoordinator.SendMessageStarted += (s, a) =>
                {
                    ActivityIndicatorVisibility = Visibility.Visible;
                };
                this.messageCoordinator.SendMessageCompleted += (s, a) =>
                {
                    ActivityIndicatorVisibility = Visibility.Hidden;
                };
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised on the UI thread with a DisplayError whenever a coordinator call returns a
        /// Failure status.
        /// </summary>
        public event EventHandler<DisplayError> GeneralErrorOccurred;

        #endregion

        #region Properties
        
        /// <summary>
        /// Queries the cloud client on every read rather than caching the result; any status other
        /// than Success yields an empty string.
        /// </summary>
        public string InviteToAccountUrl
        {
            get
            {
                var inviteUrlResult = codebookCloudClient.GetInviteToAccountUrl();
                if (inviteUrlResult.Status == ResponseStatus.Success)
                {
                    return inviteUrlResult.Value;
                }

                return string.Empty;
            }
        }
        
        /// <summary>
        /// False when there is no application context or no current subscription status; otherwise
        /// the value of the status' own owner flag.
        /// </summary>
        public bool IsAccountOwner
        {
            get
            {
                if (application != null)
                {
                    return application.CurrentSubscriptionStatus != null &&
                           application.CurrentSubscriptionStatus.IsAccountOwner;
                }

                return false;
            }
        }

        public Maybe<KeyPair> KeyPair
        {
            get { return keyPair; }
            set
            {
                // Also notifies Fingerprint, because that value is derived from the key pair.
                keyPair = value;
                OnPropertyChanged(this, "KeyPair");
                OnPropertyChanged(this, "Fingerprint");
            }
        }

        public string Fingerprint
        {
            get 
            {
                // Returns the fingerprint of the public key in KeyPair, or the localized unknown
                // text when KeyPair is null or holds nothing.
                if (KeyPair != null && !KeyPair.IsNothing())
                {
                    return PublicKey.ComputeFingerprint(KeyPair.Value.public_key);
                }
                else
                {
                    return Resources.UnknownFingerprint;
                }
            }
            set
            {
                fingerprint = value;
                OnPropertyChanged(this, "Fingerprint");
            }
        }

        public string ContactIdToView
        {
            get { return contactIdToView; }
            set
            {
                contactIdToView = value;
                OnPropertyChanged(this, "ContactIdToView");
            }
        }

        public event EventHandler MagnifyFingerprint;

        /// <summary>
        /// Only raises MagnifyFingerprint, and nothing happens when the event has no subscriber.
        /// </summary>
        public ICommand MagnifyFingerprintCommand
        {
            get
            {
                if (magnifyFingerprintCommand == null)
                {
                    magnifyFingerprintCommand = new RelayCommand(
                        x =>
                        {
                            if (MagnifyFingerprint != null)
                            {
                                MagnifyFingerprint(this, EventArgs.Empty);
                            }
                        });
                }
                return magnifyFingerprintCommand;
            }
        }

        /// <summary>
        /// Bound by the view. The constructor handlers and each command set it to Visible before
        /// their work, and Reset or the add-contact continuation set it back to Hidden.
        /// </summary>
        public Visibility ActivityIndicatorVisibility
        {
            get { return activityIndicatorVisibility; }
            set
            {
                activityIndicatorVisibility = value;
                OnPropertyChanged(this, "ActivityIndicatorVisibility");
            }
        }
        
        /// <summary>
        /// Wraps the injected share command with extra handling for contacts whose verification is
        /// still pending.
        /// </summary>
        public ICommand ShareWithCommand
        {
            get
            {
                if (shareWithWrapperCommand == null)
                {
                    shareWithWrapperCommand = new RelayCommand(
                        x =>
                        {
                            var publicKey = x as PublicKey;
                            if (publicKey != null)
                            {
                                // Pending keys go through ConfirmPendingContactSharePredicate
                                // first. If no predicate is set the result is null, so neither
                                // branch matches and the share goes ahead unchanged.
                                if (publicKey.Verified == Verified.Pending)
                                {
                                    var result = ConfirmPendingContactSharePredicate?.Invoke(publicKey);
                                    if (result == PendingContactShareResult.ViewContactDetails)
                                    {
                                        // Choosing to view the details cancels the share entirely.
                                        ViewContactDetailsCommand.Execute(publicKey);
                                        return;
                                    }

                                    if (result == PendingContactShareResult.TrustAndContinueShare)
                                    {
                                        // TrustContactCommand only starts its request on a
                                        // background task, so the share below is invoked without
                                        // waiting for the trust call to finish.
                                        TrustContactCommand.Execute(publicKey);
                                    }
                                }

                                // Reached for trusted keys, and for pending keys that were not
                                // diverted to their details.
                                shareCommand.Execute(publicKey);
                            }
                        },
                        x =>
                        {
                            // CanExecute: sharing is allowed only with pending or trusted keys; a
                            // null parameter or any other verification state disables the command.
                            var publicKey = x as PublicKey;
                            return publicKey != null &&
                                   (publicKey.Verified == Verified.Pending || publicKey.Verified == Verified.Trusted);
                        }
                    );
                }

                return shareWithWrapperCommand;
            }
        }
        
        public string AddContactEmailAddress
        {
            get { return addContactEmailAddress; }
            set
            {
                addContactEmailAddress = value;
                OnPropertyChanged(this, "AddContactEmailAddress");
            }
        }

        public event EventHandler<string> AddContactSubmissionSuccess;

        public event EventHandler<string> AddContactSubmissionError;

        /// <summary>
        /// Sends a contact request to the typed address and reports the outcome through a timed
        /// message and, on failure, through GeneralErrorOccurred.
        /// </summary>
        public ICommand SendAddContactCommand
        {
            get
            {
                if (sendAddContactCommand == null)
                {
                    sendAddContactCommand = new RelayCommand(
                        x =>
                        {
                            ApplicationContext.RunOnUiThread(() =>
                            {
                                ActivityIndicatorVisibility = Visibility.Visible;
                            });

                            // The coordinator call runs on a thread-pool task so the UI thread
                            // stays responsive; the continuation then moves back to the UI thread
                            // before touching bound properties.
                            Task.Run(()=>
                            {
                                return this.messageCoordinator.SendContactRequest(AddContactEmailAddress);
                            }).ContinueWith(t =>
                            {
                                ApplicationContext.RunOnUiThread(() =>
                                {
                                    var result = t.Result;
                                    this.ActivityIndicatorVisibility = Visibility.Hidden;
                                    // Clearing the address makes IsEmailAddressValid fail, and
                                    // InvalidateRequerySuggested makes WPF re-query CanExecute, so
                                    // the send command is disabled at once.
                                    this.AddContactEmailAddress = string.Empty;
                                    CommandManager.InvalidateRequerySuggested();
                                    
                                    // The returned value is shown as the result message for ten
                                    // seconds, whether the request succeeded or failed.
                                    ShowTimedAddContactResultMessage(result.Value);

                                    // Even if we don't specifically have a view implementation for the error,
                                    //  we can always communicate with as a general error occurrence.
                                    if (result != null && result.Status == ResponseStatus.Failure)
                                    {
                                        var displayError = new DisplayError {
                                            Title = Resources.FailureToAddContact,
                                            Header = Resources.FailureToAddContact,
                                            Error = result.Error
                                        };
                                        this.GeneralErrorOccurred?.Invoke(this, displayError);
                                    }
                                    
                                });
                            });
                        },
                        x =>
                        {
                            // CanExecute: enabled only while the address matches the email
                            // pattern; an empty or null address counts as invalid.
                            return IsEmailAddressValid(AddContactEmailAddress);
                        }
                    );
                }
                return sendAddContactCommand;
            }
        }

        public string AddContactResultMessage
        {
            get { return addContactResultMessage; }
            set
            {
                addContactResultMessage = value;
                OnPropertyChanged(this, "AddContactResultMessage");
            }
        }
        
        public IList<PublicKey> PublicKeys
        {
            get { return publicKeys; }
            set
            {
                publicKeys = value;
                OnPropertyChanged(this, "PublicKeys");
            }
        }

        public CollectionViewSource PublicKeyViewSource
        {
            get { return publicKeyViewSource; }
            set
            {
                publicKeyViewSource = value;
                OnPropertyChanged(this, "PublicKeyViewSource");
            }
        }

        public string SearchText
        {
            get { return searchText; }
            set
            {
                searchText = value;
                OnPropertyChanged(this, "SearchText");
            }
        }

        /// <summary>
        /// Approves a pending contact request. It has no CanExecute, so GetMenuItems decides when
        /// it is offered: only for keys whose approval is pending.
        /// </summary>
        public ICommand ApprovePendingContactCommand
        {
            get
            {
                if (approvePendingContactCommand == null)
                {
                    approvePendingContactCommand = new RelayCommand(
                        x =>
                        {
                            var publicKey = x as PublicKey;
                            if (publicKey != null)
                            {
                                Task.Run(() =>
                                    {
                                        // Shows the indicator from within the background task by
                                        // marshalling the change to the UI thread.
                                        ApplicationContext.RunOnUiThread(() =>
                                        {
                                            ActivityIndicatorVisibility = Visibility.Visible;
                                        });
                                        // Identical options are built separately in each contact
                                        // command below, so changing them here leaves the other
                                        // commands unchanged.
                                        var trackingOptions = new SessionTrackingOptions
                                            { DisableSyncTriggerMonitor = true, RequestSyncLock = true };
                                        return messageCoordinator.ApprovePendingContact(publicKey, trackingOptions);
                                    })
                                    .ContinueWith(t =>
                                    {
                                        var result = t.Result;
                                        ApplicationContext.RunOnUiThread(() =>
                                        {
                                            // Reset runs before the error check, so the list
                                            // reflects the coordinator's current keys and the
                                            // indicator is hidden even when the call failed.
                                            Reset();
                                            
                                            if (result != null && result.Status == ResponseStatus.Failure)
                                            {
                                                var displayError = new DisplayError {
                                                    Title = Resources.FailureToApprovePendingContact,
                                                    Header = Resources.FailureToApprovePendingContact,
                                                    Error = result.Error
                                                };
                                                this.GeneralErrorOccurred?.Invoke(this, displayError);
                                            }
                                        });
                                    });
                            }
                        }
                    );
                }

                return approvePendingContactCommand;
            }
        }

        /// <summary>
        /// Rejects a pending request by calling RemoveApprovedContact, the same coordinator call
        /// the remove command uses, but without asking for confirmation.
        /// </summary>
        public ICommand RejectPendingContactCommand
        {
            get
            {
                if (rejectApprovedContactCommand == null)
                {
                    rejectApprovedContactCommand = new RelayCommand(
                        x =>
                        {
                            var publicKey = x as PublicKey;
                            if (publicKey != null)
                            {
                                Task.Run(() =>
                                    {
                                        var trackingOptions = new SessionTrackingOptions
                                            { DisableSyncTriggerMonitor = true, RequestSyncLock = true };
                                        return messageCoordinator.RemoveApprovedContact(
                                            publicKey, trackingOptions);
                                    })
                                    .ContinueWith(t =>
                                    {
                                        ApplicationContext.RunOnUiThread(() =>
                                        {
                                            Reset();
                                            var result = t.Result;
                                            if (result != null && result.Status == ResponseStatus.Failure)
                                            {
                                                var displayError = new DisplayError {
                                                    Title = Resources.FailureToRejectPendingContact,
                                                    Header = Resources.FailureToRejectPendingContact,
                                                    Error = result.Error
                                                };
                                                this.GeneralErrorOccurred?.Invoke(this, displayError);
                                            }
                                        });
                                    });
                            }
                        }
                    );
                }

                return rejectApprovedContactCommand;
            }
        }

        /// <summary>
        /// Marks a key as trusted; invoked from the context menu and from ShareWithCommand when the
        /// user chooses to trust and continue.
        /// </summary>
        public ICommand TrustContactCommand
        {
            get
            {
                if (trustContactCommand == null)
                {
                    trustContactCommand = new RelayCommand(
                        x =>
                        {
                            var publicKey = x as PublicKey;
                            if (publicKey != null)
                            {
                                // The indicator is shown before the background task starts, unlike
                                // in approve and untrust.
                                ApplicationContext.RunOnUiThread(() =>
                                {
                                    ActivityIndicatorVisibility = Visibility.Visible;
                                });

                                Task.Run(() =>
                                    {
                                        var trackingOptions = new SessionTrackingOptions
                                            { DisableSyncTriggerMonitor = true, RequestSyncLock = true };
                                        return messageCoordinator.Trust(publicKey, trackingOptions);
                                    })
                                    .ContinueWith(t =>
                                    {
                                        ApplicationContext.RunOnUiThread(() =>
                                        {
                                            Reset();
                                            var result = t.Result;
                                            if (result != null && result.Status == ResponseStatus.Failure)
                                            {
                                                var displayError = new DisplayError {
                                                    Title = Resources.FailureToTrustPendingContact,
                                                    Header = Resources.FailureToTrustPendingContact,
                                                    Error = result.Error
                                                };
                                                this.GeneralErrorOccurred?.Invoke(this, displayError);
                                            }
                                        });
                                    });
                            }
                        }
                    );
                }

                return trustContactCommand;
            }
        }

        /// <summary>
        /// Set by the caller to confirm untrusting a key; it must return true for the command to
        /// proceed.
        /// </summary>
        public Func<PublicKey, bool> ConfirmUnTrustContactPredicate;

        public ICommand UnTrustContactCommand
        {
            get
            {
                if (unTrustContactCommand == null)
                {
                    unTrustContactCommand = new RelayCommand(
                        x =>
                        {
                            var publicKey = x as PublicKey;
                            if (publicKey != null)
                            {
                                var shouldUnTrust = ConfirmUnTrustContactPredicate?.Invoke(publicKey);
                                // A missing predicate yields null, which is not true, so
                                // untrusting is cancelled rather than assumed.
                                if (shouldUnTrust != true)
                                {
                                    return;
                                }
                                
                                Task.Run(() =>
                                {
                                    ApplicationContext.RunOnUiThread(() =>
                                    {
                                        ActivityIndicatorVisibility = Visibility.Visible;
                                    });
                                    var trackingOptions = new SessionTrackingOptions
                                        { DisableSyncTriggerMonitor = true, RequestSyncLock = true };
                                    return messageCoordinator.UnTrust(publicKey, trackingOptions);
                                })
                                    .ContinueWith(t =>
                                    {
                                        ApplicationContext.RunOnUiThread(() =>
                                        {
                                            Reset();
                                            var result = t.Result;
                                            if (result != null && result.Status == ResponseStatus.Failure)
                                            {
                                                var displayError = new DisplayError {
                                                    Title = Resources.FailureToUntrustPendingContact,
                                                    Header = Resources.FailureToUntrustPendingContact,
                                                    Error = result.Error
                                                };
                                                this.GeneralErrorOccurred?.Invoke(this, displayError);
                                            }
                                        });
                                    });
                            }
                        }
                    );
                }

                return unTrustContactCommand;
            }
        }

        /// <summary>
        /// Set by the caller to confirm removing a contact; as with untrust, only an explicit true
        /// lets the removal continue.
        /// </summary>
        public Func<PublicKey, bool> ConfirmRemoveContactPredicate;

        public ICommand RemoveApprovedContactCommand
        {
            get
            {
                if (removeApprovedContactCommand == null)
                {
                    removeApprovedContactCommand = new RelayCommand(
                        x =>
                        {
                            var publicKey = x as PublicKey;
                            if (publicKey != null)
                            {
                                // The confirmation itself runs inside RunOnUiThread, so whatever
                                // the predicate shows is raised on the UI thread.
                                ApplicationContext.RunOnUiThread(() =>
                                {
                                    var shouldRemove = ConfirmRemoveContactPredicate?.Invoke(publicKey);
                                    if (shouldRemove != true)
                                    {
                                        return;
                                    }
                                    
                                    ActivityIndicatorVisibility = Visibility.Visible;

                                    // The removal request starts only after a confirmed answer,
                                    // and the indicator is already visible at that point.
                                    Task.Run(() =>
                                        {
                                            var trackingOptions = new SessionTrackingOptions
                                                { DisableSyncTriggerMonitor = true, RequestSyncLock = true };
                                            return messageCoordinator.RemoveApprovedContact(publicKey, trackingOptions);

                                        })
                                        .ContinueWith(t =>
                                        {
                                            ApplicationContext.RunOnUiThread(() =>
                                            {
                                                Reset();
                                                var result = t.Result;
                                                if (result != null && result.Status == ResponseStatus.Failure)
                                                {
                                                    var displayError = new DisplayError {
                                                        Title = Resources.FailureToRemoveApprovedContact,
                                                        Header = Resources.FailureToRemoveApprovedContact,
                                                        Error = result.Error
                                                    };
                                                    this.GeneralErrorOccurred?.Invoke(this, displayError);
                                                }
                                            });
                                        });
                                });
                            }
                        }
                    );
                }

                return removeApprovedContactCommand;
            }
        }

        public event EventHandler<PublicKey> ViewContactDetailsRequested;

        /// <summary>
        /// Only raises ViewContactDetailsRequested. Null and non-PublicKey parameters are ignored,
        /// so Reset's lookup does nothing when no key matches.
        /// </summary>
        public ICommand ViewContactDetailsCommand
        {
            get
            {
                if (viewContactDetailsCommand == null)
                {
                    viewContactDetailsCommand = new RelayCommand(
                        x =>
                        {
                            var publicKey = x as PublicKey;
                            if (publicKey != null)
                            {
                                this.ViewContactDetailsRequested?.Invoke(this, publicKey);
                            }
                        }
                    );
                }

                return viewContactDetailsCommand;
            }
        }

        #endregion
        
        #region Methods

        /// <summary>
        /// Reloads the key pair and the active, pending and trusted keys from the coordinator and
        /// rebinds them, all on the UI thread; each contact command calls it after its request
        /// completes.
        /// </summary>
        public void Reset()
        {
            this.ApplicationContext.RunOnUiThread(() =>
            {
                this.ActivityIndicatorVisibility = Visibility.Hidden;
                this.KeyPair = messageCoordinator.GetKeyPair();
                this.PublicKeys = messageCoordinator.GetAllActivePendingAndTrustedPublicKeys();

                // Create the data source once in order to allow the collection view to preserve state
                //  in between refreshes.
                if (PublicKeyViewSource == null)
                {
                    this.PublicKeyViewSource = new CollectionViewSource();
                    // Keys are grouped by GroupSort and sorted by GroupSort, then first name, last
                    // name and email, each ascending; GroupSort leads the sort so the groups
                    // themselves appear in order.
                    this.PublicKeyViewSource.GroupDescriptions.Add(new PropertyGroupDescription("GroupSort"));
                    this.PublicKeyViewSource.SortDescriptions.Add(new SortDescription("GroupSort", ListSortDirection.Ascending));
                    this.PublicKeyViewSource.SortDescriptions.Add(new SortDescription("FirstNameLowerCase", ListSortDirection.Ascending));
                    this.PublicKeyViewSource.SortDescriptions.Add(new SortDescription("LastNameLowerCase", ListSortDirection.Ascending));
                    this.PublicKeyViewSource.SortDescriptions.Add(new SortDescription("Email", ListSortDirection.Ascending));
                }
                // Assigning the new list to the existing view source regroups and re-sorts it with
                // the descriptions above.
                this.PublicKeyViewSource.Source = PublicKeys;
                CommandManager.InvalidateRequerySuggested();

                // ContactIdToView is not cleared here, so while it is set every Reset requests
                // that contact's details again.
                if (!string.IsNullOrEmpty(this.ContactIdToView))
                {
                    // Ordinal, case-sensitive match on ContactId. SingleOrDefault gives null when
                    // nothing matches and throws when more than one key shares the id.
                    var publicKeyToView = this.PublicKeys.SingleOrDefault(p => string.CompareOrdinal(p.ContactId, ContactIdToView) == 0);
                    this.ViewContactDetailsCommand.Execute(publicKeyToView);
                }
            });
        }
        
        /// <summary>
        /// The choices the pending-share prompt can return: open the contact's details instead of
        /// sharing, or trust the contact and then share.
        /// </summary>
        public enum PendingContactShareResult
        {
            ViewContactDetails,
            TrustAndContinueShare
        }
        
        /// <summary>
        /// Set by the caller to decide what happens when sharing with a key whose verification is
        /// pending; ShareWithCommand shows how each result is handled.
        /// </summary>
        public Func<PublicKey, PendingContactShareResult> ConfirmPendingContactSharePredicate;

        /// <summary>
        /// Builds the context menu for one key. The branches are checked in order, so a pending
        /// approval wins over verification: a key with ContactApproval Approved and Verified
        /// Pending gets Trust, Do not trust and details, not Remove. A key that matches no branch
        /// gets an empty list.
        /// </summary>
        public List<MenuItem> GetMenuItems(PublicKey publicKey)
        {
            var menuItems = new List<MenuItem>();
            if (publicKey == null)
            {
                logger.Info("Public key is null, exiting");
                return menuItems;
            }
            
            // The details item switches its text on DisplayingDetails but always uses the same
            // command; what the details command does with it is left to the subscriber.
            var detailsHeader = publicKey.DisplayingDetails ? Resources.HideContactDetails : Resources.ViewContactDetails;
            var viewDetailsMenuItem = new MenuItem
            {
                Header = detailsHeader,
                Command = ViewContactDetailsCommand,
                CommandParameter = publicKey,
                Icon = BuildIcon(ApplicationGeometry.PersonAccountDetails)
            };

            // Built for every key, but added only in the branch for pending verification, as is
            // the do-not-trust item.
            var trustMenuItem = new MenuItem
            {
                Header = Resources.TrustContact,
                Command = TrustContactCommand,
                CommandParameter = publicKey,
                Icon = BuildIcon(ApplicationGeometry.CircleWithCheckmark)
            };
            
            var doNotTrustMenuItem = new MenuItem
            {
                Header = Resources.DoNotTrustContact,
                Command = UnTrustContactCommand,
                CommandParameter = publicKey,
                Icon = BuildIcon(ApplicationGeometry.CircleWithXMark)
            };

            if (publicKey.ContactApproval == ContactApproval.Pending)
            {
                menuItems.Add(new MenuItem
                {
                    Header = Resources.ApproveContact,
                    Command = ApprovePendingContactCommand,
                    CommandParameter = publicKey,
                    Icon = BuildIcon(ApplicationGeometry.CircleWithCheckmark)
                });
                menuItems.Add(new MenuItem
                {
                    Header = Resources.RejectContact,
                    Command = RejectPendingContactCommand,
                    CommandParameter = publicKey,
                    Icon = BuildIcon(ApplicationGeometry.CircleWithXMark)
                });
                menuItems.Add(viewDetailsMenuItem);
            }
            else if (publicKey.Verified == Verified.Pending)
            {
                menuItems.Add(trustMenuItem);
                menuItems.Add(doNotTrustMenuItem);
                menuItems.Add(viewDetailsMenuItem);
            }
            else if (publicKey.ContactApproval == ContactApproval.Approved)
            {
                menuItems.Add(new MenuItem
                {
                    Header = Resources.RemoveContact,
                    Command = RemoveApprovedContactCommand,
                    CommandParameter = publicKey,
                    Icon = BuildIcon(ApplicationGeometry.CircleWithXMark)
                });

                menuItems.Add(viewDetailsMenuItem);
            }
            else if (publicKey.ContactApproval == ContactApproval.Implicit)
            {
                menuItems.Add(viewDetailsMenuItem);
            }

            return menuItems;
        }

        /// <summary>
        /// Builds a fresh Viewbox on each call, because a WPF element can have only one parent and
        /// an icon cannot be shared between menu items. The styles are looked up by key in the
        /// application resources, and the cast fails if an entry is not a Style.
        /// </summary>
        private Viewbox BuildIcon(Geometry icon)
        {
            var viewBoxStyle = (Style)ApplicationContext.Resources["CodebookDefaultViewboxStyle"];
            var canvasStyle = (Style)ApplicationContext.Resources["CodebookDefaultCanvasStyle"];
            var pathStyle = (Style)ApplicationContext.Resources["CodebookDefaultIconPathStyle"];
                    
            var viewBox = new Viewbox
            {
                Style = viewBoxStyle,
                Child = new System.Windows.Controls.Canvas
                {
                    Style = canvasStyle,
                    Children =
                    {
                        new Path
                        {
                            Style = pathStyle,
                            Data = icon
                        }
                    }
                }
            };

            return viewBox;
        }

        /// <summary>
        /// Matches against ApplicationRegex.EmailAddressRegex, ignoring case and pattern
        /// whitespace. Match succeeds if the pattern is found anywhere in the string unless the
        /// pattern itself is anchored. Any exception, including the one Regex.Match throws for a
        /// null input, is reported as invalid.
        /// </summary>
        private bool IsEmailAddressValid(string emailAddress)
        {
            try
            {
                var regexOptions = System.Text.RegularExpressions.RegexOptions.IgnoreCase | 
                                   System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace;
                var regex = new System.Text.RegularExpressions.Regex(ApplicationRegex.EmailAddressRegex, regexOptions);
                var match = regex.Match(emailAddress);
                return match.Success;
            } 
            catch 
            {
                return false;
            }
        }
        
        /// <summary>
        /// Shows a result message and clears it after ten seconds unless it has been replaced in
        /// the meantime.
        /// </summary>
        public void ShowTimedAddContactResultMessage(string message)
        {
            // Do this synchronously to guarantee that the message appears right away.
            ApplicationContext.RunOnUiThread(() =>
            {
                AddContactResultMessage = message;
            });

            // A one-shot System.Timers.Timer fires on a thread-pool thread, so the clear is
            // marshalled back to the UI thread.
            var messageTimer = new System.Timers.Timer();
            messageTimer.Interval = TimeSpan.FromSeconds(10).TotalMilliseconds;
            messageTimer.AutoReset = false;
            messageTimer.Elapsed += (s, e) =>
            {
                ApplicationContext.RunOnUiThread(() =>
                {
                    // Clears the text only if it is still this message. Example: message A is set
                    // at 0 s and message B at 4 s; A's timer at 10 s finds B and leaves it, and B
                    // is cleared at 14 s.
                    if (string.CompareOrdinal(AddContactResultMessage, message) == 0)
                    {
                        AddContactResultMessage = string.Empty;
                    }
                });
            };

            messageTimer.Start();
        }

        #endregion
    }
    
    /// <summary>
    /// An ObservableCollection of PublicKey built from a list. The base constructor copies the
    /// items, so later changes to the source list are not reflected.
    /// </summary>
    public class PublicKeyViewSource : System.Collections.ObjectModel.ObservableCollection<StripLib.Sync.CodebookCloud.DeadDrop.Model.PublicKey>
    {
        public PublicKeyViewSource(IList<PublicKey> source) : base(source)
        {
        }
    }
    
}
