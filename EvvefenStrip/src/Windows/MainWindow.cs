/*
 * Handles the main window's UI events: the field list shortcut, the view menu, renaming and
 * dragging attachments, entry and category context menus, the search boxes and switching between
 * the fields and images views. Window fields carry state from one event to the next:
 * selectedAttachmentItem and selectedTextBlock for click-to-rename, the two drag start points,
 * isAttachmentListBoxScrolling, dragDropAttachmentNameToFilepath and dragDropVisualizerWindow.
 * Exporting by drag runs in a fixed order: PreviewMouseMove creates empty temp files and blocks in
 * DoDragDrop, PreviewQueryContinueDrag fills them only after a master password check, and the
 * files are deleted once DoDragDrop returns. A rename starts when AttachmentNameEditing is set;
 * AttachmentEditingFired swaps the name TextBlock for a TextBox, and Return or losing focus saves
 * the name through ApplyAttachmentNameEdit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ModernWpf.Controls;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using Field = Evvefen.StripLib.Model.Field;
using GiveFeedbackEventArgs = System.Windows.GiveFeedbackEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using Label = System.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBoxOptions = System.Windows.MessageBoxOptions;
using Point = System.Windows.Point;
using SystemParameters = System.Windows.SystemParameters;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Climbs the visual tree from element to the first ListBoxItem whose template has a part
        /// named "Bd", and styles that border. A ListBoxItem without that part is skipped and the
        /// climb goes on; if none is found, nothing changes.
        /// </summary>
        private void SetListBoxItemBorder(DependencyObject element, SolidColorBrush brush)
        {
            while (element != null)
            {
                if (element is ListBoxItem item)
                {
                    var border = (Border)item.Template.FindName("Bd", item);
                    if (border != null)
                    {
                        // Padding 8 with no border, or padding 6 plus a 2px border, both add up to
                        // 8 on each side, so the item's content does not move when the highlight
                        // is turned on or off.
                        var paddingSize = 8.0;
                        var paddingSizeWithBorder = 6.0;

                        border.BorderBrush = brush;
                        // Only the shared Brushes.Transparent instance counts as "no border",
                        // because this is a reference comparison. Any other brush, even a
                        // transparent one, gets the 2px border and the smaller padding.
                        item.Padding = brush == Brushes.Transparent ? 
                            new Thickness(paddingSize, paddingSize, paddingSize, paddingSize) : 
                            new Thickness(paddingSizeWithBorder, paddingSizeWithBorder, paddingSizeWithBorder, paddingSizeWithBorder);
                        border.BorderThickness = brush == Brushes.Transparent ?
                            new Thickness(0, 0, 0, 0) :
                            new Thickness(2,2,2,2);
                        // Stops after the first styled item, so ListBoxItems further up the tree
                        // (for example, an outer list holding this one) keep their look.
                        break;
                    }
                }

                element = VisualTreeHelper.GetParent(element);
            }
        }

        /// <summary>
        /// Ctrl+Y runs the magnify command. The modifier test is a bit mask, so Ctrl+Shift+Y also
        /// matches. CanExecute is checked first so the key is ignored when no field can be
        /// magnified.
        /// </summary>
        private void FieldList_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Y) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                if (Model.MagnifySelectedFieldCommand.CanExecute(null))
                {
                    Model.MagnifySelectedFieldCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Shows the magnify item only when its command can run. The header is built from
        /// Model.SelectedField, so it is read only inside that branch.
        /// </summary>
        private void ViewMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            var visibility = Visibility.Collapsed;
            if (Model.MagnifySelectedFieldCommand.CanExecute(null))
            {
                visibility = Visibility.Visible;
                MagnifySelectedFieldMenuItem.Header = string.Format(Evvefen.StripLib.Properties.Resources.MagnifySelectedFieldTemplate, Model.SelectedField.FieldType.name);
            }

            MagnifySelectedFieldMenuItem.Visibility = visibility;
        }

        /// <summary>
        /// Marks the left click as handled and sends a synthetic right-button mouse-up through the
        /// input manager, with the border as its source. The border therefore reacts to a left
        /// click as it would to a right-button release.
        /// </summary>
        private void SearchScopeBorder_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var eventArg = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right)
            {
                RoutedEvent = Mouse.MouseUpEvent,
                Source = sender
            };
            InputManager.Current.ProcessInput(eventArg);
        }

        /// <summary>
        /// The casts are direct, so a sender that is not a ComboBox, or a Tag that is not a
        /// ContentPresenter, throws instead of returning. The null checks only cover missing
        /// values. The field is made the selection and registered with the unit of work, so a later
        /// commit saves its edits.
        /// </summary>
        private void RegisterFieldEdit(object sender, EventArgs e)
        {
            var comboBox = (ComboBox)sender;

            if (comboBox == null) { return; }
            var presenter = (ContentPresenter)comboBox.Tag;
            if (presenter == null) { return; }
            var field = presenter.Content as Field;
            if (field == null) { return; }
            Model.SelectedField = field;
            DefaultUnitOfWork.Instance.Register(field);
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            DefaultCommands.EmailSupportCommand.Execute(null);
        }

        /// <summary>
        /// The log window is centered on this window and shown without blocking, so both windows
        /// stay usable.
        /// </summary>
        private void ViewLogWindow_OnClick(object sender, RoutedEventArgs e)
        {
            var logWindow = new LogWindow();
            logWindow.CenterInOwner(this);
            logWindow.Show();
        }

        /// <summary>
        /// File paths dropped from outside are passed as the parameter of the import command. An
        /// empty array or null does nothing. Exceptions are logged rather than thrown, so a failed
        /// import does not escape the drop event.
        /// </summary>
        private void AttachmentsTab_OnDrop(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // Receive file drop into main window
                    var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (paths != null && paths.Length > 0)
                    {
                        Model.ImportFileAttachmentCommand.Execute(paths);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failure during drag/drop event");
            }
        }

        /// <summary>
        /// Shows the copy cursor only for a file drop that has at least one path. If reading the
        /// paths fails, the effect falls back to None.
        /// </summary>
        private void AttachmentsTab_OnDragOver(object sender, DragEventArgs e)
        {
            var dropEffects = DragDropEffects.None;
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                    e.Effects = paths != null && paths.Length > 0 ? DragDropEffects.Copy : dropEffects;
                }
            }
            catch (Exception)
            {
                e.Effects = dropEffects;
            }
        }

        /// <summary>
        /// Copies the list's current selection into the model. An empty selection is ignored, so
        /// the model keeps its last non-empty list. Every item must be an Attachment, or Cast
        /// throws.
        /// </summary>
        private void AttachmentsList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e?.Source == null) { return; }

            var selected = ((ListBox)e.Source).SelectedItems;

            if (selected != null && selected.Count > 0)
            {
                Model.SelectedAttachments = selected.Cast<Attachment>().ToList();
            }
        }

        private void AttachmentList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Cast is lazy, so event handlers enumerate the ListBox's live SelectedItems when they
            // iterate, not a snapshot taken here.
            var attachments = ((ListBox)sender).SelectedItems.Cast<Attachment>();
            ViewAttachmentRequested?.Invoke(this, attachments);
        }

        /// <summary>
        /// Restores the selection saved in Model.SelectedAttachments each time the list loads, for
        /// example when the tab is shown again. AttachmentsList_OnSelectionChanged ignores an empty
        /// selection, so a clear routed to it leaves the model list intact while this loop reads
        /// it.
        /// </summary>
        private void AttachmentsList_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is ListBox list)
            {
                // For the given selected attachments, default select them in the UI
                // This allows us to persist selected attachment state
                list.SelectedItems.Clear();
                foreach(var item in Model.SelectedAttachments) { list.SelectedItems.Add(item); }

                // Pressing in the list's ScrollViewer, such as on its scroll bar, sets
                // isAttachmentListBoxScrolling. AttachmentsTab_OnMouseMove checks that flag and
                // starts no drag.
                if (GetDescendantByType(list, typeof(ScrollViewer)) is ScrollViewer scrollViewer)
                {
                    scrollViewer.PreviewMouseLeftButtonDown += (s, a) => { isAttachmentListBoxScrolling = true; };
                }
            }
        }

        /// <summary>
        /// A two-click rename step. The first single click on an attachment stores it. A single
        /// click on another attachment replaces it. A second single click on the stored one starts
        /// a rename when editing is allowed. Example: click A, then A again, and the rename starts.
        /// Double-click B: its first press stores B, its second press (ClickCount 2) clears the
        /// stored item, so the next click on B only arms it again.
        /// </summary>
        private void AttachmentDetailsList_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((e.LeftButton == MouseButtonState.Pressed) && (e.ClickCount == 1))
            {
                if (sender is FrameworkElement element && element.Tag is Attachment attachment)
                {
                    if (selectedAttachmentItem == null)
                    {
                        selectedAttachmentItem = attachment;
                        return;
                    }
                    else if (selectedAttachmentItem != attachment)
                    {
                        selectedAttachmentItem = attachment;
                        return;
                    }
                    else if (selectedAttachmentItem == attachment && Model.AllowEdit)
                    {
                        // Potential name edit
                        var textBlock = element as TextBlock;
                        // Only clicks on the name TextBlock start a rename; other elements tagged
                        // with the attachment are ignored here.
                        if (textBlock == null) { return; }

                        // The field is cleared so the next click starts the two-click sequence
                        // from the beginning. selectedTextBlock tells AttachmentEditingFired where
                        // to find the matching TextBox.
                        e.Handled = true;
                        selectedAttachmentItem = null;
                        selectedTextBlock = textBlock;
                        Model.SelectedAttachment = attachment;
                        Model.AttachmentNameEditing = true;
                    }
                }
            }
            else if ((e.LeftButton == MouseButtonState.Pressed) && (e.ClickCount == 2))
            {
                if (sender is TextBlock textBlock)
                {
                    if (textBlock.Tag is Attachment attachment)
                    {
                        e.Handled = true;
                        selectedAttachmentItem = null;
                    }
                }
            }
        }

        /// <summary>
        /// Escape restores the TextBlock and ends editing without saving. Return saves the trimmed
        /// text, then restores the TextBlock. A Return with blank text does nothing and leaves the
        /// box open.
        /// </summary>
        private void AttachmentNameEdit_KeyUp(object sender, KeyEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                try
                {
                    // The text is trimmed before the key is checked, so "  a.txt " is saved as
                    // "a.txt". Any exception, including one from a null Text, is logged by the
                    // catch below.
                    var editedText = textBox.Text.Trim();

                    if (e.Key == Key.Escape)
                    {
                        if (textBox.Parent is StackPanel panel)
                        {
                            if (VisualTree.FindChildOfTypeByName<TextBlock>(panel, "AttachmentNameText") is TextBlock textBlock)
                            {
                                textBlock.Visibility = Visibility.Visible;
                                textBox.Visibility = Visibility.Collapsed;
                            }
                        }
                        Model.AttachmentNameEditing = false;
                    }

                    if (e.Key == Key.Return && !string.IsNullOrEmpty(editedText))
                    {
                        ApplyAttachmentNameEdit(editedText);
                        DismissAttachmentNameEditMode(textBox);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to handle edit event for attachment name change");
                }
            }
        }

        /// <summary>
        /// Uses an ordinal comparison, so a change of case only ("a.txt" to "A.txt") counts as a
        /// rename. An unchanged name just ends editing.
        /// </summary>
        private void ApplyAttachmentNameEdit(string edit)
        {
            if (string.CompareOrdinal(Model.SelectedAttachment.name, edit) != 0)
            {
                // The attachment is registered before it is modified so the unit of work tracks
                // the rename; existing attachments are saved through their registered entry.
                DefaultUnitOfWork.Instance.Register(Model.SelectedEntry, Model.SelectedAttachment);
                Model.SelectedAttachment.name = edit;
                // When editing is not allowed, the rename is committed at once. The editing flag
                // is cleared after the commit ends, on the main-thread scheduler. In edit mode the
                // change stays registered in the unit of work and is not committed here.
                if (!Model.AllowEdit)
                {
                    var scheduler = applicationContext.MainThreadScheduler;
                    // ContinueWith is given no continuation options, so the flag is cleared
                    // whether the commit succeeds or fails.
                    DefaultUnitOfWork.Instance.Commit().ContinueWith(t =>
                    {
                        Model.AttachmentNameEditing = false;
                    }, scheduler);
                }
                else
                {
                    Model.AttachmentNameEditing = false;
                }
            }
            else
                Model.AttachmentNameEditing = false;
        }

        /// <summary>
        /// Swaps back only if the TextBox sits in a StackPanel that contains a TextBlock named
        /// "AttachmentNameText"; otherwise the visibility is left as it is.
        /// </summary>
        private static void DismissAttachmentNameEditMode(TextBox textBox)
        {
            if (textBox.Parent is StackPanel panel)
            {
                if (VisualTree.FindChildOfTypeByName<TextBlock>(panel, "AttachmentNameText") is TextBlock textBlock)
                {
                    textBlock.Visibility = Visibility.Visible;
                    textBox.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Runs when rename editing changes. For true, it looks in the StackPanel of the clicked
        /// TextBlock for the TextBox named "AttachmentNameEdit" and swaps the two. It returns early
        /// if either is missing or editing is false.
        /// </summary>
        private void AttachmentEditingFired(bool editing)
        {
            TextBox textBox = null;
            try
            {
                if (!editing) { return; }
                if (!(selectedTextBlock?.Parent is StackPanel panel)) { return; }
                if (!(VisualTree.FindChildOfTypeByName<TextBox>(panel, "AttachmentNameEdit") is TextBox target)) { return; }

                const char PeriodChar = '.';

                selectedTextBlock.Visibility = Visibility.Collapsed;
                target.Visibility = Visibility.Visible;
                textBox = target;
                // Leaving the box also saves the name, as Return does. If the same name is applied
                // twice, the second call only clears the editing flag, because
                // ApplyAttachmentNameEdit compares the names first.
                textBox.LostFocus += (s, a) =>
                {
                    var editedText = textBox.Text.Trim();
                    if (!string.IsNullOrEmpty(editedText))
                    {
                        ApplyAttachmentNameEdit(editedText);
                    }
                    DismissAttachmentNameEditMode(textBox);
                };
                textBox.Text = Model.SelectedAttachment.name;

                if (!string.IsNullOrEmpty(textBox.Text))
                {
                    // Selects the name up to its last period, so the extension is left out of the
                    // selection. Example: "report.final.pdf" has its last period at index 12, so
                    // "report.final" is selected; "README" has none, so all 6 characters are
                    // selected; ".gitignore" has its period at 0, so nothing is selected.
                    var selectionLength = textBox.Text.LastIndexOf(PeriodChar.ToString()) != -1 ? textBox.Text.LastIndexOf(PeriodChar.ToString()) : textBox.Text.Length;
                    // The selection is set only if the box actually takes focus.
                    if (textBox.Focus())
                    {
                        textBox.Select(0, selectionLength);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to handle attachment name editing text selection");
            }
        }

        private void AttachmentsTab_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stores the press point relative to the window; AttachmentsTab_OnMouseMove measures
            // the drag distance from it.
            attachmentsDragPoint = e.GetPosition(null);
        }

        private void AttachmentsTab_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (isAttachmentListBoxScrolling) { return; }

            var currentPosition = e.GetPosition(null);
            var diff = attachmentsDragPoint - currentPosition;

            // Both axes must pass their system minimum (AND). Example: if both minimums were 4, a
            // move of 10 across and 2 down would not start a drag. The export list below uses OR
            // instead.
            if ((e.LeftButton == MouseButtonState.Pressed) 
                && (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance)
                && (Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                if (Model.SelectedAttachments.Count == 0) { return; }
                // The FileDrop payload here is the list of Attachment objects itself, not file
                // paths.
                var dragData = new DataObject(DataFormats.FileDrop, Model.SelectedAttachments);
                DragDrop.DoDragDrop(AttachmentsGrid, dragData, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first element whose type is exactly `type`;
        /// subclasses do not match. It returns null if none is found. ApplyTemplate is called so
        /// template children exist before the search reaches them.
        /// </summary>
        private static Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null) { return null; }
            if (element.GetType() == type) { return element; }
            Visual foundElement = null;
            if (element is FrameworkElement frameworkElement) { frameworkElement.ApplyTemplate(); }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type);
                if (foundElement != null) { break; }
            }
            return foundElement;
        }

        private void EntryName_OnKeyDown(object sender, KeyEventArgs e)
        {
            UpdateEntryDisplayMaxWidthBindings();
        }

        private void FieldListAttachmentsGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateEntryDisplayMaxWidthBindings();
        }

        /// <summary>
        /// Sizes the entry name and category columns from the grid's width minus fixed offsets.
        /// Example: a width of 500 with an offset of 120 would give 380. A result of zero or less
        /// is not written, so a very narrow grid keeps the last positive width. The category uses
        /// the edit width while editing is allowed.
        /// </summary>
        private void UpdateEntryDisplayMaxWidthBindings()
        {
            var width = FieldListAttachmentsGrid.ActualWidth;
            var displayWidth = width - EntryRowVisualOffset;
            var editWidth = width - EntryRowEditVisualOffset;
            var categoryWidth = (Model.AllowEdit) ? editWidth : displayWidth;

            if (displayWidth > 0)
            {
                Model.EntryDetailsEntryNameWidth = displayWidth;
            }

            if (editWidth > 0)
            {
                Model.EntryDetailsEntryNameEditWidth = editWidth;
            }

            if (categoryWidth > 0)
            {
                Model.EntryDetailsCategoryNameWidth = categoryWidth;
            }
        }

        /// <summary>
        /// A double-click on a field value enters entry edit mode when the command allows it.
        /// </summary>
        private void FieldValue_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Model.EditEntryCommand.CanExecute(null))
            {
                Model.EditEntryCommand.Execute(null);
            }
        }

        /// <summary>
        /// Builds the menu again each time it opens, using the MenuItem instances kept in
        /// Resources. Delete and favorite get the live SelectedItems collection, so they act on the
        /// selection at the moment they run.
        /// </summary>
        private void EntryListBox_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                var selectedItems = listBox.SelectedItems;

                var deleteMenuItem = (MenuItem)Resources[@"DeleteEntryMenuItem"];
                var editMenuItem = (MenuItem)Resources[@"EditEntryMenuItem"];
                var copyMenuItem = (MenuItem)Resources["CopyEntryMenuItem"];
                var pasteMenuItem = (MenuItem)Resources["PasteEntryMenuItem"];
                var toggleFavoriteMenuItem = (MenuItem)Resources["ToggleFavoriteMenuItem"];

                deleteMenuItem.Header = Evvefen.StripLib.Properties.Resources.Delete;
                editMenuItem.Header = Evvefen.StripLib.Properties.Resources.MenuEdit;
                deleteMenuItem.CommandParameter = selectedItems;
                toggleFavoriteMenuItem.CommandParameter = selectedItems;

                listBox.ContextMenu = new ContextMenu
                {
                    Items =
                    {
                        copyMenuItem,
                        pasteMenuItem,
                        new Separator(),
                        editMenuItem,
                        deleteMenuItem,
                        new Separator(),
                        toggleFavoriteMenuItem,                        
                    }
                };

                // The share entry is added only when the feature is available and the window is
                // not in edit mode. Its header uses Model.SelectedEntry.name.
                if (Model.ShareWithFeatureAvailable && !Model.AllowEdit)
                {
                    var shareWithItem = BuildShareWithMenuItem(Model.SelectedEntry.name, ShareItemType.Entry);

                    listBox.ContextMenu.Items.Add(new Separator());
                    listBox.ContextMenu.Items.Add(shareWithItem);
                }
            }
        }

        /// <summary>
        /// The top-level template is a single resource instance. It is removed from the menu it was
        /// last added to, because an element can have only one parent. Its child items are then
        /// replaced: one item for each public key, carrying the key as the ShareWithCommand
        /// parameter, with the search item added last.
        /// </summary>
        private MenuItem BuildShareWithMenuItem(string name, ShareItemType itemType)
        {          
            var topLevelTemplate = (MenuItem)Resources["ShareWithTopLevelTemplateMenuItem"];
            if (topLevelTemplate.Parent is ContextMenu oldMenu)
            {
                oldMenu.Items.Remove(topLevelTemplate);
            }
            topLevelTemplate.Header = string.Format(Evvefen.StripLib.Properties.Resources.ShareWithTemplate, name);
            topLevelTemplate.Items.Clear();

            foreach (var key in Model.PublicKeys)
            {
                var shareWithUserTemplate = (MenuItem)Resources["ShareWithUserTemplateMenuItem"];
                // A key without a display name gets an empty header instead of null.
                shareWithUserTemplate.Header = key.FullNameWithEmail ?? "";
                shareWithUserTemplate.Command = Model.ShareWithCommand;
                shareWithUserTemplate.CommandParameter = key;
                topLevelTemplate.Items.Add(shareWithUserTemplate);
            }

            var shareWithUserSearchTemplate = (MenuItem)Resources["ShareWithUserSearchTemplateMenuItem"];
            topLevelTemplate.Items.Add(shareWithUserSearchTemplate);

            return topLevelTemplate;
        }

        /// <summary>
        /// Same pattern as the entry menu, with only edit and delete. Delete gets the live
        /// SelectedItems collection as its parameter.
        /// </summary>
        private void CategoryListBox_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                var selectedItems = listBox.SelectedItems;

                var deleteMenuItem = (MenuItem)Resources[@"DeleteCategoryMenuItem"];
                var editMenuItem = (MenuItem)Resources[@"EditCategoryMenuItem"];

                deleteMenuItem.Header = Evvefen.StripLib.Properties.Resources.Delete;
                editMenuItem.Header = Evvefen.StripLib.Properties.Resources.MenuEdit;

                deleteMenuItem.CommandParameter = selectedItems;

                listBox.ContextMenu = new ContextMenu()
                {
                    Items =
                    {
                        editMenuItem,
                        deleteMenuItem
                    }
                };
            }
        }

        private void AttachmentDisplayList_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Position relative to the window at the press. Tunneling (Preview) events record it
            // before the list items handle the click.
            originalDragPosition = e.GetPosition(null);
        }

        private void AttachmentDisplayList_OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                // Initialize drag operation to export an attachment
                var currentPosition = e.GetPosition(null);
                var positionDifference = originalDragPosition - currentPosition;

                var leftMouseButtonDown = Mouse.LeftButton == MouseButtonState.Pressed;

                // A recorded point of exactly (0,0) is treated as "no press recorded", and no drag
                // starts.
                if (originalDragPosition.X.Equals(0) && originalDragPosition.Y.Equals(0)) { return; }

                // Either axis passing its system minimum starts the export (OR), unlike the AND
                // test in AttachmentsTab_OnMouseMove.
                if (leftMouseButtonDown && 
                    (Math.Abs(positionDifference.X) > SystemParameters.MinimumHorizontalDragDistance || 
                     Math.Abs(positionDifference.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    var filepaths = new List<string>();
                    if (listBox.SelectedItems.Count == 0) { return; }

                    var attachments = listBox.SelectedItems.Cast<Attachment>();
                    // ContainerFromItem returns null for items that have no generated container,
                    // such as virtualized items scrolled out of view. Those nulls are skipped by
                    // the hit test below.
                    var listBoxItems = listBox.SelectedItems.Cast<Attachment>()
                        .Select(x => listBox.ItemContainerGenerator.ContainerFromItem(x))
                        .Cast<ListBoxItem>()
                        .ToArray();

                    // Verify that the user is grabbing an item in the ListBox
                    var isSelected = listBoxItems.Any(x =>
                    {
                        if (x == null) { return false; }
                        var result = VisualTreeHelper.HitTest(x, e.GetPosition(x));
                        return result?.VisualHit != null;
                    });
                    
                    if (isSelected)
                    {
                        try
                        {

                            // Gives duplicate names numbered suffixes so every temp file gets its
                            // own path. Example: three attachments named "a.txt" become "a.txt",
                            // "a(1).txt" and "a(2).txt", because the stored count goes 0, 1, 2.
                            // "notes" without an extension becomes "notes(1)".
                            var temporaryAttachmentNames = new Dictionary<string, int>();
                            // Maps each attachment to its temp path for this drag.
                            // AttachmentDisplayList_OnPreviewQueryContinueDrag reads it to write
                            // the contents.
                            dragDropAttachmentNameToFilepath.Clear();

                            foreach (var attachment in attachments)
                            {
                                var count = string.Empty;
                                var fileName = string.Empty;
                                if (temporaryAttachmentNames.ContainsKey(attachment.name))
                                {
                                    var overloaded = temporaryAttachmentNames[attachment.name];
                                    count = $"({++overloaded})";
                                    temporaryAttachmentNames[attachment.name] = overloaded;
                                }
                                else
                                {
                                    temporaryAttachmentNames.Add(attachment.name, 0);
                                }

                                // FileInfo is used here only to split the extension and name from
                                // the attachment name.
                                FileInfo fileInfo = new FileInfo(attachment.name);
                                if (!string.IsNullOrEmpty(fileInfo.Extension))
                                {
                                    fileName = $"{Path.GetFileNameWithoutExtension(attachment.name)}{count}{fileInfo.Extension}";
                                }
                                else
                                {
                                    fileName = $"{fileInfo.Name}{count}";
                                }

                                // Path.GetTempPath ends with a directory separator, so the file
                                // name is appended directly.
                                var filepath = $"{Path.GetTempPath()}{fileName}";

                                // Removes an older file with the same name so the placeholder
                                // starts empty.
                                if (File.Exists(filepath))
                                {
                                    File.Delete(filepath);
                                }

                                dragDropAttachmentNameToFilepath.Add(attachment, filepath);
                                filepaths.Add(filepath);

                                // Only empty placeholder files are created here. Their contents
                                // are written when the drop happens outside the window and the
                                // master password is confirmed.
                                var tempFileHandle = File.Create(filepath, 4096, FileOptions.WriteThrough);
                                tempFileHandle.Close();
                            }

                            var dataObject = new DataObject(DataFormats.FileDrop, filepaths.ToArray());

                            // A drag starts only if no visualizer is open. DoDragDrop blocks until
                            // the drop ends or is canceled. After that the visualizer closes and
                            // every temp file from this drag is deleted, whatever the outcome.
                            if (dragDropVisualizerWindow == null)
                            {
                                dragDropVisualizerWindow = new DragDropVisualizerWindow(listBoxItems);
                                dragDropVisualizerWindow.Display();
                                DragDrop.DoDragDrop(listBox, dataObject, DragDropEffects.Copy);
                                dragDropVisualizerWindow.Close();
                                dragDropVisualizerWindow = null;

                                foreach (var filepath in filepaths)
                                {
                                    File.Delete(filepath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Failed to initiate attachment drag to export");
                        }
                    }                    
                }
            }
        }

        private void AttachmentDisplayList_OnGiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // Native.CheckKey checks the physical left button. While it is held, the visualizer
            // window is moved to follow the cursor during DoDragDrop.
            if (!Native.CheckKey(Native.VirtualKeyCodes.LeftButton)) { return; }

            // Update location of visualizer window periodically while DoDragDrop is executing
            dragDropVisualizerWindow?.UpdateWindowLocation();
        }

        /// <summary>
        /// No key or button state means the mouse button was released, so a drop is about to
        /// happen. In any other state this handler does nothing and the drag goes on.
        /// </summary>
        private void AttachmentDisplayList_OnPreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (e.KeyStates == System.Windows.DragDropKeyStates.None)
            {
                // Mouse button not down
                var windowRect = new WindowRect();
                var mousePosition = new Native.Win32Point();

                // GetCursorPos and GetWindowRect both work in screen pixels, so the cursor point
                // can be tested against the window rectangle directly.
                Native.GetCursorPos(ref mousePosition);
                WindowPlacement.GetWindowRect(new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle(), out windowRect);

                var windowBounds = new Rect(new Point(windowRect.Left, windowRect.Top), new Point(windowRect.Right, windowRect.Bottom));
                var mousePosPoint = new Point(mousePosition.X, mousePosition.Y);

                // A drop onto this window is canceled, so the attachments cannot be exported back
                // into the app.
                if (windowBounds.Contains(mousePosPoint))
                {
                    // Mouse is still inside main window, cancel drop
                    logger.Info("Attachments dropped inside main window");
                    e.Action = DragAction.Cancel;
                    e.Handled = true;
                }
                else
                {
                    logger.Info("Attachments dropped outside main window");
                    // The dialog accepts input only when it equals the session password under
                    // ordinal comparison. The export goes ahead only if the dialog returns true; a
                    // cancel or a null result cancels the drop.
                    var masterPasswordWindow = new CredentialInputWindow(applicationContext, Evvefen.StripLib.Properties.Resources.EnterYourMasterPassword, Evvefen.StripLib.Properties.Resources.MasterPasswordRequiredToExportAttachment, x => string.CompareOrdinal(x, applicationContext.Password) == 0)
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    var result = masterPasswordWindow.ShowDialog();
                    if (result.GetValueOrDefault())
                    {
                        // The user was dragging the item outside main window, execute export
                        var repository = new BinaryRepository(applicationContext.Connection.DatabaseConnection);
                        // Fills each placeholder file created for this drag. Saved attachments
                        // read their bytes from the repository by id; unsaved ones use their
                        // in-memory Binary. The files were created empty, so Append writes from
                        // the start.
                        foreach (var attachment in dragDropAttachmentNameToFilepath.Keys)
                        {
                            var binary = attachment.Exists() ? repository.FindByAttachmentId(attachment.id) : attachment.Binary;
                            var fs = File.Open(dragDropAttachmentNameToFilepath[attachment], FileMode.Append, FileAccess.Write);
                            fs?.Write(binary.data, 0, binary.data.Length);
                            fs?.Flush(true);
                            fs?.Close();
                        }
                    }
                    else
                    {
                        e.Action = DragAction.Cancel;
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Turns off the in-note panel's separate focus scope, so focus can move normally to the
        /// main search box.
        /// </summary>
        private void SearchTextBox_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            FocusManager.SetIsFocusScope(InNoteSearchStackPanel, false);
            ClearInNoteSearchForNonFocus();
        }

        private void SearchTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            AssignSearchBorderColor();
            ClearInNoteSearchForNonFocus();
        }

        private void SearchTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            AssignSearchBorderColor();
        }

        private void AssignSearchBorderColor()
        {
            // Each search border shows the focused brush only while its own box has focus;
            // otherwise it shows the unfocused brush.
            SearchBorder.BorderBrush = SearchTextBox.IsFocused ? (Brush)Application.Current.Resources["SearchBoxBorderFocusedBrush"] : (Brush)Application.Current.Resources["SearchBoxBorderNonFocusedBrush"];
            InNoteSearchBorder.BorderBrush = InNoteSearch.IsFocused ? (Brush)Application.Current.Resources["SearchBoxBorderFocusedBrush"] : (Brush)Application.Current.Resources["SearchBoxBorderNonFocusedBrush"];
        }

        /// <summary>
        /// Makes the in-note search panel its own focus scope. NoteContent is focused first, both
        /// logically and by keyboard, and then InNoteSearch takes focus back, so the search box
        /// ends up focused.
        /// </summary>
        private void InNoteSearchTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            FocusManager.SetIsFocusScope(InNoteSearchStackPanel, true);

            NoteContent.Focus();
            Keyboard.Focus(NoteContent);

            InNoteSearch.Focus();

            InNoteSearchBorder.BorderBrush = (Brush)Application.Current.Resources["SearchBoxBorderFocusedBrush"];
        }

        private void InNoteSearchTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Clears keyboard focus from the whole window, not only from the search box.
            Keyboard.ClearFocus();

            InNoteSearchBorder.BorderBrush = (Brush)Application.Current.Resources["SearchBoxBorderNonFocusedBrush"];
        }

        private void SetSelectedNavigationView(bool value)
        {
            // true selects the Fields item, false selects the Images item.
            NavigationView.SelectedItem = value ? FieldsNavigationViewItem : ImagesNavigationViewItem;
        }

        /// <summary>
        /// Chooses the view by the invoked item's name; items with any other name are ignored.
        /// </summary>
        private void NavigationView_OnItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        {
            if (args.InvokedItemContainer.Name == @"FieldsNavigationViewItem")
            {
                DisplayActiveEntryDetailView(EntryDetailView.Fields);
            }
            else if (args.InvokedItemContainer.Name == @"ImagesNavigationViewItem")
            {
                DisplayActiveEntryDetailView(EntryDetailView.Images);
            }
        }

        /// <summary>
        /// Sets FieldListSelected from the requested view. Other EntryDetailView values leave it
        /// unchanged.
        /// </summary>
        private void DisplayActiveEntryDetailView(EntryDetailView requestedView)
        {
            if (requestedView == EntryDetailView.Fields)
            {
                Model.FieldListSelected = true;
                return;
            }
            if (requestedView == EntryDetailView.Images)
            {
                Model.FieldListSelected = false;
                return;
            }
        }

        private void InNoteSearch_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs only when the text becomes empty, for example when the user deletes the last
            // character.
            if (InNoteSearch != null && InNoteSearch.Text.Length == 0)
            {
                ClearInNoteSearch();
            }
        }

        /// <summary>
        /// NoteContent is focused briefly so its selection can be cleared, then focus goes back to
        /// the in-note search box.
        /// </summary>
        private void ClearInNoteSearch()
        {
            InNoteSearch.Text = string.Empty;
            NoteContent.Focus();
            NoteContent.SelectionLength = 0;
            InNoteSearch.Focus();
        }
    }
}
