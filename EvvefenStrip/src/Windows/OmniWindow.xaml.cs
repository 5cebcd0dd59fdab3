/*
 * A WPF pop-up window for searching entries, picking one, and then acting on one of its fields
 * against the window that was in the foreground before it opened. SearchField keeps keyboard focus
 * almost all the time, so its PreviewKeyDown and PreviewKeyUp handlers route every key: Up and
 * Down move through whichever list is showing, Return opens an entry's field list or acts on the
 * selected field, and Back, Delete or Left slide back to the entry search. The two panes are
 * switched by storyboards that move FieldsContainer's X translation between 0 and -515. Several
 * flags carry state between calls: a refresh deferred while the search pane is hidden, whether the
 * default action just ran, and whether the user dragged the window, which Display uses to decide
 * whether to recenter it.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Evvefen.Strip.Core;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Stats;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Thread = System.Threading.Thread;
using Screen = System.Windows.Forms.Screen;

namespace Evvefen.Strip.Windows
{
    public partial class OmniWindow : ISecretAgentWindow, IWindow
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised when the field-list slide-in finishes; the constructor subscribes a handler that
        /// runs TouchSelectedEntryCommand.
        /// </summary>
        public EventHandler OnDisplayFields;
        private readonly OmniWindowViewModel Model;

        /// <summary>
        /// Set when an application model update arrives while the entry search pane is hidden;
        /// DisplayEntrySearch runs the deferred UpdateSearchResults and clears it.
        /// </summary>
        private bool updateSearchResultsOnNextDisplay;

        /// <summary>
        /// Set after the default action completes, so that on the next display the search text is
        /// selected (when the entry pane is visible) and can be overwritten by typing; cleared once
        /// used.
        /// </summary>
        private bool secretAgentActionRun;
        readonly IApplicationContext applicationContext;

        /// <summary>
        /// Slide time from entry search to field list; the way back uses the 10 ms duration below.
        /// </summary>
        private readonly Duration duration = new Duration(TimeSpan.FromMilliseconds(100));
        private readonly Duration durationFromFieldListToEntrySearch = new Duration(TimeSpan.FromMilliseconds(10));

        /// <summary>
        /// Forces centering on the first Display regardless of secretAgentWindowMoved.
        /// </summary>
        private bool firstTimeDisplay = true;
        /// <summary>
        /// True only after a user drag moved the window; Display then keeps the position while the
        /// foreground window stays on the same screen.
        /// </summary>
        private bool secretAgentWindowMoved;
        /// <summary>
        /// Links a left-button press to the LocationChanged that follows it, so only user drags set
        /// secretAgentWindowMoved.
        /// </summary>
        private bool isDragging;

        public bool IsClosed { get; set; }
        public event EventHandler OmniWindowDisplayed;

        public OmniWindow(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
            // Subscribed before InitializeComponent, so IsClosed is tracked for the window's whole
            // lifetime.
            Closed += (sender, args) => IsClosed = true;
            InitializeComponent();

            DataContext = Model = new OmniWindowViewModel((App)Application.Current);

            Model.PropertyChanged += (sender, args) =>
            {
                // The entries list is collapsed whenever the result set is empty, so no empty list
                // area is shown.
                if (args.PropertyName == "Entries")
                {
                    EntriesList.Visibility = Model.Entries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            };

            // Hiding is marshalled to the UI thread because the default action can be started from
            // a thread-pool task (see PreviewKeyUp).
            Model.DefaultActionCommandComplete += (sender, args) =>
            {
                RunOnUiThread(() =>
                {
                    Visibility = Visibility.Hidden;
                    secretAgentActionRun = true;
                });
            };

            EntriesList.Visibility = Visibility.Collapsed;

            OmniWindowDisplayed += (sender, args) =>
            {
                StatsService.RecordEvent(StatsEventPayloadAction.SecretAgentAccessed);

                if (secretAgentActionRun && (EntryContainer.Visibility == Visibility.Visible))
                {
                    SearchField.SelectAll();
                    secretAgentActionRun = false;
                }
            };
            
            applicationContext.ModelUpdated += (sender, args) =>
            {
                ApplicationModelUpdated();
            };

            OnDisplayFields += (s, a) =>
            {
                this.Model.TouchSelectedEntryCommand.Execute(null);
            };

            // A second subscriber to the same event; both handlers run on completion, this one
            // touching the selected entry.
            Model.DefaultActionCommandComplete += (s,a) =>
            {
                Model.TouchSelectedEntryCommand.Execute(null);
                
            }; 
            
            // After a monitor change the saved drag position is no longer trusted: the flag is
            // cleared so the next Display recenters, and a visible, unlocked window is recentered
            // immediately.
            applicationContext.OperatingSystemEvents.DisplaySettingsChanged += (s, a) =>
            {
                logger.Trace("Received display settings changed event. Resetting window move state.");
                secretAgentWindowMoved = false;
                applicationContext.RunOnUiThread(() =>
                {
                    if (this.applicationContext.LockState == LockState.Unlocked &&
                        this.Visibility == Visibility.Visible)
                        applicationContext.CenterWindowOnActiveScreen(this);
                }); 
            };
        }

        void ApplicationModelUpdated()
        {
            logger.Debug("Model updating selected entry");
            // All steps run on the UI thread because they change bound lists and pane visibility.
            this.applicationContext.RunOnUiThread(() =>
            {
                Model.UpdateSelectedEntry();
                
                // Results are refreshed now only if the search pane is showing; otherwise the
                // refresh waits for the next DisplayEntrySearch.
                if (EntryContainer.Visibility == Visibility.Visible)
                {
                    Model.UpdateSearchResults();
                }
                else
                {
                    updateSearchResultsOnNextDisplay = true;
                }

                // If the selected entry no longer exists after the update, the field list has
                // nothing to show, so the view returns to entry search.
                if (Model.SelectedEntry == null)
                {
                    DisplayEntrySearch();
                }
            });

        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Escape runs CancelChangesCommand, whose CancelChanges event hides the window here.
            Model.CancelChanges += (s, a) => { this.Visibility = Visibility.Hidden; };

            SearchField.Focus();

            // These handlers hand focus straight back to SearchField, so every keystroke keeps
            // flowing through its preview handlers.
            FieldsList.SelectionChanged += (s, args) => (SearchField).Focus();

            FieldsList.MouseLeftButtonUp += (s, a) => { SearchField.Focus(); };

            BackButton.GotFocus += (s, args) => (SearchField).Focus();

            DefaultAgentActionButton.GotFocus += (s, args) => (SearchField).Focus();

            SearchField.PreviewKeyDown += (s, args) =>
            {
                // Up and Down act on the field list while it is showing and on the entry list
                // otherwise.
                var focussedList = (FieldsContainer.Visibility == Visibility.Visible) ? FieldsList : EntriesList;

                switch (args.Key)
                {
                    case Key.Escape:
                        Model.CancelChangesCommand.Execute(null);
                        args.Handled = true;
                        break;

                    case Key.Down:
                        SelectNextEntry(focussedList);
                        args.Handled = true;
                        break;

                    case Key.Up:
                        SelectPreviousEntry(focussedList);
                        args.Handled = true;
                        break;
                }

                // Return acts on the pane that is visible: on a field it inserts or opens it, on
                // an entry it slides in that entry's fields.
                if (args.Key == Key.Return && FieldsContainer.Visibility == Visibility.Visible)
                {
                    HandleSelectedField();
                    args.Handled = true;
                }

                if (args.Key == Key.Return && FieldsContainer.Visibility != Visibility.Visible)
                {
                    DisplayFieldList();
                    args.Handled = true;
                }

                // These keys leave the field list only when it is showing; in entry search they
                // are left unhandled and edit the search text as usual.
                if (args.Key == Key.Back || args.Key == Key.Delete || args.Key == Key.Left)
                {
                    if (FieldsContainer.Visibility == Visibility.Visible)
                    {
                        DisplayEntrySearch();
                        args.Handled = true;
                    }
                }

                // Keys already consumed above skip the search-key check.
                if (args.Handled) return;

                var isSecretAgentHotKey = ((App)Application.Current).IsASecretAgentHotKey(args);
                var isSecretAgentActionKey = IsSecretAgentActionKeyBinding(args.Key);
                var isCopyKey = IsCopyKeyBinding(args.Key);
                var isSearchKey = args.Key.IsLetterOrNumber() || args.Key.IsOemKey();

                // Typing a search character while fields are showing resets the model and returns
                // to entry search without selecting the text, so the unhandled keystroke lands in
                // the search box. Hotkeys, Ctrl+R and Ctrl+C are excluded because their keys are
                // letters too.
                if (!isSecretAgentHotKey && !isSecretAgentActionKey && !isCopyKey && isSearchKey && FieldsContainer.Visibility == Visibility.Visible)
                {
                    Model.Reset();
                    DisplayEntrySearch(false, null);
                }
            };
            
            

            FieldsList.GotFocus += (s, a) => { SearchField.Focus(); };
            SearchField.PreviewKeyUp += (s, args) =>
            {
                // Ctrl+R is acted on at key-up: the window is hidden first, and the default action
                // runs on a thread-pool task after a 200 ms pause, so the window is already hidden
                // when the command runs.
                if (IsSecretAgentActionKeyBinding(args.Key))
                {
                    Visibility = Visibility.Hidden;
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        Thread.Sleep(200);
                        Model.DefaultActionCommand.Execute(null);
                    });
                    args.Handled = true;
                    return;
                }

                if (IsCopyKeyBinding(args.Key))
                {
                    Visibility = Visibility.Hidden;
                    // The copy command receives FieldsList itself as its parameter.
                    Model.CopyCommand.Execute(FieldsList);
                    args.Handled = true;
                }
            };
        }

        public void Display()
        {
            // The foreground window is read before this window is shown, so it still refers to the
            // window the user came from.
            var foregroundWindow = Win32.Native.GetForegroundWindow();
            var omnipanelHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var activeScreen = Screen.FromHandle(foregroundWindow);
            var omniWindowScreen = Screen.FromHandle(omnipanelHwnd);

            // When auto-lock starts locking, the view is switched back to entry search on the UI
            // thread.
            AutoLock.Instance.Locking += (sender, args) =>
            {
                RunOnUiThread(DisplayEntrySearch);
            };

            base.Show();
            logger.Debug($"@Display() Called firstTimeDisplay = {firstTimeDisplay}, secretAgentWindowMoved={secretAgentWindowMoved}, activeForegroundScreen={activeScreen}, omniWindowScreen={omniWindowScreen}");
            
            // Example: the user dragged the window on screen A (moved = true). If the next Display
            // finds the foreground window on screen B, the screens differ, so the window is
            // recentered and the flag is cleared; if it is still on screen A, the dragged position
            // is kept.
            if (firstTimeDisplay || !secretAgentWindowMoved)
            {
                logger.Debug("Centering Window on screen");
                ((App)Application.Current).CenterWindowOnScreenWithWindow(foregroundWindow, this);
                firstTimeDisplay = false;
            }
            else
            {
                logger.Debug($"Checking secret agent screen location {omniWindowScreen.DeviceName} {omniWindowScreen.GetHashCode()} vs active screen {activeScreen.DeviceName} {activeScreen.GetHashCode()}, are equal?{omniWindowScreen.Equals(activeScreen)}");
                if (!omniWindowScreen.Equals(activeScreen))
                {
                    logger.Debug("Centering Window on screen and resetting state of secretAgentWindowMoved");
                    ((App)Application.Current).CenterWindowOnScreenWithWindow(foregroundWindow, this);
                    secretAgentWindowMoved = false;
                }
                else
                {
                    logger.Debug($"screens are equal, not moving window");
                }
            }

            ((App)Application.Current).ShowAndSetForegroundWindow(this, foregroundWindow, true);

            // The search field gets focus only when the entry pane is showing; the field-list path
            // manages focus itself.
            if (FieldsContainer.Visibility != Visibility.Visible)
                SearchField.Focus();

            OmniWindowDisplayed?.Invoke(this, EventArgs.Empty);
        }

        void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchField.Text = "";
            SearchField.Focus();
        }

        /// <summary>
        /// Slides the field list in for the selected entry and does nothing when there is none. The
        /// 100 ms animation moves X from 0 to -515; a BounceEase with zero bounces gives a plain
        /// ease-out.
        /// </summary>
        void DisplayFieldList()
        {
            if (Model.SelectedEntry == null) return;

            var storyboard = new Storyboard();
            var animation = new DoubleAnimation
            {
                From = 0,
                To = -515,
                Duration = duration,
                EasingFunction = new BounceEase
                {
                    Bounces = 0,
                    EasingMode = EasingMode.EaseOut
                }
            };

            Storyboard.SetTarget(animation, FieldsContainer);
            Storyboard.SetTargetProperty(animation,
                new PropertyPath("RenderTransform.(TranslateTransform.X)"));

            storyboard.Children.Add(animation);

            storyboard.Completed += (sender, args) =>
            {
                // The selected item's container may not have been generated, hence the
                // null-conditional; focus ends on SearchField afterwards anyway.
                if (FieldsList.SelectedIndex != -1)
                    ((ListBoxItem)FieldsList.ItemContainerGenerator.ContainerFromIndex(FieldsList.SelectedIndex))?.Focus();
                
                // The entry pane is hidden only after the slide completes, so it stays visible
                // while the field list moves over it.
                ToggleEntrySearchView(Visibility.Hidden);
                FieldsContainer.UpdateLayout();
                OnDisplayFields?.Invoke(this, EventArgs.Empty);
                SearchField.SelectAll();
                SearchField.Focus();
            };

            // FieldsContainer is made visible and the storyboard is started in the same dispatcher
            // callback, queued at Input priority.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
            {
                FieldsContainer.Visibility = Visibility.Visible;
                BeginStoryboard(storyboard, HandoffBehavior.SnapshotAndReplace, true);
            }));
        }

        public void DisplayEntrySearch() => DisplayEntrySearch(true, null);

        /// <summary>
        /// Slides the field list back out over 10 ms with full acceleration, then restores the
        /// entry pane. completedAction runs after the panes are swapped, and the search text is
        /// selected only when selectSearchField is true.
        /// </summary>
        public void DisplayEntrySearch(bool selectSearchField, Action completedAction)
        {
            logger.Debug("Begin DisplayEntrySearch");
            var storyboard = new Storyboard();
            var animation = new DoubleAnimation
            {
                From = -515,
                To = -0,
                Duration = durationFromFieldListToEntrySearch,
                AccelerationRatio = 1,
            };

            Storyboard.SetTarget(animation, FieldsContainer);
            Storyboard.SetTargetProperty(animation,
                new PropertyPath("RenderTransform.(TranslateTransform.X)"));
            storyboard.Children.Add(animation);
            // A refresh deferred by ApplicationModelUpdated is applied before the animation
            // starts.
            if (updateSearchResultsOnNextDisplay)
            {
                Model.UpdateSearchResults();
                updateSearchResultsOnNextDisplay = false;
            }

            storyboard.Completed += (sender, args) =>
            {
                FieldsContainer.Visibility = Visibility.Hidden;
                EntryContainer.Visibility = Visibility.Visible;
                    
                ToggleEntrySearchView(Visibility.Visible);
                EntryContainer.UpdateLayout();
                completedAction?.Invoke();
                SearchField.Focus();

                if (selectSearchField)
                {
                    SearchField.SelectAll();
                }

                logger.Debug("End DisplayEntrySearch");

            };
            
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
            {
                BeginStoryboard(storyboard, HandoffBehavior.SnapshotAndReplace, true);
            }));
        }

        /// <summary>
        /// Wraps around: with 3 items, Up at index 0 (or with no selection, -1) selects index 2.
        /// </summary>
        void SelectPreviousEntry(ListBox listBox)
        {
            if (listBox.SelectedIndex > 0)
            {
                listBox.SelectedIndex -= 1;
            }
            else
            {
                SelectLastResult(listBox);
            }
        }

        /// <summary>
        /// Wraps around: with 3 items, Down at index 2 selects 0, and with no selection (-1) it
        /// selects 0. On an empty list, -1 &lt; -1 is false, and SelectFirstResult then does
        /// nothing.
        /// </summary>
        void SelectNextEntry(ListBox listBox)
        {
            if (listBox.SelectedIndex < listBox.Items.Count - 1)
            {
                listBox.SelectedIndex += 1;
            }
            else
            {
                SelectFirstResult(listBox);
            }
        }

        void SelectFirstResult(ListBox listBox)
        {
            if (listBox.Items.Count > 0)
            {
                listBox.SelectedIndex = 0;
            }
        }

        void SelectLastResult(ListBox listBox)
        {
            if (listBox.Items.Count > 0)
            {
                listBox.SelectedIndex = listBox.Items.Count - 1;
            }
        }

        /// <summary>
        /// Keys not already handled are passed to the application's hotkey check.
        /// </summary>
        void OmniWindow_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled == true) return;
            ((App)Application.Current).IsSecretAgentHotKeyDown(e);
        }
        
        void EntriesList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EntriesList.SelectedItem != null)
            {
                EntriesList.ScrollIntoView(EntriesList.SelectedItem);
            }
        }

        /// <summary>
        /// The clicked field is found from the DataContext of the element under the mouse, which
        /// can be a nested element inside the list item.
        /// </summary>
        void FieldList_MouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement element && element.DataContext is Field field)
            {
                Model.SelectedField = field;
            }
        }

        void FieldsList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldsList.ScrollIntoView(FieldsList.SelectedItem);
        }
        
        /// <summary>
        /// Events from the scrollbar's thumb or repeat buttons are ignored, so scrolling the list
        /// does not open an entry's field list.
        /// </summary>
        void Entries_ItemSelected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource.GetType() == typeof(System.Windows.Controls.Primitives.Thumb)
                || e.OriginalSource.GetType() == typeof(System.Windows.Controls.Primitives.RepeatButton))
            {
                return;
            }
            DisplayFieldList();
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous: the calling thread waits until the action has run on
        /// the UI thread.
        /// </summary>
        void RunOnUiThread(Action action)
        {
            Application.Current.Dispatcher.Invoke(action.Invoke);
        }

        /// <summary>
        /// Walks the visual tree depth-first and fills every Path it reaches; the recursion stops
        /// at a Path and does not look inside it.
        /// </summary>
        private void FillPath(DependencyObject item, Brush fill)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
            {
                var child = VisualTreeHelper.GetChild(item, i);

                if (child is System.Windows.Shapes.Path path)
                    path.Fill = fill;
                else
                    FillPath(child, fill);
            }
        }

        /// <summary>
        /// Hover colouring for icon buttons: DarkSlateGray on enter, Gainsboro on leave.
        /// </summary>
        void PathButton_OnMouseEnter(object sender, MouseEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;
            FillPath(button, new SolidColorBrush(Colors.DarkSlateGray));
        }

        void PathButton_OnMouseLeave(object sender, MouseEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;
            FillPath(button, new SolidColorBrush(Colors.Gainsboro));
        }

        void BackButton_OnClick(object sender, RoutedEventArgs e)
        {
            DisplayEntrySearch();
        }

        void FieldsList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            HandleSelectedField();
        }
        
        /// <summary>
        /// The item container can be null when it has not been generated, so focus is set only if
        /// it exists.
        /// </summary>
        void FocusSelected(ListBox list)
        {
            if (list.SelectedIndex == -1) return;
            ListBoxItem item = (ListBoxItem) list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex);
            if (item != null)
                item.Focus();
        }

        /// <summary>
        /// Needs a recorded foreground window and a selected field. URL fields are opened at once
        /// through HyperlinkCommand; any other field is inserted after the window hides and a 200
        /// ms pause on a thread-pool task.
        /// </summary>
        void HandleSelectedField()
        {
            var appInstance = ((App)Application.Current);

            var field = (Field)FieldsList.SelectedItem;
            if (appInstance.ForegroundWindow == IntPtr.Zero || field == null) return;

            Visibility = Visibility.Hidden;

            if (field.FieldType.mode == FieldType.Modes.Url)
            {
                Model.HyperlinkCommand.Execute(field.value);
                return;
            }

            System.Threading.Tasks.Task.Factory.StartNew(()=>
            {
                Thread.Sleep(200);
                Model.InsertTextCommand.Execute(field);
            });
        }

        /// <summary>
        /// The entry pane is hidden by zero opacity and zero height rather than by Visibility; a
        /// height of NaN restores automatic sizing.
        /// </summary>
        void ToggleEntrySearchView(Visibility visibility)
        {
            if (visibility == Visibility.Visible)
            {
                EntryContainer.Opacity = 1;
                EntryContainer.Height = Double.NaN;
            }
            else
            {
                EntryContainer.Opacity = 0;
                EntryContainer.Height = 0;
            }
            SearchField.Focus();
        }

        void ToggleControlVisibility(DependencyObject root, Visibility visibility, Func<UIElement, bool> check)
        {
            foreach (var uiElement in FindVisualChildren<UIElement>(root))
            {
                if (uiElement != null && check(uiElement))
                {
                    uiElement.Visibility = visibility;
                }
            }
        }
        
        /// <summary>
        /// Depth-first, pre-order walk. A matching node is yielded and its children are still
        /// searched, so nested matches are returned too.
        /// </summary>
        IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root != null)
            {
                for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
                {
                    var child = VisualTreeHelper.GetChild(root, index);
                    if (child is T variable)
                    {
                        yield return variable;
                    }

                    foreach (var childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
        
        /// <summary>
        /// HasFlag allows other modifiers alongside Control, so Ctrl+Shift+R also matches.
        /// </summary>
        bool IsSecretAgentActionKeyBinding(Key key)
        {
            return key == Key.R && Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        }

        /// <summary>
        /// The mask test behaves like HasFlag: Control must be down, and other modifiers are
        /// allowed.
        /// </summary>
        bool IsCopyKeyBinding(Key key)
        {
            return key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        }

        void SearchField_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchField == null) return;

            // The clear button of the ModernWpf text box is shown only while there is text to
            // clear.
            bool value = (SearchField != null && SearchField.Text.Length > 0) ? true : false;
            SearchField.SetValue(ModernWpf.Controls.Primitives.TextBoxHelper.IsDeleteButtonVisibleProperty, value);
        }

        void OmniWindow_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The flag is set before DragMove, so the LocationChanged raised by the drag marks the
            // window as moved.
            isDragging = true;
            this.DragMove();
        }

        void OmniWindow_OnLocationChanged(object sender, EventArgs e)
        {
            // The flag is consumed here, so later programmatic moves, such as centering, do not
            // count as user moves.
            if (!isDragging) return;
            isDragging = false;

            logger.Debug("setting secretAgentWindowMoved = true");
            this.secretAgentWindowMoved = true;
        }

        /// <summary>
        /// The explicit IWindow members forward to the Window's own properties and Closing event.
        /// </summary>
        WindowState IWindow.WindowState
        {
            get => WindowState;
            set => WindowState = value;
        }

        Visibility IWindow.Visibility
        {
            get => this.Visibility;
            set => this.Visibility = value;
        }

        event System.ComponentModel.CancelEventHandler IWindow.Closing
        {
            add { Closing += value; }
            remove { Closing -= value; }
        }
    }
}
