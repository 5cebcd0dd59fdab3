/*
 * Contract that may build a Thumbnail from a file and its bytes.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public interface IThumbnailService
    {
        Maybe<Thumbnail> CreateThumbnail(IFileInfo file, byte[] fileData);
    }
}
