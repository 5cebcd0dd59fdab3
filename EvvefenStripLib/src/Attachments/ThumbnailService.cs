using System;
using System.IO;
using NLog;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    /// <summary>
    /// Service for generating file thumbnails using known file type information.
    /// </summary>
    public class ThumbnailService : IThumbnailService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IKnownFileTypeService knownFileTypeService;

        /// <summary>
        /// Initializes a new instance of the ThumbnailService class.
        /// </summary>
        /// <param name="knownFileTypeService">Service used to determine file type information</param>
        public ThumbnailService(IKnownFileTypeService knownFileTypeService)
        {
            this.knownFileTypeService = knownFileTypeService;
        }

        /// <summary>
        /// Creates a thumbnail for the specified file.
        /// Uses the file type information to determine if thumbnail generation is supported.
        /// </summary>
        /// <param name="file">The file to create a thumbnail for</param>
        /// <param name="fileData">The raw file data</param>
        /// <returns>A Maybe containing the thumbnail data if successful, Nothing if not</returns>
        public Maybe<Thumbnail> CreateThumbnail(IFileInfo file, byte[] fileData)
        {
            var thumbnail = new Thumbnail();
            // The result stays Nothing unless a generator returns data.
            var thumbnailResult = Maybe<Thumbnail>.Nothing();
            try
            {
                // Get file type information
                var fileTypeInfo = knownFileTypeService.GetFileTypeInfo(file);
                
                // Check if this file type can generate thumbnails
                if (fileTypeInfo.CanGenerateThumbnail)
                {
                    var thumbnailGenerator = fileTypeInfo.ThumbnailGenerator.Value;
                    using var thumbMemoryStream = new MemoryStream(fileData);
                    // The stream overload is used, so the file argument only selects the type; the
                    // file on disk is not read here.
                    var thumbData = thumbnailGenerator.GenerateThumbnail(thumbMemoryStream);
                    // Generators signal failure with null instead of throwing, and null maps to
                    // Nothing.
                    if (thumbData != null)
                    {
                        thumbnail.data = thumbData;
                        thumbnailResult = Maybe<Thumbnail>.Just(thumbnail);
                    }
                }
            }
            catch(Exception e)
            {
                logger.Error(e, "Failed to generate thumbnail image");
                return Maybe<Thumbnail>.Nothing();
            }

            return thumbnailResult;
        }
    }
}
