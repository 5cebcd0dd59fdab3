// Stands in for ModernWpf.Controls.CommandBar, AppBarButton and AppBarElementContainer (ModernWpfUI package):
// a bar with free content on the left and its primary commands on the right.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ModernWpf.Controls
{
    /// <summary>
    /// Has only Bottom and Right; ModernWpf's enum also has Collapsed, which hides the labels.
    /// </summary>
    public enum CommandBarDefaultLabelPosition
    {
        Bottom,
        Right
    }

    /// <summary>
    /// Only primary commands are kept here: there is no SecondaryCommands collection or overflow
    /// button, both of which the real CommandBar has.
    /// </summary>
    [ContentProperty(nameof(PrimaryCommands))]
    [TemplatePart(Name = "PART_PrimaryCommands", Type = typeof(ItemsControl))]
    public class CommandBar : ContentControl
    {
        // Inherited, so every AppBarButton in the bar learns where to put its label.
        public static readonly DependencyProperty DefaultLabelPositionProperty = DependencyProperty.RegisterAttached(
            nameof(DefaultLabelPosition), typeof(CommandBarDefaultLabelPosition), typeof(CommandBar),
            new FrameworkPropertyMetadata(CommandBarDefaultLabelPosition.Bottom, FrameworkPropertyMetadataOptions.Inherits));

        static CommandBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CommandBar), new FrameworkPropertyMetadata(typeof(CommandBar)));
        }

        public CommandBarDefaultLabelPosition DefaultLabelPosition
        {
            get => (CommandBarDefaultLabelPosition) GetValue(DefaultLabelPositionProperty);
            set => SetValue(DefaultLabelPositionProperty, value);
        }

        public ObservableCollection<UIElement> PrimaryCommands { get; } = new ObservableCollection<UIElement>();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_PrimaryCommands") is ItemsControl commands)
            {
                commands.ItemsSource = PrimaryCommands;
            }
        }
    }

    public class AppBarButton : Button
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(IconElement), typeof(AppBarButton), new PropertyMetadata(null, OnLayoutChanged));

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            nameof(Label), typeof(string), typeof(AppBarButton), new PropertyMetadata(null, OnLayoutChanged));

        public static readonly DependencyProperty DefaultLabelPositionProperty = CommandBar.DefaultLabelPositionProperty.AddOwner(
            typeof(AppBarButton), new FrameworkPropertyMetadata(CommandBarDefaultLabelPosition.Bottom,
                FrameworkPropertyMetadataOptions.Inherits, OnLayoutChanged));

        static AppBarButton()
        {
            // The flat look WPF gives buttons on a ToolBar.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AppBarButton), new FrameworkPropertyMetadata(ToolBar.ButtonStyleKey));
        }

        public IconElement Icon
        {
            get => (IconElement) GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string Label
        {
            get => (string) GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var button = (AppBarButton) d;
            if (e.OldValue is IconElement oldIcon)
            {
                (oldIcon.Parent as Panel)?.Children.Remove(oldIcon);
            }
            (button.Icon?.Parent as Panel)?.Children.Remove(button.Icon);

            bool right = (CommandBarDefaultLabelPosition) button.GetValue(DefaultLabelPositionProperty) == CommandBarDefaultLabelPosition.Right;
            var panel = new StackPanel { Orientation = right ? Orientation.Horizontal : Orientation.Vertical };
            if (button.Icon != null)
            {
                button.Icon.HorizontalAlignment = HorizontalAlignment.Center;
                panel.Children.Add(button.Icon);
            }
            if (!string.IsNullOrEmpty(button.Label))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = button.Label,
                    Margin = button.Icon == null ? new Thickness(0) : right ? new Thickness(8, 0, 0, 0) : new Thickness(0, 4, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            // Icon and label are built into Content, so any Content set on the button is replaced
            // whenever Icon, Label or the label position changes; the real AppBarButton shows them
            // through its template and leaves Content alone.
            button.Content = panel;
        }
    }

    /// <summary>
    /// Hosts any element among a CommandBar's commands.
    /// </summary>
    public class AppBarElementContainer : ContentControl
    {
    }
}
