/*
 * Resolves a file name to a MIME type through the HeyRed.Mime MimeTypesMap lookup.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public class MimeTypeService : IMimeTypeService
    { 
        public MimeTypeService()
        { }

        public string GetMimeType(string filename)
        {
            return HeyRed.Mime.MimeTypesMap.GetMimeType(filename);
        }
    }
}
