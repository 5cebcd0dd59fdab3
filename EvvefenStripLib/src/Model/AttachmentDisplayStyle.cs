/*
 * Chooses whether attachments appear as thumbnail previews or as details.
 */
namespace Evvefen.StripLib.Model
{
    public enum AttachmentDisplayStyle
    {
        ThumbnailPreview,
        Details
    }
}
