/*
 * Picks how a Field is displayed: Totp mode maps to TotpTemplate, Url mode to WebsiteTemplate, and
 * every other case falls back to DefaultTemplate. That includes a missing field type, an item that
 * is not a Field, a container that is not a FrameworkElement, and a thrown exception. Mode
 * matching is ordinal, so the text must match exactly, including case.
 */
using System.Windows;
using System.Windows.Controls;
using NLog;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip.Controls
{
    public class FieldEntryDisplayTemplateSelector : DataTemplateSelector
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public DataTemplate DefaultTemplate
        {
            get;
            set;
        }

        public DataTemplate TotpTemplate
        {
            get;
            set;
        }

        public DataTemplate WebsiteTemplate
        {
            get;
            set;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            try
            {
                if (container is FrameworkElement)
                {
                    var field = item as Field;
                    if (field != null)
                    {
                        if (field.FieldType != null)
                        {
                            var fieldType = field.FieldType;
                            // Both checks are exact comparisons against the same mode string, so
                            // at most one of them can succeed.
                            if (string.CompareOrdinal(fieldType.mode, FieldType.Modes.Totp) == 0)
                                return TotpTemplate;

                            if (string.CompareOrdinal(fieldType.mode, FieldType.Modes.Url) == 0)
                                return WebsiteTemplate;

                            return DefaultTemplate;
                        }

                        return DefaultTemplate;
                    }
                }
            }
            catch ( System.Exception e )
            {
                // The failure is logged at Info level and swallowed, so the caller still receives
                // DefaultTemplate rather than an exception.
                logger.Info(e, "Exception occurred attempting to determine the field entry display template");
            }

            return DefaultTemplate;
        }
    }
}
