// Stands in for System.Windows.Controls.AutoCompleteBox, AutoCompleteFilterMode and AutoCompleteFilterPredicate
// (WPF Toolkit, System.Windows.Controls.Input.Toolkit): a TextBox whose typed text filters ItemsSource into a
// drop-down list; a suggestion is taken with Enter or a click. Template parts as in the toolkit: "Text" (TextBox),
// "Popup" (Popup holding Grid > Border > Border > "Selector") and "Selector" (ListBox).
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public delegate bool AutoCompleteFilterPredicate<T>(string search, T item);

    /// <summary>
    /// The stub defines only four modes; the toolkit also has Contains, Equals and ordinal
    /// variants.
    /// </summary>
    public enum AutoCompleteFilterMode
    {
        None,
        StartsWith,
        StartsWithCaseSensitive,
        Custom
    }

    [TemplatePart(Name = "Text", Type = typeof(TextBox))]
    [TemplatePart(Name = "Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "Selector", Type = typeof(ListBox))]
    public class AutoCompleteBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(AutoCompleteBox), new PropertyMetadata(string.Empty, OnTextChanged));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(AutoCompleteBox));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(AutoCompleteBox), new PropertyMetadata(null, OnSelectedItemChanged));

        public static readonly DependencyProperty ValueMemberPathProperty = DependencyProperty.Register(
            nameof(ValueMemberPath), typeof(string), typeof(AutoCompleteBox));

        public static readonly DependencyProperty MinimumPrefixLengthProperty = DependencyProperty.Register(
            nameof(MinimumPrefixLength), typeof(int), typeof(AutoCompleteBox), new PropertyMetadata(1));

        public static readonly DependencyProperty IsTextCompletionEnabledProperty = DependencyProperty.Register(
            nameof(IsTextCompletionEnabled), typeof(bool), typeof(AutoCompleteBox));

        public static readonly DependencyProperty FilterModeProperty = DependencyProperty.Register(
            nameof(FilterMode), typeof(AutoCompleteFilterMode), typeof(AutoCompleteBox), new PropertyMetadata(AutoCompleteFilterMode.StartsWith));

        // As in the toolkit, giving an ItemFilter switches the box to Custom filtering.
        public static readonly DependencyProperty ItemFilterProperty = DependencyProperty.Register(
            nameof(ItemFilter), typeof(AutoCompleteFilterPredicate<object>), typeof(AutoCompleteBox),
            new PropertyMetadata(null, (d, e) => ((AutoCompleteBox) d).FilterMode = e.NewValue == null ? AutoCompleteFilterMode.None : AutoCompleteFilterMode.Custom));

        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(AutoCompleteBox));

        public static readonly RoutedEvent DropDownClosedEvent = EventManager.RegisterRoutedEvent(
            nameof(DropDownClosed), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<bool>), typeof(AutoCompleteBox));

        private TextBox textBox;
        private Popup popup;
        private ListBox selector;
        private bool updatingText;
        private string searchText = string.Empty;

        static AutoCompleteBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AutoCompleteBox), new FrameworkPropertyMetadata(typeof(AutoCompleteBox)));
        }

        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable) GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// Property of an item that gives its text; without it the item's ToString() is used.
        /// </summary>
        public string ValueMemberPath
        {
            get => (string) GetValue(ValueMemberPathProperty);
            set => SetValue(ValueMemberPathProperty, value);
        }

        public int MinimumPrefixLength
        {
            get => (int) GetValue(MinimumPrefixLengthProperty);
            set => SetValue(MinimumPrefixLengthProperty, value);
        }

        /// <summary>
        /// When set, typing is completed inline with the first suggestion, the added part selected.
        /// </summary>
        public bool IsTextCompletionEnabled
        {
            get => (bool) GetValue(IsTextCompletionEnabledProperty);
            set => SetValue(IsTextCompletionEnabledProperty, value);
        }

        public AutoCompleteFilterMode FilterMode
        {
            get => (AutoCompleteFilterMode) GetValue(FilterModeProperty);
            set => SetValue(FilterModeProperty, value);
        }

        public AutoCompleteFilterPredicate<object> ItemFilter
        {
            get => (AutoCompleteFilterPredicate<object>) GetValue(ItemFilterProperty);
            set => SetValue(ItemFilterProperty, value);
        }

        public event SelectionChangedEventHandler SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }

        public event RoutedPropertyChangedEventHandler<bool> DropDownClosed
        {
            add => AddHandler(DropDownClosedEvent, value);
            remove => RemoveHandler(DropDownClosedEvent, value);
        }

        public override void OnApplyTemplate()
        {
            if (textBox != null)
            {
                textBox.TextChanged -= OnTextBoxTextChanged;
                textBox.PreviewKeyDown -= OnTextBoxPreviewKeyDown;
            }
            if (selector != null)
            {
                selector.SelectionChanged -= OnSelectorSelectionChanged;
                selector.PreviewMouseLeftButtonUp -= OnSelectorMouseUp;
            }
            base.OnApplyTemplate();
            textBox = GetTemplateChild("Text") as TextBox;
            popup = GetTemplateChild("Popup") as Popup;
            selector = GetTemplateChild("Selector") as ListBox;
            if (textBox != null)
            {
                SetTextBoxText(Text);
                textBox.TextChanged += OnTextBoxTextChanged;
                textBox.PreviewKeyDown += OnTextBoxPreviewKeyDown;
            }
            if (selector != null)
            {
                selector.SelectionChanged += OnSelectorSelectionChanged;
                selector.PreviewMouseLeftButtonUp += OnSelectorMouseUp;
            }
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if (!(bool) e.NewValue)
            {
                CloseDropDown();
            }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (AutoCompleteBox) d;
            if (!box.updatingText)
            {
                box.SetTextBoxText((string) e.NewValue);
            }
        }

        /// <summary>
        /// Here a change only raises SelectionChanged; the toolkit also sets Text to the new item's
        /// text.
        /// </summary>
        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var removed = e.OldValue == null ? new object[0] : new[] { e.OldValue };
            var added = e.NewValue == null ? new object[0] : new[] { e.NewValue };
            ((AutoCompleteBox) d).RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, removed, added));
        }

        // Text set from code is shown as is, without opening the suggestions.
        private void SetTextBoxText(string value)
        {
            searchText = value ?? string.Empty;
            if (textBox != null && textBox.Text != searchText)
            {
                updatingText = true;
                textBox.Text = searchText;
                textBox.CaretIndex = searchText.Length;
                updatingText = false;
            }
        }

        private void OnTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (updatingText)
            {
                return;
            }
            bool typedMore = textBox.Text.Length > searchText.Length && textBox.CaretIndex == textBox.Text.Length;
            searchText = textBox.Text;
            updatingText = true;
            Text = searchText;
            updatingText = false;

            var matches = searchText.Length >= MinimumPrefixLength && MinimumPrefixLength >= 0 && ItemsSource != null
                ? ItemsSource.Cast<object>().Where(Matches).ToList()
                : null;
            if (matches == null || matches.Count == 0)
            {
                CloseDropDown();
                return;
            }
            if (IsTextCompletionEnabled && typedMore)
            {
                CompleteText(matches);
            }
            if (selector != null)
            {
                selector.ItemsSource = matches;
                selector.SelectedItem = null;
            }
            if (popup != null && !popup.IsOpen)
            {
                popup.IsOpen = true;
            }
        }

        private void CompleteText(System.Collections.Generic.List<object> matches)
        {
            string completion = matches.Select(ItemText).FirstOrDefault(t => t != null && t.StartsWith(searchText, true, CultureInfo.CurrentCulture));
            if (completion == null || completion.Length == searchText.Length)
            {
                return;
            }
            int typedLength = searchText.Length;
            updatingText = true;
            textBox.Text = searchText + completion.Substring(typedLength);
            textBox.Select(typedLength, completion.Length - typedLength);
            Text = textBox.Text;
            updatingText = false;
        }

        private bool Matches(object item)
        {
            switch (FilterMode)
            {
                case AutoCompleteFilterMode.Custom:
                    return ItemFilter == null || ItemFilter(searchText, item);
                case AutoCompleteFilterMode.StartsWith:
                    return ItemText(item)?.StartsWith(searchText, true, CultureInfo.CurrentCulture) == true;
                case AutoCompleteFilterMode.StartsWithCaseSensitive:
                    return ItemText(item)?.StartsWith(searchText, StringComparison.CurrentCulture) == true;
                default:
                    return true;
            }
        }

        private string ItemText(object item)
        {
            if (item == null || string.IsNullOrEmpty(ValueMemberPath))
            {
                return item?.ToString();
            }
            // The stub reads one property by reflection, so a dotted path gives null. The toolkit
            // evaluates ValueMemberPath as a binding path, so nested paths work there.
            return item.GetType().GetProperty(ValueMemberPath)?.GetValue(item)?.ToString();
        }

        private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (popup == null || !popup.IsOpen || selector == null)
            {
                return;
            }
            switch (e.Key)
            {
                case Key.Down:
                    selector.SelectedIndex = Math.Min(selector.SelectedIndex + 1, selector.Items.Count - 1);
                    break;
                case Key.Up:
                    selector.SelectedIndex = Math.Max(selector.SelectedIndex - 1, -1);
                    break;
                case Key.Enter:
                    if (selector.SelectedItem != null)
                    {
                        Commit(selector.SelectedItem);
                    }
                    else
                    {
                        CloseDropDown();
                    }
                    break;
                case Key.Escape:
                    CloseDropDown();
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        private void OnSelectorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The list's own event must not reach handlers of the box's SelectionChanged.
            e.Handled = true;
            if (selector.SelectedItem != null)
            {
                selector.ScrollIntoView(selector.SelectedItem);
                SelectedItem = selector.SelectedItem;
            }
        }

        private void OnSelectorMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (selector.ContainerFromElement((DependencyObject) e.OriginalSource) is ListBoxItem item)
            {
                Commit(selector.ItemContainerGenerator.ItemFromContainer(item));
            }
        }

        private void Commit(object item)
        {
            SelectedItem = item;
            Text = ItemText(item) ?? string.Empty;
            CloseDropDown();
            textBox?.Focus();
        }

        private void CloseDropDown()
        {
            if (popup != null && popup.IsOpen)
            {
                popup.IsOpen = false;
                RaiseEvent(new RoutedPropertyChangedEventArgs<bool>(true, false, DropDownClosedEvent));
            }
        }
    }
}
