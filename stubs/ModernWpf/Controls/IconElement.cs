// Stands in for ModernWpf.Controls.IconElement, PathIcon, SymbolIcon and Symbol (ModernWpfUI package).
// An icon given as text in XAML (Icon="Copy") is a SymbolIcon drawn from the Segoe MDL2 Assets font.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ModernWpf.Controls
{
    [TypeConverter(typeof(IconElementConverter))]
    public abstract class IconElement : Decorator
    {
        protected IconElement()
        {
            Width = 16;
            Height = 16;
        }
    }

    public class PathIcon : IconElement
    {
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
            nameof(Data), typeof(Geometry), typeof(PathIcon), new PropertyMetadata(null, OnDataChanged));

        public PathIcon()
        {
            var path = new Path { Stretch = Stretch.Uniform };
            // Painted in the text colour of the element holding the icon.
            path.SetBinding(Shape.FillProperty, new Binding { Path = new PropertyPath(TextElement.ForegroundProperty), RelativeSource = RelativeSource.Self });
            Child = path;
        }

        public Geometry Data
        {
            get => (Geometry) GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Path) ((PathIcon) d).Child).Data = (Geometry) e.NewValue;
        }
    }

    /// <summary>
    /// Glyphs of the Segoe MDL2 Assets font; only the ones the app names.
    /// </summary>
    public enum Symbol
    {
        Delete = 0xE107,
        Copy = 0xE16F
    }

    public class SymbolIcon : IconElement
    {
        public SymbolIcon(Symbol symbol)
        {
            Child = new TextBlock
            {
                Text = char.ConvertFromUtf32((int) symbol),
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
    }

    /// <summary>
    /// Turns a symbol name written in XAML into a SymbolIcon.
    /// </summary>
    public class IconElementConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string name
                ? new SymbolIcon((Symbol) Enum.Parse(typeof(Symbol), name, true))
                : base.ConvertFrom(context, culture, value);
        }
    }
}
