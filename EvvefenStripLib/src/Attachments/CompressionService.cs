/*
 * Picks a compressor by file extension. Each compressible type from KnownFileTypeService is
 * mapped, by its FileExtension, to one shared ImageCompressor. Lookups lowercase the extension and
 * strip dots, so registered keys only match in that form. Unsupported files get an Error result
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public class CompressionService : ICompressionService
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IDictionary<string, IFileCompressor> compressors;

        public CompressionService()
        {
            var imageCompressor = new ImageCompressor();
            var knownFileTypeService = KnownFileTypeService.Instance;
            this.compressors = new Dictionary<string, IFileCompressor>();
            foreach(var fileType in knownFileTypeService.GetCompressibleFileTypes())
            {
                // Dictionary.Add throws on a repeated key, so construction fails if two
                // compressible types share an extension.
                compressors.Add(fileType.FileExtension, imageCompressor);
            }
        }

        public bool SupportsCompression(string file)
        {
            var key = GetKey(file);
            return compressors.ContainsKey(key);
        }

        public Either<Error, byte[]> Compress(string file, long compressionSize)
        {
            if(SupportsCompression(file))
            {
                var key = GetKey(file);
                return compressors[key].Compress(file, compressionSize);
            }
            return new Either<Error, byte[]>(new Error("Compression not supported for " + file));
        }

        private string GetKey(string file)
        {
            var key = string.Empty;
            try
            {
                var fileInfo = new FileInfo(file);
                // For example, "Photo.JPG" gives "jpg". A file with no extension gives an empty
                // key.
                return string.IsNullOrEmpty(fileInfo.Extension) ? key : fileInfo.Extension.ToLower().Replace(".", string.Empty);
            }
            catch(Exception ex)
            {
                // An invalid path is logged and yields an empty key, so SupportsCompression
                // reports false instead of throwing.
                logger.Error(ex, "Failed to identify file extension for " + file);
            }
            return key;
        }
    }
}
