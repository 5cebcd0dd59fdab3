/*
 * Connects the main window to its view model and application context once the window has loaded.
 * It starts the top-most monitor and builds the spinning sync animation. It then subscribes
 * handlers to model, application and operating-system events, so that requests raised by the model
 * become dialogs, focus changes and status updates on this window. Several model hooks are
 * delegates rather than events (delete, sharing, auto-sync and key-replacement confirmations), and
 * these return the user's answer to the caller. Startup-only work also runs here, in this order:
 * startup operations, the backup-folder prompt, sync key reminders, crash log cleanup on a
 * background task and the post-install sync prompt.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using NLog;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Startup;
using Evvefen.Strip.Win32;
using Evvefen.Strip.Windows;
using Evvefen.Strip.Windows.Attachments;
using Evvefen.Strip.Windows.CodebookCloud;
using Evvefen.Strip.Windows.Pages;
using Evvefen.Strip.Windows.Setup;
using Evvefen.StripLib;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.GoogleDrive;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Initialize the interface and connect the window events.
        /// </summary>
        private void ThisWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Started before anything else so the monitor runs for the window's lifetime. It is
            // stopped only by the ApplicationExiting handler further down.
            topMostWindowMonitor.Start();

            // Kept in a field and later handed to CrashLogCleanup. A second UserPreferences
            // instance, up, is built further down over the same App and a new RegistryRepository,
            // and that one serves the backup prompt, the Google Drive migration and sync key
            // onboarding.
            _userPreferences = new UserPreferences((App)App.Current, new RegistryRepository());

            // A 0 to 360 degree turn every 1.6 seconds with no acceleration gives a constant-speed
            // spin. RepeatBehavior.Forever keeps it turning until the storyboard is stopped.
            var doubleAnimation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1.6)))
            {
                AccelerationRatio = 0,
                RepeatBehavior = RepeatBehavior.Forever
            };
            Storyboard.SetTarget(doubleAnimation, StatusIconPath);
            // The path animates the Angle of the RotateTransform held in StatusIconPath's
            // RenderTransform, so that element must carry a RotateTransform for the target to
            // resolve.
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath("(Path.RenderTransform).(RotateTransform.Angle)"));
            // The animation is only added to syncProgressStoryboard here. Starting and stopping
            // happen through the SyncAnimationBegin and SyncAnimationEnd handlers a few lines
            // below.
            syncProgressStoryboard.Children.Add(doubleAnimation);

            // This event carries no message, so the handler reads the error currently stored on
            // Model. CodebookCloudSyncErrorOccurred, below, passes the message in its arguments
            // instead.
            Model.ShowCodebookCloudSyncError += (s, args) => ShowCodebookCloudSyncError(Model.CodebookCloudSyncError);
            Model.ChooseSubscriptionRequest += (s, args) => {
                // Opens setup straight on subscription selection, owned by and centred on this
                // window. ShowDialog blocks the handler until setup closes.
                var setupWindow = new SetupWindow(applicationContext, DisplayFlow.SelectSubscriptionDirect)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };
                setupWindow.ShowDialog();
            };
            Model.SyncAnimationBegin += (s, a) => StartSyncAnimation();
            Model.SyncAnimationEnd += (s, a) => StopSyncAnimation();
            Model.CodebookCloudSyncErrorOccurred += (s, m) => ShowCodebookCloudSyncError(m);
            SetFieldTypesListSorting();
            // On exit the flag is raised and the monitor started at the top of this method is
            // stopped, pairing the two calls.
            applicationContext.ApplicationExiting += (s, a) =>
            {
                applicationExiting = true;
                topMostWindowMonitor.Stop();
            };

            // Looks for a Button inside the search box's visual tree; if the template has none,
            // the customisation is skipped. The button clears the search text and then scrolls the
            // selected category back into view once the filter is gone.
            var searchButton = Core.VisualTree.FindChildOfType<Button>(SearchTextBox);
            if (searchButton != null)
            {
                searchButton.Margin = new Thickness(3, 3, 3, 3);
                searchButton.Click += (s, a) =>
                {
                    Model.SearchText = String.Empty;
                    if (CategoryListBox.SelectedItem != null)
                    {
                        CategoryListBox.ScrollIntoView(CategoryListBox.SelectedItem);
                    }
                };
            }
            // The search border colour depends on the theme, so it is recomputed each time the
            // theme changes rather than set once here.
            applicationContext.ApplicationThemeUpdated += (s, args) => AssignSearchBorderColor();

            // Every change of field-list selection is forwarded with its argument to
            // SetSelectedNavigationView. The handler is attached before the property is set on the
            // next line.
            Model.FieldListSelectedChanged += (s, a) => SetSelectedNavigationView(a);
            Model.FieldListSelected = true;
            // Errors may be raised from any thread, so the dialog is built inside RunOnUiThread.
            // The second button is turned into a Copy button that runs the clipboard command with
            // the message as its parameter, letting the user copy the error text. The details area
            // is hidden.
            Model.Error += (string title, string message) => {
                RunOnUiThread(() => {
                    var dialog = new MessageBoxDialog(title, message, MessageBoxIcon.Error);
                    dialog.Owner = this;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dialog.Yes.Content = StripLib.Properties.Resources.OK;
                    dialog.No.Content = StripLib.Properties.Resources.ButtonCopy;
                    dialog.No.Command = DefaultCommands.UnsecureCopyToClipboardCommand;
                    dialog.No.CommandParameter = message;
                    dialog.Details.Visibility = Visibility.Collapsed;
                    dialog.ShowDialog();
                });
            };
            // Scrolling first gives the list a chance to generate a container for the selected
            // field. That container is focused, and then its FieldTypeComboBox if the template has
            // one, so the new field starts with its type choice. If no container exists yet,
            // ContainerFromItem returns null and focus is left alone.
            Model.AddField += (object target, EventArgs data) =>
            {
                FieldListEdit.ScrollIntoView(Model.SelectedField);
                var fieldItem = (ListBoxItem)FieldListEdit.ItemContainerGenerator.ContainerFromItem(Model.SelectedField);
                if (fieldItem != null)
                {
                    fieldItem.Focus();
                    var fieldTypeComboBox = Core.VisualTree.FindChildOfTypeByName<ComboBox>(fieldItem, "FieldTypeComboBox");
                    fieldTypeComboBox?.Focus();
                }
            };

            // One handler serves both adding and editing a category. EditBegin is called before
            // the dialog opens and EditEnd from the dialog's Closing event, so every dialog
            // session is bracketed by the two auto-lock calls.
            EventHandler editCategory = (object target, EventArgs data) =>
            {
                Core.AutoLock.Instance.EditBegin();
                // The entry's current Category and category_id are captured before anything
                // changes, because the restore after the dialog needs both values.
                var entry = Model.SelectedEntry;
                var entryCategory = entry?.Category;
                var entryCategoryId = entry?.category_id;
                if (entry != null)
                {
                    // The selected entry is moved into the selected category before the dialog
                    // opens; a new category's id reaches it when the category is saved.
                    DefaultUnitOfWork.Instance.Register(entry);
                    entry.Category = Model.SelectedCategory;
                }

                // The same category object goes to the dialog and is checked with Exists after the
                // dialog closes. Whether the dialog saved it decides if the entry keeps it.
                var selectedCategory = Model.SelectedCategory;
                var window = new EditCategoryWindow(applicationContext, selectedCategory);
                window.Owner = this;
                window.Closing += (s, a) => Core.AutoLock.Instance.EditEnd();
                window.ShowDialog();
                // ShowDialog blocks, so this check only runs after the dialog has closed. When no
                // entry is selected, no rollback is needed.
                if (entry != null && !selectedCategory.Exists())
                {
                    // The new category was not saved: the entry keeps the category it had.
                    entry.Category = entryCategory;
                    entry.category_id = entryCategoryId;
                }
            };
            Model.AddCategory += editCategory;
            Model.EditCategory += editCategory;

            // Shared by the two reset handlers below. The begin handler stores the DataContext of
            // the focused element, and the completed handler uses it to refocus the matching item
            // after the lists are reloaded.
            object dataObjectForFocusedElement = null;
            Model.ModelResetBeginning += (s, a) =>
            {
                try
                {
                    // Track the data of the focused element through the reload process.
                    if (FocusManager.GetFocusedElement(this) is FrameworkElement currentlySelectedElement)
                    {
                        dataObjectForFocusedElement = currentlySelectedElement.DataContext;
                    }
                }
                catch (Exception exception)
                {
                    // Failures are only logged, so focus tracking never stops a model reset from
                    // continuing.
                    logger.Error(exception, "Failure capturing DataContext of focused element at model reset beginning");
                }
            };
            Model.ModelResetCompleted += (s, a) =>
            {
                try
                {
                    // Each branch finds the replacement object by comparing ids ordinally, because
                    // after the reload the lists may hold different instances from the stored one.
                    // The lookup is queued at Background priority, so it runs after
                    // higher-priority dispatcher work such as layout, when item containers for the
                    // reloaded list are more likely to exist.
                    if (dataObjectForFocusedElement is StripLib.Model.Category previouslySelectedCategory)
                    {
                        CategoryListBox.Dispatcher.InvokeAsync(() =>
                        {
                            var categoryToRestoreSelectionTo = Model.Categories.FirstOrDefault(c =>
                                String.CompareOrdinal(c.id, previouslySelectedCategory.id) == 0);
                            // If the category no longer exists after the reset, focus is left
                            // where it is.
                            if (categoryToRestoreSelectionTo == null)
                            {
                                return;
                            }

                            // ContainerFromItem returns null when no container has been generated
                            // for the item yet. In that case focus is not restored.
                            if (CategoryListBox.ItemContainerGenerator.ContainerFromItem(categoryToRestoreSelectionTo) is
                                ListBoxItem item)
                            {
                                item.Focus();
                            }
                        }, DispatcherPriority.Background);
                    } else if (dataObjectForFocusedElement is StripLib.Model.Entry previouslySelectedEntry)
                    {
                        // The same restore for entries, searching Model.Entries and focusing the
                        // container in EntryListBox.
                        EntryListBox.Dispatcher.InvokeAsync(() =>
                        {
                            var entryToRestoreSelectionTo = Model.Entries.FirstOrDefault(entryFilter =>
                                String.CompareOrdinal(entryFilter.id, previouslySelectedEntry.id) == 0);
                            if (entryToRestoreSelectionTo == null)
                            {
                                return;
                            }

                            if (EntryListBox.ItemContainerGenerator.ContainerFromItem(entryToRestoreSelectionTo) is
                                ListBoxItem item)
                            {
                                item.Focus();
                            }
                        }, DispatcherPriority.Background);
                    } else if (dataObjectForFocusedElement is StripLib.Model.Field previouslySelectedField)
                    {
                        // Fields are searched in Model.Fields and focused in FieldList, not
                        // FieldListEdit, which the add-field handler above uses.
                        FieldList.Dispatcher.InvokeAsync(() =>
                        {
                            var fieldToRestoreSelectionTo = Model.Fields.FirstOrDefault(fieldFilter =>
                                String.CompareOrdinal(fieldFilter.id, previouslySelectedField.id) == 0);
                            if (fieldToRestoreSelectionTo == null)
                            {
                                return;
                            }

                            if (FieldList.ItemContainerGenerator.ContainerFromItem(fieldToRestoreSelectionTo) is
                                ListBoxItem item)
                            {
                                item.Focus();
                            }
                        }, DispatcherPriority.Background);
                    }
                }
                catch (Exception exception)
                {
                    // As with the begin handler, any failure is logged and the reset goes on
                    // without focus being restored.
                    logger.Error(exception, "Failure attempting to restore focus after model reset");
                }
            };

            // A new entry puts the cursor in the name box and records a CreateEntry stats event.
            EventHandler addEntry = (s, a) =>
            {
                EntryName.Focus();
                StatsService.RecordEvent(StatsEventPayloadAction.CreateEntry);
            };
            Model.AddEntry += addEntry;

            EventHandler addNoteEntry = (s, a) =>
            {
                // Any active search is cancelled first, so the new note is not hidden by a filter.
                // Focus waits for NoteContent's Loaded event instead of being set at once, and the
                // editor is then switched to edit mode.
                Model.CancelSearch.Execute(null);
                NoteContent.Loaded += (se, ea) => NoteContent.Focus();
                SetNoteEditorState(EditState.Edit);
            };
            Model.AddNoteEntry += addNoteEntry;

            Model.FindEvent += (s, a) => SearchTextBox.Focus();
            // Before any edit, the entry is marked as touched and both the selected entry and the
            // selected field are registered with the unit of work. This way later changes to them
            // are tracked, and the sync interface is then refreshed to reflect the pending edit.
            Model.EditEntry += (s, a) =>
            {
                Model.TrackEntryTouched();
                DefaultUnitOfWork.Instance.Register(Model.SelectedEntry);
                DefaultUnitOfWork.Instance.Register(Model.SelectedField);
                Model.UpdateSyncInterface();

                applicationContext.RunOnUiThread(() =>
                {
                    // When a Field raised the event, its container in FieldListEdit may not exist
                    // yet. Focus is therefore set from the generator's StatusChanged event once it
                    // reports ContainersGenerated and the field's ListBoxItem can be found.
                    if (s is Field field)
                    {
                        // Makes the focus move happen at most once. The handler stays subscribed,
                        // but every later status change returns at this check.
                        var fieldListTextFieldFocusInvoked = false;
                        FieldListEdit.ItemContainerGenerator.StatusChanged += (g, ag) =>
                        {
                            if (fieldListTextFieldFocusInvoked)
                            {
                                return;
                            }

                            if (!(g is ItemContainerGenerator ig))
                            {
                                return;
                            }

                            if (ig.Status != GeneratorStatus.ContainersGenerated)
                            {
                                return;
                            }

                            var container = ig.ContainerFromItem(field);
                            if (!(container is ListBoxItem item))
                            {
                                return;
                            }

                            // A field value is edited either in an AutoCompleteBox, whose inner
                            // TextBox named Text takes focus, or in a notes TextBox. Whichever of
                            // the two the container holds gets focus and sets the flag.
                            var autoCompleteEditBox = Core.VisualTree.FindChildOfTypeByName<AutoCompleteBox>(item, "AutoCompleteFieldValue");
                            if (autoCompleteEditBox != null)
                            {
                                var editText = Core.VisualTree.FindChildOfTypeByName<TextBox>(autoCompleteEditBox, "Text");
                                editText?.Focus();
                                fieldListTextFieldFocusInvoked = true;
                            }

                            var notesControl = Core.VisualTree.FindChildOfTypeByName<TextBox>(item, "NotesEditFieldValue");
                            if (notesControl != null)
                            {
                                notesControl.Focus();
                                fieldListTextFieldFocusInvoked = true;
                            }
                        };
                    }
                    else
                    {
                        // Without a field sender, only standard entries move focus to the name
                        // box.
                        if (Model.SelectedEntry.IsStandardEntry)
                        {
                            EntryName.Focus();
                        }
                    }

                    // For notes, any in-note search is cleared without moving focus, and the note
                    // content then takes focus.
                    if (Model.SelectedEntry.IsNote)
                    {
                        ClearInNoteSearchForNonFocus();
                        NoteContent.Focus();
                    }

                    // Auto-lock edit mode starts here, inside the UI-thread callback. It is paired
                    // with EditEnd in the cancel handler below and in SaveEnded.
                    Core.AutoLock.Instance.EditBegin();
                    SetNoteEditorState(EditState.Edit);
                });
            };
            // Whenever edit mode ends, the sync controls are refreshed so they reflect that
            // editing has stopped.
            Core.AutoLock.Instance.EditEnded += (s, a) => Model.UpdateSyncInterface();
            // Cancelling runs on the UI thread, ends auto-lock edit mode and puts the note editor
            // back to read-only, the reverse of what EditEntry set up.
            Model.EditEntryCancelled += (s, a) => applicationContext.RunOnUiThread(() =>
            {
                Core.AutoLock.Instance.EditEnd();
                SetNoteEditorState(EditState.ReadOnly);
            });
            Model.DisplayDatabaseInformation += InfoMenuItem_Click;
            Model.CustomizeLabels += Customize_Labels_Click;

            // A model request to sync goes through the same SyncOperationSelected path as a menu
            // choice, with the plain Sync operation.
            Model.BeginSynchronization += (s, a) => SyncOperationSelected(this, SyncOperation.Sync);
            // After a save, the field list items and the entry view are refreshed so saved values
            // show. The note editor returns to read-only and any in-note search is cleared without
            // moving focus.
            Model.SaveEntry += (s, a) => applicationContext.RunOnUiThread(() =>
            {
                FieldList.Items.Refresh();
                SetNoteEditorState(EditState.ReadOnly);
                ClearInNoteSearchForNonFocus();
                Model.EntryViewSource.Refresh();
            });

            // Kept as a local so the post-install prompt below can reuse it. The window is centred
            // by hand over this one: with Left 100, ActualWidth 800 and a 400-wide preferences
            // window, its Left is 100 + 400 − 200 = 300, and Top is worked out the same way from
            // the heights.
            var displayPreferences = new EventHandler<PreferencesTab>((s, tab) =>
            {
                var window = new PreferencesWindow(PreferencesUpdated, tab)
                {
                    Owner = this
                };
                window.Left = Left + ActualWidth / 2d - window.Width / 2;
                window.Top = Top + ActualHeight / 2d - window.Height / 2;
                window.ShowDialog();
            });
            Model.ViewPreferences += (s, preferredTab) =>
            {
                displayPreferences(s, preferredTab);
            };
            // The model calls this delegate and gets back true only when ShowDialog returns true,
            // which is the Yes button. Declining or closing the dialog gives false or null and so
            // returns false. categories[0] is read before the count is checked, so the list must
            // hold at least one category.
            Model.ConfirmDeleteCategory = (categories) =>
            {
                var firstCategory = (categories[0] as Category).name;

                // One category is named in the message; several are counted, so three selected
                // categories fill the multiple template with 3.
                string message = (categories.Count == 1)
                    ? String.Format(StripLib.Properties.Resources.DeleteSingleCategoryConfirmationTemplate, firstCategory)
                    : String.Format(StripLib.Properties.Resources.DeleteMultipleCategoriesConfirmationTemplate, categories.Count);

                var result = new MessageBoxDialog(StripLib.Properties.Resources.ConfirmDelete,
                    message,
                    MessageBoxIcon.Question)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Yes = { Content = StripLib.Properties.Resources.CapitalYes },
                    No = { Content = StripLib.Properties.Resources.CapitalNo },
                    Details = { Visibility = Visibility.Collapsed }
                }.ShowDialog();

                return (result.HasValue && result.Value);
            };
            // Mirrors the category confirmation with the entry templates. The first entry's name
            // is used when exactly one is selected, and the count otherwise.
            Model.ConfirmDeleteEntry = (entries) =>
            {
                var firstEntry = (entries[0] as Entry).name;
                string message = (entries.Count == 1)
                    ? String.Format(StripLib.Properties.Resources.DeleteSingleEntryConfirmationTemplate, firstEntry)
                    : String.Format(StripLib.Properties.Resources.DeleteMultipleEntriesConfirmationTemplate, entries.Count);

                var result = new MessageBoxDialog(StripLib.Properties.Resources.ConfirmDelete,
                    message,
                    MessageBoxIcon.Question)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Yes = { Content = StripLib.Properties.Resources.CapitalYes },
                    No = { Content = StripLib.Properties.Resources.CapitalNo },
                    Details = { Visibility = Visibility.Collapsed }
                }.ShowDialog();

                return (result.HasValue && result.Value);
            };
            // Dispatcher.Invoke runs the file dialog synchronously on the UI thread, so
            // Model.FileName is set before the raising code continues. A cancelled dialog leaves
            // FileName null.
            Model.OpenFile += (Object o, EventArgs ea) => Dispatcher.Invoke(new Action(() =>
                {
                    var open = new OpenFileDialog() { Title = "Open File", Filter = "CSV Files|*.csv" };
                    Model.FileName = open.ShowDialog().GetValueOrDefault() ? open.FileName : null;
                })
            );

            Model.SaveFile += (Object o, EventArgs ea) => Dispatcher.Invoke(new Action(() =>
                {
                    // FileName is cleared first, so declining the unencrypted-export warning or
                    // cancelling the save dialog both leave no file chosen for the model.
                    Model.FileName = null;

                    bool proceed = new MessageBoxDialog(StripLib.Properties.Resources.AreYouSureYouWantToExportThisDatabase,
                        StripLib.Properties.Resources.ExportUnencryptedDatabaseOperationExplaination,
                        MessageBoxIcon.Question
                    )
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Yes = { Content = StripLib.Properties.Resources.CapitalYes },
                        No = { Content = StripLib.Properties.Resources.CapitalNo },
                        Details = { Visibility = Visibility.Collapsed }
                    }.ShowDialog()
                    .GetValueOrDefault(false);

                    if (proceed)
                    {
                        // The save dialog suggests the name codebook and offers CSV or plain text;
                        // the chosen path becomes Model.FileName.
                        var save = new SaveFileDialog()
                        {
                            FileName = "codebook",
                            Title = StripLib.Properties.Resources.SaveFile,
                            Filter = "CSV File (*.csv)|*.csv|Text File (*.txt)|*.txt"
                        };
                        Model.FileName = save.ShowDialog().GetValueOrDefault() ? save.FileName : null;
                    }
                })
            );

            // Compaction is confirmed without asking the user. The handler only sets
            // CompactConfirmed on the UI thread.
            Model.Compact += (Object o, EventArgs ea) => Dispatcher.Invoke(
                new Action(() => Model.CompactConfirmed = true)
            );

            // The compaction result is shown with a single OK button, because No and Details are
            // collapsed.
            Model.CompactComplete += (string message) =>
            {
                new MessageBoxDialog(StripLib.Properties.Resources.CompactStatus,
                    message,
                    MessageBoxIcon.Information
                )
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Yes = { Content = StripLib.Properties.Resources.OK },
                    No = { Visibility = Visibility.Collapsed },
                    Details = { Visibility = Visibility.Collapsed }
                }.ShowDialog();
            };

            Model.GeneratePassword += (s, a) =>
            {
                // The generated password never reaches this window's code directly. The callback
                // passes it to the secure clipboard, and the button label is the copy-to-clipboard
                // text.
                var window = new GeneratePasswordWindow((x) => { Core.SecureClipboard.Instance.SetValue(x); }, StripLib.Properties.Resources.CopyToClipboard)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.ShowDialog();
            };

            // Holds a factory and does not create a window here. Each call returns a new
            // OnboardingWindow owned by and centred on this window, and passes the builder itself
            // into the window.
            syncKeyCaptureWindowBuilder = () => {
                return new OnboardingWindow(Model, syncKeyCaptureWindowBuilder)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };
            };

            SearchTextBox.Focus();
            // Lock and unlock are marshalled through RunOnUiThread, so ApplicationLocking and
            // ApplicationUnlocking always run on the UI thread whatever thread raised the event.
            Core.AutoLock.Instance.Locking += (s, a) => applicationContext.RunOnUiThread(
                () => ApplicationLocking(s, a)
            );
            Core.AutoLock.Instance.Unlocking += (s, a) => applicationContext.RunOnUiThread(
                () => ApplicationUnlocking(s, a)
            );
            // Locking the Windows session runs the app's auto-lock command. Unlocking the session,
            // like resuming from suspend below, calls
            // RemoveWindowsFromTaskbarAndRestoreSecretAgentTracking.
            applicationContext.OperatingSystemEvents.WindowsLock += (s, a) => Model.AutoLockCommand.Execute(null);
            applicationContext.OperatingSystemEvents.WindowsUnlock += (s, a) => RemoveWindowsFromTaskbarAndRestoreSecretAgentTracking();
            // On suspend the window is taken out of the taskbar at Send, the highest dispatcher
            // priority, and then the auto-lock command runs.
            applicationContext.OperatingSystemEvents.PowerModeSuspend += (s, a) =>
            {
                RunOnUiThread(DispatcherPriority.Send, () =>
                {
                    ShowInTaskbar = false;
                });
                Model.AutoLockCommand.Execute(null);
            };
            applicationContext.OperatingSystemEvents.PowerModeResume += (s, a) => RemoveWindowsFromTaskbarAndRestoreSecretAgentTracking();
            var up = new UserPreferences((App)App.Current, new RegistryRepository());

            // A past remind-later date turns the backup-removal prompt back on. The Remind me
            // later button below pushes that date 14 days ahead.
            if (up.PromptToRemoveBackupsDate < DateTime.Now)
            {
                up.PromptToRemoveBackups = true;
            }

            // The new-feature tour is hidden when the model reports Windows XP.
            if (Model.IsWindowsXP())
            {
                NewFeatureTour.Visibility = Visibility.Collapsed;
            }

            // The Google Drive app-data migration is registered before Run, so it takes part in
            // this startup pass.
            startupOperations.Register(
                new GoogleDriveAppDataMigration(
                    applicationContext.Registry,
                    new GoogleDriveAuthenticationDataStore(up),
                    up
            ));
            startupOperations.Run();

            if (Model.IsWindowsXPOrHigher())
            {
                // EnsureHandle creates the native handle if it does not exist yet, so session
                // notifications can be registered before the window is fully shown. Flag 0 asks
                // for this session's notifications only. The returned success value is stored in
                // windowsLockRegistered.
                windowsLockRegistered = Native.WTSRegisterSessionNotification(new WindowInteropHelper(this).EnsureHandle(), 0);
            }

            // Selection changes are applied at Input priority, after the selection itself has been
            // processed. Focus moves only when the search box is not focused, so typing a search
            // is not interrupted. A null entry counts as not a note and focuses the name box,
            // while a note restores the model's NoteEditState.
            Model.SelectedEntryChanged += (s, entry) =>
            {
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Input,
                    new Action(() =>
                    {
                        ClearNoteEditorSelection();

                        if (!SearchTextBox.IsFocused)
                        {
                            if (entry?.IsNote ?? false)
                            {
                                SetNoteEditorState(Model.NoteEditState);
                            }
                            else
                            {
                                EntryName.Focus();
                            }
                        }
                    })
                );
            };

            Model.CancelInNoteSearch += (s, a) => ClearInNoteSearch();
            // NoteContent marks its LostFocus event handled, so the routed event stops there. Each
            // key released in the in-note search box is passed to SearchInNoteContent.
            NoteContent.LostFocus += (s, a) => a.Handled = true;
            InNoteSearch.KeyUp += (s, a) => SearchInNoteContent(a.Key);

            // The note editor starts in read-only mode; the edit and add-note handlers above
            // switch it to edit.
            SetNoteEditorState(EditState.ReadOnly);

            Model.ViewSelected += (s, a) => EntryListBox.Focus();

            // TOTP fields open in the secret view and every other type as plain text, with the
            // field's raw value passed in both cases. A selected field must exist when this is
            // raised.
            Model.MagnifySelectedField += (s, a) =>
            {
                var request = new MagnifyRequest(
                    Model.SelectedField.FieldType.IsTotp() ? MagnifyViewType.TotpSecret : MagnifyViewType.Text,
                    Model.SelectedField.value
                );

                var magnifyWindow = new MagnifyWindow((App)App.Current, request)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                magnifyWindow.ShowDialog();
            };

            // Resets the search scope menu to its default: entries and fields checked, labels
            // unchecked.
            Model.SearchScopeResetDefault += (s, a) =>
            {
                EntriesContextMenuItem.IsChecked = true;
                FieldsContextMenuItem.IsChecked = true;
                LabelsContextMenuItem.IsChecked = false;
            };

            Model.AddDevice += (s, a) =>
            {
                // Shown modelessly with Show, unlike most windows here, so the main window stays
                // usable while the sync key page is open. The page gets the host window and false.
                var pageWindow = new PageHostWindow() {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

				var pangeOnboardingPage = new SyncKeyDisplayPage(pageWindow, false);
                pageWindow.Page = pangeOnboardingPage;
                pageWindow.Show();
            };

            // A requested backup passes true, while the reminder check below passes false.
            Model.BackupSyncKeyRequested += (s, a) =>
                DisplaySyncKeyBackupWindow(true);
            // At load time, a stored reminder whose time has passed, judged by the application
            // clock, opens the backup window at once.
            if (Model.SyncKeyBackupReminderPresent) {
                var reminderDate = Model.SyncKeyBackupReminderDateTime;
                if (Model.ApplicationContext.Clock.GetCurrentDateTime() > reminderDate) {
                    DisplaySyncKeyBackupWindow(false);
                }
            }

            Model.SetupSyncKey += (s, a) => {
                DisplaySyncKeyOnboarding(up);
            };

            // The introduction window appears only while the model asks for it. Closing it clears
            // the flag, so it is shown once.
            if (Model.ShouldDisplayTourWindow)
            {
                var window = new SecretAgentIntroductionWindow()
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                };
                window.Closing += (s, a) => Model.ShouldDisplayTourWindow = false;
                window.ShowDialog();
            }

            Model.DeleteSyncKeyRequested += (s, a) => {
                var learnMoreUrl = "https://www.vendor.example/codebook/documentation/delete-sync-key/";
                // The prompt itself is recorded as a stats event. The No button becomes Learn more
                // through a ProxyCommand that wraps HyperlinkCommand, records a second stats event
                // when executed, and passes the documentation link as its parameter. Details acts
                // as Cancel and only closes the dialog.
                StatsService.RecordEvent(StatsEventPayloadAction.SyncKeyDeletePrompt);
                var proxyCommand = new ProxyCommand(Model.HyperlinkCommand);
                proxyCommand.Executed += (cmd, args) =>
                    StatsService.RecordEvent(StatsEventPayloadAction.SyncKeyDeleteLearnMoreURL);
                var confirm = new MessageBoxDialog(
                    StripLib.Properties.Resources.DeleteSyncKeyConfirmationTitle,
                    StripLib.Properties.Resources.DeleteSyncKeyConfirmationMessage,
                    MessageBoxIcon.Question)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    Yes = { Content = StripLib.Properties.Resources.DeleteSyncKey },
                    No =
                    {
                        Content = StripLib.Properties.Resources.LearnMore,
                        Command = proxyCommand,
                        CommandParameter = learnMoreUrl
                    },
                    Details = { Content = StripLib.Properties.Resources.LoginCancelButton },
                    DialogIcon = MessageBoxIcon.Question
                };

                confirm.Details.Click += (window, args) => confirm.Close();
                var confirmResponse = confirm.ShowDialog();

                // Only an explicit Yes deletes the key; any other result re-checks sync key access
                // instead.
                if (confirmResponse.HasValue && confirmResponse.Value)
                {
                    // Deletion runs in the background. The second callback runs when the task
                    // finishes and resets the model whether or not a key was actually deleted.
                    this.RunInBackground(() =>
                        {
                            StatsService.RecordEvent(StatsEventPayloadAction.SyncKeyDeleted);
                            var db = applicationContext.Connection.DatabaseConnection;
                            var syncKeyRepository = new SyncKeyRepository(db);
                            // Cleanup continues only if DeleteAll reports success. The stored sync
                            // error is cleared, every changeset_remotes row is deleted, the
                            // in-memory key is dropped and every attached database other than Main
                            // is detached before the sync folder is deleted.
                            if (syncKeyRepository.DeleteAll())
                            {
                                applicationContext.RegistryPreferences.DeleteCodebookCloudSyncError();
                                db.ExecuteNonQuery("DELETE FROM changeset_remotes;");
                                applicationContext.SyncKeyValue = null;
                                foreach(var alias in applicationContext.Connection.GetDatabaseAliasList())
                                {
                                    if (String.CompareOrdinal(alias, DatabaseAlias.Main) != 0)
                                    {
                                        applicationContext.Connection.DetachDatabase(alias);
                                    }
                                }

                                applicationContext.FileSystem.DeleteDirectory(applicationContext.ApplicationSyncFolder);

                                // Recreating the sync folders after the delete can fail; in that
                                // case an error dialog is shown on the UI thread.
                                if (!applicationContext.CreateApplicationSyncFoldersIfNecessary())
                                {
                                    applicationContext.RunOnUiThread(() =>
                                    {
                                        new ErrorDialog(StripLib.Properties.Resources.SyncKeyCleanupError,
                                            StripLib.Properties.Resources.SyncKeyCleanupErrorDescription)
                                        {
                                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                            Owner = this,
                                        }.ShowDialog();
                                        return;
                                    });
                                }

                                // Monitors go back to available and the sync status becomes
                                // Offline, with a message asking the user to set up a sync key.
                                applicationContext.ResetMonitorsToAvailable();
                                applicationContext.RaiseSyncServiceStatusChanged(this, SyncServiceStatus.Offline, new MessageDetails(StripLib.Properties.Resources.PleaseSetupASyncKeyToSync, String.Empty));
                            }
                        },  // On background task complete
                        () =>
                        {
                            Model.Reset();
                        });
                }
                else
                {
                    applicationContext.ValidateSyncKeyAccess();
                }
            };

            var backupPath = ((App)App.Current).ApplicationBackupFolder;
            // The prompt appears only when it is switched on and the backup folder still exists on
            // disk.
            if (up.PromptToRemoveBackups && Directory.Exists (backupPath)) {
                var dialog = new MessageBoxDialog(
                    StripLib.Properties.Resources.CodebookUpgradeCleanupTitle,
                    StripLib.Properties.Resources.CodebookUpgradeCleanupDescription,
                    MessageBoxIcon.Question
                ) {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    Details = {
                        Content = StripLib.Properties.Resources.RemindMeLater
                    }
                };
                // Yes deletes the backup folder and everything in it. A failure is only logged at
                // Info level, and the finally block closes the dialog either way.
                dialog.Yes.Click += (s, a) => {
                    try {
                        Directory.Delete(backupPath, true);
                    } catch (Exception ex) {
                        logger.Info (ex, "Failed to remove backup directory:" + backupPath);
                    }
                    finally {
                        dialog.Close();
                    }
                };
                dialog.Details.Click += (s, a) => {
                    // Remind me later pushes the next prompt 14 days ahead: a click on the 1st of
                    // a month re-arms it from the 15th, through the date check near the top of
                    // this method.
                    up.PromptToRemoveBackupsDate = DateTime.Now.AddDays(14);
                    dialog.Close();
                };
                dialog.ShowDialog();
                // The prompt is switched off whichever button was used. It returns only when the
                // stored remind-later date has passed.
                up.PromptToRemoveBackups = false;
            }

            // At startup the status bar shows that auto sync is off when it is disabled.
            if (!applicationContext.CodebookCloudAutoSyncEnabled)
            {
                Model.ShowStatus(this, SyncServiceStatus.AutoSyncDisabled,
                    new MessageDetails(StripLib.Properties.Resources.CodebookCloudAutoSyncDisabled));
            }
            // The button roles are swapped: No is labelled to disable auto sync and sets response
            // to true, while Yes is labelled Cancel and sets false. Closing the window any other
            // way leaves response at false, so only an explicit choice disables auto sync.
            Model.ConfirmDisableCodebookCloudAutoSync = () =>
            {
                var response = false;
                MessageBoxDialog confirmDialog = new MessageBoxDialog(StripLib.Properties.Resources.ConfirmDisableCodebookCloudAutoSync,
                    StripLib.Properties.Resources.ConfirmDisableCodebookCloudMessageBody,
                    StripLib.Properties.Resources.DoYouWantToDisableCodebookCloudAutoSyncQuestion + "\n",
                    MessageBoxIcon.Question);

                confirmDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                confirmDialog.Owner = this;
                confirmDialog.No.Content = StripLib.Properties.Resources.DisableCodebookCloudAutoSync;
                confirmDialog.No.Click += (s, a) =>
                {
                    response = true;
                    confirmDialog.Close();
                };
                confirmDialog.Yes.Content = StripLib.Properties.Resources.ButtonCancel;
                confirmDialog.Yes.Click += (s, a) =>
                {
                    response = false;
                    confirmDialog.Close();
                };
                confirmDialog.Details.Visibility = Visibility.Collapsed;
                confirmDialog.ShowDialog();
                return response;
            };
            // After a toggle the sync controls are refreshed, and the status and message are
            // chosen from the setting as it now stands.
            Model.CodebookCloudAutoSyncToggled += (s, a) =>
            {
                Model.UpdateSyncInterface();
                var status = applicationContext.CodebookCloudAutoSyncEnabled
                    ? SyncServiceStatus.AutoSyncEnabled
                    : SyncServiceStatus.AutoSyncDisabled;

                var message = new MessageDetails(
                    status == SyncServiceStatus.AutoSyncEnabled
                        ? StripLib.Properties.Resources.CodebookCloudAutoSyncEnabled
                        : StripLib.Properties.Resources.CodebookCloudAutoSyncDisabled
                );
                Model.ShowStatus(this, status, message);
            };
            // The whole window is disabled for the duration of a sync. SyncBeginning sets this
            // directly, while SyncEnded marshals back to the UI thread before re-enabling.
            applicationContext.SyncBeginning += (s, a) =>
            {
                this.IsEnabled = false;
                Model.SyncInProgress = true;
            };
            applicationContext.SyncEnded += (s, a) => applicationContext.RunOnUiThread(
                () => {
                    this.IsEnabled = true;
                    Model.SyncInProgress = false;
                }
            );

            Model.CheckForUpdates += (s, a) =>
            {
                // The update check runs on a thread-pool task. Its callback's answer decides which
                // window appears, and each window is built inside Dispatcher.Invoke because the
                // callback is not on the UI thread. Exceptions from the task are passed to the
                // error handler given to FireAndForgetSafeAsync and logged.
                Task.Run(() =>
                {
                    applicationContext.UpdateClient.CheckForUpdates(
                        (available) =>
                        {
                            if (available)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    // The update window is modeless and has no owner. Escape
                                    // closes it, and it is centred on the active screen after
                                    // Show.
                                    var uw = new UpdateWindow(applicationContext, applicationContext.UpdateClient);
                                    uw.Icon = applicationContext.GetApplicationIcon();
                                    uw.Title = StripLib.Properties.Resources.CodebookForWindowsUpdateAvailable;
                                    uw.PreviewKeyDown += (object source, KeyEventArgs args) =>
                                    {
                                        if (args.Key == Key.Escape)
                                        {
                                            uw.Close();
                                        }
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
                                    // When no update is available, a modal confirmation owned by
                                    // this window is shown.
                                    var window = new CodebookUpToDateWindow(applicationContext)
                                    {
                                        Owner = this,
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                                    };
                                    window.ShowDialog();
                                });
                            }
                        }
                    );
                }).FireAndForgetSafeAsync(
                    (error) => {
                        logger.Error(error, "An error occurred checking for updates.");
                    }
                );
            };

            Model.ViewSelectedAttachment += (s, attachments) =>
            {
                // Null attachment lists are dropped. Otherwise the request is raised again on this
                // window's ViewAttachmentRequested, whose handler further down opens the viewers.
                if (attachments != null)
                {
                    ViewAttachmentRequested?.Invoke(s, attachments);
                }
            };
            Model.AddAttachmentRequested += (s, a) =>
            {
                // Several files can be picked at once, starting in the desktop folder and filtered
                // by KnownFileTypeService. Only files and paths that exist are accepted, and the
                // chosen paths go to the import command as an array.
                var openFileDialog = new OpenFileDialog()
                {
                    CheckFileExists = true,
                    CheckPathExists = true,
                    Filter = KnownFileTypeService.Instance.GetFilePatternFilter(),
                    Title = StripLib.Properties.Resources.AddImagesToCodebook,
                    Multiselect = true,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };
                if (openFileDialog.ShowDialog().GetValueOrDefault())
                {
                    Model.ImportFileAttachmentCommand.Execute(openFileDialog.FileNames);
                }
            };
            Model.DeleteAttachmentRequested += (s, a) =>
            {
                // Each deleted attachment is registered for deletion and removed from the list.
                // The rest are then renumbered and re-registered so their new positions are saved.
                // For example, deleting b from a, b, c leaves a at idx 0 and moves c from 2 to 1.
                // HasAttachments stays true only while any attachment remains.
                foreach (var attachment in a)
                {
                    DefaultUnitOfWork.Instance.RegisterDeleted(attachment);
                    Model.Attachments.Remove(attachment);
                }
                for (int i = 0; i < Model.Attachments.Count; i++)
                {
                    var attachment = Model.Attachments[i];
                    DefaultUnitOfWork.Instance.Register(attachment);
                    Model.Attachments[i].idx = i;
                }
                Model.SelectedEntry.HasAttachments = Model.Attachments?.Count > 0;
            };

            Model.CompressionOfferWhenTooLarge += (compressibleFileCount) =>
            {
                // The dialog runs synchronously on the UI thread and its choice is returned to the
                // model. result starts as Nothing and changes only when the window raises
                // CompressionSelected, so closing without a choice returns Nothing. The bool tells
                // the window whether more than one file can be compressed.
                var result = Maybe<CompressionOption>.Nothing();
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    var window = new CompressionOptionDialogWindow(applicationContext, (compressibleFileCount > 1))
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = this
                    };
                    window.CompressionSelected += ((s, option) => {
                        result = option;
                    });
                    window.ShowDialog();
                    return result;
                });
            };

            Model.ImportAttachmentsFailed += (s, responses) =>
            {
                // Import failures are listed together in one modal report owned by this window.
                var window = new AttachmentImportErrorReportWindow(applicationContext, responses)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };
                window.ShowDialog();
            };

            ViewAttachmentRequested += (s, attachments) =>
            {
                // One viewer opens per attachment. A single attachment is owned by and centred on
                // this window. Several are unowned and cascade from the window's top-left in
                // 35-unit steps, so the third opens at Left + 70, Top + 70.
                var singleAttachment = attachments.Count() == 1;
                var cascadeXOffset = 0d;
                var cascadeYOffset = 0d;
                double cascadeOffsetDelta = 35;
                foreach (var attachment in attachments)
                {
                    var window = new AttachmentViewerWindow(applicationContext, attachment)
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Left = Left + cascadeXOffset,
                        Top = Top + cascadeYOffset
                    };
                    if (singleAttachment)
                    {
                        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        window.Owner = this;
                    }
                    window.Show();
                    cascadeXOffset += cascadeOffsetDelta;
                    cascadeYOffset += cascadeOffsetDelta;
                }
            };

            Model.AttachmentEditingFired += (s, editing) => AttachmentEditingFired(editing);
            Model.IntegrityCheckRequested += (s, a) =>
            {
                var window = new IntegrityCheckWindow(applicationContext)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // A completion flag of true reloads the model, so data changed by the check is
                // shown.
                window.IntegrityCheckComplete += ((source, resetModel) =>
                {
                    if (resetModel) {
                        Model.Reset();
                    }
                });
                // Status is cleared and the window disabled at Send priority before the modal
                // check opens, and all of this is undone once ShowDialog returns.
                RunOnUiThread(DispatcherPriority.Send, () =>
                {
                    Model.Status = string.Empty;
                    Model.ActivityIndicatorVisibility = Visibility.Hidden;
                    this.IsEnabled = false;
                });
                window.ShowDialog();
                RunOnUiThread(DispatcherPriority.Send, () =>
                {
                    Model.Status = string.Empty;
                    Model.ActivityIndicatorVisibility = Visibility.Hidden;
                    this.IsEnabled = true;
                });
            };

            // During a save the title becomes the status text and the activity indicator is shown.
            // The window stays enabled only when the operation allows concurrent edits.
            Model.SaveStarted += (s, a) =>
            {
                RunOnUiThread(DispatcherPriority.Send, () =>
                {
                    Model.Status = a.Title;
                    Model.ActivityIndicatorVisibility = Visibility.Visible;
                    this.IsEnabled = a.ConcurrentEditsAllowed;
                });
            };

            Model.SaveEnded += (s, a) =>
            {
                // Ends everything the edit and save steps set up: auto-lock edit mode ends, fields
                // and entries refresh, the note editor returns to read-only, the status clears,
                // the window is re-enabled and the field list is selected again. Only then is the
                // application told that the save completed.
                RunOnUiThread(DispatcherPriority.Send, () =>
                {
                    Core.AutoLock.Instance.EditEnd();
                    FieldList.Items.Refresh();
                    SetNoteEditorState(EditState.ReadOnly);
                    Model.EntryViewSource.Refresh();
                    Model.Status = string.Empty;
                    Model.ActivityIndicatorVisibility = Visibility.Hidden;
                    this.IsEnabled = true;
                    Model.FieldListSelected = true;
                    applicationContext.ApplicationSaveCompleted(this, null);
                });
            };

            // Same handling as SaveStarted for other long operations. The matching end handler
            // only clears the status and re-enables the window, without the edit and refresh work
            // a save needs.
            Model.LongRunningOperationStarted += (s, a) =>
            {
                RunOnUiThread(DispatcherPriority.Send, () =>
                {
                    Model.Status = a.Title;
                    Model.ActivityIndicatorVisibility = Visibility.Visible;
                    this.IsEnabled = a.ConcurrentEditsAllowed;
                });
            };

            Model.LongRunningOperationEnded += (s, a) =>
            {
                RunOnUiThread(DispatcherPriority.Send, () =>
                {
                    Model.Status = string.Empty;
                    Model.ActivityIndicatorVisibility = Visibility.Hidden;
                    this.IsEnabled = true;
                });
            };

            Model.SelectedEntryFocusRequest += (s, a) =>
            {
                // UpdateLayout brings the list's layout up to date before its container is looked
                // up. If the selected entry has no container, or nothing is selected, focus falls
                // back to the selected category's item when that exists.
                EntryListBox.UpdateLayout();
                ListBoxItem item = (ListBoxItem)EntryListBox.ItemContainerGenerator.ContainerFromItem(EntryListBox.SelectedItem);

                if (item == null)
                {
                    var categoryBoxItem = (ListBoxItem)CategoryListBox.ItemContainerGenerator.ContainerFromItem(CategoryListBox.SelectedItem);
                    categoryBoxItem?.Focus();
                }
                else
                {
                    item.Focus();
                }
            };

            Model.NetworkSyncServiceChangeRequested += (s, request) =>
            {
                // Start and Stop map to the network sync service methods; any other request value
                // is ignored.
                switch (request)
                {
                    case NetworkSyncServiceRequest.Start:
                        StartNetworkSyncService();
                        break;
                    case NetworkSyncServiceRequest.Stop:
                        StopNetworkSyncService();
                        break;
                }
            };

            NoteContent.AddHandler(MouseDoubleClickEvent, new MouseButtonEventHandler(FieldValue_MouseDoubleClick));

            // Column max widths are first bound here. They are then recomputed whenever the window
            // is resized or either list column changes width.
            UpdateEntryDisplayMaxWidthBindings();

            SizeChanged += (object s, SizeChangedEventArgs a) => { ResetContainerGridColumnMaxWidth(); };
            Model.CategoryListColumnWidthChanged += (object s, GridLength a) =>  { ResetContainerGridColumnMaxWidth(); };
            Model.EntryListColumnWidthChanged += (object s, GridLength a) => { ResetContainerGridColumnMaxWidth(); };

            // Called once all handlers are attached, so the sync controls match the state at load
            // time.
            Model.UpdateSyncInterface();

            crashLogCleanup = new CrashLogCleanup(applicationContext, _userPreferences);

            // The completion handler is attached before Run starts, so results are not missed. A
            // report is shown on the UI thread only when at least one result came back, and an
            // exception from the task is logged at Info level.
            crashLogCleanup.CrashLogCleanupCompleted += (s, results) =>
            {
                if (results.Count > 0)
                {
                    RunOnUiThread(() => {
                        DisplayCrashLogCleanupReport(results);
                    });
                }
            };
            Task.Run(() => crashLogCleanup.Run()).FireAndForgetSafeAsync(
                (error) => {
                    logger.Info(error, "Failed to run crash log cleanup");
                }
            );

            // Backup sync key reminder shortly after new installs. Might not work 100% of the time if the system storage takes longer than
            // five minutes to setup the sync key, otherwise will ensure users are prompted to backup their sync keys after new installs.
            if (applicationContext.PostNewInstallBackupSyncKeyPrompt)
            {
                var preferences = new UserPreferences(applicationContext, applicationContext.Registry);
                // Setting the reminder five minutes in the past makes it already due at the next
                // reminder check. A launch at 10:00 stores 09:55.
                var dateVal = applicationContext.Clock.GetCurrentDateTime().AddMinutes(-5);
                preferences.SetSyncKeyBackupReminder(dateVal);
            }

            // Dismiss only closes the prompt. Select sync service closes it first and then opens
            // preferences on the Sync tab through the local displayPreferences.
            if (applicationContext.PostNewInstallManualSyncPrompt)
            {
                var dialog = new MessageBoxDialog(
                    StripLib.Properties.Resources.SyncRequired,
                    StripLib.Properties.Resources.SyncRequiredDescription,
                    MessageBoxIcon.Information)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this
                };
                dialog.Details.Visibility = Visibility.Hidden;
                dialog.No.Content = StripLib.Properties.Resources.Dismiss;
                dialog.No.Click += (s, a) => dialog.Close();
                dialog.Yes.Content = StripLib.Properties.Resources.SelectSyncService;
                dialog.Yes.Click += (s, a) => {
                    dialog.Close();
                    displayPreferences(this, PreferencesTab.Sync);
                };
                dialog.ShowDialog();
            }
            Model.SyncOperationSelected += SyncOperationSelected;
            Model.SyncCompleteSuccess += (s, a) =>
            {
                String message = String.Empty;
                // A plain sync completes silently; overwrite, restore and merge report their
                // outcome.
                if (a.SyncConfiguration.SyncOperation != SyncOperation.Sync)
                {
                    // Title and details use the operation's localized name, and the message
                    // template depends on the operation: Overwrite uses the To template, while
                    // Restore and Merge share the With template.
                    var title = String.Format(StripLib.Properties.Resources.AdvancedOperationCompleteTemplate,
                        a.SyncConfiguration.SyncOperation.ToLocalizedString());
                    var details = String.Format(StripLib.Properties.Resources.AdvancedOperationSuccessfulTemplate,
                        a.SyncConfiguration.SyncOperation.ToLocalizedString());

                    switch(a.SyncConfiguration.SyncOperation)
                    {
                        case SyncOperation.Overwrite:
                            message = String.Format(StripLib.Properties.Resources.AdvancedOperationCompleteSuccessfulToCodebookCloudTemplate, a.SyncConfiguration.SyncOperation);
                            break;
                        case SyncOperation.Restore:
                        case SyncOperation.Merge:
                            message = String.Format(StripLib.Properties.Resources.AdvancedOperationCompleteSuccessfulWithCodebookCloudTemplate, a.SyncConfiguration.SyncOperation);
                            break;
                    }

                    new MessageBoxDialog(
                        title,
                        message,
                        details,
                        MessageBoxIcon.Information)
                    {
                        Yes = { Content = StripLib.Properties.Resources.OK },
                        No = { Visibility = Visibility.Hidden },
                        Details = { Visibility = Visibility.Hidden },
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    }.ShowDialog();
                }

            };
            // The upgrade pitch window is shown with the reason the model supplies.
            if (Model.ShouldDisplayUpgradePitch)
            {
                ShowUpgradePitchWindow(Model.DisplayUpgradePitchReason);
            }

            applicationContext.OperatingSystemEvents.DisplaySettingsChanged += (s, a) =>
            {
                // After display settings change, the window is recentred on the active screen, but
                // only while the app is unlocked and the window visible.
                applicationContext.RunOnUiThread(() =>
                {
                    if (applicationContext.LockState == LockState.Unlocked && Visibility == Visibility.Visible)
                    {
                        applicationContext.CenterWindowOnActiveScreen(this);
                    }
                });
            };
            applicationContext.TokenAuthenticationFailed += (s, a) =>
                applicationContext.RunOnUiThread(() => {
                    // The authentication failure dialog shows the event's details and message. Yes
                    // closes it and opens the window that sends a new login link; No only closes.
                    var alert = new MessageBoxDialog(
                      StripLib.Properties.Resources.CodebookCloudAuthenticationFailureTitle,
                      a.Details,
                      a.Message,
                      MessageBoxIcon.Error)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = this,
                        Details = { Visibility = Visibility.Collapsed },
                        No = { Content = StripLib.Properties.Resources.Dismiss },
                        Yes = { Content = StripLib.Properties.Resources.RequestNewLoginEmail }
                    };
                    alert.No.Click += (source, args) => alert.Close();
                    alert.Yes.Click += (source, args) => {
                        alert.Close();
                        var window = new SendLoginLinkWindowPresenter(applicationContext);
                        window.Show();
                    };
                    alert.ShowDialog();
                });

            Model.ConfirmShareWithPredicate = (m) =>
            {
                // Returns false at once when the entry has no persistent stats. Otherwise the
                // confirmation lists field and attachment counts, each on its own bulleted line,
                // and the recipient's name with email. proceed carries the answer out of the
                // UI-thread callback, and only Share makes it true.
                bool proceed = false;
                Maybe<EntryStats> entryStats = Model.GetPersistentEntryStats(m.Entry);
                if (entryStats == Maybe<EntryStats>.Nothing()) { return false; }

                applicationContext.RunOnUiThread(() =>
                {
                    var bullet = Convert.ToChar("•");
                    var stats = entryStats.Value;
                    var recipient = m.PublicKey.FullNameWithEmail;

                    string confirmMessage =
                        String.Format(StripLib.Properties.Resources.ProceedWithSharingConfirmationTemplate,
                            m.Entry.name, Environment.NewLine, $" {bullet}", stats.FieldCount,
                            Environment.NewLine, $" {bullet}", stats.AttachmentCount,
                            Environment.NewLine, recipient);

                    var result = new MessageBoxDialog(
                        StripLib.Properties.Resources.ConfirmSharing,
                        confirmMessage,
                        StripLib.Properties.Resources.ConfirmSharing,
                        MessageBoxIcon.Question)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Owner = this,
                        Yes = { Content = StripLib.Properties.Resources.Share },
                        No = { Content = StripLib.Properties.Resources.DoNotShare },
                        Details = { Visibility = Visibility.Collapsed }
                    }.ShowDialog();

                    proceed = result != null && result.Value;
                });
                return proceed;
            };

            // A successful share shows a timed status message naming the entry and the recipient's
            // full name.
            Model.MessageSentSuccess += (s, arg) => {
                applicationContext.RunOnUiThread(() => {
                    var addressee = arg.PublicKey.FullName;
                    var resultMsg = String.Format(StripLib.Properties.Resources.EntrySharedWithNameTemplate, arg.Entry.name, addressee);
                    Model.ShowTimedStatusDisplayMessage(resultMsg);
                });
            };
            Model.MessageSentError += (s, arg) => {
                applicationContext.RunOnUiThread(() => {
                    // Details are shown only when the argument is a MessageDetails. An empty or
                    // null message falls back to the argument's ToString.
                    var details = arg is MessageDetails messageDetails ? messageDetails.Details : string.Empty;
                    var message = string.IsNullOrEmpty(arg.Message) ? arg.ToString() : arg.Message;
                    new ErrorDialog(StripLib.Properties.Resources.EntryShareError, message, details)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    }.ShowDialog();
                });
            };
            Model.SearchPublicKeysRequested += (object s, MainWindowViewModel.ShareSheetEventArgs args) => {
                // Without an entry, the contact window opens with a null share command and the
                // event's message coordinator.
                var callback = (args.Entry != null) ? Model.ShareWithCommand : null;
                applicationContext.DisplayContactWindow(callback, args.MessageCoordinator);
            };
            Model.RequestViewFingerprint += (object s, string fingerprint) => {
                applicationContext.RunOnUiThread(() => {
                    var request = new MagnifyRequest(MagnifyViewType.Fingerprint, fingerprint);
                    var window = new MagnifyWindow(applicationContext, request)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    window.ShowDialog();
                });
            };
            Model.ConfirmReplaceSharingKeyPredicate = () => {
                // Replacing the sharing key needs two confirmations. First the dialog must return
                // true. Then the master password must be entered again, and the credential window
                // compares it ordinally with the current password. The predicate returns the
                // window's result, which is false when it closes without one.
                string message = string.Format(StripLib.Properties.Resources.ConfirmSharingKeyReplacementMessageTemplate, Environment.NewLine, Environment.NewLine, StripLib.Properties.Resources.PleaseContactSupportForFurtherAssistance);
                var result = new MessageBoxDialog(
                    StripLib.Properties.Resources.ConfirmReplaceSharingKey,
                    message,
                    StripLib.Properties.Resources.ConfirmReplaceSharingKey,
                    MessageBoxIcon.Question)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Yes = { Content = StripLib.Properties.Resources.ReplaceSharingKey },
                        No = { Content = StripLib.Properties.Resources.Cancel },
                        Details = { Content = StripLib.Properties.Resources.ContactSupport, Command = DefaultCommands.EmailSupportCommand }
                    }.ShowDialog();

                var proceed = result.HasValue && result.Value;
                if (!proceed) return proceed;

                // Prompt the user for the Master Password.
                var window = new CredentialInputWindow(applicationContext, StripLib.Properties.Resources.EnterYourMasterPassword,
                    StripLib.Properties.Resources.YourMasterPasswordIsRequiredBeforeReplacingSharingKey,
                    (x) => { return String.CompareOrdinal(x, applicationContext.Password) == 0;  })
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                return window.ShowDialog().GetValueOrDefault();
            };
            Model.ReplaceSharingKeyCompleted += (s, a) => {
                applicationContext.RunOnUiThread(() => {
                    // Each button runs a follow-up: Yes opens contact search with true as its
                    // parameter, No shows the new fingerprint and Details dismisses.
                    var dialog = new MessageBoxDialog(
                        StripLib.Properties.Resources.SharingKeyReplaced,
                        StripLib.Properties.Resources.ReplaceSharingKeyCompletedMessage,
                        StripLib.Properties.Resources.SharingKeyReplaced,
                        MessageBoxIcon.Information)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    };
                    dialog.Yes.Content = StripLib.Properties.Resources.ManageSharingContacts;
                    dialog.Yes.Command = Model.PublicKeySearchCommand;
                    dialog.Yes.CommandParameter = true;
                    dialog.No.Content = StripLib.Properties.Resources.ViewNewFingerprint;
                    dialog.No.Command = Model.ViewFingerprintCommand;
                    dialog.Details.Content = StripLib.Properties.Resources.Dismiss;
                    dialog.Details.Click += (source, args) => dialog.Close();
                    dialog.ShowDialog();
                });
            };
            Model.ReplaceSharingKeyError += (s, error) => {
                applicationContext.RunOnUiThread(() => {
                    // A null error gives a null dialog message and an email body ending with empty
                    // text after the prefix, colon and blank line. Contact support passes that
                    // body to the email command.
                    var dialog = new MessageBoxDialog(
                        StripLib.Properties.Resources.AnErrorOccurredReplacingTheSharingKey,
                        error?.Message,
                        StripLib.Properties.Resources.AnErrorOccurredReplacingTheSharingKey,
                        MessageBoxIcon.Error)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    };
                    var body =
                        StripLib.Properties.Resources.AnErrorOccurredReplacingTheSharingKey + ":" + Environment.NewLine +
                        Environment.NewLine + error?.Message;
                    dialog.Yes.Content = StripLib.Properties.Resources.Dismiss;
                    dialog.No.Content = StripLib.Properties.Resources.ContactSupport;
                    dialog.No.Command = DefaultCommands.EmailSupportCommand;
                    dialog.No.CommandParameter = body;
                    dialog.Details.Visibility = Visibility.Collapsed;
                    dialog.ShowDialog();
                });
            };
            applicationContext.SyncSharedEntriesReceived += (s, details) => {
                // A report of zero entries is only logged. One entry stores its id for display and
                // in the toast's EntryId argument. Several give a count message and an empty id,
                // so 3 entries fill the multiple template with 3.
                if (details.TotalEntriesReceived == 0) {
                    logger.Debug("SyncSharedEntriesReceived event reported 0 entries received");
                    return;
                }
                applicationContext.RunOnUiThread(() => {
                    var Toast = new ToastContentBuilder();
                    var Message = details.TotalEntriesReceived == 1
                        ? StripLib.Properties.Resources.SingleEntryCountSharedWithYouInCodebook
                        : String.Format(StripLib.Properties.Resources.MultipleEntryCountSharedWithYouInCodebookTemplate, details.TotalEntriesReceived);

                    Model.SharedEntryReceivedMessage = Message;
                    Model.SharedEntryReceived = true;
                    Model.SharedEntryReceivedSingleEntry = (details.TotalEntriesReceived == 1);
                    Model.SharedEntryIdToDisplay = details.TotalEntriesReceived == 1 ? details.SharedEntryId : String.Empty;
                    
                    if (details.TotalEntriesReceived == 1)
                    {
                        Toast.AddArgument("EntryId", details.SharedEntryId);
                    } else {
                        Toast.AddArgument("EntryId", string.Empty);
                    }

                    Toast.AddText(Message);
                    Toast.Show();
                });
            };
            applicationContext.ContactsUpdated += (s, stats) => {
                // Review is requested only when the update has changes and leaves contacts
                // pending. The model flag is set and a toast in the ContactsUpdated group is
                // shown; ContactsReviewCompleted clears the flag.
                if (stats.ContainsChanges() && stats.HasPendingContacts) {
                    Model.ContactsReviewRequested = true;
                    ToastContentBuilder Toast = new ToastContentBuilder();
                    Toast.AddArgument("ContactsUpdated", true);
                    Toast.AddText(StripLib.Properties.Resources.ReviewContacts);
                    Toast.AddText(StripLib.Properties.Resources.ReviewPendingChangesToYourContactsToContinueSharingEntriesOnCodebookCloud);
                    Toast.Show(toast =>
                    {
                        toast.Group = "ContactsUpdated";
                    });
                }
            };
            applicationContext.ContactsReviewCompleted += (s, args) => {
                Model.ContactsReviewRequested = false;
            };
            applicationContext.InvitationRequestReceived += (s, invitationCode) =>
            {
                // Fetches the invitation card through the cloud client and stops with an error log
                // if the client or the card is unavailable. The prompt is created first so a
                // failed response can show its error. Which dialog follows depends on whether the
                // client is already signed in.
                logger.Info("Received request for invitation code in main window");

                var prompt = new InvitationOffer(applicationContext, this);
                var client = applicationContext.GetApplicationService<ICodebookCloudClient>();
                if (client == null)
                {
                    logger.Error("Failed to retrieve client, exiting");
                    return;
                }

                var invitationResponse = client.GetInvitationCard(invitationCode);
                if (invitationResponse == null || invitationResponse.Status == ResponseStatus.Failure)
                {
                    logger.Error("Failed to retrieve invitation card");
                    if (invitationResponse != null)
                    {
                        logger.Error($"Response from request to get invitation card: {invitationResponse.Error}");
                        prompt.DisplayError(invitationResponse.Error);
                    }
                    return;
                }

                var invitation = invitationResponse.Value;

                if (client.Authenticated())
                {
                    // Already signed in: a rich-text dialog explains the conflict, with mail links
                    // to the sender and to support. Link clicks are opened through the shell and
                    // marked handled so no other navigation follows.
                    applicationContext.RunOnUiThread(() =>
                    {
                        var messages = new List<Inline>();

                        var apology = new Run(StripLib.Properties.Resources.InvitationToJoinAnotherAccount);
                        apology.FontWeight = FontWeights.Bold;

                        messages.Add(apology);
                        messages.Add(new Run("\n\n"));
                        messages.Add(new Run(StripLib.Properties.Resources.YouAreAlreadySignedIntoCodebookCloudUnderAnExistingAccount));
                        messages.Add(new Run(" "));

                        string invitationMessage = String.Format(StripLib.Properties.Resources.YouHaveReceivedAnInvitationToJoinASeparateAccountManagedByTemplate, invitation.SenderName);
                        messages.Add(new Run(invitationMessage));
                        messages.Add(new Run(" ("));
                        var link = new Hyperlink(new Run(invitation.SenderEmail ?? ""));
                        link.NavigateUri = new Uri("mailto:" + invitation.SenderEmail);
                        link.RequestNavigate += (source, arg) =>
                        {
                            Process.Start(new ProcessStartInfo(arg.Uri.AbsoluteUri) { UseShellExecute = true });
                            arg.Handled = true;
                        };
                        messages.Add(link);
                        messages.Add(new Run(")."));

                        messages.Add(new Run("\n\n"));
                        messages.Add(new Run(StripLib.Properties.Resources.PleaseContactUsAt));
                        messages.Add(new Run(" "));

                        // The support link fills in a subject and a body with the current account
                        // name, or unknown when the user request fails, plus the sender's details
                        // and the invitation code.
                        string subject = "Invitation Conflict";
                        Response<User> currentUser = client.GetUser();
                        string currentAccountName = currentUser.Status == ResponseStatus.Success ? currentUser.Value.Name : "unknown";
                        string body = "I am currently logged into Codebook Cloud with an account under " +
                            currentAccountName + " and need assistance joining another account managed by " +
                            invitation.SenderName + " (" + invitation.SenderEmail + ")." +
                            "\n\nMy invitation code is " + invitation.Code + ".";
                        var contactSupport = new Hyperlink(new Run(StripLib.Properties.Resources.SupportEmailAddress ?? ""));
                        contactSupport.NavigateUri = new Uri("mailto:" + StripLib.Properties.Resources.SupportEmailAddress + "?subject=" + subject + "&body=" + body);
                        contactSupport.RequestNavigate += (source, arg) =>
                        {
                            Process.Start(new ProcessStartInfo(arg.Uri.AbsoluteUri) { UseShellExecute = true });
                            arg.Handled = true;
                        };
                        messages.Add(contactSupport);
                        messages.Add(new Run(" "));

                        messages.Add(new Run(StripLib.Properties.Resources.IfYouWishToSwitchAccounts));

                        // The custom dialog shows only its Dismiss button; No and Details are
                        // collapsed.
                        var dialog = MessageBoxDialog.BuildCustomMessageContent(
                            StripLib.Properties.Resources.CodebookCloudInvitation,
                            MessageBoxIcon.Information,
                            messages);

                        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        dialog.Owner = this;
                        dialog.Yes.Content = StripLib.Properties.Resources.Dismiss;
                        dialog.No.Visibility = Visibility.Collapsed;
                        dialog.Details.Visibility = Visibility.Collapsed;
                        dialog.ShowDialog();
                    });
                }
                else
                {
                    // Not signed in: the invitation offer is shown, and accepting it opens
                    // account-creation setup. The invitation data and the recipient's email are
                    // handed to the setup view model before the window is shown.
                    applicationContext.RunOnUiThread(() =>
                    {
                        var invitationOfferResponse = prompt.Display(invitation);
                        if (invitationOfferResponse == InvitationOfferResponse.Accept)
                        {
                            var setupWindow = new SetupWindow(applicationContext, DisplayFlow.CreateAccount);
                            var viewModel = (SetupWindowViewModel)setupWindow.DataContext;
                            viewModel.SetInvitationResponseData(invitationResponse.Value, invitationOfferResponse);
                            viewModel.EmailAddress = invitationResponse.Value.RecipientEmail;
                            setupWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            setupWindow.Owner = this;
                            setupWindow.ShowDialog();
                        }
                    });
                }
            };
        }
    }
}
