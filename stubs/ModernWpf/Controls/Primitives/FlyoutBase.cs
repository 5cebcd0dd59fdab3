// Stands in for ModernWpf.Controls.Primitives.FlyoutBase (ModernWpfUI package): a flyout shown at the element that owns it,
// plus the AttachedFlyout attached property and ShowAttachedFlyout.
using System;
using System.Windows;

namespace ModernWpf.Controls.Primitives
{
    public abstract class FlyoutBase : DependencyObject
    {
        public static readonly DependencyProperty AttachedFlyoutProperty = DependencyProperty.RegisterAttached(
            "AttachedFlyout", typeof(FlyoutBase), typeof(FlyoutBase));

        /// <summary>
        /// Raised before the flyout opens, so its content can be filled in.
        /// </summary>
        public event EventHandler<object> Opening;

        public static FlyoutBase GetAttachedFlyout(FrameworkElement element)
        {
            return (FlyoutBase) element.GetValue(AttachedFlyoutProperty);
        }

        public static void SetAttachedFlyout(FrameworkElement element, FlyoutBase value)
        {
            element.SetValue(AttachedFlyoutProperty, value);
        }

        public static void ShowAttachedFlyout(FrameworkElement flyoutOwner)
        {
            GetAttachedFlyout(flyoutOwner)?.ShowAt(flyoutOwner);
        }

        internal void ShowAt(FrameworkElement placementTarget)
        {
            Opening?.Invoke(this, EventArgs.Empty);
            Open(placementTarget);
        }

        protected abstract void Open(FrameworkElement placementTarget);
    }
}
