/*
 * Contract that maps a file name to its MIME type string.
 */
using System;

namespace Evvefen.StripLib.Attachments
{
    public interface IMimeTypeService
    {
        String GetMimeType(String filename);
    }
}
