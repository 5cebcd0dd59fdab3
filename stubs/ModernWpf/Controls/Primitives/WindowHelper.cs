// Stands in for ModernWpf.Controls.Primitives.WindowHelper (ModernWpfUI package): UseModernWindowStyle on a window
// makes the ModernWpf resources (AccentButtonStyle, Themes/Resources.xaml) available to everything inside it.
using System;
using System.Linq;
using System.Windows;

namespace ModernWpf.Controls.Primitives
{
    public static class WindowHelper
    {
        private static readonly Uri ResourcesUri = new Uri("pack://application:,,,/ModernWpf;component/Themes/Resources.xaml");

        public static readonly DependencyProperty UseModernWindowStyleProperty = DependencyProperty.RegisterAttached(
            "UseModernWindowStyle", typeof(bool), typeof(WindowHelper), new PropertyMetadata(false, OnUseModernWindowStyleChanged));

        public static void SetUseModernWindowStyle(Window window, bool value)
        {
            window.SetValue(UseModernWindowStyleProperty, value);
        }

        // Set from XAML on the window element itself, so the resources are merged before its
        // content is read and {StaticResource AccentButtonStyle} below it finds them.
        private static void OnUseModernWindowStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Window window)
            {
                var merged = window.Resources.MergedDictionaries;
                ResourceDictionary existing = merged.FirstOrDefault(r => r.Source == ResourcesUri);
                if ((bool) e.NewValue && existing == null)
                {
                    merged.Add(new ResourceDictionary { Source = ResourcesUri });
                }
                else if (!(bool) e.NewValue && existing != null)
                {
                    merged.Remove(existing);
                }
            }
        }
    }
}
