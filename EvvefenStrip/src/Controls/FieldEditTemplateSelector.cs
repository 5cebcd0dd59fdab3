/*
 * Chooses the editing template for a Field. A field whose type mode matches the Note mode,
 * compared culture-sensitively, gets NotesTemplate, and any other typed field gets
 * DefaultTemplate. A field without a field type, an item that is not a Field, or a container that
 * is not a FrameworkElement gets null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip.Controls
{
    public class FieldEditTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DefaultTemplate
        {
            get;
            set;
        }

        public DataTemplate NotesTemplate
        {
            get;
            set;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (container is FrameworkElement && item != null && item is Field)
            {
                var field = item as Field;
                if (field.FieldType == null)
                    return null;

                // This check is culture-sensitive, unlike the ordinal mode checks in the display
                // selector.
                if (string.Compare(field.FieldType.mode, FieldType.Modes.Note, StringComparison.CurrentCulture) == 0)
                    return NotesTemplate;

                return DefaultTemplate;
            }
            return null;
        }
    }
}
