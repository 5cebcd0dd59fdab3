using System.Windows;
using System.Windows.Controls;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip.Controls.Attachments
{
    /// <summary>
    /// Picks the attachments view for the application's current attachment display style.
    /// Selection runs again only when the selector is reassigned, which the main window does when
    /// the style changes.
    /// </summary>
    public class AttachmentItemsTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ThumbnailPreviewTemplate { get; set; }

        public DataTemplate DetailsTemplate { get; set; }

        public DataTemplate IconTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (!(Application.Current is App app))
            {
                return null;
            }

            switch (app.AttachmentDisplayStyle)
            {
                case AttachmentDisplayStyle.ThumbnailPreview:
                    return ThumbnailPreviewTemplate;
                case AttachmentDisplayStyle.Details:
                    return DetailsTemplate;
                default:
                    return IconTemplate;
            }
        }
    }
}
