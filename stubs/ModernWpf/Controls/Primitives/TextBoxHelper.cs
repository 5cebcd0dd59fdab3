// Stands in for ModernWpf.Controls.Primitives.TextBoxHelper (ModernWpfUI package): the IsDeleteButtonVisible
// attached property, which shows a small button at the right edge of a TextBox that clears its text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ModernWpf.Controls.Primitives
{
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty IsDeleteButtonVisibleProperty = DependencyProperty.RegisterAttached(
            "IsDeleteButtonVisible", typeof(bool), typeof(TextBoxHelper), new PropertyMetadata(false, OnIsDeleteButtonVisibleChanged));

        public static bool GetIsDeleteButtonVisible(TextBox textBox)
        {
            return (bool) textBox.GetValue(IsDeleteButtonVisibleProperty);
        }

        public static void SetIsDeleteButtonVisible(TextBox textBox, bool value)
        {
            textBox.SetValue(IsDeleteButtonVisibleProperty, value);
        }

        private static void OnIsDeleteButtonVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBox textBox)
            {
                textBox.Loaded -= OnLoaded;
                textBox.Loaded += OnLoaded;
                UpdateDeleteButton(textBox);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateDeleteButton((TextBox) sender);
        }

        // The adorner layer only exists once the box is in a window, so this also runs on Loaded.
        private static void UpdateDeleteButton(TextBox textBox)
        {
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(textBox);
            if (layer == null)
            {
                return;
            }
            Adorner[] adorners = layer.GetAdorners(textBox) ?? new Adorner[0];
            Adorner existing = System.Array.Find(adorners, a => a is DeleteButtonAdorner);
            if (GetIsDeleteButtonVisible(textBox) && existing == null)
            {
                layer.Add(new DeleteButtonAdorner(textBox));
            }
            else if (!GetIsDeleteButtonVisible(textBox) && existing != null)
            {
                layer.Remove(existing);
            }
        }

        /// <summary>
        /// The button shows whenever the property is true, even when the box is empty or unfocused;
        /// ModernWpf's own delete button appears only while the box has focus and text.
        /// </summary>
        private class DeleteButtonAdorner : Adorner
        {
            private readonly Button button;
            private readonly VisualCollection visuals;

            public DeleteButtonAdorner(TextBox textBox) : base(textBox)
            {
                button = new Button
                {
                    Content = "\u2715",
                    Padding = new Thickness(4, 0, 4, 0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Focusable = false
                };
                button.Click += (s, e) =>
                {
                    textBox.Clear();
                    textBox.Focus();
                };
                visuals = new VisualCollection(this) { button };
            }

            protected override int VisualChildrenCount => visuals.Count;

            protected override Visual GetVisualChild(int index) => visuals[index];

            protected override Size MeasureOverride(Size constraint)
            {
                button.Measure(constraint);
                return AdornedElement.RenderSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                double width = button.DesiredSize.Width;
                button.Arrange(new Rect(finalSize.Width - width - 2, 2, width, System.Math.Max(0, finalSize.Height - 4)));
                return finalSize;
            }
        }
    }
}
