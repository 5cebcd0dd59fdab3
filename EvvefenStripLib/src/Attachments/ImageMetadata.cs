/*
 * Reads the EXIF orientation tag from an image stream and maps it to the WPF Rotation needed to
 * show the image upright. Any failure gives Rotate0.
 */
using System;
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Evvefen.StripLib.Core;
using System.Windows.Media.Imaging;

namespace Evvefen.StripLib.Attachments
{
    public class ImageMetadata
    {
        public static System.Windows.Media.Imaging.Rotation GetImageRotation(Stream stream)
        {
            try
            {
                var directories = ImageMetadataReader.ReadMetadata(stream);
                var directory = directories.OfType<ExifIfd0Directory>().FirstOrDefault();

                // Only the first IFD0 directory is consulted. A missing directory or missing tag
                // gives Rotate0.
                if (directory?.GetInt16(ExifDirectoryBase.TagOrientation) is short orientation)
                {
                    // EXIF values 6, 3 and 8 mean rotate 90° clockwise, 180° and 270° clockwise.
                    // The value 1 and the mirrored values 2, 4, 5 and 7 all give Rotate0.
                    switch(orientation)
                    {
                        case 6:
                            return Rotation.Rotate90;
                        case 3:
                            return Rotation.Rotate180;
                        case 8:
                            return Rotation.Rotate270;
                        default:
                            return Rotation.Rotate0;
                    }
                }

                return Rotation.Rotate0;
            }
            catch (Exception)
            {
                // Unreadable or unrecognised image data is treated as needing no rotation.
                return Rotation.Rotate0;
            }
        }
    }
}
