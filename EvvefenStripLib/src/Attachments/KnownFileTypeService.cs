using System;
using System.Collections.Generic;
using System.Linq;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    /// <summary>
    /// The one registry of attachable file types, keyed by extension without its dot and without
    /// regard to case. It starts with the types in KnownFileTypes.
    /// </summary>
    public class KnownFileTypeService : IKnownFileTypeService
    {
        public static IKnownFileTypeService Instance { get; } = new KnownFileTypeService();

        private readonly List<FileTypeInfo> fileTypes = new List<FileTypeInfo>();

        private KnownFileTypeService()
        {
            Reset();
        }

        /// <summary>
        /// A type whose extension is already registered replaces the earlier one in its place.
        /// </summary>
        public void Register(FileTypeInfo info)
        {
            lock (fileTypes)
            {
                var index = fileTypes.FindIndex(t => SameExtension(t.FileExtension, info.FileExtension));
                if (index >= 0) fileTypes[index] = info;
                else fileTypes.Add(info);
            }
        }

        public bool IsSupported(IFileInfo info)
        {
            return GetFileTypeInfo(info)?.IsSupported ?? false;
        }

        public bool CanGenerateThumbnailFrom(IFileInfo info)
        {
            return GetFileTypeInfo(info)?.CanGenerateThumbnail ?? false;
        }

        /// <summary>
        /// An open-file dialog filter of every supported type, e.g. "Supported files (*.pdf;*.png)|*.pdf;*.png".
        /// </summary>
        public string GetFilePatternFilter()
        {
            var patterns = string.Join(";", GetAllFileTypes().Where(t => t.IsSupported).Select(t => "*." + t.FileExtension));
            return $"Supported files ({patterns})|{patterns}";
        }

        /// <summary>
        /// The first registered type with that MIME type, so "image/jpeg" gives jpg rather than jpeg.
        /// </summary>
        public Maybe<FileTypeInfo> GetExtensionByMimeType(string mimeType)
        {
            var info = GetAllFileTypes().FirstOrDefault(t => string.Equals(t.MimeType, mimeType, StringComparison.OrdinalIgnoreCase));
            return info == null ? Maybe<FileTypeInfo>.Nothing() : Maybe<FileTypeInfo>.Just(info);
        }

        public IList<FileTypeInfo> GetAllFileTypes()
        {
            lock (fileTypes)
            {
                return fileTypes.ToList();
            }
        }

        /// <summary>
        /// Pictures that can be decoded (those with a thumbnail generator), which ImageCompressor
        /// can re-encode smaller.
        /// </summary>
        public IList<FileTypeInfo> GetCompressibleFileTypes()
        {
            return GetAllFileTypes().Where(t => t.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && t.CanGenerateThumbnail).ToList();
        }

        /// <summary>
        /// Drops every later registration and goes back to the types in KnownFileTypes.
        /// </summary>
        public void Reset()
        {
            lock (fileTypes)
            {
                fileTypes.Clear();
                fileTypes.AddRange(new[] { KnownFileTypes.Pdf, KnownFileTypes.Bmp, KnownFileTypes.Gif, KnownFileTypes.Jpg, KnownFileTypes.Jpeg, KnownFileTypes.Png, KnownFileTypes.Tiff, KnownFileTypes.Webp });
            }
        }

        /// <summary>
        /// Null for a file whose extension is not registered.
        /// </summary>
        public FileTypeInfo GetFileTypeInfo(IFileInfo file)
        {
            var extension = (file.Extension ?? string.Empty).TrimStart('.');
            return GetAllFileTypes().FirstOrDefault(t => SameExtension(t.FileExtension, extension));
        }

        private static bool SameExtension(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
