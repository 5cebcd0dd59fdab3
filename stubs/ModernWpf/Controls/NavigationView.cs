// Stands in for ModernWpf.Controls.NavigationView and its items, enums and event args (ModernWpfUI package):
// a menu of NavigationViewItems beside the content (above it with PaneDisplayMode Top); clicking an item selects it and raises ItemInvoked.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace ModernWpf.Controls
{
    /// <summary>
    /// Has only Auto and Top; the real enum also has Left, LeftCompact and LeftMinimal.
    /// </summary>
    public enum NavigationViewPaneDisplayMode
    {
        Auto,
        Top
    }

    /// <summary>
    /// Has no Visible member, unlike the real enum, which has Collapsed, Visible and Auto.
    /// </summary>
    public enum NavigationViewBackButtonVisible
    {
        Collapsed,
        Auto
    }

    [TemplatePart(Name = "PART_MenuItems", Type = typeof(ListBox))]
    public class NavigationView : ContentControl
    {
        public static readonly DependencyProperty PaneDisplayModeProperty = DependencyProperty.Register(
            nameof(PaneDisplayMode), typeof(NavigationViewPaneDisplayMode), typeof(NavigationView),
            new PropertyMetadata(NavigationViewPaneDisplayMode.Auto));

        // This stand-in draws no back button: the app always collapses it, so the value is only kept.
        public static readonly DependencyProperty IsBackButtonVisibleProperty = DependencyProperty.Register(
            nameof(IsBackButtonVisible), typeof(NavigationViewBackButtonVisible), typeof(NavigationView),
            new PropertyMetadata(NavigationViewBackButtonVisible.Auto));

        public static readonly DependencyProperty IsSettingsVisibleProperty = DependencyProperty.Register(
            nameof(IsSettingsVisible), typeof(bool), typeof(NavigationView), new PropertyMetadata(true));

        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(NavigationView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static NavigationView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(typeof(NavigationView)));
        }

        public NavigationView()
        {
            AddHandler(NavigationViewItem.InvokedEvent, new RoutedEventHandler(OnItemInvoked));
        }

        public NavigationViewPaneDisplayMode PaneDisplayMode
        {
            get => (NavigationViewPaneDisplayMode) GetValue(PaneDisplayModeProperty);
            set => SetValue(PaneDisplayModeProperty, value);
        }

        public NavigationViewBackButtonVisible IsBackButtonVisible
        {
            get => (NavigationViewBackButtonVisible) GetValue(IsBackButtonVisibleProperty);
            set => SetValue(IsBackButtonVisibleProperty, value);
        }

        public bool IsSettingsVisible
        {
            get => (bool) GetValue(IsSettingsVisibleProperty);
            set => SetValue(IsSettingsVisibleProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// There is no MenuItemsSource here, so items must be added to MenuItems; the real control
        /// also accepts a bound items source.
        /// </summary>
        public ObservableCollection<object> MenuItems { get; } = new ObservableCollection<object>();

        public event TypedEventHandler<NavigationView, NavigationViewItemInvokedEventArgs> ItemInvoked;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_MenuItems") is ListBox menu)
            {
                // Items first: a selection bound before them would be dropped as unknown.
                menu.ItemsSource = MenuItems;
                menu.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(SelectedItem)) { Source = this, Mode = BindingMode.TwoWay });
            }
        }

        private void OnItemInvoked(object sender, RoutedEventArgs e)
        {
            // Handled here so an outer NavigationView does not report the same click.
            e.Handled = true;
            var item = (NavigationViewItem) e.OriginalSource;
            if (MenuItems.Contains(item))
            {
                SelectedItem = item;
            }
            ItemInvoked?.Invoke(this, new NavigationViewItemInvokedEventArgs(item));
        }
    }

    public class NavigationViewItem : ListBoxItem
    {
        internal static readonly RoutedEvent InvokedEvent = EventManager.RegisterRoutedEvent(
            "Invoked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NavigationViewItem));

        static NavigationViewItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(typeof(NavigationViewItem)));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            RaiseEvent(new RoutedEventArgs(InvokedEvent, this));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                RaiseEvent(new RoutedEventArgs(InvokedEvent, this));
            }
        }
    }

    /// <summary>
    /// Carries only the container; the real event args also give InvokedItem and IsSettingsInvoked.
    /// </summary>
    public class NavigationViewItemInvokedEventArgs : System.EventArgs
    {
        public NavigationViewItemInvokedEventArgs(NavigationViewItem invokedItemContainer)
        {
            InvokedItemContainer = invokedItemContainer;
        }

        public NavigationViewItem InvokedItemContainer { get; }
    }
}
