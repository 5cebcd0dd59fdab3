/*
 * Runs the preferences dialog. A navigation pane switches a frame between four pages that are
 * built once and share one view model. The window also reacts to model events for saving,
 * cancelling, the sync-service button, cloud sign-in errors and update checks. WindowLoaded
 * attaches most of these handlers, so the model's events are only acted on once the window has
 * loaded. Closing is guarded: if the sync service selection changed and neither save nor cancel
 * was chosen, the close is cancelled and a prompt is raised from a pool thread, then shown on the
 * UI thread. Choosing either button sets a flag and closes again, and this time the close gets
 * past the guard.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Win32;
using ModernWpf.Controls;
using NLog;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Windows.Preferences;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync;
using Strings = Evvefen.StripLib.Properties.Resources;

namespace Evvefen.Strip.Windows
{
    public partial class PreferencesWindow: Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Holds the running App, cast in the constructor. It is used to get back onto the UI
        /// thread, to watch sync start and end, and to reach the update client.
        /// </summary>
        private readonly IApplicationContext applicationContext;

        /// <summary>
        /// Stays null until WindowLoaded assigns the frame's NavigationService, so NavigateToPage
        /// can only run after load.
        /// </summary>
        private NavigationService navigator;
        
        /// <summary>
        /// The pages are created once and reused on every navigation, so switching tabs does not
        /// rebuild them and all of them edit the same Model.
        /// </summary>
        private readonly GeneralPreferences generalPreferences;
        private readonly SyncPreferences syncPreferences;
        private readonly SecretAgentPreferences secretAgentPreferences;
        private readonly UpdatePreferences updatePreferences;

        /// <summary>
        /// Serves both as the window's DataContext and as the source of the save, cancel and sync
        /// events wired in WindowLoaded.
        /// </summary>
        public PreferencesWindowViewModel Model;

        /// <summary>
        /// Setting either flag to true lets OnClosing and ConfirmCloseWithChanges skip the
        /// unsaved-sync-service prompt, so the window can actually close.
        /// </summary>
        private bool cancelSelected = false;
        private bool saveSelected = false;

        /// <summary>
        /// Read only in WindowLoaded, to pick the first page and the highlighted navigation item.
        /// </summary>
        private readonly PreferencesTab preferredTab;

        /// <summary>
        /// Raised only from OnClosing, on a pool thread; the constructor connects it to
        /// ConfirmCloseWithChanges.
        /// </summary>
        private event EventHandler ConfirmClose;

        public PreferencesWindow(EventHandler savedPreferences, PreferencesTab preferredTab = PreferencesTab.General)
        {
            // The current Application must be an App; any other type makes this cast throw
            // InvalidCastException.
            this.applicationContext = (App) Application.Current;
            // The DataContext is set before InitializeComponent, so XAML bindings already resolve
            // against the model while the markup loads.
            this.DataContext = Model = new PreferencesWindowViewModel(savedPreferences, this.applicationContext);
            this.preferredTab = preferredTab;
            
            InitializeComponent();
            
            // The pages are built after InitializeComponent and receive the same Model that the
            // window binds to.
            generalPreferences = new GeneralPreferences(Model);
            syncPreferences = new SyncPreferences(Model);
            secretAgentPreferences = new SecretAgentPreferences(Model);
            updatePreferences = new UpdatePreferences(Model);
            
            this.SourceInitialized += (s, a) =>
            {
                // Once the native window handle exists, this queues a redraw at Input priority on
                // the window's dispatcher.
                Dispatcher.Invoke(this.InvalidateVisual, System.Windows.Threading.DispatcherPriority.Input);
            };
            
            // Placement is redone on every size change, so the window stays positioned against its
            // owner as it resizes.
            this.SizeChanged += (s, e) => { this.CenterTopInOwner(this.Owner); };
            this.ConfirmClose += ConfirmCloseWithChanges;
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            // The close is held back only when the sync selection changed and the user has not yet
            // picked save or cancel.
            if (Model.SyncServiceSelectionChanged && !this.cancelSelected && !this.saveSelected)
            {
                e.Cancel = true;
                base.OnClosing(e);

                // The prompt runs asynchronously on a pool thread (delegate BeginInvoke is not
                // supported on .NET), so this OnClosing returns with the close already cancelled
                // before the prompt opens. ConfirmCloseWithChanges marshals back to the UI thread.
                System.Threading.Tasks.Task.Run(() => this.ConfirmClose?.Invoke(this, EventArgs.Empty));
            }
            else
            {
                // The model's events are unsubscribed only on the path where the close goes ahead,
                // not when it is held back for the prompt.
                Model.UnsubscribeEvents();
                base.OnClosing(e);
            }
        }

        /// <summary>
        /// Runs on a pool thread and moves the work to the UI thread. It checks the condition again
        /// there because a save or cancel may have set a flag after the close was held back.
        /// </summary>
        private void ConfirmCloseWithChanges(Object sender, EventArgs e)
        {
            this.applicationContext.RunOnUiThread(() =>
            {
                if (Model.SyncServiceSelectionChanged && !this.cancelSelected && !this.saveSelected)
                {
                    try
                    {
                        var prompt = new MessageBoxDialog(Strings.SyncServiceChanged,
                            "\n" + Strings.PleaseSelectSaveOrCancelToProceed,
                    string.Format(Strings.TheSelectedSyncServiceWasChangedButNotSavedTemplate, Model.SelectedSyncServiceType.ToNonLocalizedString()),
                            MessageBoxIcon.Question) { Owner = this };
                        // placement center of preferences
                        prompt.Left = this.Left + this.ActualWidth / 2 - prompt.Width / 2;
                        // Centres the prompt on this window. For example, Left 100, ActualWidth
                        // 600 and prompt Width 400 give 100 + 300 - 200 = 200.
                        prompt.Top = this.Top + this.ActualHeight / 2 - prompt.Height / 2;

                        // The dialog's Yes button is relabelled Cancel. It sets cancelSelected
                        // before calling Close, so that second close passes the guard without
                        // saving.
                        prompt.Yes.Content = Strings.ButtonCancel;
                        prompt.Yes.Click += (s, a) =>
                        {
                            this.cancelSelected = true;
                            prompt.Close();
                            this.Close();
                        };
                        // The No button is relabelled Save. It saves first, then closes the prompt
                        // and the window with saveSelected set.
                        prompt.No.Content = Strings.ButtonSave;
                        prompt.No.Click += (s, a) =>
                        {
                            this.saveSelected = true;
                            Model.Save();
                            prompt.Close();
                            this.Close();
                        };

                        // Hides the details area of the prompt.
                        prompt.Details.Visibility = Visibility.Hidden;
                        prompt.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged. The close was already cancelled, so the window
                        // stays open.
                        logger.Info($"Failed to prompt user to save pending changes:{ex}");
                    }
                }
            });
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Must be assigned before NavigateToPage below, which calls navigator.Navigate.
            navigator = ContentFrame.NavigationService;
            object page = GetPageByPreferenceTab(preferredTab);
            NavigationViewItem item = GetNavigationViewItemByPreferencesTab(preferredTab);
            // A tab value with no page gives null, and NavigateToPage then leaves the frame as it
            // is.
            NavigateToPage(page);
            NavigationView.SelectedItem = item;

            // Maps the clicked item's Name back to a tab and navigates there. It reuses the
            // captured page variable, and unknown names fall back to General.
            NavigationView.ItemInvoked += (s, a) =>
            {
                string name = a.InvokedItemContainer.Name;
                PreferencesTab tab = GetTabFromNavigationItemName(name);
                page = GetPageByPreferenceTab(tab);
                NavigateToPage(page);
            };

            navigator.LoadCompleted += (s, a) =>
            {
                // KeepAlive is set on each loaded page so the frame keeps the page instance and
                // its state when navigating back.
                if (ContentFrame.Content is System.Windows.Controls.Page preferenceTabPage)
                {
                    // preserve page state in frame navigation
                    preferenceTabPage.KeepAlive = true;
                }
            };

            // Setting cancelSelected first means the Close below is not held back by the
            // unsaved-sync-service check.
            Model.CancelChanges += (s, a) =>
            {
                this.cancelSelected = true;
                this.Close();
            };
            // Save runs before Close, and saveSelected lets OnClosing pass even though the sync
            // selection changed.
            Model.SavePreferences += (s, a) =>
            {
                this.saveSelected = true;
                Model.Save();
                this.Close();
            };
            // Shows the authentication error modally, centred over this window.
            Model.CodebookCloudAuthenticationFailed += (_, error) =>
            {
                var window = new ErrorDialog(Strings.CodebookCloudAuthenticationFailureTitle,
                    Strings.CodebookCloudAuthenticationFailureMessage, error)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this
                };
                window.ShowDialog();
            };
            // Both events refresh the sync button's text, enabled state and message through
            // UpdateInterface.
            Model.CodebookCloudAuthenticationChanged += UpdateInterface;
            Model.SelectedSyncServiceChanged += UpdateInterface;

            Closing += (s, a) =>
                ((App)Application.Current).MonitorHotkeys = true;
            
            // Dropbox and Google Drive lead to the unlink confirmation, and a local folder opens
            // the folder picker. Codebook Cloud signs in or out depending on its current state.
            // Any other type, such as None, falls through with no action.
            Model.SyncButtonClicked += (s, a) =>
            {
                // The action depends on the selected service type. None does nothing,
                // since UpdateInterface disables the button for it.
                if (Model.SelectedSyncServiceType == SyncServiceType.Dropbox ||
                    Model.SelectedSyncServiceType == SyncServiceType.GoogleDrive)
                    UnlinkButtonClick(s, null);
                else if (Model.SelectedSyncServiceType == SyncServiceType.LocalFolder)
                    ChooseLocalSyncFolder(s, null);
                else if (Model.SelectedSyncServiceType == SyncServiceType.CodebookCloud)
                    if (Model.CodebookCloudAuthenticated)
                        Model.CodebookCloudSignOutCommand.Execute(Model.CodebookCloudClient);
                    else
                        Model.CodebookCloudSignInCommand.Execute(Model.CodebookCloudClient);
            };

            // Called once here so the sync controls match the service that is selected when the
            // window opens.
            UpdateInterface(this, EventArgs.Empty);

            applicationContext.SyncBeginning += (s, a) =>
            {
                // The whole window is disabled while a sync runs and enabled again when it ends.
                this.IsEnabled = false;
            };

            applicationContext.SyncEnded += (s, a) =>
            {
                this.IsEnabled = true;
            };

            Model.CheckForUpdates += (s, a) =>
            {
                // Shows the channel being checked until the callback clears the status.
                Model.Status = string.Format(Strings.CheckingForUpdatesOnChannelTemplate, Model.CurrentReleaseChannel.Name);
                // The check runs on a pool thread. Its callback is not assumed to be on the UI
                // thread, so the status reset and the windows below are marshalled through
                // RunOnUiThread and Dispatcher.Invoke.
                System.Threading.Tasks.Task.Run(() =>
                {
                    applicationContext.UpdateClient.CheckForUpdates(Model.CurrentReleaseChannel.ManifestURL, available => {
                            applicationContext.RunOnUiThread(() =>
                            {
                                Model.Status = string.Empty;
                            });

                            if (available)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    // The update window is modeless and not owned by this window.
                                    // Escape closes it, and it is centred on the active screen
                                    // after it is shown.
                                    var uw = new UpdateWindow(applicationContext, applicationContext.UpdateClient)
                                    {
                                        Icon = applicationContext.GetApplicationIcon(),
                                        Title = Strings.CodebookForWindowsUpdateAvailable
                                    };
                                    uw.PreviewKeyDown += (source, args) =>
                                    {
                                        if (args.Key == System.Windows.Input.Key.Escape)
                                            uw.Close();
                                    };
                                    uw.Focus();
                                    uw.Show();
                                    applicationContext.CenterWindowOnActiveScreen(uw);
                                });
                            }
                            else
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    // The up-to-date notice is modal and owned by this window, so
                                    // it blocks the preferences until dismissed.
                                    var upToDateWindow = new CodebookUpToDateWindow(applicationContext)
                                    {
                                        Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner
                                    };
                                    upToDateWindow.ShowDialog();
                                });
                            }
                        }
                    );
                });
            };
        }

        /// <summary>
        /// Starts from defaults (text "Unlink", button enabled) and lets each service type override
        /// them. For example, Dropbox with an empty token keeps "Unlink" but disables the button.
        /// None clears the message and disables the button. A type not listed here keeps the
        /// defaults and leaves the message unchanged.
        /// </summary>
        private void UpdateInterface(object sender, EventArgs e)
        {
            Model.SyncButtonText = Strings.Unlink;
            Model.SyncButtonEnabled = true;
            
            if (Model.SelectedSyncServiceType == SyncServiceType.GoogleDrive)
            {
                Model.SyncButtonEnabled = Model.GoogleDriveCredentialsPresent;
                Model.SyncDisplayMessage = Model.GoogleDriveAccount;
            }
            else if (Model.SelectedSyncServiceType == SyncServiceType.Dropbox)
            {
                Model.SyncButtonEnabled = !string.IsNullOrEmpty(Model.DropboxToken);
                Model.SyncDisplayMessage = Model.DropboxAccount;
            }
            else if (Model.SelectedSyncServiceType == SyncServiceType.LocalFolder)
            {
                Model.SyncButtonText = Strings.Choose;
                Model.SyncButtonEnabled = true;
                Model.SyncDisplayMessage = string.IsNullOrEmpty(Model.LocalFolderSyncDirectory) ? 
                    "Please select a directory to sync to" : 
                    Model.LocalFolderSyncDirectory;
            }
            else if (Model.SelectedSyncServiceType == SyncServiceType.None)
            {
                Model.SyncDisplayMessage = string.Empty;
                Model.SyncButtonEnabled = false;
            }
            else if (Model.SelectedSyncServiceType == SyncServiceType.CodebookCloud)
            {
                if (Model.CodebookCloudAuthenticated)
                {
                    Model.SyncDisplayMessage = Model.CodebookCloudUsername;
                    Model.SyncButtonEnabled = true;
                    Model.SyncButtonText = Strings.SignOut;
                }
                else
                {
                    Model.SyncDisplayMessage = string.Empty;
                    Model.SyncButtonEnabled = true;
                    Model.SyncButtonText = Strings.SignIn;
                }
            }
        }

        /// <summary>
        /// The RoutedEventArgs are not used, which is why SyncButtonClicked can pass null.
        /// </summary>
        private void UnlinkButtonClick(object sender, RoutedEventArgs e)
        {
            if (Model.SelectedSyncServiceType != SyncServiceType.GoogleDrive &&
                Model.SelectedSyncServiceType != SyncServiceType.Dropbox)
            {
                logger.Info("Current sync service does not support unlinking, exiting.");
                return;
            }

            var serviceName = Model.SelectedSyncServiceType == SyncServiceType.GoogleDrive ? "Google Drive" : "Dropbox";
            var message = "Do you want to unlink " + serviceName + "?";
            
            var dialog = new MessageBoxDialog("Confirmation", message, MessageBoxIcon.Question) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,  Yes = { Content = Strings.CapitalYes }, No = { Content = Strings.CapitalNo }, Details = { Visibility = Visibility.Hidden }};
            
            var response = dialog.ShowDialog();
            // ShowDialog returns a nullable bool. Only an explicit true removes the credentials;
            // false or null leaves everything unchanged.
            if (response != null && (bool) response)
            {
                Model.RemoveSelectedCredentials();
                // Refreshes the controls so the button reflects the credentials that were just
                // removed.
                UpdateInterface(this, EventArgs.Empty);
            }
        }

        private void ChooseLocalSyncFolder(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder picker. Dismissing it without OK leaves the stored
            // directory unchanged.
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Model.LocalFolderSyncDirectory = folderBrowserDialog.SelectedPath;
                UpdateInterface(this, EventArgs.Empty);
            }
        }

        private void NavigateToPage(object page)
        {
            if (page != null)
            {
                navigator.Navigate(page);
            }
        }
        
        /// <summary>
        /// Returns one of the four pages built in the constructor, or null for a tab value not
        /// listed here.
        /// </summary>
        private object GetPageByPreferenceTab(PreferencesTab tab)
        {
            object page = null;
            switch (tab)
            {
                case PreferencesTab.General:
                    page = generalPreferences;
                    break;
                case PreferencesTab.Sync:
                    page = syncPreferences;
                    break;
                case PreferencesTab.SecretAgent:
                    page = secretAgentPreferences;
                    break;
                case PreferencesTab.Update:
                    page = updatePreferences;
                    break;
            }
            
            return page;
        }

        /// <summary>
        /// Returns the navigation item declared in XAML under the matching name, or null for an
        /// unlisted tab.
        /// </summary>
        private NavigationViewItem GetNavigationViewItemByPreferencesTab(PreferencesTab tab)
        {
            NavigationViewItem item = null;
            switch (tab)
            {
                case PreferencesTab.General:
                    item = GeneralPreferences;
                    break;
                case PreferencesTab.Sync:
                    item = SyncPreferences;
                    break;
                case PreferencesTab.SecretAgent:
                    item = SecretAgentPreferences;
                    break;
                case PreferencesTab.Update:
                    item = UpdatePreferences;
                    break;
            }

            return item;
        }

        /// <summary>
        /// The string cases must match the Name values of those XAML items. An unknown or renamed
        /// name silently maps to General.
        /// </summary>
        private PreferencesTab GetTabFromNavigationItemName(string name)
        {
            PreferencesTab tab = PreferencesTab.General;
            switch (name)
            {
                case "GeneralPreferences":
                    tab = PreferencesTab.General;
                    break;
                case "SyncPreferences":
                    tab = PreferencesTab.Sync;
                    break;
                case "SecretAgentPreferences":
                    tab = PreferencesTab.SecretAgent;
                    break;
                case "UpdatePreferences":
                    tab = PreferencesTab.Update;
                    break;
            }

            return tab;
        }
    }
}
