/*
 * Turns stored field-type mode strings into display names for WPF bindings by looking each one up
 * in a fixed table. Any other mode passes through, and conversion works in one direction only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip.Converters
{
    /// <summary>
    /// Shows a field type's stored mode ("password", "totp", ...) as its localized display name.
    /// A mode with no display name is shown as stored.
    /// </summary>
    [ValueConversion(typeof(string), typeof(string))]
    public class ModeNameConverter : IValueConverter
    {
        /// <summary>
        /// Built with the default case-sensitive comparer, so a mode differing only in letter case
        /// falls through unchanged. Two equal mode constants would throw while the type
        /// initializes.
        /// </summary>
        private static readonly Dictionary<string, string> DisplayNames = new Dictionary<string, string>
        {
            { FieldType.Modes.Password, FieldType.Modes.DisplayName.Password },
            { FieldType.Modes.Pin, FieldType.Modes.DisplayName.Pin },
            { FieldType.Modes.Field, FieldType.Modes.DisplayName.Field },
            { FieldType.Modes.Note, FieldType.Modes.DisplayName.Note },
            { FieldType.Modes.Url, FieldType.Modes.DisplayName.Url },
            { FieldType.Modes.Number, FieldType.Modes.DisplayName.Number },
            { FieldType.Modes.Email, FieldType.Modes.DisplayName.Email },
            { FieldType.Modes.Phone, FieldType.Modes.DisplayName.Phone },
            { FieldType.Modes.Totp, FieldType.Modes.DisplayName.Totp },
            { FieldType.Modes.Date, FieldType.Modes.DisplayName.Date },
            { FieldType.Modes.Action, FieldType.Modes.DisplayName.Action }
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string value becomes the empty string, because TryGetValue rejects a
            // null key. That empty string is then returned.
            var mode = value as string ?? string.Empty;
            return DisplayNames.TryGetValue(mode, out var name) ? name : mode;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding this converter two-way fails as soon as the target pushes a value back.
            throw new NotSupportedException();
        }
    }
}
