// Stands in for ModernWpf.Controls.DropDownButton, HyperlinkButton and ProgressRing (ModernWpfUI package).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using ModernWpf.Controls.Primitives;

namespace ModernWpf.Controls
{
    /// <summary>
    /// A button showing a chevron that opens its Flyout below itself when clicked.
    /// </summary>
    public class DropDownButton : Button
    {
        public static readonly DependencyProperty FlyoutProperty = DependencyProperty.Register(
            nameof(Flyout), typeof(FlyoutBase), typeof(DropDownButton));

        public DropDownButton()
        {
            var chevron = new Path { Data = Geometry.Parse("M 0,0 L 4,4 L 8,0"), StrokeThickness = 1.5, Margin = new Thickness(2, 4, 2, 4) };
            chevron.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
            Content = chevron;
        }

        public FlyoutBase Flyout
        {
            get => (FlyoutBase) GetValue(FlyoutProperty);
            set => SetValue(FlyoutProperty, value);
        }

        protected override void OnClick()
        {
            base.OnClick();
            Flyout?.ShowAt(this);
        }
    }

    /// <summary>
    /// A button drawn as link text (style in Themes/Generic.xaml).
    /// </summary>
    public class HyperlinkButton : ButtonBase
    {
        static HyperlinkButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HyperlinkButton), new FrameworkPropertyMetadata(typeof(HyperlinkButton)));
        }
    }

    /// <summary>
    /// A spinning ring shown while IsActive is true (template in Themes/Generic.xaml).
    /// </summary>
    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(ProgressRing), new PropertyMetadata(false));

        static ProgressRing()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));
        }

        public bool IsActive
        {
            get => (bool) GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }
    }
}
