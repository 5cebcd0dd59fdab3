/*
 * Wires up editing behavior for field-value text inputs in the main window, both plain text boxes
 * and the text box inside an auto-complete box, and fills auto-complete suggestion lists by field
 * type. CustomizeAutoCompleteBehavior attaches drag-and-drop handlers that share window-level
 * flags. Through those flags, a value dropped into a field is written to that field on the next
 * text change. It also adds cut, copy and paste commands, reachable from key bindings and a
 * context menu. BindAutoCompleteFieldValues runs on field-type selection changes and on first
 * keyboard focus; it pairs a field-type combo box with its sibling auto-complete box, builds the
 * suggestions and restyles the popup. The remaining handlers route keyboard focus, open dialogs
 * and keep note names in step with note content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Model;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using DefaultUnitOfWork = Evvefen.StripLib.Data.DefaultUnitOfWork;
using SelectionRange = Evvefen.StripLib.Core.SelectionRange;
using VisualTree = Evvefen.Strip.Core.VisualTree;

namespace Evvefen.Strip.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The sender is either an AutoCompleteBox, whose inner TextBox named "Text" is looked up
        /// in its visual tree, or a TextBox itself; any other sender type makes the cast throw.
        /// Each call adds new handlers, key bindings and a context menu to that one text box.
        /// </summary>
        private void CustomizeAutoCompleteBehavior(object sender, EventArgs e)
        {
            // Captured once so the selection and context-menu lambdas below can choose their
            // branch without testing sender again.
            bool senderIsAutoComplete = sender is AutoCompleteBox;
            var textField = sender is AutoCompleteBox autoCompleteBox
                ? VisualTree.FindChildOfTypeByName<TextBox>(autoCompleteBox, "Text")
                : (TextBox)sender;

            // The inner text box exists only after the AutoCompleteBox template is applied;
            // without it nothing is wired up.
            if (textField == null)
            {
                return;
            }

            if (sender is AutoCompleteBox)
            {
                // The auto-complete inner text box takes the shared text box style and is centered
                // vertically inside the box.
                textField.Style = (Style)Application.Current.Resources["CodebookDefaultTextBoxStyle"];
                textField.VerticalAlignment = VerticalAlignment.Center;
                textField.VerticalContentAlignment = VerticalAlignment.Center;
            }
            else
            {
                // Plain text boxes keep their own style and only take their colors from
                // application resources.
                textField.Background =
                    (SolidColorBrush)Application.Current.Resources["TextBackgroundColor"];
                textField.Foreground =
                    (SolidColorBrush)Application.Current.Resources["TextForegroundColor"];
            }

            // Leaving a text box during a drag registers its bound Field with the unit of work
            // before any change. It also raises autoCompleteTextDragLeft, which both TextChanged
            // branches below require.
            textField.PreviewDragLeave += (s, a) =>
            {
                var tf = s as TextBox;

                if (tf != null)
                {
                    // A null DataContext skips the step; a DataContext that is not a Field makes
                    // the cast throw.
                    var field = (Field)tf.DataContext;

                    if (field != null)
                    {
                        DefaultUnitOfWork.Instance.Register(field);

                        autoCompleteTextDragLeft = true;
                    }
                }
            };

            // A drop only records the target Field and a flag. The value itself is applied later,
            // in TextChanged, once the text box holds the dropped text. Nothing is recorded while
            // FieldListEdit is null.
            textField.PreviewDrop += (s, a) =>
            {
                if (FieldListEdit == null)
                {
                    return;
                }

                var tf = s as TextBox;

                if (tf != null)
                {
                    autoCompleteDestinationField = (Field)tf.DataContext;
                    autoCompleteTextDropOccurred = true;
                }
            };

            textField.TextChanged += (s, a) =>
            {
                // This branch runs after a drop following a drag-leave: the destination becomes
                // the selected field and takes the whole new text. Unlike the second branch, it
                // leaves autoCompleteTextDragLeft set.
                if (autoCompleteTextDropOccurred && autoCompleteDestinationField != null && autoCompleteTextDragLeft)
                {
                    var textValue = ((TextBox)s).Text;

                    Model.SelectedField = autoCompleteDestinationField;
                    autoCompleteDestinationField.value = textValue;

                    autoCompleteTextDropOccurred = false;
                    autoCompleteDropUpdatePending = false;
                }
                else if (autoCompleteDropUpdatePending && autoCompleteTextDragLeft)
                {
                    // A pending update after a drag-leave registers the sender's own Field and
                    // copies its text into it. It then clears both flags, so later typing no
                    // longer writes through this path.
                    var tf = s as TextBox;

                    if (tf != null)
                    {
                        var field = (Field)tf.DataContext;

                        if (field != null)
                        {
                            DefaultUnitOfWork.Instance.Register(field);
                            field.value = tf.Text;
                        }
                    }

                    autoCompleteDropUpdatePending = false;
                    autoCompleteTextDragLeft = false;
                }
            };

            // Copy reads the range stored in Tag, not the live selection, because the context menu
            // rewrites Tag when it opens. For Start 3 and End 7 it copies the 4 characters
            // starting at index 3 to the secure clipboard. It is enabled when either an entry or a
            // field is selected.
            var copyValueCommand = new RelayCommand(x =>
            {
                var tb = (TextBox)x;
                var range = tb.Tag as SelectionRange;

                if (range != null && range.ContainsTextSelection())
                {
                    var selectedText = tb.Text.Substring(range.Start, range.End - range.Start);
                    SecureClipboard.Instance.SetValue(selectedText);
                }
            }, x => Model.SelectedEntry != null || Model.SelectedField != null);

            // Cut uses the text box's built-in Cut and needs both an entry and a field selected, a
            // stricter condition than copy's.
            var cutValueCommand = new RelayCommand(x =>
            {
                textField.Cut();
            }, x => Model.SelectedEntry != null && Model.SelectedField != null);

            // Ctrl+X, Ctrl+C and Ctrl+V on this text box go to the same command objects as the
            // menu items below, so keyboard and menu share one enabled state. Paste uses the
            // model's shared command, with this text box as its parameter.
            var cutBinding = new KeyBinding
            {
                Key = Key.X,
                Modifiers = ModifierKeys.Control,
                Command = cutValueCommand,
                CommandParameter = textField,
            };

            var copyBinding = new KeyBinding
            {
                Key = Key.C,
                Modifiers = ModifierKeys.Control,
                Command = copyValueCommand,
                CommandParameter = textField
            };

            var pasteBinding = new KeyBinding
            {
                Key = Key.V,
                Modifiers = ModifierKeys.Control,
                Command = Model.PasteClipboardCommand,
                CommandParameter = textField
            };

            textField.InputBindings.Add(cutBinding);
            textField.InputBindings.Add(copyBinding);
            textField.InputBindings.Add(pasteBinding);

            var menuStyle = (Style)applicationContext.Resources["CodebookDefaultMenuItemStyle"];
            var cutFieldValueMenuItem = new System.Windows.Controls.MenuItem
            {
                Style = menuStyle,
                Header = "Cut",
                InputGestureText = "Ctrl+X",
                Command = cutValueCommand,
                CommandParameter = textField
            };

            var copyFieldValueMenuItem = new System.Windows.Controls.MenuItem
            {
                Style = menuStyle,
                Header = "Copy",
                InputGestureText = "Ctrl+C",
                Command = copyValueCommand,
                CommandParameter = textField
            };

            var pasteFieldValueMenuItem = new System.Windows.Controls.MenuItem
            {
                Style = menuStyle,
                Header = "Paste",
                InputGestureText = "Ctrl+V",
                Command = Model.PasteClipboardCommand,
                CommandParameter = textField
            };

            // Three ranges live in this closure, one set per text box: the latest selection, the
            // one before it, and the one restored when the menu opens.
            var contextMenu = new ContextMenu();
            var currentSelectionRange = new SelectionRange();
            var previousSelectionRange = new SelectionRange();
            var adjustedSelectionRange = new SelectionRange();

            // Each selection is stored in Tag as Start = CaretIndex and End = CaretIndex +
            // SelectionLength; a caret at 2 with 5 characters selected gives 2..7. Changes are
            // ignored while the menu is open, so the range restored on opening stays in Tag for
            // the copy command.
            textField.SelectionChanged += (o, args) =>
            {
                if (fieldValueContextMenuOpen)
                {
                    return;
                }

                var tf = o as TextBox;
                if (tf != null)
                {
                    if (senderIsAutoComplete)
                    {
                        // Auto-complete text boxes also keep the previous range. A new object is
                        // created each time, so previousSelectionRange keeps the old values
                        // instead of sharing an instance that later changes.
                        previousSelectionRange = currentSelectionRange;
                        currentSelectionRange = new SelectionRange { Start = tf.CaretIndex, End = tf.CaretIndex + tf.SelectionLength };
                        tf.Tag = currentSelectionRange;
                    }
                    else
                    {
                        var newRange = new SelectionRange { Start = tf.CaretIndex, End = tf.CaretIndex + tf.SelectionLength };
                        tf.Tag = newRange;
                    }
                }
            };

            // On opening, an auto-complete text box gets back the range from one selection change
            // earlier, while a plain text box gets back the range in Tag. The caret moves to
            // Start, and a non-empty range is selected again.
            contextMenu.Opened += (o, args) =>
            {
                if (senderIsAutoComplete)
                {
                    adjustedSelectionRange = previousSelectionRange;

                    textField.CaretIndex = adjustedSelectionRange.Start;
                    if (adjustedSelectionRange.Start != adjustedSelectionRange.End)
                    {
                        textField.Select(adjustedSelectionRange.Start, adjustedSelectionRange.End - adjustedSelectionRange.Start);
                    }

                    // Tag is written after reselecting, so it ends up holding the restored range
                    // for the copy command.
                    textField.Tag = adjustedSelectionRange;
                }
                else
                {
                    var range = textField.Tag as SelectionRange;

                    if (range != null)
                    {
                        textField.CaretIndex = range.Start;
                        if (range.Start != range.End)
                        {
                            textField.Select(range.Start, range.End - range.Start);
                        }
                    }
                }

                // Set last, so selection changes while the menu is open leave the recorded ranges
                // alone until Closed clears the flag.
                fieldValueContextMenuOpen = true;
            };

            contextMenu.Closed += (source, arg) =>
            {
                fieldValueContextMenuOpen = false;
            };

            contextMenu.Items.Add(cutFieldValueMenuItem);
            contextMenu.Items.Add(copyFieldValueMenuItem);
            contextMenu.Items.Add(pasteFieldValueMenuItem);
            // Long values wrap onto more lines instead of scrolling sideways.
            textField.TextWrapping = TextWrapping.Wrap;
            textField.ContextMenu = contextMenu;
        }

        private void ReleaseNotes_Click(object sender, RoutedEventArgs e)
        {
            // Shown modally and centered on this window; the call returns only after the dialog
            // closes.
            var releaseNotesWindow = new ReleaseNotesWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            releaseNotesWindow.ShowDialog();
        }

        private void NewFeatureTourMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            // Like the release notes, the tour window is modal and owned by this window.
            var tourWindow = new SecretAgentIntroductionWindow { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
            tourWindow.ShowDialog();
        }

        private void PurchaseLicenseWindow_Click(object sender, RoutedEventArgs e)
        {
            // Opening the store page goes through the model's hyperlink command with a fixed
            // address.
            Model.HyperlinkCommand.Execute("https://store.example/codebook-for-windows");
        }

        private void FieldTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box Tag holds the ContentPresenter of the field's value area. Running its
            // template selector again swaps the value editor to match the new type, and then the
            // suggestions are bound again for that type.
            var cpTag = (ContentPresenter)((System.Windows.Controls.ComboBox)sender).Tag;

            if (cpTag != null)
            {
                cpTag.ContentTemplate =
                    cpTag.ContentTemplateSelector.SelectTemplate(cpTag.Content, cpTag);
            }

            BindAutoCompleteFieldValues(sender);
        }

        private void FieldTypeComboBox_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RegisterFieldEdit(sender, e);
        }

        private void FieldTypeComboBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key presses register the edit the same way mouse presses do; Space also opens the
            // drop-down.
            RegisterFieldEdit(sender, e);

            if (e.Key == Key.Space)
            {
                var cb = sender as System.Windows.Controls.ComboBox;
                if (cb != null)
                {
                    cb.IsDropDownOpen = true;
                }
            }
        }

        private void AutoCompleteFieldValue_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Suggestions are bound lazily on first focus, and only while ItemsSource is still
            // null.
            var typeValueTextBox = (AutoCompleteBox)sender;

            if (typeValueTextBox != null && typeValueTextBox.ItemsSource == null)
            {
                var parentControl = VisualTreeHelper.GetParent(typeValueTextBox);
                if (parentControl == null)
                {
                    return;
                }

                var parentTreeViewItemControl = VisualTreeHelper.GetParent(parentControl);
                if (parentTreeViewItemControl == null)
                {
                    return;
                }

                // The combo box named FieldTypeComboBox is searched for under the auto-complete
                // box's grandparent, so the two controls must share that ancestor two levels up.
                var fieldComboBox = VisualTree.FindChildOfTypeByName<System.Windows.Controls.ComboBox>(parentTreeViewItemControl, "FieldTypeComboBox");
                if (fieldComboBox != null)
                {
                    var fieldType = (FieldType)fieldComboBox.SelectedValue;

                    if (fieldType.SupportsAutoComplete())
                    {
                        BindAutoCompleteFieldValues(fieldComboBox);
                    }
                }
            }
        }

        private void AutoCompleteBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var acb = (AutoCompleteBox)sender;

            if (acb == null)
            {
                return;
            }

            // Keeps the highlighted suggestion visible while the user moves through the list, by
            // scrolling the template's Selector list box to it.
            var autocomplete = acb.Template.FindName("Selector", acb) as ListBox;

            if (autocomplete == null)
            {
                return;
            }

            autocomplete.ScrollIntoView(autocomplete.SelectedItem);
        }

        /// <summary>
        /// Builds nine fixed action sequences for Action-mode fields. Display joins localized
        /// names. Value chains lowercase placeholders of the form "#[name]" with "&lt;tab&gt;",
        /// "&lt;enter&gt;", "&lt;wait2&gt;" or "&lt;wait3&gt;". If the username and password
        /// display names were Username and Password, the first Value would be
        /// "#[username]&lt;tab&gt;#[password]&lt;enter&gt;". A new list is returned on each call,
        /// so the caller can append to it.
        /// </summary>
        private List<AutoCompleteValue> getStaticSecretAgentActions()
        {
            return new List<AutoCompleteValue>
            {
                new AutoCompleteValue
                {
                    Display = FieldType.DefaultDisplayName.Username + " & " + FieldType.DefaultDisplayName.Password,
                    Value = "#[" + FieldType.DefaultDisplayName.Username.ToLower() + "]<tab>" +
                            "#[" + FieldType.DefaultDisplayName.Password.ToLower() + "]<enter>"
                },
                new AutoCompleteValue
                {
                    Display = FieldType.DefaultDisplayName.Email + " & " + FieldType.DefaultDisplayName.Password,
                    Value = "#[" + FieldType.DefaultDisplayName.Email.ToLower() + "]<tab>" +
                            "#[" + FieldType.DefaultDisplayName.Password.ToLower() + "]<enter>"
                },
                new AutoCompleteValue
                {
                    Display = $"{Evvefen.StripLib.Properties.Resources.Page} 1: {FieldType.DefaultDisplayName.Username}, {Evvefen.StripLib.Properties.Resources.Page} 2: {FieldType.DefaultDisplayName.Password}",
                    Value = "#[" + FieldType.DefaultDisplayName.Username.ToLower() + "]<enter>" +
                            $"<wait{2}>" +
                            "#[" + FieldType.DefaultDisplayName.Password.ToLower() + "]<enter>"
                },
                new AutoCompleteValue
                {
                    Display =
                        $"{Evvefen.StripLib.Properties.Resources.Page} 1: {FieldType.DefaultDisplayName.Email}, {Evvefen.StripLib.Properties.Resources.Page} 2: {FieldType.DefaultDisplayName.Password}",
                    Value = "#[" + FieldType.DefaultDisplayName.Email.ToLower() + "]<enter>" +
                            $"<wait{2}>" +
                            "#[" + FieldType.DefaultDisplayName.Password.ToLower() + "]<enter>"
                },
                new AutoCompleteValue
                {
                    Display =
                        $"{Evvefen.StripLib.Properties.Resources.Page} 1: {FieldType.DefaultDisplayName.Password}, {Evvefen.StripLib.Properties.Resources.Page} 2: {FieldType.DefaultDisplayName.TwoStepCode}",
                    Value = "#[" + FieldType.DefaultDisplayName.Password.ToLower() + "]<enter>" +
                            $"<wait{2}>" +
                            "#[" + FieldType.DefaultDisplayName.TwoStepCode.ToLower() + "]<enter>"
                },
                new AutoCompleteValue
                {
                    Display =
                        $"{Evvefen.StripLib.Properties.Resources.Page} 1: {FieldType.DefaultDisplayName.Username} & {FieldType.DefaultDisplayName.Password}, {Evvefen.StripLib.Properties.Resources.Page} 2: {FieldType.DefaultDisplayName.TwoStepCode}",
                    Value = "#[" + FieldType.DefaultDisplayName.Username.ToLower() + "]<tab>" +
                            "#[" + FieldType.DefaultDisplayName.Password.ToLower() + "]<enter>" +
                            $"<wait{3}>" +
                            "#[" + FieldType.DefaultDisplayName.TwoStepCode.ToLower() + "]<enter>"
                },
                new AutoCompleteValue
                {
                    Display =
                        $"{Evvefen.StripLib.Properties.Resources.Page} 1: {FieldType.DefaultDisplayName.Email} & {FieldType.DefaultDisplayName.Password}, {Evvefen.StripLib.Properties.Resources.Page} 2: {FieldType.DefaultDisplayName.TwoStepCode}",
                    Value = "#[" + FieldType.DefaultDisplayName.Email.ToLower() + "]<tab>" +
                            "#[" + FieldType.DefaultDisplayName.Password.ToLower() + "]<enter>" +
                            $"<wait{3}>" +
                            "#[" + FieldType.DefaultDisplayName.TwoStepCode.ToLower() + "]<enter>"
                },
                new AutoCompleteValue
                {
                    Display =
                        $"{Evvefen.StripLib.Properties.Resources.Page} 1: {FieldType.DefaultDisplayName.Username}, {Evvefen.StripLib.Properties.Resources.Page} 2: {FieldType.DefaultDisplayName.Password}, {Evvefen.StripLib.Properties.Resources.Page} 3: {FieldType.DefaultDisplayName.TwoStepCode}",
                    Value = "#[" + FieldType.DefaultDisplayName.Username.ToLower() + "]<enter>" +
                            $"<wait{2}>" +
                            "#[" + FieldType.DefaultDisplayName.Password.ToLower() + "]<enter>" +
                            $"<wait{3}>" +
                            "#[" + FieldType.DefaultDisplayName.TwoStepCode.ToLower() + "]<enter>"
                },
                new AutoCompleteValue
                {
                    Display =
                        $"{Evvefen.StripLib.Properties.Resources.Page} 1: {FieldType.DefaultDisplayName.Email}, {Evvefen.StripLib.Properties.Resources.Page} 2: {FieldType.DefaultDisplayName.Password}, {Evvefen.StripLib.Properties.Resources.Page} 3: {FieldType.DefaultDisplayName.TwoStepCode}",
                    Value = "#[" + FieldType.DefaultDisplayName.Email.ToLower() + "]<enter>" +
                            $"<wait{2}>" +
                            "#[" + FieldType.DefaultDisplayName.Password.ToLower() + "]<enter>" +
                            $"<wait{3}>" +
                            "#[" + FieldType.DefaultDisplayName.TwoStepCode.ToLower() + "]<enter>"
                }
            };
        }

        private void BindAutoCompleteFieldValues(object sender)
        {
            var fieldComboBox = (System.Windows.Controls.ComboBox)sender;
            // The auto-complete box named AutoCompleteFieldValue is searched for among the
            // descendants of the combo box's parent. Nothing is bound for a null type or for a
            // type that does not support auto-complete.
            var autocomplete = VisualTree.FindChildOfTypeByName<AutoCompleteBox>(VisualTreeHelper.GetParent(fieldComboBox), "AutoCompleteFieldValue");

            if (autocomplete != null)
            {
                var fieldType = (FieldType)fieldComboBox.SelectedValue;

                if (fieldType == null || !fieldType.SupportsAutoComplete())
                {
                    return;
                }

                // Values already stored for fields of this type become the suggestions.
                IEnumerable<string> existingValues = Model.FieldValuesByFieldTypeId(fieldType.id);

                // Action fields show the static actions first and filter through
                // AutoCompleteValue.IsAutoCompleteSuggestion. Any stored value that differs from
                // every static Value is appended as its own suggestion.
                if (fieldType.mode == FieldType.Modes.Action)
                {
                    List<AutoCompleteValue> staticActions = getStaticSecretAgentActions();

                    autocomplete.ValueMemberPath = "Value";
                    autocomplete.FilterMode = AutoCompleteFilterMode.Custom;
                    autocomplete.ItemFilter = AutoCompleteValue.IsAutoCompleteSuggestion;

                    if (existingValues != null && existingValues.Any())
                    {
                        var existingValuesList = new List<string>(existingValues);
                        var existingActionsFromStatic = (from x in staticActions
                                                         select x.Value).ToList();

                        // Except drops stored values that equal a static action and also collapses
                        // duplicates, so each extra value is added once.
                        new List<string>(existingValuesList).Except(existingActionsFromStatic).ToArray().EachWithIndex( (x, i) =>
                        {
                            staticActions.Add(new AutoCompleteValue { Display = x, Value = x });
                        });
                    }

                    // existingValues is replaced by the merged Value list so the width measurement
                    // below sees every suggestion; it always holds at least the nine static ones.
                    existingValues = (from x in staticActions
                                      select x.Value).ToArray();

                    autocomplete.ItemsSource = staticActions;
                    autocomplete.MinimumPrefixLength = 1;
                    autocomplete.Tag = fieldType;                    
                } 
                else
                {
                    // Other types with no stored values have nothing to suggest, and the box keeps
                    // whatever ItemsSource it had before.
                    if (existingValues == null || !existingValues.Any())
                    {
                        return;
                    }

                    var items = new List<AutoCompleteValue>();
                    existingValues.EachWithIndex((x, i) =>
                    {
                        items.Add(new AutoCompleteValue { Display = x, Value = x });
                    });

                    autocomplete.ItemsSource = items;
                    autocomplete.ValueMemberPath = "Value";
                    autocomplete.MinimumPrefixLength = 1;
                    // Matching is case-sensitive by prefix, with inline text completion, starting
                    // from the first typed character.
                    autocomplete.FilterMode = AutoCompleteFilterMode.StartsWithCaseSensitive;
                    autocomplete.IsTextCompletionEnabled = true;
                    autocomplete.Tag = fieldType;
                }

                // Popup restyling needs the template parts named Popup and Text; if either is
                // missing, the default popup is kept.
                var popup = VisualTree.FindChildOfTypeByName<Popup>(autocomplete, "Popup");
                var textControl = VisualTree.FindChildOfTypeByName<TextBox>(autocomplete, "Text");

                if (popup != null && textControl != null)
                {
                    // OrderByDescending then First picks the longest suggestion; existingValues is
                    // non-empty on both paths that reach this point.
                    string longestValue = existingValues.OrderByDescending(x => x.Length).First();
                    MeasureStringLength(longestValue, autocomplete);

                    // A NaN width lets the popup size to its content, capped at 600 by 600.
                    popup.Width = Double.NaN;
                    popup.MaxWidth = 600;
                    popup.MaxHeight = 600;
                    popup.Placement = PlacementMode.Custom;
                    popup.AllowsTransparency = true;

                    // The casts expect the popup to hold a Grid whose first child is a Border
                    // wrapping another Border; any other layout skips the restyling.
                    var popupChild = popup.Child as System.Windows.Controls.Grid;

                    if (popupChild != null)
                    {
                        popupChild.Background = System.Windows.Media.Brushes.Transparent;
                        var popupContent = popupChild.Children[0] as Border;

                        if (popupContent != null)
                        {
                            popupContent.Background = System.Windows.Media.Brushes.Transparent;
                            var contentBorder = popupContent.Child as Border;

                            if (contentBorder != null)
                            {
                                contentBorder.CornerRadius = new CornerRadius(2.0);
                                var listBoxAutoComplete = VisualTree.FindChildOfTypeByName<ListBox>(contentBorder, "Selector");

                                if (listBoxAutoComplete != null)
                                {
                                    // A press inside an item commits that item: the container is
                                    // found from the element that was hit, and its Content becomes
                                    // both SelectedItem and Text. A press outside every item sets
                                    // both to null.
                                    listBoxAutoComplete.PreviewMouseDown += (s, a) =>
                                    {
                                        var clickedItem = listBoxAutoComplete.ContainerFromElement(a.OriginalSource as DependencyObject) as ListBoxItem;
                                        autocomplete.SelectedItem = clickedItem?.Content;
                                        autocomplete.Text = clickedItem?.Content.ToString();
                                    };
                                }
                            }
                        }
                    }

                    // Custom placement puts the popup's top-left corner at the target's
                    // bottom-left, so the list opens directly under the text, left-aligned.
                    popup.CustomPopupPlacementCallback += (size, targetSize, offset) =>
                    new[] {
            	        new CustomPopupPlacement {
                            Point = new System.Windows.Point(0, targetSize.Height),
            	        }
                    };
                }
            }
        }

        private double MeasureStringLength(string value, AutoCompleteBox autocomplete)
        {
            // The width is measured in device-independent units in the box's own font, with
            // PixelsPerDip from this window's DPI so glyph metrics match the display scale.
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var formattedText = new FormattedText(
                value,
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(autocomplete.FontFamily, autocomplete.FontStyle, autocomplete.FontWeight, autocomplete.FontStretch),
                autocomplete.FontSize,
                System.Windows.Media.Brushes.Black,
                dpi);

            return formattedText.Width;
        }

        private void NoteContent_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only note entries rename themselves from their content. On every text change, the
            // entry name becomes whatever UpdateRelatedEntryNameForNote derives from the selected
            // field's current value.
            if (Model.SelectedEntry == null || !Model.SelectedEntry.IsNote)
            {
                return;
            }

            if (Model.SelectedField == null)
            {
                return;
            }

            Model.SelectedEntry.name =
                Model.SelectedField.UpdateRelatedEntryNameForNote(Model.SelectedField.value);
        }

        private void FieldList_OnSelected(object sender, RoutedEventArgs e)
        {
            // The window itself is passed as the command parameter.
            Model.FieldSelectedCommand.Execute(this);
        }

        private void SearchTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return runs the search on the model's SearchText rather than reading the box's
                // text here.
                Model.Search(Model.SearchText);
            }
            else if (e.Key == Key.Tab)
            {
                // Tab goes to the entry list when the first line of the search box has text, and
                // to the category list otherwise. Focus then moves to the selected item's
                // container; if that container has not been generated, it is null and the list
                // itself keeps focus.
                var gotoListBox = ((TextBox)sender).GetLineLength(0) > 0 ? EntryListBox : CategoryListBox;
                gotoListBox.Focus();
                if (gotoListBox.SelectedIndex >= 0)
                {
                    var item = (ListBoxItem)gotoListBox.ItemContainerGenerator.ContainerFromIndex(gotoListBox.SelectedIndex);
                    if (item != null)
                    {
                        item.Focus();
                    }
                }
                // Marking the key handled stops the default tab navigation from moving focus
                // again.
                e.Handled = true;
            }
        }

        private void InNoteSearch_OnKeyDown(object sender, KeyEventArgs e)
        {
            var tb = (TextBox)sender;
            // Tab jumps to the note body only when the search box has text on its first line;
            // otherwise the normal tab order applies.
            if (e.Key == Key.Tab && tb.GetLineLength(0) > 0)
            {
                NoteContent.Focus();
                e.Handled = true;
            }
        }
    }
}
