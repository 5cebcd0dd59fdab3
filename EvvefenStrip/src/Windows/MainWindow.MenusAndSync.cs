/*
 * Handles the main window's menus, dialogs, note editor and sync actions: remote notices, sync
 * error reports, sync confirmations, starting and stopping sync services, and lock, unlock and
 * close events. Sync menu picks reach SyncOperationSelected. It confirms the operation and may ask
 * which copy wins a merge conflict. It then either raises a cloud sync request on a worker thread
 * or builds a file-based service with StartRemoteFileServiceSync. The shared syncService field
 * holds at most one service at a time, and events are always wired with SetupSyncServiceEvents
 * before StartAsync is called. Note-editor helpers move focus, caret and selection in the
 * NoteContent box.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Services;
using Evvefen.StripLib.Settings;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Startup;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.Network;
using Evvefen.Strip.Windows.Pages;
using StripLibResources = Evvefen.StripLib.Properties.Resources;

namespace Evvefen.Strip.Windows
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow
	{
        /// <summary>
        /// Checks for a remote notice on a thread-pool task and shows it later on the UI thread.
        /// Pass suppressDisplay as true to mark the newest notice as seen without showing it.
        /// </summary>
        public void CheckForRemoteMessage(bool suppressDisplay = false)
        {
            // The client and its MessageAvailable handler are created on the first call only, so
            // later calls reuse them and never add a second handler.
            if (_messageClient == null)
            {
                _messageClient = new Evvefen.Strip.Services.RemoteMessageClient("https://updates.example/codebook/messages/v1/latest.json");
                _messageClient.MessageAvailable += (message, suppress) =>
                {
                    IRegistryPreferences regHandle = (Application.Current as App).RegistryPreferences;
                    // Publish dates in the registry work as a high-water mark. A notice no newer
                    // than the stored date has already been handled and is dropped.
                    if (message.PublishDate <= regHandle.GetRemoteMessagePublishDate())
                    {
                        return;
                    }

                    // The date is stored before the suppress and platform checks. A suppressed
                    // notice, or one that lists no "windows" platform, still counts as seen and
                    // will not show on a later check.
                    regHandle.SetRemoteMessagePublishDate(message.PublishDate);

                    if (suppress)
                    {
                        return;
                    }

                    if(!message.Platforms.Contains("windows"))
                    {
                        return;
                    }

                    logger.Info($"Recieved remote message with date {message.PublishDate} title {message.Title} message {message.Message}");

                    // Title and message are looked up by two-letter language code, with "en" as
                    // the fallback. For a culture such as de-DE the key is "de", and a missing or
                    // empty "de" entry falls back to the "en" text.
                    string lang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                    string title;
                    message.Title.TryGetValue(lang, out title);
                    if (string.IsNullOrEmpty(title))
                        title = message.Title["en"];

                    string msg;
                    message.Message.TryGetValue(lang, out msg);
                    if (string.IsNullOrEmpty(msg))
                        msg = message.Message["en"];

                    // The handler can run on the worker thread started below, so the dialog has to
                    // be built and shown through the UI-thread dispatcher.
                    applicationContext.RunOnUiThread(() =>
                    {
                        MessageBoxDialog dialog = new MessageBoxDialog(StripLibResources.RemoteMessageNotificationTitle, msg, title, MessageBoxIcon.Information)
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterScreen
                        };
                        // The button roles are reused here: No opens the notice's link through the
                        // hyperlink command, Yes closes the dialog, and the Details button is
                        // hidden.
                        dialog.No.Content = StripLibResources.LearnMore;
                        dialog.Details.Visibility = Visibility.Hidden;
                        dialog.Yes.Content = StripLibResources.OK;
                        dialog.No.Click += ((s, arg) =>
                        {
                            Model.HyperlinkCommand.Execute(message.Url);
                        });
                        dialog.Yes.Click += (s, arg) =>
                        {
                            dialog.Close();
                        };
                        dialog.ShowDialog();
                    });
                };
            }

            // The check runs off the UI thread so a slow network request cannot freeze the window.
            // Any notice it finds comes back through the handler above.
            Task.Run(() =>
			{
                _messageClient.CheckForMessage(suppressDisplay);
			});
        }

        /// <summary>
        /// Shows a modal error after a cloud sync failure. Its text says auto sync is paused until
        /// the user resumes it. The three buttons resume auto sync, start an email to support, or
        /// copy the error text.
        /// </summary>
        private void ShowCodebookCloudSyncError(MessageDetails m)
        {
            string autoSyncPausedText = StripLibResources.CodebookCloudAutoSyncPausedUntilYouChooseToResume;
            
            var dialog = new MessageBoxDialog(StripLibResources.AnErrorOccurredDuringCodebookCloudSync, $"{m?.Details}{Environment.NewLine}{Environment.NewLine}{autoSyncPausedText}",
                $"{m?.Message}{Environment.NewLine}", MessageBoxIcon.Error);
            dialog.ShowContactSupport = true;
            dialog.Yes.Content = StripLibResources.ResumeAutoSync;
            dialog.Yes.Click += (sender, e) =>
            {
                // Resuming goes through the model command. The dialog closes only after that
                // command has run.
                Model.ResumeCodebookCloudAutoSyncAfterErrorCommand.Execute(null);
                dialog.Close();
            };
            dialog.No.Content = StripLibResources.ContactSupport;
            dialog.No.Click += (sender, e) =>
            {
                try
                {
                    var supportAddress = StripLibResources.SupportEmailAddress;
                    var subjEncoded = StripLibResources.CodebookCloudSyncError;
                    // The mailto body takes line breaks as percent-encoded CR LF pairs, so each
                    // break in the body is written as "%0D%0A".
                    var nlEncoded = "%0D%0A";
                    var osInfo = this.applicationContext.OperatingSystem.GetOSInfo();
                    var osInfoEncoded = $"{osInfo}{nlEncoded}{nlEncoded}";
                    var detailsEncoded = $"{m.Message}{nlEncoded}{nlEncoded}{m.Details}{nlEncoded}{nlEncoded}";
                    
                    // UseShellExecute hands the mailto URI to the shell so it opens in the default
                    // mail program. If that fails, the catch below logs the error and the dialog
                    // stays open.
                    Process.Start(new ProcessStartInfo($"mailto:{supportAddress}" +
                                          $"?subject={subjEncoded}" +
                                          $"&body={osInfoEncoded}{detailsEncoded}") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    logger.Info(ex, "Failed to launch email client for reporting sync error");
                }
            };
            dialog.Details.Content = StripLibResources.CopyError;
            dialog.Details.Click += (sender, e) =>
            {
                var osInfo = this.applicationContext.OperatingSystem.GetOSInfo();
                // The copied text has OS info, the message and the details, each set apart by
                // blank lines, so a user can paste it into any support channel.
                Model.SystemClipboard.SetData($"{osInfo}{Environment.NewLine}{Environment.NewLine}Message:{m.Message}{Environment.NewLine}{Environment.NewLine}Details:{m.Details}");
            };
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Adds WS_EX_TOOLWINDOW to the extended style of every application window so none of them
        /// shows in the taskbar, and leaves each one hidden. It then resets the app's key tracking.
        /// </summary>
        private void RemoveWindowsFromTaskbarAndRestoreSecretAgentTracking()
        {
            // Send is the highest dispatcher priority, so the style change runs before other
            // queued UI work.
            RunOnUiThread(DispatcherPriority.Send, () =>
            {
                foreach (Window window in Application.Current.Windows)
                {
                    if (window is null) {
                        continue;
                    }
                    // The extended style is read first and then OR-ed with WS_EX_TOOLWINDOW, so
                    // any extended style bits already set are kept.
                    var handle = new WindowInteropHelper(window).Handle;

                    var exStyle = Native.GetWindowLong(handle, Native.GWL_EXSTYLE);
                    exStyle |= Native.WS_EX_TOOLWINDOW;
                    // Hide the window before changing styles, but unlike MainWindow::Hide(), this
                    // is not a logical window close operation, but rather a hack to get the window
                    // to change state without it showing in the task selection UI. 
                    Native.ShowWindow(handle, Native.WindowShowStyle.Hide);
                    // The new style is applied while the window is hidden. The Show/Hide pair
                    // after it makes the shell pick up the changed style and leaves the window
                    // hidden at the end.
                    Native.SetWindowLong(handle, Native.GWL_EXSTYLE, (uint)exStyle);

                    Native.ShowWindow(handle, Native.WindowShowStyle.Show);

                    // This causes the window to be hidden for a moment as it is shown and hidden, but this appears to be 
                    // an unhandled edge case in WPF  https://stackoverflow.com/questions/8859533/alt-tab-in-wpf-shows-all-windows
                    Native.ShowWindow(handle, Native.WindowShowStyle.Hide);
                }
            });

            // The pattern match skips the reset if the current application is not an App.
            if (Application.Current is App app)
            {
                app.ResetKeyTracking();
            }
        }

        /// <summary>
        /// Limits each of the two list columns to 90% of the width the other column leaves free, so
        /// neither can be dragged wide enough to push its neighbour off the window.
        /// </summary>
        private void ResetContainerGridColumnMaxWidth()
        {
            double ratio = 0.9;
            var currentWidth = this.ActualWidth;

            // For a 1000-wide window with a 300-wide entry column, the category column's maximum
            // is (1000 - 300) * 0.9 = 630. With a 200-wide category column, the entry column's
            // maximum is (1000 - 200) * 0.9 = 720.
            var newCategoryListMaxWidth = (currentWidth - EntryListColumn.ActualWidth) * ratio;
            var newEntryListMaxWidth = (currentWidth - CategoryListColumn.ActualWidth) * ratio;

            // A result of zero or less, for example before layout has given the window a width, is
            // not applied. The previous MaxWidth then stays in place.
            if(newCategoryListMaxWidth>0)
                CategoryListColumn.MaxWidth = newCategoryListMaxWidth;

            if(newEntryListMaxWidth>0)
                EntryListColumn.MaxWidth = newEntryListMaxWidth;            
        }

        /// <summary>
        /// Shows the sync key onboarding window as a modal dialog. Once it closes, for any reason,
        /// the preferences are set to prompt for backup removal.
        /// </summary>
        private void DisplaySyncKeyOnboarding(UserPreferences up)
        {
            var window = new OnboardingWindow(Model, this.syncKeyCaptureWindowBuilder)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };
            window.ShowDialog();
            up.PromptToRemoveBackups = true;
        }

        /// <summary>
        /// Opens the sync key backup page inside an onboarding window. When requiresAuthentication
        /// is true, the master password must be entered first.
        /// </summary>
        private void DisplaySyncKeyBackupWindow(bool requiresAuthentication)
        {
            bool authenticated = false;
            if (requiresAuthentication)
            {
                authenticated = new CredentialInputWindow(this.applicationContext, StripLibResources.EnterYourMasterPassword, StripLibResources.MasterPasswordRequiredToAccessSyncKeyBackupOptions,
                    input =>
                    {
                        // The entered text must match the current master password exactly. The
                        // comparison is ordinal, so case and every character count.
                        return string.CompareOrdinal(input, applicationContext.Password) == 0;
                    })
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog().GetValueOrDefault();
            }
            else
            {
                authenticated = true;
            }

            if (authenticated)
            {
                var view = new OnboardingWindow(Model, this.syncKeyCaptureWindowBuilder)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };
                // The page is built with the new window as its host and set as that window's page
                // before the dialog is shown.
                var page = new BackupSyncKeyPage(view, new SyncKeyDisplayWindowViewModel(applicationContext), true);
                view.Page = page;
                view.ShowDialog();
            }
        }

        /// <summary>
        /// Clears the note box's caret and selection without taking focus from whichever element
        /// held it. If nothing had focus, focus stays on the note box.
        /// </summary>
        private void ClearNoteEditorSelection()
        {
            var currentlyFocused = FocusManager.GetFocusedElement(this);
            // Focus moves to the note box first, so the caret and selection reset happens while
            // the box has focus.
            NoteContent.Focus();
            NoteContent.CaretIndex = 0;
            NoteContent.SelectionLength = 0;
            if (currentlyFocused != null)
            {
                currentlyFocused.Focus();
            }
        }

        /// <summary>
        /// Sets the note box to match the given edit state and saves that state in the model. Any
        /// state other than Edit or ReadOnly only updates the model value.
        /// </summary>
        private void SetNoteEditorState(EditState state)
        {
            if (state == EditState.Edit)
            {
                NoteContent.IsReadOnly = false;
                NoteContent.IsHitTestVisible = true;
                NoteContent.CaretIndex = 0;
                NoteContent.SelectionLength = 0;
                // Focusing is queued at Input priority, so it runs after work already pending on
                // the dispatcher instead of straight away.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
                {
                    NoteContent.Focus();
                    Keyboard.Focus(NoteContent);
                }));
            }
            else if (state == EditState.ReadOnly)
            {
                NoteContent.IsReadOnly = true;
                NoteContent.IsHitTestVisible = true;
                // In read-only mode the selection is cleared only when the in-note search box is
                // empty, so a highlighted search match stays visible.
                if (string.IsNullOrEmpty(InNoteSearch.Text))
                    NoteContent.SelectionLength = 0;
            }
            Model.NoteEditState = state;
        }

        /// <summary>
        /// Finds the in-note search text in the note, ignoring case with the current culture's
        /// rules, and selects the match. The search starts at the caret and wraps to the start of
        /// the text.
        /// </summary>
        private void SearchInNoteContent(Key key)
        {
            string searchFor = InNoteSearch.Text;
            int canvasIndex = NoteContent.CaretIndex;

            if (key == Key.Return)
            {
                // Return moves on to the next match. When something is selected, the start point
                // skips the search text's length so the current match is not found again.
                if(NoteContent.SelectionLength>0)
                    canvasIndex += searchFor.Length;

                // A start point past the end of the text wraps to 0. A start point equal to the
                // length is still valid for IndexOf and simply finds nothing.
                if (canvasIndex > NoteContent.Text.Length)
                    canvasIndex = 0;
            }

            int resultindex = NoteContent.Text.IndexOf(searchFor, canvasIndex, StringComparison.CurrentCultureIgnoreCase);
            // If nothing is found from the start point, the search runs again from index 0. For
            // "ab cd ab" with "ab" and a start point of 3, the first search finds 6. With a start
            // point of 7, the first search finds nothing and the second finds 0.
            if (resultindex == -1 )
                resultindex = NoteContent.Text.IndexOf(searchFor, 0, StringComparison.CurrentCultureIgnoreCase);

            if (resultindex != -1)
            {
                // When edits are not allowed, the box is writable only while the match is selected
                // and is set back to read-only afterwards, so the note stays read-only.
                if (!Model.AllowEdit)
                {
                    NoteContent.IsReadOnly = false;
                    NoteContent.AutoWordSelection = true;
                }
                NoteContent.Focus();
                NoteContent.Select(resultindex, searchFor.Length);
                // Focus goes back to the search box after the selection is made, so the user can
                // keep typing or press Return for the next match.
                this.InNoteSearch.Focus();
                if (!Model.AllowEdit)
                {
                    NoteContent.IsReadOnly = true;
                    NoteContent.AutoWordSelection = false;
                }
            }
            else
                NoteContent.SelectionLength = 0;
        }

        /// <summary>
        /// Replaces any earlier sort on the field-types view with a single sort on the model's
        /// current key and direction. It runs at startup-independent points whenever labels or
        /// preferences change.
        /// </summary>
        private void SetFieldTypesListSorting()
        {
            // Set Sorting to EntryFieldTypesList
            CollectionViewSource source = (CollectionViewSource)this.FindResource("FieldTypeViewSource");

            if (source != null)
            {
                source.SortDescriptions.Clear();
                source.SortDescriptions.Add(new SortDescription(Model.FieldTypesSortKey, Model.FieldTypesSortDirection));
            }
        }

        /// <summary>
        /// The Wi-Fi sync service runs only while the application is unlocked. It is started here
        /// and stopped again on lock.
        /// </summary>
        private void ApplicationUnlocking(object sender, EventArgs e)
        {
            if (Model.SyncServiceType == SyncServiceType.WiFi)
            {
                StartNetworkSyncService();
            }
        }

        private void ApplicationLocking(object sender, EventArgs e)
        {
            // Need to explicitly unregister from receiving Windows sessions events prior to the Window being closed.
            if (Model.IsWindowsXPOrHigher() && windowsLockRegistered)
            {
                // Session notifications were registered against this window's handle, so they are
                // unregistered with the same handle.
                Native.WTSUnRegisterSessionNotification(new WindowInteropHelper(this).Handle);
            }

            if (Model.SyncServiceType == SyncServiceType.WiFi)
            {
                StopNetworkSyncService();
            }

            // Recording the touched entry happens at lock time as well as when the window closes.
            Model.TrackEntryTouched();            
        }

        /// <summary>
        /// Saves the window placement, the touched entry and the search scope before the window
        /// closes, then stops Wi-Fi sync.
        /// </summary>
        private void ThisWindow_Closing(object sender, CancelEventArgs e)
        {
            logger.Info("MainWindow::Closing begin invoke");
            // The placement is read from the native handle while the window still exists, before
            // the close finishes.
            Model.WindowsPlacement = WindowPlacement.GetPlacement(new WindowInteropHelper(this).Handle);
            Model.SaveWindowsPlacement();
            Model.TrackEntryTouched();
            Model.SaveSearchScope();

            if (Model.SyncServiceType == SyncServiceType.WiFi)
            {
                StopNetworkSyncService();
            }

            // When the application is not exiting, closing the window means locking it, so the
            // auto-lock is triggered.
            if (!applicationExiting)
            {
                //
                //  We have the ability to close the window either because the application is truly exiting
                //  or because we are locking the application
                //
                AutoLock.Instance.Lock();
            }
            logger.Info("MainWindow::Closing end invoke");
        }

        private void CategoryListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The command is checked with CanExecute first, so a double-click does nothing when no
            // editable category is selected.
            if(Model.EditCategoryCommand.CanExecute(null))
                Model.EditCategoryCommand.Execute(null);
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow(applicationContext) { Owner = this }.ShowDialog();
        }

        private void InfoMenuItem_Click(object sender, EventArgs e)
        {
            new InfoWindow((App)Application.Current, InfoWindowTab.DatabaseInformation) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
            // Model.Reset runs after the modal dialog closes, so the model reloads anything the
            // dialog may have changed.
            Model.Reset();
        }

        private void Customize_Labels_Click(object sender, EventArgs e)
        {
            new InfoWindow((App)Application.Current, InfoWindowTab.CustomizeLabels) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
            Model.Reset();
            // The labels dialog can change field-type names, so the sort is applied again after
            // the model reloads.
            SetFieldTypesListSorting();
        }

        private void PasswordChangeItem_Click(object sender, RoutedEventArgs e)
        {
            new PasswordChangeWindow(applicationContext, Model.Context, Model.UserSettingsContext)
            {
                Owner = this
            }.ShowDialog();
            Model.Reset();
        }

        /// <summary>
        /// When preferences change, the model reloads, refreshes the sync interface and applies the
        /// field-type sort again, in that order.
        /// </summary>
        private void PreferencesUpdated(object sender, EventArgs eventArgs)
        {
            Model.Reset();
            Model.UpdateSyncInterface();
            SetFieldTypesListSorting();
        }

        /// <summary>
        /// Asks the user whether to save or discard pending edits before a sync, or to cancel the
        /// sync, and returns the choice.
        /// </summary>
        private SyncRequestPendingState SyncRequestedWithPendingChanges()
        {
            var confirmationWindow = new MessageBoxDialog(StripLibResources.PendingChanges,
                    StripLibResources.PendingChangesChooseHowToProceedPrompt, MessageBoxIcon.Question)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            confirmationWindow.Yes.Content = StripLibResources.SaveChanges;
            confirmationWindow.No.Content = StripLibResources.DiscardChanges;
            confirmationWindow.Details.Content = StripLibResources.ButtonCancel;

            // The default is to cancel, so closing the dialog without pressing any button keeps
            // the user editing and does not sync.
            SyncRequestPendingState result = SyncRequestPendingState.CancelSyncContinueEdit;
            confirmationWindow.Yes.Click += (s, a) =>
            {
                result = SyncRequestPendingState.SaveChangesContinueSync;
                confirmationWindow.Close();
            };

            confirmationWindow.No.Click += (s, a) =>
            {
                result = SyncRequestPendingState.DiscardChangesContinueSync;
                confirmationWindow.Close();
            };

            confirmationWindow.Details.Click += (s, a) =>
            {
                result = SyncRequestPendingState.CancelSyncContinueEdit;
                confirmationWindow.Close();
            };

            confirmationWindow.ShowDialog();
            return result;
        }

        /// <summary>
        /// Rebuilds the sync submenu each time it opens. Item headers show the current service's
        /// localized name, and the main item uses the cloud auto-sync toggle or the plain sync
        /// command depending on the service.
        /// </summary>
        private void SyncMenu_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            this.SyncRestoreMenuItem.Header = string.Format(StripLibResources.MenuSyncRestore, Model.SyncServiceType.ToLocalizedString());
            this.SyncOverwriteMenuItem.Header = string.Format(StripLibResources.MenuSyncOverwrite, Model.SyncServiceType.ToLocalizedString());
            this.SyncMergeMenuItem.Header = string.Format(StripLibResources.MenuSyncMerge, Model.SyncServiceType.ToLocalizedString());
            this.SyncMenuItem.Command = Model.SyncServiceType == SyncServiceType.CodebookCloud ? Model.ToggleCodebookCloudAutoSyncCommand : Model.SyncCommand;
            
            // A cloud service without authentication hides only the sync item. The operation menu
            // keeps whatever visibility it had before.
            if(Model.SyncServiceType == SyncServiceType.CodebookCloud && !Model.CodebookCloudAuthenticated)
            {
                SyncMenuItem.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.SyncMenuItem.Visibility = Visibility.Visible;
                this.OperationMenu.Visibility = Visibility.Visible;
                // LocalFile hides both the sync item and the operation menu. WiFi hides only the
                // operation menu and leaves the sync item visible.
                if (Model.SyncServiceType == SyncServiceType.LocalFile)
                {
                    // local file
                    this.SyncMenuItem.Visibility = this.OperationMenu.Visibility =  Visibility.Collapsed;
                }
                if (Model.SyncServiceType == SyncServiceType.WiFi)
                {
                    // lan -> "automatic"
                    this.OperationMenu.Visibility = Visibility.Collapsed;
                }
            }

            Model.UpdateSyncInterface();
        }

        /// <summary>
        /// Stops the current service only when it is running and its runtime type is exactly
        /// NetworkSessionSyncService. The stop task is not awaited.
        /// </summary>
        void StopNetworkSyncService()
        {
            if (syncService != null && syncService.Started && syncService.GetType() == typeof(NetworkSessionSyncService))
            {
                syncService.StopAsync();
            }
        }

        /// <summary>
        /// Starts Wi-Fi sync if the installation supports it. It returns early when a network
        /// service is already running, so repeated unlocks do not start a second service.
        /// </summary>
        void StartNetworkSyncService()
        {
            var app = (App)Application.Current;
            if (app.Installation.SupportSyncServiceType(SyncServiceType.WiFi))
            {
                if (syncService != null && syncService.Started && syncService.GetType() == typeof(NetworkSessionSyncService))
                {
                    return;
                }

                // Any other current service is told to stop before its field is replaced, so only
                // one service runs at a time.
                if (syncService != null)
                {
                    syncService.StopAsync();
                }

                syncService = new NetworkSessionSyncService(app, this.syncKeyCaptureWindowBuilder);
                // Events are wired before StartAsync, so events raised while the service starts
                // still reach this window.
                SetupSyncServiceEvents(syncService);
                syncService.StartAsync();
            }
        }

        /// <summary>
        /// Confirms the selected sync operation and, for a merge, picks which copy wins a conflict.
        /// It then sends the request to the cloud sync or to a file-based service. Any cancel
        /// returns before the request is sent.
        /// </summary>
        private void SyncOperationSelected(object sender, SyncOperation operation)
        {
            bool cancelled = false;
            string confirmationTitle = "";
            string confirmationHeader = "";
            string confirmationDescription = "";
            string confirmationYesCaption = "";

            var syncType = this.Model.SyncServiceType;
            // The conflict authority stays Nothing for every operation except Merge.
            Maybe<ConflictAuthority> selectedConflictAuthority = Maybe<ConflictAuthority>.Nothing();

            // A plain sync goes ahead without any confirmation dialog.
            if (operation != SyncOperation.Sync)
            {
                MessageBoxDialog confirmationWindow = null;
                if (operation == SyncOperation.Restore)
                {
                    confirmationTitle = StripLibResources.ConfirmRestoreTitle;
                    confirmationHeader = string.Format(StripLibResources.ConfirmRestoreSyncTemplate, syncType.ToLocalizedString());
                    confirmationDescription = string.Format(StripLibResources.ConfirmRestoreSyncDescriptionTemplate,
                        syncType.ToLocalizedString());
                    confirmationYesCaption = string.Format(StripLibResources.SyncOperationFromCloudTemplate, operation.ToLocalizedString(), syncType.ToLocalizedString());
                }
                else if (operation == SyncOperation.Overwrite)
                {
                    // A cloud overwrite builds its dialog here so a red warning line can be added
                    // to the message. The null check further down then skips building a second
                    // dialog.
                    if (Model.SyncServiceType == SyncServiceType.CodebookCloud)
                    {
                        confirmationTitle = StripLibResources.ConfirmOverwriteTitle;
                        confirmationHeader = string.Format(StripLibResources.ConfirmOverwriteSyncTemplate, syncType.ToLocalizedString());
                        confirmationDescription = StripLibResources.CodebookCloudOverwriteConfirmationMessage;
                        confirmationYesCaption = string.Format(StripLibResources.SyncOperationToCloudTemplate, operation.ToLocalizedString(), syncType.ToLocalizedString());
                        confirmationWindow = new MessageBoxDialog(confirmationTitle, confirmationDescription,
                            confirmationHeader, MessageBoxIcon.Question);
                        var warningRun = new System.Windows.Documents.Run($"{Environment.NewLine}{StripLibResources.ThisIsDangerousBang}");
                        warningRun.Foreground = new SolidColorBrush(Colors.Red);
                        confirmationWindow.MessageContent.Inlines.Add(warningRun);
                    }
                    else
                    {
                        confirmationTitle = StripLibResources.ConfirmOverwriteTitle;
                        confirmationHeader = string.Format(StripLibResources.ConfirmOverwriteSyncTemplate, syncType.ToLocalizedString());
                        confirmationDescription = string.Format(StripLibResources.ConfirmOverwriteSyncDescriptionTemplate,
                            syncType.ToLocalizedString());
                        confirmationYesCaption = string.Format(StripLibResources.SyncOperationToCloudTemplate, operation.ToLocalizedString(), syncType.ToLocalizedString());    
                    }
                }
                else if (operation == SyncOperation.Merge)
                {
                    confirmationTitle = StripLibResources.ConfirmMergeTitle;
                    confirmationHeader = string.Format(StripLibResources.ConfirmMergeSyncTemplate, syncType.ToLocalizedString());
                    confirmationDescription = string.Format(StripLibResources.ConfirmMergeSyncDescriptionTemplate,
                        syncType.ToLocalizedString());
                    confirmationYesCaption = string.Format(StripLibResources.SyncOperationWithCloudTemplate, operation.ToLocalizedString(), syncType.ToLocalizedString());
                }

                if (confirmationWindow == null)
                {
                    confirmationWindow = new MessageBoxDialog(confirmationTitle, confirmationDescription,
                        confirmationHeader, MessageBoxIcon.Question);
                }

                confirmationWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                confirmationWindow.Owner = this;
                confirmationWindow.ShowContactSupport = true;
                // MaxHeight is set to unbounded so long confirmation text, including the red
                // warning, is not cut off.
                confirmationWindow.MaxHeight = double.PositiveInfinity;
                confirmationWindow.Yes.Content = confirmationYesCaption;
                confirmationWindow.No.Content = StripLibResources.ButtonCancel;
                confirmationWindow.Details.Visibility = Visibility.Collapsed;

                var result = confirmationWindow.ShowDialog();
                // ShowDialog returns a nullable bool. Only an explicit false stops the operation,
                // so any other result continues.
                if (result == false)
                {
                    return;
                }
            }

            if (operation == SyncOperation.Merge)
            {
                // A cloud merge always keeps the local copy on conflict and does not ask. Other
                // services let the user choose.
                if (Model.SyncServiceType == SyncServiceType.CodebookCloud)
                {
                    selectedConflictAuthority = Maybe<ConflictAuthority>.Just(ConflictAuthority.Local);
                }
                else
                {
                    var noun = this.Model.SyncServiceType.ToLocalizedString();
                    // select conflict authority
                    MessageBoxDialog identifyConflictAuthority = new MessageBoxDialog(StripLibResources.SelectPrimarySource,
                        StripLibResources.WhenAMergeConflictOccursWhichCopyOfTheDataDoYouWantToKeep,
                        StripLibResources.PleaseSelectPrimarySourceToApplyDuringThisMerge, MessageBoxIcon.Question)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    };
                    // No means the remote service's copy wins, Yes means this machine's copy wins,
                    // and the Details button cancels.
                    identifyConflictAuthority.No.Content = noun;
                    identifyConflictAuthority.Yes.Content = StripLibResources.ThisMachine;
                    identifyConflictAuthority.Details.Content= StripLibResources.ButtonCancel;
                    identifyConflictAuthority.No.Command = new RelayCommand(x =>
                    {
                        selectedConflictAuthority = Maybe<ConflictAuthority>.Just(ConflictAuthority.Remote);
                        cancelled = false;
                        identifyConflictAuthority.Close();
                    });
                    identifyConflictAuthority.Yes.Command = new RelayCommand(x =>
                    {
                        selectedConflictAuthority = Maybe<ConflictAuthority>.Just(ConflictAuthority.Local);
                        cancelled = false;
                        identifyConflictAuthority.Close();
                    });
                    identifyConflictAuthority.Details.Command = new RelayCommand(x =>
                    {
                        cancelled = true;
                        identifyConflictAuthority.Close();
                    });
                    // cancelled is set to true before the dialog opens, so closing it without
                    // pressing a button counts as a cancel. Only the No or Yes command sets it
                    // back to false.
                    cancelled = true;
                    identifyConflictAuthority.ShowDialog();
                }
            }

            if (cancelled)
            {
                logger.Info("User cancelled conflict authority selection, cancelling sync request");
                return;
            }

            // Only merges log the conflict authority, because Value is read only when a merge has
            // set it above.
            string message = operation == SyncOperation.Merge
                ? $"Requesting {operation} using conflict authority:{selectedConflictAuthority.Value} with {Model.SyncServiceType.ToLocalizedString()}"
                : $"Requesting {operation} with {Model.SyncServiceType.ToLocalizedString()}";
            logger.Info(message);

            var configuration = new SyncConfiguration
            {
                SyncOperation = operation,
                ConflictAuthority = selectedConflictAuthority
            };

            if (Model.SyncServiceType == SyncServiceType.CodebookCloud)
            {
                // The cloud request runs on a thread-pool task, so this menu handler returns
                // without waiting for the sync.
                Task.Run(() =>
                {
                    Model.RaiseCodebookCloudSyncRequest(configuration);
                });
            }
            else
            {
                this.StartRemoteFileServiceSync(configuration);
            }
        }

        /// <summary>
        /// Builds a file-based sync service for the chosen configuration, saves it in syncService,
        /// wires its events and starts it.
        /// </summary>
        void StartRemoteFileServiceSync(SyncConfiguration configuration)
        {
            var app = (App)Application.Current;

            // Only Dropbox, Google Drive and a local folder build a new service here. Wi-Fi and
            // Codebook return, because they are started elsewhere.
            switch (Model.SyncServiceType)
            {
                case SyncServiceType.Dropbox:
                    // The Dropbox, GoogleDrive and LocalFolder cases all make the same call. The
                    // model's factory picks the implementation from the service type passed in.
                    this.syncService = Model.CreateSyncService(Model.SyncServiceType, configuration, this.syncKeyCaptureWindowBuilder, this);
                    break;
                case SyncServiceType.GoogleDrive:
                    this.syncService = Model.CreateSyncService(Model.SyncServiceType, configuration, this.syncKeyCaptureWindowBuilder, this);
                    break;
                case SyncServiceType.LocalFolder:
                    this.syncService = Model.CreateSyncService(Model.SyncServiceType, configuration, this.syncKeyCaptureWindowBuilder, this);
                    break;
                case SyncServiceType.WiFi:
                case SyncServiceType.CodebookCloud:
                    return;
            }

            // As in StartNetworkSyncService, events are wired before the service starts, so no
            // early event is missed.
            SetupSyncServiceEvents(syncService);
            syncService.StartAsync();
        }

    }
}
