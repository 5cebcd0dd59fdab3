// Stands in for ModernWpf.Controls.MenuFlyout (ModernWpfUI package): a menu of MenuItems shown in a WPF ContextMenu.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using ModernWpf.Controls.Primitives;

namespace ModernWpf.Controls
{
    [ContentProperty(nameof(Items))]
    public class MenuFlyout : FlyoutBase
    {
        private readonly ContextMenu menu = new ContextMenu { Placement = PlacementMode.Bottom };

        public ItemCollection Items => menu.Items;

        protected override void Open(FrameworkElement placementTarget)
        {
            menu.PlacementTarget = placementTarget;
            menu.DataContext = placementTarget.DataContext;
            menu.IsOpen = true;
        }
    }
}
