using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Evvefen.Strip.Core;
using ModernWpf.Controls;

namespace Evvefen.Strip.Extensions
{
    /// <summary>
    /// Lookups used by drag and drop, flyouts and style setters (the visual tree searches
    /// themselves are extension methods on VisualTree).
    /// </summary>
    public static class DependencyObjectExtensions
    {
        private static readonly ConditionalWeakTable<MenuFlyout, FrameworkElement> flyoutOwners = new ConditionalWeakTable<MenuFlyout, FrameworkElement>();

        /// <summary>
        /// The item under the mouse during a drag over the list box, or null over empty space.
        /// </summary>
        public static ListBoxItem GetListBoxItemDuringDrag(this ListBox listBox, DragEventArgs e)
        {
            var hit = listBox.InputHitTest(e.GetPosition(listBox)) as DependencyObject;
            return VisualTree.FindParentOfType<ListBoxItem>(hit);
        }

        /// <summary>
        /// A flyout does not know the control it is attached to; the owner is remembered here so
        /// the flyout's Opening handler can reach the control's data. The flyout does not keep
        /// the owner alive.
        /// </summary>
        public static void SetOwner(this MenuFlyout flyout, FrameworkElement owner)
        {
            flyoutOwners.AddOrUpdate(flyout, owner);
        }

        public static FrameworkElement GetOwner(this MenuFlyout flyout)
        {
            return flyoutOwners.TryGetValue(flyout, out var owner) ? owner : null;
        }

        /// <summary>
        /// The value a style setter gives the element: a dynamic resource is looked up from the
        /// element, any other value is returned as set.
        /// </summary>
        public static object GetValue(this Setter setter, DependencyObject element)
        {
            if (setter.Value is DynamicResourceExtension dynamicResource && element is FrameworkElement frameworkElement)
            {
                return frameworkElement.TryFindResource(dynamicResource.ResourceKey);
            }

            return setter.Value;
        }
    }
}
