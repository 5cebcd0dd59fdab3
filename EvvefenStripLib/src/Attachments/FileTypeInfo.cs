using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    /// <summary>
    /// Represents a file type with its extension, MIME type, support status, and thumbnail generation capability.
    /// </summary>
    public class FileTypeInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileTypeInfo"/> class.
        /// </summary>
        /// <param name="fileExtension">The file extension without the leading dot.</param>
        /// <param name="mimeType">The MIME type associated with the file.</param>
        /// <param name="isSupported">Whether the file type is supported for import.</param>
        /// <param name="thumbnailGenerator">Optional thumbnail generator for the file type.</param>
        public FileTypeInfo(string fileExtension, string mimeType, bool isSupported, 
            Maybe<IThumbnailGenerator> thumbnailGenerator)
        {
            // Nothing is validated or normalised here; extension and MIME type are kept exactly as
            // passed.
            FileExtension = fileExtension;
            MimeType = mimeType;
            IsSupported = isSupported;
            // The generator may also be null. CanGenerateThumbnail checks for both null and
            // Nothing, so either one means no thumbnail.
            ThumbnailGenerator = thumbnailGenerator;
        }

        /// <summary>
        /// Gets the file extension without the leading dot.
        /// </summary>
        public string FileExtension { get; }
        
        /// <summary>
        /// Gets the MIME type associated with the file.
        /// </summary>
        public string MimeType { get; }
        
        /// <summary>
        /// Gets whether the file type is supported for import.
        /// </summary>
        public bool IsSupported { get; }
        
        /// <summary>
        /// Gets whether the file type can generate thumbnails.
        /// </summary>
        public bool CanGenerateThumbnail => ThumbnailGenerator != null && !ThumbnailGenerator.IsNothing();
        
        /// <summary>
        /// Gets the thumbnail generator for this file type.
        /// </summary>
        public Maybe<IThumbnailGenerator> ThumbnailGenerator { get; }
    }
}
