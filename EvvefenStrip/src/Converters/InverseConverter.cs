/*
 * WPF value converter that negates a bool for one-way bindings; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace Evvefen.Strip.Converters
{
    [ValueConversion(typeof(bool),typeof(bool))]
    public class InverseConverter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that isn't a boxed bool makes this cast throw.
            return !((bool) value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
