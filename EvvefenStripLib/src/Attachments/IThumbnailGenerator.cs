/*
 * Contract that produces thumbnail bytes from either a file description or an open stream.
 */
using System.IO;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public interface IThumbnailGenerator
    {
        byte[] GenerateThumbnail(IFileInfo file);

        byte[] GenerateThumbnail(Stream stream);
    }
}
