/*
 * Connects a sync service's events to the main window and implements drag and drop plus several
 * mouse, context menu and focus handlers for the entry, category and field lists. Sync events are
 * sent to the WPF dispatcher: a modal progress window opens on Connect and closes on Complete, and
 * its Closing handler reopens the model's context that CloseDatabase closed. A local `cancelled`
 * flag captured by the handlers is shared between Connect, the progress window's Cancel and
 * ProgressUpdate. PreSyncStatusCheck blocks its calling thread on an AutoResetEvent until the UI
 * thread has handled pending edits. Entry drags move entries to a category, and field drags
 * reorder fields by shifting their idx values. The drag handlers share originalDragPosition,
 * originalDragField and dragDropVisualizerWindow, and a (0,0) origin means no drag is armed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Castle.MicroKernel.Registration;
using Hardcodet.Wpf.TaskbarNotification;
using ModernWpf;
using ModernWpf.Controls;
using ModernWpf.Controls.Primitives;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Services;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Security;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handlers are added with +=, so calling this twice on the same service attaches every
        /// handler twice. PreSyncStatusCheck is assigned rather than added, so only the delegate
        /// from the last call stays.
        /// </summary>
        public void SetupSyncServiceEvents(ISyncService service)
        {
            // Each call gets its own flag, captured by the closures below: Connect clears it, the
            // progress window's Cancel sets it, and ProgressUpdate reads it to drop late progress
            // reports.
            bool cancelled = false;
            
            // #SyncService.StatusUpdate
            // Update the main window status bar
            service.StatusUpdate += status =>
            {
                // BeginInvoke queues the update and returns at once, so the thread raising
                // StatusUpdate does not wait for the UI. The status string is passed as the
                // delegate argument rather than captured.
                var dispatcher = Application.Current.Dispatcher;
                dispatcher.BeginInvoke(DispatcherPriority.Send, new Action<string>(content =>
                {
                    // update the model to reflect the status update
                    Model.Status = content;
                }), status);
            };

            // #SyncService.ProgressUpdate
            service.ProgressUpdate += (percent, activity) =>
            {
                // Invoke is synchronous, unlike the StatusUpdate handler, so the thread raising
                // ProgressUpdate waits until the progress text has been applied.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action<int, string>((x, a) =>
                {
                    // update the progress window to reflect the progress update
                    if (progressWindow == null || cancelled)
                    {
                        // With no progress window yet there is nothing to update, and after a
                        // cancel this keeps later reports from overwriting the "Cancelling sync"
                        // text.
                        return;
                    }

                    // For example, percent 42 and activity "Uploading" produce "42% - Uploading".
                    progressWindow.ProgressText = string.Format("{0}% - {1}", x, a);
                }), percent, activity);
            };
            
            // #SyncService.PreparingBackup
            // Prepare the UI for backup processing
            service.PreparingBackup += (sender, args) =>
            {
                // Goes back through the service's own progress event, so the ProgressUpdate
                // handler above shows "0% - " followed by the preparing text once a progress
                // window exists.
                service.RaiseProgressUpdate(0, StripLib.Properties.Resources.PreparingToSync);
            };
            
            // #ISyncService.BackupErrorOccurred
            service.BackupErrorOccurred += (s, e) =>
            {
                // Show a modal user alert and cancel the syncService operation.
                applicationContext.RunOnUiThread(() =>
                {
                    // The exception message becomes the dialog's detail text, below the localized
                    // title and description.
                    var dlg = new ErrorDialog(StripLib.Properties.Resources.BackupFailed, StripLib.Properties.Resources.AnErrorOccurredCreatingTheBackupDatabaseState, e.Message);
                    dlg.Owner = this;
                    dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dlg.ShowDialog();
                });
                // The service is cancelled after the dialog is requested, and the inactivity timer
                // restart and model update are requested afterwards.
                service.Cancel();
                
                applicationContext.RunOnUiThread(() =>
                {
                    // restart inactivity timeout
                    Core.AutoLock.Instance.Start();
                    applicationContext.RaiseModelUpdated(this, false);
                });
            };

            // #ISyncService.RestoreBackupErrorOccurred
            service.RestoreBackupErrorOccurred += (s, e) =>
            {
                // Unlike the backup failure above, this handler neither cancels the service nor
                // restarts the inactivity timer. It only shows the dialog.
                applicationContext.RunOnUiThread(() =>
                {
                    // Show a modal user alert and cancel the syncService operation.
                    var dlg = new ErrorDialog(StripLib.Properties.Resources.RollbackFailed, StripLib.Properties.Resources.AnErrorOccurredRollingBackTheBackupDatabaseState, e.Message);
                    dlg.Owner = this;
                    dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dlg.ShowDialog();
                });
            };
            
            // #IRemoteSync.PreSyncStatusCheck
            // Check the UI state for pending edits
            service.PreSyncStatusCheck = () =>
            {
                // Written by the UI-thread callback or by a command continuation, and read only
                // after resultWaiter has been signalled.
                bool result = false;
                // Starts unsignalled, so WaitOne below blocks until one of the branches calls Set.
                AutoResetEvent resultWaiter = new AutoResetEvent(false);

                applicationContext.RunOnUiThread(() =>
                {
                    if (Model.AllowEdit)
                    {
                        // The returned state picks the path. Cancel returns false at once, while
                        // save or discard runs the matching command and returns true only after
                        // that command's task has finished.
                        SyncRequestPendingState state = SyncRequestedWithPendingChanges();
                        if (state == SyncRequestPendingState.CancelSyncContinueEdit)
                        {
                            result = false;
                            resultWaiter.Set();
                        }

                        if (state == SyncRequestPendingState.SaveChangesContinueSync)
                        {
                            // ContinueWith runs once the save task ends, whatever its outcome, and
                            // then lets the sync go ahead.
                            Model.SaveCommand.ExecuteAsync().ContinueWith(t =>
                            {
                                result = true;
                                resultWaiter.Set();
                            });
                        }
                        else if (state == SyncRequestPendingState.DiscardChangesContinueSync)
                        {
                            Model.ResetCommand.ExecuteAsync().ContinueWith(t =>
                            {
                                result = true;
                                resultWaiter.Set();
                            });
                        }
                    }
                    else
                    {
                        // When editing is not allowed there are no pending edits to resolve, so
                        // sync proceeds immediately.
                        result = true;
                        resultWaiter.Set();
                    }
                });

                // The thread that invoked PreSyncStatusCheck waits here, so the service gets the
                // user's choice before it continues.
                resultWaiter.WaitOne();
                return result;
            };

            // #IRemoteSync.Authenticating
            service.Authenticating += () =>
            {
                // Stop the activity timeout from firing while we
                // manage the credentials dialog - if the credentials dialog 
                // times out, anything but missing credentials will close the database and send us to
                // the login screen, and at that point we're in an inconsistent state.
                Core.AutoLock.Instance.Stop();
            };
            
            // Everything runs inside a queued dispatcher action. ShowDialog below runs a nested
            // message loop, so later dispatched progress and Complete actions still run while the
            // dialog is open.
            service.Connect += () =>
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    // Clears a cancel left over from a previous run, so progress text shows again
                    // for this sync.
                    cancelled = false;
                    applicationContext.RaiseSyncBeginning();
                    
                    // Show the user an indeterminate progress dialog while we load the
                    // certificate and connect to the server
                    progressWindow = new ProgressWindow();
                    progressWindow.Owner = this;
                    progressWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    // Closing reopens the model context closed by the CloseDatabase handler. The
                    // finally block makes sure sync-ended is raised and the model is reset even if
                    // Open throws.
                    progressWindow.Closing += (sender, e) =>
                    {
                        try
                        {
                            Model.Context.Open();
                        }
                        finally
                        {
                            applicationContext.RaiseSyncEnded();
                            Model.Reset();
                        }
                    };
                    // The flag is set first so queued progress updates return early. The bar then
                    // turns indeterminate and the button is disabled so cancel cannot be pressed a
                    // second time.
                    progressWindow.Cancel += (sender, e) =>
                    {
                        cancelled = true;
                        
                        progressWindow.ProgressText = "Cancelling sync";
                        progressWindow._progressSync.IsIndeterminate = true;
                        progressWindow._buttonCancel.IsEnabled = false;
                        service?.Cancel();
                        
                        // Restart activity timeout
                        Core.AutoLock.Instance.Start();
                    };
                    // Blocks inside this dispatched action until the window is closed, normally by
                    // the Complete handler.
                    progressWindow.ShowDialog();
                }));

            };

            // #SyncService.CloseDatabase
            service.CloseDatabase += () =>
            {
                // Invoke waits for the context to close on the UI thread before the service
                // continues.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Model.Context.Close();
                }));
            };
            
            // #SyncService.Complete
            service.Complete += (result, syncInformation) =>
            {
                // Closing the progress window here fires its Closing handler, which reopens the
                // context and resets the model.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => 
                {
                    // Restart activity timeout
                    Core.AutoLock.Instance.Start();
                    
                    // The null-conditional operator covers the case where no progress window was
                    // ever created.
                    progressWindow?.Close();
                    applicationContext.RaiseModelUpdated(this, false);
                }));
            };

            // #SyncService.Success
            service.Success += () =>
            {
                // Records the local time of the successful sync through the preferences' Save
                // callback. If _userPreferences is null, nothing is recorded.
                _userPreferences?.Save(t =>
                {
                    _userPreferences.SetLastSyncDateTime(DateTime.Now);
                });
            };

            // #SyncService.Error
            service.Error += message =>
            {
                // The Yes button becomes the OK button. The No button is relabelled as copy and
                // puts the raw message on the clipboard through its command, and the details area
                // is collapsed.
                RunOnUiThread(() =>
                {
                    new MessageBoxDialog(
                        "Sync Error",            // Title
                        message,                      // Content
                        MessageBoxIcon.Error)         // Icon
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Yes =
                        {
                            Content = StripLib.Properties.Resources.OK
                        },
                        No =
                        {
                            Content = StripLib.Properties.Resources.ButtonCopy,
                            Command = DefaultCommands.UnsecureCopyToClipboardCommand,
                            CommandParameter = message
                        },
                        Details =
                        {
                            Visibility = Visibility.Collapsed
                        }
                    }.ShowDialog();

                    // Restart activity timeout
                    Core.AutoLock.Instance.Start();
					// Sync-ended is raised here as well, separately from the progress window's
					// Closing handler.
					applicationContext.RaiseSyncEnded();
                });
            };
        }
        
        #region EntryList UI/UX Events ---------------------------------------
        /// <summary>
        /// Mouse listener for an initial left-click - this sets the baseline which is necessary
        /// for the drag/drop operation.
        /// </summary>
        private void EntryListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records the press point relative to the window's root. It is the origin for the drag
            // threshold test in OnPreviewMouseMove and arms the drag by being non-zero.
            originalDragPosition = e.GetPosition(null);
        }
        
        private void EntryListBox_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // The drag starts only once the pointer has moved past the system threshold. For
                // example, with both thresholds at 4, a press at (100,50) and a pointer at
                // (102,53) give a diff of (-2,-3), which is within both thresholds, so nothing
                // happens.
                var mousePos = e.GetPosition(null);
                var diff = originalDragPosition - mousePos;
                var leftButtonPressed = Mouse.LeftButton == MouseButtonState.Pressed;
                
                // Don't auto-drag if you're clicking on the resizing rectangles or in the gap between items
                if (e.OriginalSource is Rectangle || e.OriginalSource is System.Windows.Controls.Primitives.Thumb)
                {
                    return;
                }
                
                // (0,0) is the "not armed" value that Entry_Drop writes back. A press exactly at
                // the root's top-left corner is also treated as unarmed.
                if (originalDragPosition.X.Equals(default(double)) &&
                    originalDragPosition.Y.Equals(default(double)))
                {
                    return;
                }
                
                if (!leftButtonPressed) return;
                if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
                {
                    return;       
                }
                
                var parent = sender as ListBox;
                // Takes a snapshot of the selection and registers each entry with the unit of work
                // before any move, so the later category change is tracked.
                var dragged = parent.SelectedItems.Cast<Entry>().ToArray();
                
                foreach( var entry in dragged)
                {
                    DefaultUnitOfWork.Instance.Register(entry);
                }
                
                // The data is keyed by the Entry[] type. Entry_Drop and CategoryListBox_OnDragOver
                // look it up by that same type, so data of any other type is ignored there.
                var dragObject = new DataObject(typeof(Entry[]), dragged);
                // ContainerFromItem gives null for items without a realized container. Those nulls
                // pass through Cast and are skipped in the hit test below.
                var selectedItems = parent.SelectedItems.Cast<Entry>()
                    .Select(x => parent.ItemContainerGenerator.ContainerFromItem(x)).Cast<ListBoxItem>()
                    .ToArray();

                // The drag begins only if the pointer is over one of the selected containers,
                // hit-tested at the pointer position relative to each container.
                if (!selectedItems.Any(x =>
                {
                    if (x == null)
                    {
                        return false;
                    }

                    var result = VisualTreeHelper.HitTest(x, e.GetPosition(x));
                    return result != null && result.VisualHit != null;
                }))
                {
                    return;
                }

                // Since the selection will change on click, capture it now and store it in the visualizer
                if (dragDropVisualizerWindow == null)
                {
                    dragDropVisualizerWindow = new DragDropVisualizerWindow(selectedItems);
                    dragDropVisualizerWindow.Display();
                    
                    // Returns only after the drop completes or is cancelled, so the cleanup below
                    // runs once per drag.
                    DragDrop.DoDragDrop((DependencyObject) sender, dragObject, DragDropEffects.Move);
                    
                    // Clean up 
                    dragDropVisualizerWindow?.Close();
                    dragDropVisualizerWindow = null;
                    // Restores hit testing on the entry list and clears the selector-click flag
                    // once the drag has ended.
                    EntryListBox.IsHitTestVisible = true;
                    entryListBoxSelectorClicked = false;
                }
            }
            catch (COMException comException)
            {
                // Squelch this; it's bugged on Windows 10 for some reason and also harmless
                // E.G., https://social.msdn.microsoft.com/Forums/vstudio/en-US/6e089d2f-8d83-4558-ab36-7f045db02591/exception-from-hresult-0x80010108-disrpcinvalidcall-when-trying-dragdrop-in-treeview-on-vista?forum=wpf
                logger.Error(comException, "A COM exception occurred when attempting a drag/drop operation on the entry list");
            }
        }
        
        /// <summary>
        /// GiveFeedback fires repeatedly during a drag. The visualizer follows the cursor only
        /// while the native key check reports the left button down.
        /// </summary>
        private void EntryListBox_OnGiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (!Native.CheckKey(Native.VirtualKeyCodes.LeftButton))
            {
                return;
            }
            dragDropVisualizerWindow?.UpdateWindowLocation();
        }

        /// <summary>
        /// Entries dropped on a category are moved there. Entries already in that category are
        /// filtered out by an ordinal id comparison, so dragging entries with ids "a" and "b" onto
        /// category "b" moves only the first one.
        /// </summary>
        private void Entry_Drop(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(typeof(Entry[])) is Entry[] entries))
            {
                return;
            }

            var parent = (ListBox)sender;
            // Finds the ListBoxItem under the drop point. Its data item is cast to Category, so
            // this handler expects to be attached to a category list.
            var item = parent.GetListBoxItemDuringDrag(e);
            if (item == null)
            {
                return;
            }
            var target = (Category)parent.ItemContainerGenerator.ItemFromContainer(item);
            if (target == null)
            {
                return;
            }
            var dropped = entries
                .Where(entry => string.CompareOrdinal(entry.category_id, target.id) != 0)
                .ToArray();
            // Model.Move can receive an empty array when every dragged entry was already in the
            // target.
            Model.Move(dropped, target);
            // Resets the drag origin to the unarmed value, so a later mouse move cannot start a
            // new drag without a new press.
            originalDragPosition = new Point(0, 0);
            SetListBoxItemBorder(item, Brushes.Transparent);
            applicationContext?.ApplicationSaveCompleted(this, null);
        }
        
        /// <summary>
        /// Highlights the hovered category in red and deselects it. The list auto-scrolls when the
        /// pointer is near its top or bottom edge.
        /// </summary>
        private void CategoryListBox_OnDragOver(object sender, DragEventArgs e)
        {
            var parent = (ListBox) sender;
            var item = parent.GetListBoxItemDuringDrag(e);
            if (item == null)
            {
                return;
            }

            var target = parent.ItemContainerGenerator.ItemFromContainer(item);
            if (target == null)
            {
                return;
            }

            // Only Entry[] payloads get highlighting or scrolling, so other drags over the list
            // leave it unchanged.
            if (!(e.Data.GetData(typeof(Entry[])) is Entry[]))
            {
                return;
            }

            item.IsSelected = false;
            SetListBoxItemBorder(item, Brushes.Red);

            if(! (e.Source is ListBox listBox))
            {
                return;
            }
                
            var mousePos = e.GetPosition(listBox);

            var scrollViewer = listBox.FindChildOfType<ScrollViewer>();
            if (scrollViewer == null)
            {
                return;
            }

            // For example, with a tolerance of 20 and a list 300 high, a pointer at Y=10 scrolls
            // up, and a pointer at Y=290 gives |300-290|=10 < 20 and scrolls down.
            if (mousePos.Y < dragDropScrollTolerance)
            {
                // Scroll up                    
                scrollViewer.LineUp();
            }
            else if (Math.Abs(scrollViewer.ActualHeight - mousePos.Y) < dragDropScrollTolerance)
            {
                // Scroll down
                scrollViewer.LineDown();
            }
        }

        /// <summary>
        /// Clears the red highlight from every realized container when the drag leaves the list.
        /// Items without a container are skipped.
        /// </summary>
        private void CategoryListBox_OnDragLeave(object sender, DragEventArgs e)
        {
            var lb = (ListBox) sender;
            foreach (var tearOff in lb.Items)
            {
                var currentTearOff = lb.ItemContainerGenerator.ContainerFromItem(tearOff) as ListBoxItem;
                                    
                if (currentTearOff == null)
                {
                    continue;
                }
                SetListBoxItemBorder(currentTearOff, Brushes.Transparent);
            }
        }
        
        #endregion
        
        /// <summary>
        /// When a combo box item has focus, the wheel is re-raised on it so the open drop-down
        /// scrolls. Otherwise the event is marked handled and re-raised on the sender's parent, so
        /// the enclosing scroller moves instead of the list.
        /// </summary>
        private void ListControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var focused = FocusManager.GetFocusedElement(this);

            // Bubble up the events when scrolling on open comboboxes
            if (focused is ComboBoxItem)
            {
                var eventArg = new MouseWheelEventArgs(Mouse.PrimaryDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent
                };
                // The new event is raised on the focused item, and marking the original handled
                // makes the parent forwarding below skip.
                focused.RaiseEvent(eventArg);
                e.Handled = true;
            }
            
            if (!e.Handled)
            {
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };
                // Parent is the logical parent. If it is not a UIElement, the event ends here
                // because it is already marked handled.
                if (((Control) sender).Parent is UIElement parent)
                {
                    parent.RaiseEvent(eventArg);
                }
            }
        }
        
        /// <summary>
        /// What a double click does depends on the field type mode: email opens a mailto link, url
        /// opens the value as a link, and any other mode edits the entry.
        /// </summary>
        private void FieldList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Switch to edit mode on double click
            if (Model.SelectedField == null)
            {
                return;
            }

            if (Model.SelectedField.FieldType.mode == "email")
            {
                // For example, a value of "name@host" becomes "mailto:name@host".
                Model.HyperlinkCommand.Execute($"mailto:{Model.SelectedField.value}");
                return;
            }

            if (Model.SelectedField.FieldType.mode == "url")
            {
                var url = Model.SelectedField.value;
                if (!url.Contains("://"))
                {
                    url = $"http://{url}";
                }
                Model.HyperlinkCommand.Execute(url);
            }
            else
            {                
                // Passes FieldList.SelectedItem rather than Model.SelectedField to the edit
                // command.
                Model.EditEntryCommand.Execute(FieldList.SelectedItem);
            }

        }

        /// <summary>
        /// Only a press on a Viewbox, used as the drag handle, arms a field drag. The handle's
        /// DataContext becomes the field being dragged.
        /// </summary>
        private void FieldItem_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Viewbox))
            {
                return;
            }

            originalDragPosition = e.GetPosition(null);
            originalDragField = (Field) ((FrameworkElement) sender).DataContext;
        }
       
        /// <summary>
        /// This is the field-list counterpart of the entry drag. It needs a field armed by
        /// FieldItem_OnPreviewMouseLeftButtonDown, a non-zero origin, the left button held and
        /// movement beyond the system threshold.
        /// </summary>
        private void FieldListGrid_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (originalDragField == null)
                {
                    return;
                }

                var mousePos = e.GetPosition(null);
                var diff = originalDragPosition - mousePos;
                var leftButtonPressed = Mouse.LeftButton == MouseButtonState.Pressed;

                if (originalDragPosition.X.Equals(default(double)) &&
                    originalDragPosition.Y.Equals(default(double)))
                {
                    return;
                }
                
                if (!leftButtonPressed) return;
                if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
                {
                    return;
                }
                
                var selectedItems = FieldListEdit.SelectedItems.Cast<Field>()
                    .Select(x => FieldListEdit.ItemContainerGenerator.ContainerFromItem(x)).Cast<ListBoxItem>()
                    .ToArray();
                    
                // A visualizer that still exists means a drag is already running inside
                // DoDragDrop, so nested move events return here.
                if (dragDropVisualizerWindow != null)
                {
                    return;
                }
                
                dragDropVisualizerWindow = new DragDropVisualizerWindow(selectedItems);
                dragDropVisualizerWindow.Display();

                if (originalDragField == null)
                {
                    return;
                }
                // The data is keyed by the Field type so that Field_Drop can read it back.
                DragDrop.DoDragDrop((DependencyObject) sender, new DataObject(typeof(Field), originalDragField), DragDropEffects.Move);
                
                // Hit testing on the content presenters was turned off during feedback. It is
                // switched back on once the drag ends.
                ToggleHitTestOnContentPresenter(FieldListEdit, true);
                dragDropVisualizerWindow?.Close();
                dragDropVisualizerWindow = null;
                // Disarms the drag, so further moves do nothing until the next press on a handle.
                originalDragField = null;
            }
            catch (COMException comException)
            {
                // Squelch this; it's bugged on Windows 10 for some reason and also harmless
                // E.G., https://social.msdn.microsoft.com/Forums/vstudio/en-US/6e089d2f-8d83-4558-ab36-7f045db02591/exception-from-hresult-0x80010108-disrpcinvalidcall-when-trying-dragdrop-in-treeview-on-vista?forum=wpf
                logger.Error(comException, "A COM exception occurred when attempting a drag/drop operation on the field list");
            }
        }
        
        //  ContentPresenter can block the drop portion of drag drop
        private void ToggleHitTestOnContentPresenter(ListBox listBox, bool value)
        {
            // Sets IsHitTestVisible on the ContentPresenter inside each item's container. Null
            // items are skipped.
            foreach (var item in listBox.Items)
            {
                if (item == null)
                {
                    continue;
                }
                var container = listBox.ItemContainerGenerator.ContainerFromItem(item);
                var myContentPresenter = container.FindChildOfType<ContentPresenter>();
                if (myContentPresenter != null)
                {
                    myContentPresenter.IsHitTestVisible = value;
                }
            }
        }

        /// <summary>
        /// Turns off hit testing on the field presenters during the drag, so drag events reach the
        /// ListBoxItem elements themselves, then moves the visualizer while the left button is
        /// down.
        /// </summary>
        private void FieldListEdit_OnGiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (!Native.CheckKey(Native.VirtualKeyCodes.LeftButton))
            {
                return;
            }

            ToggleHitTestOnContentPresenter(FieldListEdit, false);
            dragDropVisualizerWindow?.UpdateWindowLocation();
        }

        /// <summary>
        /// Highlights a valid target field and auto-scrolls MainScrollViewer rather than the list,
        /// using the same edge tolerance as the category list.
        /// </summary>
        private void Field_DragOver(object sender, DragEventArgs e)
        {
            dragDropVisualizerWindow?.UpdateWindowLocation();
            var item = (e.OriginalSource as UIElement)?.FindParentOfType<ListBoxItem>();

            if (item == null)
            {
                return;
            }

            var target = item.DataContext as Field;
            
            // A target is valid only when a drag was armed from a handle, the hovered item holds a
            // Field, and that Field is not the one being dragged.
            var valid = originalDragField != null && target != null && target != originalDragField;
            SetListBoxItemBorder(item, valid ? Brushes.Red : Brushes.Transparent);

            if(! (e.Source is ListBox))
            {
                return;
            }
                
            var mousePos = e.GetPosition(MainScrollViewer);
            
            if (mousePos.Y < dragDropScrollTolerance)
            {
                // Scroll up                    
                MainScrollViewer.LineUp();
            }
            else if (Math.Abs(MainScrollViewer.ActualHeight - mousePos.Y) < dragDropScrollTolerance)
            {
                // Scroll down
                MainScrollViewer.LineDown();
            }
        }
       
        /// <summary>
        /// Removes the highlight from the item under the pointer as the drag leaves it.
        /// </summary>
        private void Field_DragLeave(object sender, DragEventArgs e)
        {
            var item = (e.OriginalSource as UIElement)?.FindParentOfType<ListBoxItem>();
            SetListBoxItemBorder(item, Brushes.Transparent);
            dragDropVisualizerWindow?.UpdateWindowLocation();
        }

        /// <summary>
        /// Reorders by shifting the idx values between the two positions. Dragging idx 1 onto idx 4
        /// turns fields 2, 3 and 4 into 1, 2 and 3, and the dragged field becomes 4. Dragging 5
        /// onto 2 turns fields 2, 3 and 4 into 3, 4 and 5, and the dragged field becomes 2.
        /// </summary>
        private void Field_Drop(object sender, DragEventArgs e)
        {
            var dragged = e.Data.GetData(typeof(Field)) as Field;
            var item = (e.OriginalSource as UIElement)?.FindParentOfType<ListBoxItem>();
            var target = item?.DataContext as Field;

            if (target == null)
            {
                logger.Info($"Drop target was null");
                return;
            }

			// Captured before the loops run, because the target falls inside the shifted range and
			// its own idx changes.
			var targetIndex = target.idx;
			
            if (dragged == null)
            {
                return;
            }
            
            // Each shifted field is registered before its idx changes, so the unit of work tracks
            // the reorder. Equal indices shift nothing.
            if (dragged.idx < target.idx)
            {
                foreach (var field in Model.Fields.Where(f => f.idx > dragged.idx && f.idx <= target.idx))
                {
                    DefaultUnitOfWork.Instance.Register(field);
                    field.idx -= 1;
                }
            }
            else if (dragged.idx > target.idx)
            {
                foreach (var field in Model.Fields.Where(f => f.idx < dragged.idx && f.idx >= target.idx))
                {
                    DefaultUnitOfWork.Instance.Register(field);
                    field.idx += 1;
                }
            }
            DefaultUnitOfWork.Instance.Register(dragged);
            dragged.idx = targetIndex;
            
            // Refreshes the view so the list shows the new idx values.
            var cvs = (CollectionViewSource)FindResource("FieldViewSource");
            cvs.View.Refresh();
            originalDragPosition = new Point(0, 0);
            originalDragField = null;
        }
        
        /// <summary>
        /// Builds a new context menu each time one opens. If no items result, the menu is set to
        /// null so that no empty menu is shown.
        /// </summary>
        private void Field_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender == null || !(sender is ListBoxItem))
            {
                return;
            }

            var item = (ListBoxItem) sender;

            item.ContextMenu = new ContextMenu();

            var field = item.DataContext as Field;
            
            if (field != null)
            {
                foreach (var result in GetItemsFor(field, e))
                {
                    item.ContextMenu.Items.Add(result);
                }
            }

            if (item.ContextMenu.Items.Count > 0)
            {
                // Places the menu relative to the window rather than to the list item.
                item.ContextMenu.PlacementTarget = this;
                item.ContextMenu.IsOpen = true;
            }
            else
            {
                item.ContextMenu = null;
            }
        }

        /// <summary>
        /// Copy comes first, then the mask toggle, then magnify, which is added only when its
        /// command can run.
        /// </summary>
        private IEnumerable<FrameworkElement> GetItemsFor(Field field, ContextMenuEventArgs e)
        {
            var results = new List<FrameworkElement>();
            MenuItem extraItem = null;
            var style = (Style) applicationContext.Resources["CodebookDefaultMenuItemStyle"];

            var copyItem = new MenuItem()
            {
                Style = style,
                Header = StripLib.Properties.Resources.ButtonCopy,
                Command = Model.CopyCommand,
                InputGestureText = "Ctrl+C"
            };

            if (Model.MagnifySelectedFieldCommand.CanExecute(null))
            {
                extraItem = new MenuItem()
                {
                    Style = style,
                    Header = string.Format(StripLib.Properties.Resources.MagnifySelectedFieldTemplate, field.FieldType.name),
                    Command = Model.MagnifySelectedFieldCommand,
                    InputGestureText = "Ctrl+Y"
                };
            }

            // An unmasked field gets the Hide label and a masked field gets Show, followed by the
            // field type name.
            var show = !field.CurrentlyMasked;
            var menuItemText = $"{(show ? StripLib.Properties.Resources.Hide : StripLib.Properties.Resources.Show)} {field.FieldType.name}";
            var item = new MenuItem()
            {
                Style = style,
                Header = menuItemText,
                Command = Model.ToggleFieldMaskCommand
            };

            results.Add(copyItem);
            results.Add(item);

            if (extraItem != null)
            {
                results.Add(extraItem);
            }

            return results;
        }

        private void GeneratePassword_Click(object sender, RoutedEventArgs e)
        {
            var field = (Field)((FrameworkElement) sender).DataContext;
            
            // Even though the wizard sets the field, it does web sync cleanup, so new password data won't show up
            // if we generate from here unless we register the field for updates
            DefaultUnitOfWork.Instance.Register(field);
            
            // The callback writes the generated text into field.value, which was registered just
            // above.
            var dlg = new GeneratePasswordWindow(x => field.value = x);
            dlg.Owner = this;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dlg.ShowDialog();
        }
        
        private void FieldValue_GotFocus(object sender, RoutedEventArgs e)
        {
            var autoCompleteBox = sender as AutoCompleteBox;
            // For an AutoCompleteBox, focus goes to its inner TextBox named "Text". Any other
            // sender is cast to TextBox. The field behind the element then becomes the selected
            // field.
            Keyboard.Focus(autoCompleteBox != null ? autoCompleteBox.FindChildOfTypeByName<TextBox>("Text") : (TextBox)sender);
            Model.SelectedField = (Field)((FrameworkElement) sender).DataContext;
        }
    }
}
